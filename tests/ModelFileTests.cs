/*
 * Tests for building a compound .rvt model file from a model's data folder. They use SharedUtils
 * and RvtFile, read the result back with OpenMcdf and ModelBasicFileInfoStream, and cover a new
 * central identity, refusing to overwrite, a failed sanity check, an unwritable path, missing
 * basic file info, and keeping the model's own basic file info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using OpenMcdf;
using Xunit;

namespace ClientServerHelperTests
{
    public class ModelFileTests
    {
        /// <summary>
        /// The output file path sits in a folder of its own, separate from the model storage.
        /// </summary>
        private readonly string mModelFilePath = Path.Combine(TestFiles.NewFolder(), "Local.rvt");
        /// <summary>
        /// The model is stored with an older stream version (RevitLT) plus a user name and build,
        /// so the tests can check which fields come through into the generated file.
        /// </summary>
        private readonly string mModelPath = TestFiles.NewModelInStorage(
            new BasicFileInfo { Version = BasicFileInfoStreamVersion.BFISV_RevitLT, Username = "jdoe", BuildVersion = "20260101" });

        private string DataPath
        {
            get { return ModelPathUtils.GetModelDataPathUsingModelPath(mModelPath); }
        }

        private static string ReadStream(string modelFilePath, string streamName)
        {
            // The compound file and its stream are both disposed when the read ends. The stream
            // text is decoded as UTF-8.
            using (RootStorage rootStorage = RootStorage.OpenRead(modelFilePath))
            using (StreamReader reader = new StreamReader(rootStorage.OpenStream(streamName), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void GeneratesAModelFileWithTheNewCentralIdentity()
        {
            ModelIdentity centralIdentity = ModelIdentity.NewModelIdentity;

            // The fourth argument, false, means do not overwrite. The target does not exist yet,
            // so generation goes ahead.
            Assert.True(SharedUtils.GenerateRvtFileFromModelDataFolder(DataPath, DataFormatVersion.dfvDifferentialSynchronization,
                mModelFilePath, false, centralIdentity, @"\\server\Project\Model.rvt"));

            BasicFileInfo info = new ModelBasicFileInfoStream(DataFormatVersion.dfvDifferentialSynchronization).ReadFromRVTFile(mModelFilePath);
            Assert.Equal(centralIdentity.IdentityGUID.GUID, info.CentralIdentity.IdentityGUID.GUID);
            // When a central identity is passed, the generated file is marked as a local copy
            // created from that central.
            Assert.Equal(WorksharingState.WS_CreatedLocal, info.WorksharingState);
            Assert.Equal(@"\\server\Project\Model.rvt", info.CentralPath);
            Assert.Equal("jdoe", info.Username);
            Assert.Equal("20260101", info.BuildVersion);
            // The stream version is written as BFISV_LocaleWhenSaved even though the stored model
            // used BFISV_RevitLT. Username and build are carried over unchanged.
            Assert.Equal(BasicFileInfoStreamVersion.BFISV_LocaleWhenSaved, info.Version);
            Assert.Equal("global", ReadStream(mModelFilePath, "globaldata"));
            // Element stream 0 is stored in the compound file under the bare name "0".
            Assert.Equal("elements", ReadStream(mModelFilePath, "0"));
        }

        [Fact]
        public void KeepsAnExistingFileUnlessToldToOverwriteIt()
        {
            File.WriteAllText(mModelFilePath, "existing");

            // With overwrite false and a file already there, the method returns false instead of
            // throwing.
            Assert.False(SharedUtils.GenerateRvtFileFromModelDataFolder(DataPath, DataFormatVersion.dfvDifferentialSynchronization,
                mModelFilePath, false, ModelIdentity.NewModelIdentity, string.Empty));
            Assert.Equal("existing", File.ReadAllText(mModelFilePath));
        }

        [Fact]
        public void ADataFolderThatFailsTheSanityCheckMakesNoFile()
        {
            // Removing the element stream file makes the data folder fail the sanity check.
            File.Delete(Path.Combine(DataPath, "0_1.rws"));

            // Even with overwrite true, the failed check surfaces as FileNotFoundException before
            // any output file is created.
            Assert.Throws<FileNotFoundException>(() => SharedUtils.GenerateRvtFileFromModelDataFolder(DataPath,
                DataFormatVersion.dfvDifferentialSynchronization, mModelFilePath, true, ModelIdentity.NewModelIdentity, string.Empty));
            Assert.False(File.Exists(mModelFilePath));
        }

        [Fact]
        public void AFileThatCannotBeWrittenIsReported()
        {
            // The existing file path is used as a parent folder, so the target cannot be created.
            // The test expects a false result rather than an exception, with a null identity.
            string unwritablePath = Path.Combine(mModelFilePath, "missing", "Local.rvt");

            Assert.False(SharedUtils.GenerateRvtFileFromModelDataFolder(DataPath, DataFormatVersion.dfvDifferentialSynchronization,
                unwritablePath, false, null, string.Empty));
        }

        [Fact]
        public void AModelFileWithoutBasicFileInfoHasNone()
        {
            // With empty dictionaries the file is still generated and the call returns true.
            Assert.True(RvtFile.GenerateRvtFileFromModelFolder(new Dictionary<string, string>(), new Dictionary<int, string>(),
                DataFormatVersion.dfvDifferentialSynchronization, mModelFilePath));

            // A file with no basic file info stream reads back as null.
            Assert.Null(new ModelBasicFileInfoStream(DataFormatVersion.dfvDifferentialSynchronization).ReadFromRVTFile(mModelFilePath));
        }

        [Fact]
        public void WithoutAnIdentityTheModelsOwnBasicFileInfoIsKept()
        {
            File.WriteAllText(mModelFilePath, "existing");

            // This overload takes the model path and no identity. It returns true even though a
            // file already exists at the target.
            Assert.True(SharedUtils.GenerateRvtFileFromModelFolder(mModelPath, mModelFilePath));

            BasicFileInfo info = new ModelBasicFileInfoStream(DataFormatVersion.dfvDifferentialSynchronization).ReadFromRVTFile(mModelFilePath);
            // Without a new identity, the stored model's central state is kept and no central
            // identity is set.
            Assert.Equal(WorksharingState.WS_Central, info.WorksharingState);
            Assert.False(info.CentralIdentity.isValid());
            Assert.Equal("transmission", ReadStream(mModelFilePath, "transmissiondata"));
        }
    }
}
