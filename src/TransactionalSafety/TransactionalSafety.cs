using System;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.SessionToken;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.TransactionalSafety
{
    using System.Diagnostics;
    using System.IO;
    using System.ServiceModel;

    using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
    using Autodesk.Revit.RS.Common.ClientServer.DataContract.TransactionalSafety;
    using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

    /// <summary>
    /// Implements methods related to TransactionalSafety on the server
    /// </summary>
    public static class TransactionalSafety
    {
        #region flags
        /// <summary>
        /// The default prefix for the flag file that signals that the save was aborted
        /// </summary>
        private const string sSaveAbortedFlagFilePrefix = @"abortedBy_";

        /// <summary>
        /// The default file ext for the flag file that signals that the save was aborted
        /// </summary>
        private const string sSaveAbortedFlagFileExt = @".saf"; // save_abort_flag
        #endregion

        /// <summary>
        /// Name of the empty marker file left in a user's data folder by the first pass of a
        /// create-new-central save; its presence is what makes the next save count as the second
        /// pass.
        /// </summary>
        public static string CreateNewCentralFirstPassTokenName()
        {
            return @"CreateNewCentralFirstPass.txt";
        }

        /// <summary>
        /// Gets the storage path for the specific user
        /// </summary>
        /// <param name="strModelPath">path to the model</param>
        /// <param name="strUserName">username to be calculated</param>
        /// <returns>full path to the user storage folder</returns>
        public static string UserFolderStoragePath(string strModelPath, string strUserName)
        {
            // Gets the full path to the user folder. Not garranteed to exist, as some users might not have any contents under their foldrs yet.
            string strModelRootPathForUserData = ModelPathUtils.GetModelStoragePathUsingModelPath(strModelPath);
            string strUsersRoot = Path.Combine(strModelRootPathForUserData, @"Users_Temp");
            string strUserFolder = Path.Combine(strUsersRoot, strUserName);
            // Rejects user names such as ".." or names with separators that would resolve outside
            // Users_Temp, so one user's name can never point at another folder.
            if (!IsPathInsideFolder(strUsersRoot, strUserFolder))
            {
                throw new ArgumentException("Invalid user name: " + strUserName);
            }
            return strUserFolder;
        }

        /// <summary>
        /// Checks whether a path resolves to a location below the given folder
        /// </summary>
        /// <param name="strFolder">base folder</param>
        /// <param name="strPath">path to be checked</param>
        /// <returns>true if the path lies inside the folder</returns>
        private static bool IsPathInsideFolder(string strFolder, string strPath)
        {
            // The trailing separator is appended so that a sibling like "Users_TempX" does not
            // pass the prefix test against "Users_Temp"; GetFullPath collapses ".." segments
            // before the comparison.
            string strFullFolder = Path.GetFullPath(strFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string strFullPath = Path.GetFullPath(strPath);
            // Comparison ignores case because Windows paths are case-insensitive; "C:\A\b" and
            // "c:\a\B" name the same place.
            return strFullPath.StartsWith(strFullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the storage path for the specific user's data folder
        /// </summary>
        /// <param name="strModelPath">path to the model</param>
        /// <param name="strUserName">username to be calculated</param>
        /// <returns>full path to the user storage folder</returns>
        public static string UserDataFolderStoragePath(string strModelPath, string strUserName)
        {
            return Path.Combine(TransactionalSafety.UserFolderStoragePath(strModelPath, strUserName), @"Data");
        }

        /// <summary>
        /// Gets the storage path for the specific user's permissions folder
        /// </summary>
        /// <param name="strModelPath">path to the model</param>
        /// <param name="strUserName">username to be calculated</param>
        /// <returns>full path to the user storage folder</returns>
        public static string UserPermissionsFolderStoragePath(string strModelPath, UserName strUserName)
        {
            return Path.Combine(TransactionalSafety.UserFolderStoragePath(strModelPath, strUserName), SharedUtils.ModelPermissionsFolderName());
        }

        /// <summary>
        /// Gets the path for uploading or downloading a transaction file.
        /// When transactional support is enabled this will return a user specifc path.
        /// When transactional support is disabled this will return the standard path.
        /// </summary>
        /// <param name="strModelPath">path to the model</param>
        /// <param name="strFileName">file to be upload or downloaded</param>
        /// <param name="strSessionTokenString">would like to provided a sessionToken, but this is ok</param>
        /// <returns>path where a user can upload to/download from that is specific to them</returns>
        public static string GetPathForFileUploadOrDownload(string strModelPath, string strFileName, string strSessionTokenString)
        {
            // Either path part missing means no usable location, so callers get null rather than
            // an exception.
            if (string.IsNullOrEmpty(strModelPath) || string.IsNullOrEmpty(strFileName))
            {
                return null;
            }

            // If we are doing transactional validations we don't want to write all transactions into the data folder.
            // Each user get's their own area on the server for uploading transactions.
            if (ServerDebugMode.IsTransactionalSafetyEnabled())
            {
                if (!string.IsNullOrEmpty(strSessionTokenString))
                {
                    string strUserName = ServiceSessionToken.UserNameFromContentString(strSessionTokenString);

                    if (!string.IsNullOrEmpty(strUserName))
                    {
                        // Any failure building the per-user path, including an invalid user name,
                        // falls back to the shared model data path below instead of failing the
                        // transfer.
                        try
                        {
                            string strUserDataFolder = TransactionalSafety.UserDataFolderStoragePath(strModelPath, strUserName);
                            string strPathForUploadedFile = Path.Combine(strUserDataFolder, strFileName);
                            // A file name containing ".." or a rooted path could otherwise escape
                            // the user's staging folder; such names get null rather than the
                            // shared path.
                            if (!IsPathInsideFolder(strUserDataFolder, strPathForUploadedFile))
                            {
                                return null;
                            }
                            return strPathForUploadedFile;
                        }
                        catch (Exception)
                        {
                            // Do nothing, just fall through to return the standard path
                        }
                    }
                }
            }

            string strModelDataPath = ModelPathUtils.GetModelDataPathUsingModelPath(strModelPath);
            // Built by string concatenation, so a rooted strFileName is not discarded as
            // Path.Combine would; the containment check below still rejects names that climb out
            // with "..".
            string strPathForFile = strModelDataPath + @"\" + strFileName;
            if (!IsPathInsideFolder(strModelDataPath, strPathForFile))
            {
                return null;
            }
            return strPathForFile;
        }

        /// <summary>
        /// Creates the folder where stuff will be written to during a save
        /// </summary>
        /// <param name="message">message to debug log during the save process</param>
        /// <param name="strModelPath">model path for the save</param>
        public static void CreateDataFolder(SaveRequestMessage message, string strModelPath)
        {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled())
            {
                return;
            }

            UserName userName = new UserName(message.SessionToken.UserName);
            string strUserModelDataPath = TransactionalSafety.UserDataFolderStoragePath(strModelPath, userName);

            // Second pass of a create-new-central save: the staging folder already holds the first
            // pass's files, so it must not be emptied; only the marker is removed.
            if (!message.FirstPassForCreateNewCentral && IsCommitForCreateNewCentralSecondPass(strModelPath, userName))
            {
                // clean up the token used above...
                DeleteNewCentralFirstPassToken(message, strUserModelDataPath);
                return;
            }

            // if it exists then clear it out - this should not happen, giving it just in case to prohibit a failure
            if (Directory.Exists(strUserModelDataPath))
            {
                // always clear this directory to ensure that the directory is empty
                SharedUtils.dumpFolder(strUserModelDataPath, bRecreate: true);
            }
            else
            {
                Directory.CreateDirectory(strUserModelDataPath);
            }

            // add a new token...
            if (message.FirstPassForCreateNewCentral)
            {
                // The marker is written after the folder is emptied, otherwise the clearing step
                // would delete it straight away.
                CreateNewCentralFirstPassToken(message, strUserModelDataPath);
            }
        }

        public static bool IsCommitForCreateNewCentralSecondPass(string strModelPath, UserName userName)
        {
            return File.Exists(Path.Combine(UserDataFolderStoragePath(strModelPath, userName.asString()), CreateNewCentralFirstPassTokenName()));
        }

        public static void DeleteNewCentralFirstPassToken(SaveRequestMessage message, string strUserModelDataPath)
        {
            string strFirstPassTokenFile = Path.Combine(strUserModelDataPath, CreateNewCentralFirstPassTokenName());
            if (File.Exists(strFirstPassTokenFile))
            {
                File.Delete(strFirstPassTokenFile);
            }
        }

        public static void CreateNewCentralFirstPassToken(SaveRequestMessage message, string strUserModelDataPath)
        {
            // Hint that the file we are about to move is first pass due to CreateNewCentral.
            string strFirstPassTokenFile = Path.Combine(strUserModelDataPath, CreateNewCentralFirstPassTokenName());
            using (FileStream sw = File.Create(strFirstPassTokenFile))
            {
                // Nothing to write here...
            }
        }

        /// <summary>
        /// Commits the contents of a user's data to the actual location while keeping track of the files we are moving
        /// </summary>
        /// <param name="strModelPath">model path for save</param>
        /// <param name="userName">username of person commiting</param>
        /// <param name="version">version that the data will eventually be at</param>
        /// <param name="listOfFiles">We move the files in this method, so I want to have access to the clients about the files that I moved.</param>
        public static void CommitData(string strModelPath, UserName userName, VersionNumber version, bool firstPassForCreateNewCentral, string comment, out string[] listOfFiles)
        {
            listOfFiles = null;
            if (!ServerDebugMode.IsTransactionalSafetyEnabled())
            {
                return;
            }

            // The first pass of a create-new-central save keeps its files and its marker staged,
            // so that the second pass is recognised and commits them.
            if (firstPassForCreateNewCentral)
            {
                return;
            }

            string strModelDataPath = ModelPathUtils.GetModelDataPathUsingModelPath(strModelPath);
            string strUserModelDataPath = TransactionalSafety.UserDataFolderStoragePath(strModelPath, userName);

            LogUtils.LogMessage(@"Beginning to CommitData to location:" + strModelDataPath);
            // Snapshot taken before the moves so the caller learns which files were committed;
            // this throws if the staging folder does not exist, so the Exists check below never
            // sees a missing folder.
            listOfFiles = Directory.GetFiles(strUserModelDataPath);

            // get rid of master tracked files stored on server
            if (Directory.Exists(strUserModelDataPath))
            {
                foreach (string strFile in Directory.GetFiles(strUserModelDataPath))
                {
                    Debug.Assert(!File.GetAttributes(strFile).HasFlag(FileAttributes.ReadOnly));

                    // Files keep their names; a staged file replaces the file of the same name in
                    // the model data folder.
                    string strOriginalFile = Path.Combine(strModelDataPath, Path.GetFileName(strFile));
                    if (File.Exists(strOriginalFile))
                    {
                        // File.Move fails when the target exists, so the old copy is deleted
                        // first; between the delete and the move the model folder briefly lacks
                        // that file.
                        File.Delete(strOriginalFile);
                    }
                    File.Move(strFile, strOriginalFile);
                }
            }

            LogUtils.LogMessage(@"Ending CommitData for location:" + strModelDataPath);
        }

        /// <summary>
        /// Cleans up the user data folders on the server
        /// </summary>
        /// <param name="strModelPath">model path for save</param>
        /// <param name="userName">username of person commiting</param>
        public static void CleanupDataFolder(string strModelPath, UserName userName)
        {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled())
            {
                return;
            }

            string strUserModelDataPath = TransactionalSafety.UserDataFolderStoragePath(strModelPath, userName);

            if (Directory.Exists(strUserModelDataPath))
            {
                // always clear this directory after each operation to ensure that the directory is empty
                SharedUtils.dumpFolder(strUserModelDataPath, bRecreate: false);
            }
        }

        /// <summary>
        /// userName is the one aborting; the flag is placed in the other user's staging folder,
        /// created if needed so the flag has somewhere to live.
        /// </summary>
        public static void AbortDataSave(string strModelPath, UserName userName, UserName userWhoseSaveToBeAborted)
        {
            if (!ServerDebugMode.IsTransactionalSafetyEnabled() || !ServerDebugMode.IsHighCompatibilityModelLockEnabled())
            {
                return;
            }

            string userStorageFolderPath = TransactionalSafety.UserDataFolderStoragePath(strModelPath, userWhoseSaveToBeAborted);
            if (!Directory.Exists(userStorageFolderPath))
            {
                Directory.CreateDirectory(userStorageFolderPath);
            }
            AddSaveAbortedFlag(userStorageFolderPath, userName);
        }

        /// <summary>
        /// Check to see the current user is abort or not.
        /// </summary>
        /// <param name="strModelPath">model path</param>
        /// <param name="userName">username</param>
        /// <returns>
        /// <c>true</c>, Current user is abort;
        /// <c>false</c>, Current user is not abort.
        /// </returns>
        public static bool IsDataSaveAborted(string strModelPath, UserName userName, out UserName userWhoAbortedMySave)
        {
            userWhoAbortedMySave = null;

            if (!ServerDebugMode.IsTransactionalSafetyEnabled() || !ServerDebugMode.IsHighCompatibilityModelLockEnabled())
            {
                return false;
            }

            string userStorageFolderPath = TransactionalSafety.UserDataFolderStoragePath(strModelPath, userName);
            if (!Directory.Exists(userStorageFolderPath))
            {
                return false;
            }

            userWhoAbortedMySave = RetrieveSaveAbortedFlag(userStorageFolderPath);

            // A flag naming no one does not count as an abort.
            return userWhoAbortedMySave != null && !userWhoAbortedMySave.isNoOne();
        }

        /// <summary>
        /// Create a file with specified owner and mark it as save_abort_flag
        /// </summary>
        /// <param name="strDestFolderStoragePath">destination folder</param>
        /// <param name="userAddingTheFlag">username</param>
        public static void AddSaveAbortedFlag(string strDestFolderStoragePath, UserName userAddingTheFlag)
        {
            try
            {
                // format of the filename will be: abortedBy_$(Win64UserName).saf
                string strSaveAbortedFlagFilename = String.Format("{0}{1}{2}", sSaveAbortedFlagFilePrefix, userAddingTheFlag.asString(), sSaveAbortedFlagFileExt);

                string strSaveAbortedFlagFilePath = Path.Combine(strDestFolderStoragePath, strSaveAbortedFlagFilename);
                if (!IsPathInsideFolder(strDestFolderStoragePath, strSaveAbortedFlagFilePath))
                {
                    throw new ArgumentException("Invalid user name: " + userAddingTheFlag.asString());
                }

                using (FileStream fileStream = File.Create(strSaveAbortedFlagFilePath))
                {
                    fileStream.Close();
                }

            }
            catch (Exception)
            {
                LogUtils.logComment("System error: aborting data/permissions save fails.");
            }
        }

        /// <summary>
        /// Check if a folder has a save_abort_flag in it, if yes, return its owner
        /// </summary>
        /// <param name="strFolderStoragePath">folder</param>
        /// <checks>Checks whether there is only file with save_abort_flag</checks>
        /// <returns>
        /// <c>user name</c>, username
        /// <c>null</c>, it doesn't have save_abort_flag
        /// </returns>
        public static UserName RetrieveSaveAbortedFlag(string strFolderStoragePath)
        {
            DirectoryInfo diFolder = new DirectoryInfo(strFolderStoragePath);
            FileInfo[] fileInfos = diFolder.GetFiles(String.Format("{0}*{1}",
                                                        TransactionalSafety.sSaveAbortedFlagFilePrefix,
                                                        TransactionalSafety.sSaveAbortedFlagFileExt),
                                                    SearchOption.TopDirectoryOnly);

            string strUserName = null;
            foreach (FileInfo fileInfo in fileInfos)
            {
                // Re-checks the extension because the wildcard pattern alone can also match longer
                // extensions that begin with the same three letters.
                if (fileInfo.Name.EndsWith(TransactionalSafety.sSaveAbortedFlagFileExt))
                {
                    // When several flags exist, the first one listed wins and the rest are only
                    // logged.
                    if (!string.IsNullOrEmpty(strUserName))
                    {
                        LogUtils.logComment("Logic error: how could it happen that multiple users aborted the same data/permissions save?");
                    }
                    else
                    {
                        // Strips prefix and extension: "abortedBy_jdoe.saf" yields "jdoe" (18
                        // characters minus 10 minus 4 = 4 characters).
                        strUserName = fileInfo.Name.Substring(
                                            TransactionalSafety.sSaveAbortedFlagFilePrefix.Length,
                                            fileInfo.Name.Length - TransactionalSafety.sSaveAbortedFlagFilePrefix.Length - TransactionalSafety.sSaveAbortedFlagFileExt.Length);
                    }
                }
            }

            return string.IsNullOrEmpty(strUserName) ? null : new UserName(strUserName);
        }
    }
}
