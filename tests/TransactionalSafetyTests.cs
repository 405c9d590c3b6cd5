/*
 * Drives TransactionalSafety through a user's save: staging files in a per-user folder, committing
 * them to the model's data folder, the two-pass create-new-central case, and aborting another
 * user's save. Each test instance makes a fresh model under a random name, so staged and committed
 * files do not carry over between tests. Every staged path goes through
 * GetPathForFileUploadOrDownload for the user alice.
 */
using System;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.TransactionalSafety;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.TransactionalSafety;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Xunit;

namespace ClientServerHelperTests
{
    public class TransactionalSafetyTests
    {
        private readonly string mModelPath = TestFiles.NewModelInStorage(new BasicFileInfo());

        /// <summary>
        /// Only the user name and the create-new-central flag are filled in. That is all these
        /// tests need from a save request.
        /// </summary>
        private static SaveRequestMessage Save(string userName, bool firstPassForCreateNewCentral)
        {
            return new SaveRequestMessage { SessionToken = new ServiceSessionToken { UserName = userName }, FirstPassForCreateNewCentral = firstPassForCreateNewCentral };
        }

        private string StagedFile(string fileName)
        {
            // The path is made full so it can be compared with Path.Combine results and checked
            // with File.Exists.
            return Path.GetFullPath(TransactionalSafety.GetPathForFileUploadOrDownload(mModelPath, fileName, "alice"));
        }

        [Fact]
        public void StagesAUsersSaveAndCommitsIt()
        {
            // This creates alice's staging folder. The write on the next line needs that folder to
            // exist.
            TransactionalSafety.CreateDataFolder(Save("alice", false), mModelPath);
            File.WriteAllText(StagedFile("globaldata.1.dat"), "saved");
            string[] committedFiles;

            // Only the file staged above is reported as committed, even though the model's data
            // folder already holds other files from TestFiles.
            TransactionalSafety.CommitData(mModelPath, new UserName("alice"), new VersionNumber(2), false, "comment", out committedFiles);
            TransactionalSafety.CleanupDataFolder(mModelPath, new UserName("alice"));

            string modelDataPath = ModelPathUtils.GetModelDataPathUsingModelPath(mModelPath);
            Assert.Equal("saved", File.ReadAllText(Path.Combine(modelDataPath, "globaldata.1.dat")));
            Assert.Equal(new[] { "globaldata.1.dat" }, Array.ConvertAll(committedFiles, Path.GetFileName));
            Assert.False(Directory.Exists(TransactionalSafety.UserDataFolderStoragePath(mModelPath, "alice")));
        }

        [Fact]
        public void AUserNameThatClimbsOutOfUsersTempIsRefused()
        {
            // A user name of "..", or one that climbs into another folder, throws
            // ArgumentException. Both the string form and the UserName form are checked.
            Assert.Throws<ArgumentException>(() => TransactionalSafety.UserFolderStoragePath(mModelPath, ".."));
            Assert.Throws<ArgumentException>(() => TransactionalSafety.UserPermissionsFolderStoragePath(mModelPath, new UserName("..\\other")));
        }

        [Fact]
        public void TheUploadPathIsTheUsersWithATokenAndTheSharedOneWithout()
        {
            string userDataPath = Path.GetFullPath(TransactionalSafety.UserDataFolderStoragePath(mModelPath, "alice"));
            string modelDataPath = Path.GetFullPath(ModelPathUtils.GetModelDataPathUsingModelPath(mModelPath));

            // With a user name, the path points into that user's staging folder. With null, it
            // points into the model's shared data folder.
            Assert.Equal(Path.Combine(userDataPath, "a.dat"), StagedFile("a.dat"));
            Assert.Equal(Path.Combine(modelDataPath, "a.dat"), Path.GetFullPath(TransactionalSafety.GetPathForFileUploadOrDownload(mModelPath, "a.dat", null)));
            // A file name that climbs out gives null, whether or not a user is given, and so does
            // an empty file name.
            Assert.Null(TransactionalSafety.GetPathForFileUploadOrDownload(mModelPath, "..\\..\\a.dat", "alice"));
            Assert.Null(TransactionalSafety.GetPathForFileUploadOrDownload(mModelPath, "..\\a.dat", string.Empty));
            Assert.Null(TransactionalSafety.GetPathForFileUploadOrDownload(mModelPath, string.Empty, "alice"));
        }

        [Fact]
        public void TheSecondPassOfCreateNewCentralKeepsTheFirstPassFiles()
        {
            // The token path is worked out before the first pass, so the same path can be checked
            // after each call.
            string tokenPath = StagedFile(TransactionalSafety.CreateNewCentralFirstPassTokenName());

            TransactionalSafety.CreateDataFolder(Save("alice", true), mModelPath);
            Assert.True(File.Exists(tokenPath));
            File.WriteAllText(StagedFile("first.dat"), "first pass");
            string[] committedFiles;
            TransactionalSafety.CommitData(mModelPath, new UserName("alice"), new VersionNumber(2), true, "first pass", out committedFiles);
            Assert.True(TransactionalSafety.IsCommitForCreateNewCentralSecondPass(mModelPath, new UserName("alice")));

            TransactionalSafety.CreateDataFolder(Save("alice", false), mModelPath);

            Assert.False(File.Exists(tokenPath));
            Assert.True(File.Exists(StagedFile("first.dat")));
            TransactionalSafety.CreateDataFolder(Save("alice", false), mModelPath);
            Assert.False(File.Exists(StagedFile("first.dat")));
        }

        [Fact]
        public void AnAbortedSaveNamesTheAbortingUser()
        {
            UserName userWhoAborted;
            Assert.False(TransactionalSafety.IsDataSaveAborted(mModelPath, new UserName("alice"), out userWhoAborted));

            // The first user passed is the one aborting, and the second is the user whose save is
            // aborted.
            TransactionalSafety.AbortDataSave(mModelPath, new UserName("bob"), new UserName("alice"));

            Assert.True(TransactionalSafety.IsDataSaveAborted(mModelPath, new UserName("alice"), out userWhoAborted));
            Assert.Equal("bob", userWhoAborted.asString());
            // The abort is recorded against alice only, so bob's own save is not marked as
            // aborted.
            Assert.False(TransactionalSafety.IsDataSaveAborted(mModelPath, new UserName("bob"), out userWhoAborted));
        }
    }
}
