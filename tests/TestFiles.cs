using System;
using System.IO;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using ICSharpCode.SharpZipLib.Zip;

namespace ClientServerHelperTests
{
    /// <summary>
    /// Files the tests make: temporary folders, .dat archives and models in the configured storage.
    /// </summary>
    static class TestFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "helper-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void WriteArchive(string path, params string[] entries)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    zip.PutNextEntry(new ZipEntry("entry" + i));
                    byte[] data = Encoding.UTF8.GetBytes(entries[i]);
                    zip.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// A sane data folder of the dfvDifferentialSynchronization format: one .dat archive for
        /// each non-element stream and one element stream file.
        /// </summary>
        public static void WriteDataFolder(string dataPath, BasicFileInfo info)
        {
            Directory.CreateDirectory(dataPath);
            WriteArchive(Path.Combine(dataPath, "globaldata.1.dat"), "global");
            WriteArchive(Path.Combine(dataPath, "basicfileinfo.1.dat"), info.ToString());
            WriteArchive(Path.Combine(dataPath, "transmissiondata.1.dat"), "transmission");
            WriteArchive(Path.Combine(dataPath, "projectinformation.1.dat"), "<ProjectInformation><Name>Tower</Name></ProjectInformation>");
            File.WriteAllText(Path.Combine(dataPath, "0_1.rws"), "elements");
        }

        /// <summary>
        /// Makes a model under the configured storage, with its identification file and a sane data
        /// folder, and returns its model path.
        /// </summary>
        public static string NewModelInStorage(BasicFileInfo info)
        {
            string modelPath = "Project\\" + Guid.NewGuid() + ".rvt";
            string storagePath = ModelPathUtils.GetModelStoragePathUsingModelPath(modelPath);
            ModelIdentificationFile.create(ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(storagePath), ModelIdentificationFile.FileVersion.Version_2_0)
                .setDataFormatVersion(DataFormatVersion.dfvDifferentialSynchronization);
            WriteDataFolder(ModelPathUtils.GetModelDataPathUsingModelStoragePath(storagePath), info);
            return modelPath;
        }
    }
}
