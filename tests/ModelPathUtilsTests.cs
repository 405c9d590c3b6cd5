/*
 * Tests for ModelPathUtils, which maps model paths, model names, identities and relative stream
 * paths to locations under the storage roots next to the application. The tests cover mapping,
 * refusing paths that climb out of storage, parsing model names and identities back out of paths,
 * listing cached data folders and the maximum model path length. Most results go through
 * Path.GetFullPath before comparison, because the returned paths may not be normalized.
 */
using System;
using System.Collections;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Xunit;

namespace ClientServerHelperTests
{
    public class ModelPathUtilsTests
    {
        /// <summary>
        /// The expected roots are "Storage" and "ArchiveStorage" under the application base
        /// directory. The tests assume these are the configured roots.
        /// </summary>
        private static readonly string sStoragePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Storage");
        private static readonly string sArchivePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArchiveStorage");

        [Fact]
        public void MapsModelsToTheirStoragePaths()
        {
            // Forward and back slashes in the model path both map to the same nested folders.
            Assert.Equal(Path.Combine(sStoragePath, "Project", "Model.rvt"), Path.GetFullPath(ModelPathUtils.GetModelStoragePathUsingModelPath("Project/Model.rvt")));
            Assert.Equal(Path.Combine(sStoragePath, "Project", "Model.rvt", "Data"), Path.GetFullPath(ModelPathUtils.GetModelDataPathUsingModelPath("Project\\Model.rvt")));
            Assert.Equal(Path.Combine(sStoragePath, "Project"), Path.GetFullPath(ModelPathUtils.GetFolderStoragePathUsingFolderPath("Project")));
            // The identification file sits inside the model's storage folder and has the model's
            // own name, so "Model.rvt" appears twice in the path.
            Assert.Equal(Path.Combine(sStoragePath, "Project", "Model.rvt", "Model.rvt"), Path.GetFullPath(ModelPathUtils.GetModelIdentificationFilePathUsingModelPath("Project\\Model.rvt")));
        }

        [Fact]
        public void AModelPathThatClimbsOutOfTheStorageIsRefused()
        {
            Assert.Throws<ArgumentException>(() => ModelPathUtils.GetModelStoragePathUsingModelPath("..\\Outside\\Model.rvt"));
            // "../StorageX" resolves to a sibling folder whose name starts with "Storage". The
            // test expects it refused too, so a plain text prefix test on the resolved path would
            // not be enough.
            Assert.Throws<ArgumentException>(() => ModelPathUtils.GetModelStoragePathUsingModelPath("../StorageX/Model.rvt"));
        }

        [Fact]
        public void AMappedModelLivesInItsDiskStorage()
        {
            // "archived.RVT" maps to the archive storage, while any other name falls back to the
            // main storage root.
            Assert.Equal(Path.Combine(sArchivePath, "archived.RVT"), ModelPathUtils.GetModelPathUsingModelName("archived.RVT"));
            Assert.Equal(Path.Combine(sStoragePath, "Other.rvt"), ModelPathUtils.GetModelPathUsingModelName("Other.rvt"));
            Assert.Equal(sArchivePath, ModelPathUtils.GetStoragePathUsingStorageName("ARCHIVE"));
            // An unknown storage name gives an empty string, not null or an exception.
            Assert.Equal(string.Empty, ModelPathUtils.GetStoragePathUsingStorageName("Unknown"));
        }

        [Fact]
        public void ReadsTheModelNameAndSubfolderFromADataPath()
        {
            string subFolder;
            // Both separators are accepted in the data path. The parts between the storage root
            // and the model folder form the subfolder.
            string inSubFolder = ModelPathUtils.GetModelNameAndSubfolderPathFromModelDataPath(sStoragePath + "/Sub/Deeper/Model.rvt/Data/globaldata.1.dat", out subFolder);
            string atRoot;
            string atStorageRoot = ModelPathUtils.GetModelNameAndSubfolderPathFromModelDataPath(sStoragePath + "\\Model.rvt\\Data\\0_1.rws", out atRoot);

            Assert.Equal("Model.rvt", inSubFolder);
            // The subfolder comes back joined with backslashes whatever separator the input used.
            Assert.Equal("Sub\\Deeper", subFolder);
            Assert.Equal("Model.rvt", atStorageRoot);
            // A model at the storage root has an empty subfolder.
            Assert.Equal(string.Empty, atRoot);
        }

        [Fact]
        public void ARelativeStreamPathNamesItsModelIdentityAndStoragePath()
        {
            Guid guid = Guid.NewGuid();
            ModelIdentity identity = new ModelIdentity(new GUIDValue(guid));
            // Forward slashes are turned into backslashes so the parsing and the string Replace
            // below see one separator.
            string relativePath = ModelPathUtils.GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(identity, "globaldata.1.dat").Replace('/', '\\');

            Assert.Equal(guid, ModelPathUtils.GetModelIdentityFromRelativeStreamPathWithModelIdentity(relativePath).IdentityGUID.GUID);
            // A first segment that is not a GUID, or no folder segment at all, gives an invalid
            // identity rather than an exception.
            Assert.False(ModelPathUtils.GetModelIdentityFromRelativeStreamPathWithModelIdentity("not-a-guid\\a.dat").isValid());
            Assert.False(ModelPathUtils.GetModelIdentityFromRelativeStreamPathWithModelIdentity("a.dat").isValid());
            Assert.Equal(Path.Combine(sStoragePath, guid.ToString(), "Data", "globaldata.1.dat"),
                Path.GetFullPath(ModelPathUtils.GetStreamStoragePathWithModelIdentityFromRelativeStreamPathWithModelIdentity(relativePath)));
            // ElementPermissions files resolve into the "Permissions" folder, while other streams
            // go to "Data".
            Assert.Equal(Path.Combine(sStoragePath, guid.ToString(), "Permissions", "ElementPermissions.1.dat"),
                Path.GetFullPath(ModelPathUtils.GetStreamStoragePathWithModelIdentityFromRelativeStreamPathWithModelIdentity(guid + "\\ElementPermissions.1.dat")));
            // When a model path is given, the stream resolves into that model's own Data folder
            // instead of the folder named by the GUID.
            Assert.Equal(Path.Combine(sStoragePath, "Project", "Model.rvt", "Data", "0_1.rws"),
                Path.GetFullPath(ModelPathUtils.GetStreamStoragePathFromRelativeStreamPathWithModelIdentiyAndModelPath(relativePath.Replace("globaldata.1.dat", "0_1.rws"), "Project\\Model.rvt")));
            // This result is compared without GetFullPath, so the returned path is expected to be
            // already normalized.
            Assert.Equal(Path.Combine(sStoragePath, guid.ToString()), ModelPathUtils.GetModelStoragePathUsingModelIdentity(identity));
        }

        [Fact]
        public void ListsTheCachedModelDataFolders()
        {
            string cachePath = TestFiles.NewFolder();
            string cachedModel = Path.Combine(cachePath, Guid.NewGuid().ToString());
            // Model folders are named by GUID. One sits directly in the cache and one is nested
            // under a project folder, so the search must go below the top level.
            string nestedModel = Path.Combine(cachePath, "Project", Guid.NewGuid().ToString());
            Directory.CreateDirectory(cachedModel);
            Directory.CreateDirectory(nestedModel);
            ArrayList cachedModelDataFolders;

            Assert.True(ModelPathUtils.GetListOfCachedModelDataFolders(out cachedModelDataFolders, cachePath));
            Assert.Equal(2, cachedModelDataFolders.Count);
            // Each result is the model folder with "Data" appended, even though no Data folder was
            // created here.
            Assert.Contains(Path.Combine(cachedModel, "Data"), cachedModelDataFolders.ToArray());
            Assert.Contains(Path.Combine(nestedModel, "Data"), cachedModelDataFolders.ToArray());
            // A cache path that does not exist gives false.
            Assert.False(ModelPathUtils.GetListOfCachedModelDataFolders(out cachedModelDataFolders, Path.Combine(cachePath, "missing")));
        }

        [Fact]
        public void TheMaximumModelPathLengthIsWhatTheStoragePathLeaves()
        {
            // The expected limit is 260 minus the storage path length minus 67, so a longer
            // storage root leaves less room for model paths.
            Assert.Equal(260 - sStoragePath.Length - 67, ModelPathUtils.GetMaxModelPathLength());
        }
    }
}
