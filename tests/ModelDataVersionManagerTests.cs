/*
 * Tests for choosing the latest stream files in a model data folder and for deleting the older
 * ones. Each test sets up a folder of numbered .dat and .rws files, asks ModelDataVersionManager
 * which file wins for each stream, and then checks which files are left after deletion. One test
 * covers a folder that fails the sanity check, where nothing may be deleted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.Common.ClientServer.Helper.VersionManager;
using Xunit;

namespace ClientServerHelperTests
{
    public class ModelDataVersionManagerTests
    {
        private readonly string mFolder = TestFiles.NewFolder();

        /// <summary>
        /// Each file's content is its own name, so only the name matters to the manager under test.
        /// </summary>
        private void WriteFiles(params string[] names)
        {
            foreach (string name in names)
            {
                File.WriteAllText(Path.Combine(mFolder, name), name);
            }
        }

        private string[] FileNames()
        {
            // Ordinal order puts digits before upper case and upper case before lower case:
            // "4_0.rws" sorts before "GlobalData.data", which sorts before "a_b.rws". The expected
            // list below follows this order.
            return Directory.GetFiles(mFolder).Select(Path.GetFileName).OrderBy(name => name, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FindsTheLatestStreamFilesAndPurgesTheOthers()
        {
            // The model is created in storage first, so the data path below resolves to its Data
            // folder.
            string modelPath = TestFiles.NewModelInStorage(new BasicFileInfo());
            string dataPath = ModelPathUtils.GetModelDataPathUsingModelPath(modelPath);
            // Version 3 of globaldata is added next to what the new model already holds. 0_0.rws
            // is added as a competing file for element stream 0.
            TestFiles.WriteArchive(Path.Combine(dataPath, "globaldata.3.dat"), "newer");
            File.WriteAllText(Path.Combine(dataPath, "0_0.rws"), "fewer elements");
            IDictionary<string, string> dataFiles = new Dictionary<string, string>();
            IDictionary<int, string> elementStreamFiles = new Dictionary<int, string>();

            // GetLatestStreamFiles fills both dictionaries. The data dictionary is keyed by stream
            // name, and the element dictionary by the first number in the "A_B.rws" name.
            Assert.True(new ModelDataVersionManager(dataPath, DataFormatVersion.dfvDifferentialSynchronization).GetLatestStreamFiles(ref dataFiles, ref elementStreamFiles));
            // The purge goes through the model path, not the data path. The dictionaries were
            // filled before it runs.
            ModelDataVersionManager.PurgeOldDataVersions(modelPath, "jdoe");

            Assert.Equal(Path.Combine(dataPath, "globaldata.3.dat"), dataFiles["globaldata"]);
            // Four data streams are expected in all.
            Assert.Equal(4, dataFiles.Count);
            // For element stream 0, 0_0.rws wins over 0_1.rws: the smaller second number is kept.
            Assert.Equal(Path.Combine(dataPath, "0_0.rws"), elementStreamFiles[0]);
            Assert.False(File.Exists(Path.Combine(dataPath, "globaldata.1.dat")));
            Assert.False(File.Exists(Path.Combine(dataPath, "0_1.rws")));
            Assert.True(File.Exists(Path.Combine(dataPath, "globaldata.3.dat")));
        }

        [Fact]
        public void KeepsTheHighestMajorAndTheSmallestElementCount()
        {
            TestFiles.WriteDataFolder(mFolder, new BasicFileInfo());
            // The list covers each way a name can match or fail to match the patterns. Three-part
            // and non-numeric versions, another extension, a malformed .rws name and .chk versus
            // .chkx files all sit next to competing valid versions.
            WriteFiles("globaldata.3.dat", "globaldata.2.dat", "globaldata.4.1.dat", "globaldata.x.dat", "GlobalData.data",
                "0_7.rws", "1_0.rws", "2_0.rws", "3_2.rws", "4_0.rws", "a_b.rws", "crash.chk", "crash.chkx");
            ModelDataVersionManager manager = new ModelDataVersionManager(mFolder, DataFormatVersion.dfvDifferentialSynchronization);
            IDictionary<string, string> dataFiles = new Dictionary<string, string>();
            IDictionary<int, string> elementStreamFiles = new Dictionary<int, string>();

            Assert.True(manager.GetLatestStreamFiles(ref dataFiles, ref elementStreamFiles));
            // The deletion runs on the same manager instance that computed the latest files.
            manager.DeleteOldStreamFiles();

            // globaldata.3 wins even though globaldata.4.1.dat has a higher first number. The
            // three-part name does not count as a version.
            Assert.Equal(Path.Combine(mFolder, "globaldata.3.dat"), dataFiles["globaldata"]);
            Assert.Equal(new[] { 0, 3, 4 }, elementStreamFiles.Keys.OrderBy(number => number).ToArray());
            // Expected to be deleted: globaldata.2, globaldata.4.1, 0_7, 1_0, 2_0 and crash.chk.
            // Kept are the names that match no pattern (globaldata.x.dat, GlobalData.data,
            // a_b.rws, crash.chkx), the winners, and the other data files the folder started with.
            Assert.Equal(new[] { "0_1.rws", "3_2.rws", "4_0.rws", "GlobalData.data", "a_b.rws", "basicfileinfo.1.dat", "crash.chkx",
                "globaldata.3.dat", "globaldata.x.dat", "projectinformation.1.dat", "transmissiondata.1.dat" }, FileNames());
        }

        [Fact]
        public void AFolderMissingAStreamFailsTheSanityCheckAndKeepsItsFiles()
        {
            TestFiles.WriteDataFolder(mFolder, new BasicFileInfo());
            // These extra files would normally be deleted as old, so they show whether any
            // deletion happened.
            WriteFiles("globaldata.2.dat", "old.chk");
            // Removing a required stream is what makes the folder fail the sanity check.
            File.Delete(Path.Combine(mFolder, "transmissiondata.1.dat"));
            string[] before = FileNames();

            new ModelDataVersionManager(mFolder, DataFormatVersion.DAT_148).DeleteOldStreamFiles();

            // When the sanity check fails, every file must stay exactly as it was.
            Assert.Equal(before, FileNames());
            // Initialize(true) with PreWIP is still expected to succeed on the same incomplete
            // folder.
            Assert.True(new ModelDataVersionManager(mFolder, DataFormatVersion.PreWIP).Initialize(true));
        }
    }
}
