using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Settings;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.Common.ClientServer.Helper.VersionManager;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
    public class SharedUtils
    {
        #region getRelativePath

        #region declarations
        //for win explorer, it is Path.DirectorySeparatorChar \
        //for http URL, it is '/'.
        //We treat the both as spereator types
        public readonly static char[] sPathSeparators =
            new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        #endregion declarations
        #endregion getRelativePath

        static private string CurrentProcessName = string.Empty;

        #region Function constructors

        /// <summary>
        /// Opens an existing file, so a missing file raises FileNotFoundException, which the retry
        /// loop rethrows without retrying.
        /// </summary>
        private static Func<string, FileMode, FileAccess, FileShare, FileStream> sFileStreamConstructingFunc =
                  (fileName, fileMode, fileAccess, fileShare) => new FileStream(fileName, fileMode, fileAccess, fileShare);

        /// <summary>
        /// Ignores the requested mode and always uses OpenOrCreate, so a missing file is created
        /// instead of failing.
        /// </summary>
        private static Func<string, FileMode, FileAccess, FileShare, FileStream> sFileStreamConstructWithCreateIfNotExist =
           (fileName, fileMode, fileAccess, fileShare) => new FileStream(fileName, FileMode.OpenOrCreate, fileAccess, fileShare);

        #endregion Function constructors

        /// <summary>
        /// Return the name of the folder that holds the model permissions.
        /// </summary>
        /// <returns></returns>
        public static string ModelPermissionsFolderName()
        {
            return "Permissions";
        }

        /// <summary>
        /// Check if cache directory for model with full path 'strModelPath' exists.
        /// Exception may be thrown in ModelPathUtils.GetModelDataPathUsingModelPath if the model is not stored in valid directory.
        /// </summary>
        /// <param name="strModelPath">The full path of the model for which we are checking the storage directory for.</param>
        /// <param name="strModelStoragePath"> the out parameter for model storage directory.</param>
        /// <returns>whether the cache exists for model with full path 'strModelPath'.</returns>
        public static bool CachedModelExists(string strModelPath, out string strModelStoragePath)
        {
            strModelStoragePath = string.Empty;
            if (string.IsNullOrEmpty(strModelPath))
            {
                return false;
            }

            // The catch only rethrows, so exceptions from GetModelDataPathUsingModelPath reach the
            // caller unchanged.
            try
            {
                string strStoragePath = ModelPathUtils.GetModelDataPathUsingModelPath(strModelPath);
                if (!string.IsNullOrEmpty(strStoragePath) && Directory.Exists(strStoragePath))
                {
                    strModelStoragePath = strStoragePath;
                    return true;
                }
            }
            catch (Exception)
            {
              throw;
            }
            return false;
        }

        /// <summary>
        /// Open a read (if bReadOnly is true) or read/write (if bReadOnly is false) lock on a file with multiple retries.
        /// </summary>
        /// <param name="filePath">file path of the file to be locked.</param>
        /// <param name="bReadOnly">boolean value indicates to grant a read lock or read/write lock.</param>
        /// <returns></returns>
        public static FileStream openFileWithRetry(string filePath, bool bReadOnly)
        {
            return openFileWithRetry(filePath, bReadOnly, sFileStreamConstructingFunc);
        }

        public static FileStream openOrCreateFileWithRetry(string filePath, bool bReadOnly)
        {
            return openFileWithRetry(filePath, bReadOnly, sFileStreamConstructWithCreateIfNotExist);
        }

        /// <summary>
        /// Retries IOException, such as a sharing violation, 20 times at 100 ms. That is 21
        /// attempts and about 2 seconds at most before the last error is rethrown.
        /// </summary>
        public static T openFileWithRetry<T>(string filePath, bool bReadOnly, Func<string, FileMode, FileAccess, FileShare, T> streamOpenFunc)
           where T : FileStream
        {
            int numOfRetry = 20;
            int millisecondsRetryInterval = 100;

            FileAccess fileOpenAccess;
            FileShare acquiredFileLockType;
            // A read-only open still lets other readers in. A read/write open takes an exclusive
            // lock with FileShare.None.
            if (bReadOnly)
            {
                fileOpenAccess = FileAccess.Read;
                acquiredFileLockType = FileShare.Read;
            }
            else
            {
                fileOpenAccess = FileAccess.ReadWrite;
                acquiredFileLockType = FileShare.None;
            }

            T ret = null;
            while (true)
            {
                try
                {
                    ret = streamOpenFunc(filePath, FileMode.Open, fileOpenAccess, acquiredFileLockType);
                    break;
                }
                catch (FileNotFoundException)
                {
                    // A missing file will not appear by waiting, so it is not retried. This catch
                    // must stay before the IOException catch, because FileNotFoundException
                    // derives from IOException.
                    throw;
                }
                catch (IOException) //The file open throwing an exception, e.g. already opened in exclusive non-read mode
                {
                    if (numOfRetry-- > 0)
                    {
                        Thread.Sleep(millisecondsRetryInterval);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// create folder
        /// </summary>
        /// <param name="strFolderPath">folder name</param>
        /// <returns>if folder already exists, return true and do nothing.
        /// if successfuly create one, return true.
        /// if failed to create the folder, return false.
        /// </returns>
        public static bool createFolder(string strFolderPath)
        {

            // An existing folder counts as success without touching it.
            if (Directory.Exists(strFolderPath))
                return true;

            // i is only incremented in the catch, so this means up to 10 failed attempts with 1
            // second sleeps, about 10 seconds in total.
            int retryCount = 10;
            for (int i = 0; i < retryCount; )
            {
                try
                {
                    Directory.CreateDirectory(strFolderPath);
                    LogUtils.LogMessage("Created directory: " + strFolderPath + ".");
                    return true;
                }
                catch (Exception e)
                {
                    LogUtils.LogMessage("Was unable to create directory: " + strFolderPath + ". Retry count: " + (++i).ToString());
                    LogUtils.LogMessage(e);
                    Thread.Sleep(1000);
                }
            }
            return false;
        }

        /// <summary>
        /// A retryCount of N allows N+1 delete attempts. Only IOException is retried, and other
        /// errors such as UnauthorizedAccessException pass through at once.
        /// </summary>
        public static void deleteFileWithRetry(string filePath, int retryCount, int millisecondsRetryInterval)
        {
            while(true)
            {
                try
                {
                    // File.Delete does not throw when the file is already gone, so a missing file
                    // ends the loop as success.
                    File.Delete(filePath);
                    break;
                }
                catch (IOException) //The file delete throwing an exception, e.g. already opened by other process
                {
                    if (retryCount-- > 0)
                    {
                        Thread.Sleep(millisecondsRetryInterval);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

      /// <summary>
      /// calculate the Md5 for a specific file
      /// </summary>
      /// <param name="strFilename">the full path for the file to be calculate</param>
      /// <returns>string for MD5, if strFilename is invalid return empty string, if the file does not exist return emptystring</returns>
      public static string calculateMD5ChecksumForFile(string strFilename)
      {
         if (strFilename == null)
         {
            LogUtils.LogMessage("The 'strFilename' parameter cannot be null.");
            return string.Empty;
         }

         if (!File.Exists(strFilename))
         {
            LogUtils.LogMessage(string.Format("Filename '{0}' does not exist.", strFilename));
            return string.Empty;
         }
			byte[] hash;
			StringBuilder hashBuilder;
			string strRet;
         // FileShare.Read lets other readers keep the file open while it is hashed, but a
         // concurrent writer makes this open fail.
         using (FileStream fs = new FileStream(strFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				var md5Provider = new System.Security.Cryptography.MD5CryptoServiceProvider();

				hash = md5Provider.ComputeHash(fs);
				// MD5 yields 16 bytes, and two hex digits per byte gives 32 characters, for
				// example 0x0A becomes "0A".
				hashBuilder = new System.Text.StringBuilder(32);

				// Convert the hash bytes to a string (base 16) without hyphons. 
				foreach (byte b in hash)
				{
					hashBuilder.Append(b.ToString("X2"));
				}

				strRet = hashBuilder.ToString().ToUpper();
			}
			return strRet;
		}

      /// <summary>
      /// Delete a folder (with multiple retries)
      /// </summary>
      /// <param name="strFolderPath">folder full path</param>
      /// <param name="bRecreate">indicate if the folder needs to be recreated</param>
      /// <returns>whether the folder deletion succeeded</returns>
      public static bool dumpFolder(string strFolderPath, bool bRecreate)
      {
         int retryCount = 10;
         int i = 0;
         bool bDeleteSucceeded = false;

         while (i < retryCount)
         {
            try
            {
               if (Directory.Exists(strFolderPath))
               {
                  Directory.Delete(strFolderPath, true);
                  LogUtils.LogMessage("Dumped directory: " + strFolderPath + " and its contents.");
               }

               if (bRecreate)
               {
                  // The first time deletion succeeds, the retry counter is reset, so recreation
                  // gets its own full 10 attempts.
                  if (!bDeleteSucceeded)
                  {
                     i = 0;
                     bDeleteSucceeded = true;
                  }

                  // Keeps calling CreateDirectory until the folder is visible, because deletion
                  // may still be pending when CreateDirectory returns. There is no retry limit
                  // here.
                  do
                  {
                     Directory.CreateDirectory(strFolderPath);
                  } while (!Directory.Exists(strFolderPath));
                  LogUtils.LogMessage("Recreated directory: " + strFolderPath);
               }

               return true;
            }
            catch (Exception e)
            {
               if (bDeleteSucceeded)
               {
                  LogUtils.LogMessage("Was unable to recreate directory: " + strFolderPath + " . Retry count: " + (++i).ToString());
               }
               else
               {
                  LogUtils.LogMessage("Was unable to dump directory: " + strFolderPath + " and its contents. Retry count: " + (++i).ToString());
               }
               LogUtils.LogMessage(e);
               Thread.Sleep(1000);
            }
         }

         return false;
      }


      /// <summary>
      /// Copy Folder from strSrcFolderPath to strDestFolderPath
      /// </summary>
      /// <param name="strSrcFolderPath">source folder path</param>
      /// <param name="strDestFolderPath">destination folder path</param>
      /// <param name="bToReplace">whether replace existing files in strDestFolderPath</param>
      public static void copyFolder(string strSrcFolderPath, string strDestFolderPath, bool bToReplace)
      {
         bool bDestCreated = !Directory.Exists(strDestFolderPath);
         try
         {
            if (bToReplace && Directory.Exists(strDestFolderPath))
            {
               // The return value is ignored, so a failed dump goes on to copy into whatever is
               // left.
               dumpFolder(strDestFolderPath, true);
            }

            if (!Directory.Exists(strDestFolderPath))
            {
               Directory.CreateDirectory(strDestFolderPath);
            }

            var srcFolder = new DirectoryInfo(strSrcFolderPath);
            foreach (var subFolder in srcFolder.GetDirectories())
            {
               copyFolder(subFolder.FullName, Path.Combine(strDestFolderPath, subFolder.Name), bToReplace);
            }

            foreach (var file in srcFolder.GetFiles())
            {
               // When bToReplace is false, a file that already exists in the destination makes
               // File.Copy throw.
               File.Copy(file.FullName, Path.Combine(strDestFolderPath, file.Name), bToReplace);
            }
         }
         catch (Exception)
         {
            // This runs at every recursion level on the way out. Without bToReplace a destination
            // folder that was there before keeps its earlier files, so only a folder this call
            // created is deleted; with bToReplace its earlier files were dumped above.
            if (bToReplace || bDestCreated)
            {
               dumpFolder(strDestFolderPath, false);
            }
            throw;
         }
      }

      /// <summary>
      /// Copy a folder from strFolderPath to a unique temp folder
      /// </summary>
      /// <param name="strFolderPath">source folder path</param>
      /// <returns>path to the backup of the folder</returns>
      public static string backupFolder(string strFolderPath)
      {
         //create a backup for src folder
         string strBackupFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
         copyFolder(strFolderPath, strBackupFolder, true);
         return strBackupFolder;
      }

      /// <summary>
      /// An atomic move (or copy) from src folder to dest folder
      /// </summary>
      /// <param name="strSrcFolderPath">src folder path</param>
      /// <param name="strDestFolderPath">dest folder path</param>
      /// <param name="bToMove">bool value that indicates if this is a move operation</param>
      /// <param name="bToReplace">bool value that indicates if atomic operation replace the existing dest folder</param>
      /// <param name="actionOnDest">action to be executed on dest folder before returning</param>
      public static void atomicMoveOrCopyFolder(string strSrcFolderPath, string strDestFolderPath, bool bToMove, bool bToReplace, Action actionOnDest)
      {
         // getRelativePath(dest, src) tests whether the source lies inside the destination. Empty
         // means they are the same path, null means it is not inside, and any other value means it
         // is a descendant.
         bool isDescendant;

         //check whether the src folder is *under* the dest folder
         string relativePath = getRelativePath(strDestFolderPath, strSrcFolderPath);
         if (relativePath == string.Empty)
         {
            // nothing to do, the source is the same destination:
            return;
         }
         else
         {
            isDescendant = !string.IsNullOrEmpty(relativePath);
         }

         string strSrcBackupFolder = null;
         string strDestBackupFolder = null;

         try
         {
            //make backup for src folder
            if (bToMove || (bToReplace && isDescendant))
            {
               strSrcBackupFolder = SharedUtils.backupFolder(strSrcFolderPath);
            }

            if (Directory.Exists(strDestFolderPath))
            {
               strDestBackupFolder = SharedUtils.backupFolder(strDestFolderPath);
            }

            SharedUtils.copyFolder(string.IsNullOrEmpty(strSrcBackupFolder) ? strSrcFolderPath : strSrcBackupFolder, strDestFolderPath, bToReplace);

            // A descendant source already sits in the destination, so it is not deleted
            // separately.
            if (bToMove && !isDescendant)
            {
               SharedUtils.dumpFolder(strSrcFolderPath, false);
            }

            if (null != actionOnDest)
            {
               actionOnDest();
            }
         }

         catch (Exception)
         {
            // A descendant source is skipped here, because restoring the destination backup also
            // brings it back.
            if (!string.IsNullOrEmpty(strSrcBackupFolder) && !isDescendant)
            {
               SharedUtils.copyFolder(strSrcBackupFolder, strSrcFolderPath, true);
            }

            if (!string.IsNullOrEmpty(strDestBackupFolder))
            {
               SharedUtils.copyFolder(strDestBackupFolder, strDestFolderPath, true);
            }
            throw;
         }
         finally
         {
            // The backups are removed on success too. If a restore failed above, that backup is
            // lost once this runs.
            if (!string.IsNullOrEmpty(strSrcBackupFolder))
            {
               SharedUtils.dumpFolder(strSrcBackupFolder, false);
            }

            if (!string.IsNullOrEmpty(strDestBackupFolder))
            {
               SharedUtils.dumpFolder(strDestBackupFolder, false);
            }
         }
      }

        #region getRelativePath

        #region methods
        /// <summary>
        /// Return the path segment of 'objectPath' which is not presented in 'basePath'. 
        /// Returns null if 'objectPath' is not under 'basePath'
        /// </summary>
        /// <param name="basePath">base path</param>
        /// <param name="objectPath">object path</param>
        /// <returns>Calculated relative path.</returns>
        public static string getRelativePath(string basePath, string objectPath)
        {
            string[] baseSegments = basePath.Trim(sPathSeparators).Split(sPathSeparators);
            string[] objectSegments = objectPath.Trim(sPathSeparators).Split(sPathSeparators);

            //'objectPath' is not under 'basePath'
            if (baseSegments.Length > objectSegments.Length)
            {
                return null;
            }

            int i;
            for (i = 0; i < baseSegments.Length; i++)
            {
                if (string.Compare(baseSegments[i], objectSegments[i], StringComparison.CurrentCultureIgnoreCase) != 0)
                {
                    return null;
                }
            }
            // Equal paths skip this loop and return string.Empty, which callers use to mean "same
            // path". This is distinct from the null returned for an unrelated path.
            string ret = string.Empty;
            for (; i < objectSegments.Length; i++)
            {
                ret = Path.Combine(ret, objectSegments[i]);
            }

            return ret;
        }

        /// <summary>
        /// Check if the object path is a direct child of base path. Does not care about the file existence.
        /// </summary>
        /// <param name="basePath">The base path, it can be empty, relative or absolute.</param>
        /// <param name="objectPath">The object path used to compare with the basePath.</param>
        /// <returns>True if object path is a direct child of base path,
        /// e.g. D:\RevitServerRoot\2014\Model\ _ISChildOf_ D:\RevitServerRoot\2014\Model\Data =  true,
        /// e.g. D:\RevitServerRoot\2014\Model\ _ISChildOf_ D:\RevitServerRoot\2014\Model =  false.</returns>
        public static bool IsChildOf(string basePath, string objectPath)
        {
            if (String.IsNullOrWhiteSpace(objectPath))
            {
                return false;
            }
            // The object path is trimmed at both ends, so a trailing separator does not add an
            // empty segment.
            objectPath = objectPath.Trim(SharedUtils.sPathSeparators);

            if(String.IsNullOrWhiteSpace(basePath))
            {
                basePath = string.Empty; // To be on the safe side
                if (System.IO.Path.IsPathRooted(objectPath))
                {
                    return false; // A rooted (absolute) path is not a child of an empty base path.
                }
                // we need to make the object path absolute, that's why we add the slash at the front:
                objectPath = Path.DirectorySeparatorChar + objectPath;
            }

            // trim for neglecting incorrect '\\' at the end, e.g. D:\RevitServer\\2014\\Model and D:\RevitServer\2014\Model are treated as the same
            string[] baseSegments = basePath.Trim(sPathSeparators).Split(sPathSeparators);
            // No second trim is applied here. The object path was already trimmed, and the
            // separator prefixed above must stay.
            string[] objectSegments = objectPath.Split(sPathSeparators);

            //a direct child, extra count of one is expected
            if (objectSegments.Length != baseSegments.Length + 1)
            {
                return false;
            }
            // then make sure the base path is the sub-path of the objects
            for (int i = 0; i < baseSegments.Length; i++)
            {
                if (string.Compare(baseSegments[i], objectSegments[i], StringComparison.CurrentCultureIgnoreCase) != 0)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #endregion getRelativePath

        /// <summary>
        /// Generate .rvt file.
        /// </summary>
        /// <param name="strModelDataPath">Model data path to get most recent stream files.</param>
        /// <param name="strRvtFilePath">Target .rvt file to be generated.</param>
        /// <param name="bOverwrite">File overwriting flag.</param>
        /// <returns></returns>
        public static bool GenerateRvtFileFromModelDataFolder(string strModelDataPath, DataFormatVersion dataFormatVersion,
           string strRvtFilePath, bool bOverwrite, ModelIdentity centralIdentity, string centralModelFullPath)
      {
         //construct model data and dump them into .rvt model.
         if (File.Exists(strRvtFilePath))
         {
            if (!bOverwrite)
            {
               return false;
            }

            //overwrite
            File.Delete(strRvtFilePath);
         }

         //
         //construct model data and dump them into .rvt model.
         //
         IDictionary<string, string> dataFileMap = new Dictionary<string, string>();
         IDictionary<int, string> compoundFileMap = new Dictionary<int, string>();

         ModelDataVersionManager modelDataVersionManager = new ModelDataVersionManager(strModelDataPath, dataFormatVersion);
         // Collects the newest stream files per data file and per compound file. Failing to find
         // them returns false before any file is created.
         if (!modelDataVersionManager.GetLatestStreamFiles(ref dataFileMap, ref compoundFileMap))
         {
            return false;
         }

         if (!RvtFile.GenerateRvtFileFromModelFolder(dataFileMap, compoundFileMap,
            dataFormatVersion, strRvtFilePath))
         {
            return false;
         }


         // Update model identity in rvt file, if provided:
         if (!ReferenceEquals(centralIdentity, null) && centralIdentity.isValid())
         {
            try
            {
               ModelBasicFileInfoStream modelBasicFileInfoStream = new ModelBasicFileInfoStream(dataFormatVersion);
               BasicFileInfo info = modelBasicFileInfoStream.ReadFromRVTFile(strRvtFilePath);
               if (info != null)
               {
                  info.CentralIdentity = centralIdentity;
                  info.WorksharingState = WorksharingState.WS_CreatedLocal;
                  info.CentralPath = centralModelFullPath;
                  modelBasicFileInfoStream.WriteToRVTFile(strRvtFilePath, info);
               }
            }
            catch (Exception ex)
            {
               // The .rvt file has already been written. Throwing here leaves it on disk with its
               // original BasicFileInfo.
               LogUtils.LogMessage("Failed to update Model Identity in BasicFileInfo: ");
               LogUtils.LogMessage(ex);
               throw;
            }
         }
         return true;
      }

      /// <summary>
      /// Generate .rvt file. Different overload is used to get the data path and format version from model path.
      /// </summary>
      /// <param name="strModelPath">Model path to get data path and format version.</param>
      /// <param name="strRvtFilePath">Target .rvt file to be generated.</param>
      /// <returns></returns>
      public static bool GenerateRvtFileFromModelFolder(string strModelPath, string strRvtFilePath)
      {
         //
         //construct model data and dump them into .rvt model.
         //
         DataFormatVersion dataFormatVersion = GetModelDataFormatVersion(strModelPath);

         String modelStoragePath = ModelPathUtils.GetModelStoragePathUsingModelPath(strModelPath);

         string strModelDataPath = ModelPathUtils.GetModelDataPathUsingModelStoragePath(modelStoragePath);

         // A null identity skips the BasicFileInfo update, so centralModelFullPath is not written
         // here.
         return GenerateRvtFileFromModelDataFolder(strModelDataPath, dataFormatVersion, strRvtFilePath, true, null, strModelPath);
      }

      /// <summary>
      /// return model name refering to the revit notation from a model path
      /// Current: 'A.rvt' -> 'A'
      /// 
      /// </summary>
      /// <param name="strModelPath">model path</param>
      /// <returns>model>name refering to the revit notation</returns>
      public static string GetModelNameFromModelPath(string strModelPath)
      {
         if (string.IsNullOrEmpty(strModelPath))
         {
            return string.Empty;
         }
         string strNormalizedPath = strModelPath.Replace('/', '\\');
         int iLastDivider = strNormalizedPath.LastIndexOf('\\');
         return strNormalizedPath.Substring(iLastDivider + 1);
      }

      public static DataFormatVersion GetModelDataFormatVersion(string modelPath)
      {
         string modelStoragePath = ModelPathUtils.GetModelStoragePathUsingModelPath(modelPath);
         string modelIdentifierPath = ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(modelStoragePath);

         ModelIdentificationFile modelIdentificationFile = new ModelIdentificationFile(modelIdentifierPath);
         return modelIdentificationFile.getDataFormatVersion();
      }

      /// <summary>
      /// Find the storage name using the model name from the configuration file
      /// </summary>
      /// <param name="strModelName">model name, compared case insensitive</param>
      /// <returns>the storage name mapped to the model, or an empty string if there is none</returns>
      public static string GetStorageNameUsingModelName(string strModelName)
      {
         if (!string.IsNullOrEmpty(strModelName))
         {
            DataStorageServiceSettings dataStorageServiceSettings = new DataStorageServiceSettings();

            foreach (ModelToStorageMapEntryElement modelToStorageMapEntryElement in dataStorageServiceSettings.ModelToStorageMapEntries)
            {
               // Compares case-insensitively, and the first matching entry wins.
               if (string.Compare(strModelName, modelToStorageMapEntryElement.ModelName, true) == 0)
               {
                  return modelToStorageMapEntryElement.StorageName;
               }
            }
         }
         return string.Empty;
      }

      public static bool isPrimaryIPv6Address(string serverName)
      {
         if (string.IsNullOrEmpty(serverName))
         {
            return false;
         }

         IPAddress address;

         // Only a literal IPv6 address counts. Host names and IPv4 addresses give false.
         return IPAddress.TryParse(serverName, out address) && (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
      }

      /// <summary>
      /// Tests the host by building a net.tcp URI from it. Any parse failure gives false. A null
      /// host throws in uriString before the try block.
      /// </summary>
      public static bool isWellFormedServerName(string host)
      {
         string modelUri = uriString("net.tcp://", host);

         try
         {
            Uri uri = new Uri(modelUri);
            return true;
         }
         catch (Exception)
         {
         }

         return false;
      }

      public static string uriString(string scheme, string host)
      {
         host = host.Trim();

         if (isPrimaryIPv6Address(host) && !host.StartsWith("["))
            host = "[" + host + "]";

         return scheme.Trim() + host;
      }

		/// <summary>
		/// Opens the named mutex or creates it. If it exists but the current user lacks rights, the
		/// user is granted FullControl. Returns null when both fail.
		/// </summary>
		public static Mutex getMutexWithGivenName(string strMutexName)
		{
			Mutex mutexRet = null;

			bool bMutexNotFoundToOpen = false;
			bool bMutexFoundButAccessByCurrentUserNotVeryFull = false;
			bool bMutexSuccessfullyCreated = false;
			try
			{
				mutexRet = Mutex.OpenExisting(strMutexName);
			}
			catch (WaitHandleCannotBeOpenedException)
			{
				bMutexNotFoundToOpen = true;
			}
			// However, if the named mutex exists, but a user does not have full control permission on it,
			// OpenExisting will still throw an UnauthorizedAccessException.
			catch (UnauthorizedAccessException uae)
			{
				LogUtils.LogMessage(uae);
				// The mutex exists but cannot be opened with full access, so the permission update
				// branch below is tried.
				bMutexFoundButAccessByCurrentUserNotVeryFull = true;
			}

			if (bMutexNotFoundToOpen)
			{
				MutexSecurity mutexSecurity = new MutexSecurity();
				SecurityIdentifier localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
				MutexAccessRule mutexAccessRule = new MutexAccessRule(localSystemSid, MutexRights.FullControl, AccessControlType.Allow);
				mutexSecurity.AddAccessRule(mutexAccessRule);

				SecurityIdentifier networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
				mutexAccessRule = new MutexAccessRule(networkServiceSid, MutexRights.FullControl, AccessControlType.Allow); //We assume RevitServer app pool uses NetworkServiceSid
				mutexSecurity.AddAccessRule(mutexAccessRule);

				// Adding a rule for an account name that does not resolve throws
				// IdentityNotMappedException. That is caught so creation still goes ahead with the
				// rules added so far.
				mutexAccessRule = new MutexAccessRule(@"IIS APPPOOL\RevitServerAppPool", MutexRights.FullControl, AccessControlType.Allow); //We assume RevitServer app pool uses ApplicationPoolIdentity
				try
				{
					mutexSecurity.AddAccessRule(mutexAccessRule);
				}
				catch (IdentityNotMappedException)
				{
					LogUtils.LogMessage("We are about to create mutex: " + strMutexName + ", but we are unable to add access rule to the mutex for apppool user i.e.: IIS APPPOOL\\RevitServerAppPool");
				}

				string currentUser = Environment.UserDomainName + @"\" + Environment.UserName;
				mutexAccessRule = new MutexAccessRule(currentUser, MutexRights.FullControl, AccessControlType.Allow);
				try
				{
					mutexSecurity.AddAccessRule(mutexAccessRule);
				}
				catch (IdentityNotMappedException)
				{
					LogUtils.LogMessage("We are about to create mutex: " + strMutexName + ", but we are unable to add access rule to the mutex for current user i.e.: " + currentUser);
				}
				// createdNew is false when another process created the name between OpenExisting
				// and this call. The mutex is still opened and returned, with that process's ACL.
				mutexRet = new Mutex(false, strMutexName, out bMutexSuccessfullyCreated, mutexSecurity);
				// Ownership is not taken here: initiallyOwned is false, so callers must WaitOne
				// themselves.
				if (!bMutexSuccessfullyCreated)
				{
					LogUtils.LogMessage("ERROR: Unable to create the mutex with name: " + strMutexName + " Current user is: " + currentUser);
				}
				else
				{
					LogUtils.LogMessage("Successfully created mutex with name: " + strMutexName + " Current user is: " + currentUser);
				}
			}
			else if (bMutexFoundButAccessByCurrentUserNotVeryFull)
			{
				string currentUser = Environment.UserDomainName + @"\" + Environment.UserName;
				try
				{
					// open the mutex with read permission, in order to read the ACL,
					// and write permission, in order to update it.
					mutexRet = Mutex.OpenExisting(strMutexName, MutexRights.ReadPermissions | MutexRights.ChangePermissions);

					MutexSecurity mutexSecurity = mutexRet.GetAccessControl();
					MutexAccessRule mutexAccessRule = new MutexAccessRule(currentUser, MutexRights.FullControl, AccessControlType.Allow);
					try
					{
						mutexSecurity.AddAccessRule(mutexAccessRule);
					}
					catch (IdentityNotMappedException)
					{
						LogUtils.LogMessage("Unable to add access rule to mutex with name: " + strMutexName + " for current user i.e.: " + currentUser);
						// Rethrown, because this branch has no other rule to add. Only
						// UnauthorizedAccessException is caught below, so this one escapes to the
						// caller.
						throw;
					}
					mutexRet.SetAccessControl(mutexSecurity);
					LogUtils.LogMessage("Updated mutex security for mutex with name: " + strMutexName + " Added access permissions for current user: " + currentUser);
					// regain current user has ownership of the mutex with desired access/mutex rights:
					mutexRet = Mutex.OpenExisting(strMutexName);
				}
				catch (UnauthorizedAccessException uae)
				{
					LogUtils.LogMessage("Unable to change permissions for mutex with name: " + strMutexName + " Current user is: " + currentUser);
					LogUtils.LogMessage(uae);
				}
			}
			return mutexRet;
		}

		/// <summary>
		/// Determines if the current process is the Revit client process
		/// </summary>
		/// <returns>boolean</returns>
		/// <remarks>The result is evaluated and cached on the first call to the method</remarks>
		internal static bool isCurrentProcessNameRevit()
      {
			// The name is cached for the process lifetime. An empty string means it has not been
			// read yet.
			if (string.IsNullOrEmpty(CurrentProcessName))
			{
				CurrentProcessName = Process.GetCurrentProcess().ProcessName;
			}
          
			if (CurrentProcessName.Equals("Revit", StringComparison.InvariantCultureIgnoreCase))
			{
				return true;
			}
			return false;
		}

      /// <summary>
      /// Resolve host name, taking into account aliases, for 2 host names and compare to be the same server
      /// </summary>
      /// <param name="leftHostName"></param>
      /// <param name="rightHostName"></param>
      /// <returns></returns>
      public static bool areSameHost(string leftHostName, string rightHostName)
      {
         if (string.IsNullOrEmpty(leftHostName) || string.IsNullOrEmpty(rightHostName))
         {
            return false;
         }
         // Same strings, ignoring case, match without a DNS lookup. A null or empty name never
         // matches.
         if (leftHostName.Equals(rightHostName, StringComparison.CurrentCultureIgnoreCase))
         {
            return true;
         }

         // try to get DNS name from the host name or IP address:
         // We pass the load to DNS to resolve the aliases.
         string actualHostName = null;
         try
         {
            actualHostName = Dns.GetHostEntry(leftHostName).HostName;
         }
         catch (Exception exc)
         {
            LogUtils.LogMessage(string.Format("Failed to resolve DNS name for {0}: {1}", leftHostName, exc.Message));
            actualHostName = leftHostName;
         }

         string expectedHostName = null;
         try
         {
            expectedHostName = Dns.GetHostEntry(rightHostName).HostName;
         }
         catch (Exception exc)
         {
            LogUtils.LogMessage(string.Format("Failed to resolve DNS name for {0}: {1}", rightHostName, exc.Message));
            expectedHostName = rightHostName;
         }
         return actualHostName.Equals(expectedHostName, StringComparison.CurrentCultureIgnoreCase);
      }
   }
}
