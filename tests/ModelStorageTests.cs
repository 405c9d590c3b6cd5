/*
 * Tests for model storage metadata. They cover how BasicFileInfo prints itself, how
 * ModelIdentificationFile creates, reads, upgrades and rejects central model identification files
 * of the 0.0, 1.0 and 2.0 formats, and how ModelProjectInformationStream reads project information
 * from a data folder. The identification file tests all write to one path per test, so each create
 * call replaces the file an earlier step wrote.
 */
using System;
using System.IO;
using System.Xml;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Xunit;
using FileVersion = Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage.ModelIdentificationFile.FileVersion;

namespace ClientServerHelperTests
{
    public class ModelStorageTests
    {
        private readonly string mFolder = TestFiles.NewFolder();

        /// <summary>
        /// The identification file path is derived from the test folder, used as the model storage
        /// path.
        /// </summary>
        private string IdentificationFilePath
        {
            get { return ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(mFolder); }
        }

        [Fact]
        public void BasicFileInfoPrintsTheLinesOfItsStreamVersion()
        {
            BasicFileInfo info = new BasicFileInfo { Username = "jdoe", CentralPath = @"\\server\Model.rvt", BuildVersion = "20260101" };
            // The default stream version prints every line.
            string latest = info.ToString();
            // Moving to the older BFISV_OpenWorksetDefault version cuts the output short, and
            // turning off worksharing changes the first line.
            info.Version = BasicFileInfoStreamVersion.BFISV_OpenWorksetDefault;
            info.IsWorkshared = false;
            string older = info.ToString();

            // With the default state the lines include "Worksharing: Central", "Open Workset
            // Default: 3", an empty central identity and "???" for the locale. Each line ends with
            // a newline, including the last, which the trailing "" entry gives.
            Assert.Equal(string.Join(Environment.NewLine, "Worksharing: Central", "Username: jdoe", @"Central Model Path: \\server\Model.rvt",
                "Revit Build: 20260101", "Last Save Path: ", "Open Workset Default: 3", "Revit LT File: False",
                "Central Model Identity: " + Guid.Empty, "Locale When Saved: ???", ""), latest);
            Assert.StartsWith("Worksharing: Not enabled", older);
            // Output for the older version stops after the "Open Workset Default" line.
            Assert.EndsWith("Open Workset Default: 3" + Environment.NewLine, older);
        }

        [Fact]
        public void CreatesSetsAndReadsACentralModelsIdentificationFile()
        {
            ModelIdentificationFile file = ModelIdentificationFile.create(IdentificationFilePath, FileVersion.Version_2_0);
            // A 2.0 file accepts both format versions, and each setter returns true.
            Assert.True(file.setDataFormatVersion(DataFormatVersion.DAT_148));
            Assert.True(file.setPermissionsFormatVersion(PermissionsFormatVersion.PermissionsFormatVersionFor2011));
            ModelIdentity created = file.getModelIdentity();
            ModelIdentity renewed = file.setNewModelIdentity();
            // Upgrading to the version the file already has is expected to leave the identity
            // unchanged.
            file.upgradeToIfNeeded(FileVersion.Version_2_0);

            Assert.True(created.isValid());
            // setNewModelIdentity replaces the GUID and writes it out: a fresh
            // ModelIdentificationFile on the same path reads the new value.
            Assert.NotEqual(created.IdentityGUID.GUID, renewed.IdentityGUID.GUID);
            Assert.Equal(renewed.IdentityGUID.GUID, new ModelIdentificationFile(IdentificationFilePath).getModelIdentity().IdentityGUID.GUID);
            // In a 2.0 file the permissions identity is the same GUID as the model identity.
            Assert.Equal(renewed.IdentityGUID.GUID, file.getPermissionsIdentity().IdentityGUID.GUID);
            // The static readers take the storage folder and find the identification file inside
            // it.
            Assert.Equal(DataFormatVersion.DAT_148, ModelIdentificationFile.DataFormatVersionFromModelStoragePath(mFolder));
            Assert.Equal(PermissionsFormatVersion.PermissionsFormatVersionFor2011, ModelIdentificationFile.PermissionsFormatVersionFromModelStoragePath(mFolder));
        }

        [Fact]
        public void OlderIdentificationFilesReadBackTheirFixedIdentities()
        {
            ModelIdentificationFile version0 = ModelIdentificationFile.create(IdentificationFilePath, FileVersion.Version_0_0);
            // A 0.0 file is empty on disk.
            Assert.Equal(0, new FileInfo(IdentificationFilePath).Length);
            // An empty 0.0 file reports the 2011 data format and an empty permissions GUID. Both
            // setters refuse and return false.
            Assert.Equal(DataFormatVersion.DataFormatVersionFor2011, version0.getDataFormatVersion());
            Assert.Equal(Guid.Empty, version0.getPermissionsIdentity().IdentityGUID.GUID);
            Assert.False(version0.setDataFormatVersion(DataFormatVersion.DAT_148));
            Assert.False(version0.setPermissionsFormatVersion(PermissionsFormatVersion.PermissionsFormatVersionFor2011));

            // Creating a 1.0 file at the same path replaces the 0.0 file.
            ModelIdentificationFile version1 = ModelIdentificationFile.create(IdentificationFilePath, FileVersion.Version_1_0);
            PermissionsIdentity permissions = version1.getPermissionsIdentity();
            Assert.NotEqual(Guid.Empty, permissions.IdentityGUID.GUID);
            // A 1.0 file has a permissions identity but no valid model identity.
            Assert.False(version1.getModelIdentity().isValid());
            Assert.NotEqual(permissions.IdentityGUID.GUID, version1.setNewPermissionsIdentity().IdentityGUID.GUID);
        }

        [Fact]
        public void UpgradingTo2KeepsThePermissionsGuidAsTheModelIdentity()
        {
            ModelIdentificationFile file = ModelIdentificationFile.create(IdentificationFilePath, FileVersion.Version_1_0);
            Guid permissionsGuid = file.getPermissionsIdentity().IdentityGUID.GUID;

            // Upgrading from 1.0 to the latest version reuses the permissions GUID as the model
            // identity.
            file.upgradeToIfNeeded(FileVersion.LatestVersion);

            ModelIdentificationFile reread = new ModelIdentificationFile(IdentificationFilePath);
            Assert.Equal(permissionsGuid, reread.getModelIdentity().IdentityGUID.GUID);
            // After the upgrade the file accepts a data format version, which a 0.0 file refused.
            Assert.True(reread.setDataFormatVersion(DataFormatVersion.PreWIP));

            // Upgrading an empty 0.0 file straight to 2.0 must still produce a valid model
            // identity.
            ModelIdentificationFile fromEmpty = ModelIdentificationFile.create(IdentificationFilePath, FileVersion.Version_0_0);
            fromEmpty.upgradeToIfNeeded(FileVersion.Version_2_0);
            Assert.True(new ModelIdentificationFile(IdentificationFilePath).getModelIdentity().isValid());
        }

        [Fact]
        public void UnreadableIdentificationFilesAreCorrupt()
        {
            ModelIdentificationFile file = ModelIdentificationFile.create(IdentificationFilePath, FileVersion.Version_2_0);
            // A freshly created 2.0 file holds no data format version yet, so reading one counts
            // as corruption instead of returning a default.
            Assert.Throws<DataStorageModelCorruptedException>(() => file.getDataFormatVersion());

            // An unknown version number in the root element makes the constructor reject the file.
            File.WriteAllText(IdentificationFilePath, "<CentralModel version=\"3.0\" />");
            Assert.Throws<DataStorageModelCorruptedException>(() => new ModelIdentificationFile(IdentificationFilePath));
            // A missing file is also reported as corruption, not as FileNotFoundException.
            Assert.Throws<DataStorageModelCorruptedException>(() => new ModelIdentificationFile(Path.Combine(mFolder, "missing.rvt")));
        }

        [Fact]
        public void ReadsTheLatestProjectInformationOfADataFolder()
        {
            TestFiles.WriteDataFolder(mFolder, new BasicFileInfo());
            // Version 2 of the project information is added next to version 1 from the data
            // folder, so the reader must pick the higher one.
            TestFiles.WriteArchive(Path.Combine(mFolder, "projectinformation.2.dat"), "<ProjectInformation><Name>Bridge</Name></ProjectInformation>");

            XmlDocument projectInformation = new ModelProjectInformationStream(DataFormatVersion.dfvDifferentialSynchronization).ReadFromModelDataFolder(mFolder);

            Assert.Equal("Bridge", projectInformation.SelectSingleNode("/ProjectInformation/Name").InnerText);
        }

        [Fact]
        public void ReadingADataFolderThatFailsTheSanityCheckThrows()
        {
            TestFiles.WriteDataFolder(mFolder, new BasicFileInfo());
            // Without globaldata the folder fails the sanity check. Here the failure is
            // FileNotFoundException, not a corruption exception.
            File.Delete(Path.Combine(mFolder, "globaldata.1.dat"));

            ModelProjectInformationStream stream = new ModelProjectInformationStream(DataFormatVersion.dfvDifferentialSynchronization);

            Assert.Throws<FileNotFoundException>(() => stream.ReadFromModelDataFolder(mFolder));
        }
    }
}
