using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Settings;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
   /// <summary>
   /// ModelPathUtils class provides helper methods to manipulate paths to data streams.
   /// </summary>
   public static class ModelPathUtils
   {
      /// <summary>
      /// Returns default data storage path.
      /// </summary>
      /// <returns>Default data storage path.</returns>
      public static String GetDefaultStoragePath()
      {
         DataStorageServiceSettings dsServiceSettings = new DataStorageServiceSettings();
         return dsServiceSettings.DefaultStoragePath;
      }

      /// <summary>
      /// <para>
      /// Given a part of a path including root folder, returns full path to folder dedicated to store model folder.
      /// </para>
      /// <para>
      /// Example; 
      /// "ProjectFolder\\" --> "<Default_Storage_path>\\ProjectFolder"
      /// </para>
      /// </summary>
      /// <param name="strFolderPath">Path to the folder.</param>
      /// <returns>model storage path related to the given model.</returns>
      public static String GetFolderStoragePathUsingFolderPath(String strFolderPath)
      {
         return GetModelStoragePathUsingModelPath(strFolderPath).TrimEnd(Path.DirectorySeparatorChar);
      }

      /// <summary>
      /// The folder length left over from the 260-character path budget, plus the model name and
      /// the ".rvt" extension.
      /// </summary>
      public static int GetMaxModelPathLength()
      {
         int defaultStoragePathLength;
         int foldersLength;
         int modelNameLength;
         int modelExtensionLength;
         int modelFilesLength;
         ModelPathUtils.GetMaxPathLengths(out defaultStoragePathLength, out foldersLength, out modelNameLength, out modelExtensionLength, out modelFilesLength);

         return foldersLength + modelNameLength + modelExtensionLength;
      }

      public static void GetMaxPathLengths(out int defaultStoragePathLength, out int foldersLength, out int modelNameLength, out int modelExtensionLength, out int modelFilesLength)
      {
         defaultStoragePathLength = ModelPathUtils.GetDefaultStoragePath().Length;
         modelNameLength = 40;
         modelExtensionLength = ".rvt".Length;
         modelFilesLength = 67;
         
         // Example: with a 20-character storage path, 260 - (20 + 40 + 4 + 67) = 129 characters
         // remain for folders. A long storage path can push this below zero.
         foldersLength = 260 - (defaultStoragePathLength + modelNameLength + modelExtensionLength + modelFilesLength);
      }

      /// <summary>
      /// Given a part of a path path (including the model name), returns physical path to the streams folder (inside the folder dedicated for the model).
      /// </summary>
      /// <param name="strModelPath">Path to the model.</param>
      /// <returns>NDS data path related to the given model.</returns>
      public static String GetModelDataPathUsingModelPath(String strModelPath)
      {
         return GetModelDataPathUsingModelStoragePath(GetModelStoragePathUsingModelPath(strModelPath));
      }

      /// <summary>
      /// Within the folder dedicated for a model, returns the physical path to the streams folder.
      /// </summary>
      /// <param name="strModelStoragePath">Path to the model data.</param>
      /// <returns>Data path which point to the Data folder inside the model storage.</returns>
      public static String GetModelDataPathUsingModelStoragePath(String strModelStoragePath)
      {
         String modelDataPath = strModelStoragePath;

         if (!String.IsNullOrEmpty(strModelStoragePath))
         {
            modelDataPath = Path.Combine(strModelStoragePath, "Data");
         }
         return modelDataPath;
      }

      /// <summary>
      /// Gets the model name and the subfolder path from the full model data file path.
      /// </summary>
      /// <param name="strModelPath">The full model data path. (<drive>:\<default storage location>\<Subfolder>\<Model folder>\Data\<Stream file path>).</param>
      /// <param name="strSubFolderPath">Returning subfolder path from the default storage location. (<Subfolder>\<Model folder>).</param>
      /// <returns>Model name with extension.</returns>
      /// <example>
      /// Model.rvt
      /// </example>
      public static String GetModelNameAndSubfolderPathFromModelDataPath(String strModelPath, out String strSubFolderPath)
      {
         // Expects a path of the form <storage>\<sub>\<model>\Data\...; forward slashes are
         // normalized first.
         strSubFolderPath = String.Empty;

         if (string.IsNullOrEmpty(strModelPath))
         {
            return String.Empty;
         }

         String strModelData = strModelPath.Replace('/', '\\');

         String strModelDataFolderString = '\\' + "Data";

         // Point to the Data folder
         int modelDataFolderPtr = strModelData.LastIndexOf(strModelDataFolderString);
         // Point to the Model folder
         int modelFolderPtr = modelDataFolderPtr - 1;
         // Finds the backslash that starts the model folder's name. Example: in
         // "C:\S\P\M.rvt\Data\x", the "\Data" match puts modelFolderPtr on 't', and the name found
         // is "M.rvt".
         int modelFolderSeparatorPtr = strModelData.LastIndexOf('\\', modelFolderPtr, modelFolderPtr) + 1;
         int modelNameLength = modelFolderPtr - modelFolderSeparatorPtr + 1;

         // Get subfolder
         String strDefaultStoragePath = GetDefaultStoragePath();
         int defaultStoragePathLength = strDefaultStoragePath.Length;

         // subFolderPtr is the index just past the storage root. When it equals the model folder's
         // start, the model sits directly under the root and the subfolder stays empty.
         int subFolderPtr = -1;
         // if the default storage path folder has the last slash, just eat it.
         if (strDefaultStoragePath.LastIndexOf('\\') == defaultStoragePathLength - 1)
         {
            subFolderPtr = defaultStoragePathLength;
         }
         else
         {
            subFolderPtr = defaultStoragePathLength + 1;
         }

         // Set the output parameter for the subfolder path
         if (subFolderPtr != modelFolderSeparatorPtr)
         {
            // The length subtracts one more so that the separator before the model folder is left
            // out.
            strSubFolderPath = strModelData.Substring(subFolderPtr, modelFolderSeparatorPtr - subFolderPtr - 1);
         }
         return strModelData.Substring(modelFolderSeparatorPtr, modelNameLength);
      }

      /// <summary>
      /// <para>
      /// Given a portion of a model path, returns portion of the path which represents model's folder.
      /// The path is physical and direct link which is pointing to the storage where model is saved.
      /// </para>
      /// <para>
      /// Example;
      /// Model.rvt --> <Default_Storage_path>\Model.rvt
      /// </para>
      /// </summary>
      /// <param name="strModelName">Model name including extension.</param>
      /// <returns>Model path related to the model name. </returns>
      public static String GetModelPathUsingModelName(String strModelName)
      {
         String strModelPath = String.Empty;
         // An empty storage name falls back to the default storage path. A name that matches no
         // configured storage gives an empty base, so the result becomes just "\" + model name.
         String strModelStorageName = SharedUtils.GetStorageNameUsingModelName(strModelName);
         if (String.IsNullOrEmpty(strModelStorageName))
         {
            DataStorageServiceSettings dsServiceSettings = new DataStorageServiceSettings();
            
            // set strModelPath as default model storage path
            strModelPath = dsServiceSettings.DefaultStoragePath;
         }
         else
         {
            strModelPath = GetStoragePathUsingStorageName(strModelStorageName);
         }
         strModelPath += Path.DirectorySeparatorChar + strModelName;
         return strModelPath;
      }

      /// <summary>
      /// Given a portion of a path representing a model path, returns physical path of the folder in which the model is saved.
      /// </summary>
      /// <param name="strModelPath">Model path (example; Project_1\Model_1.rvt" where storage is "C:\ModelStorage\").</param>
      /// <returns>Whole path to the folder where model is saved (example, C:\ModelStorage\Project_1\Model_1.rvt).</returns>
      public static String GetModelStoragePathUsingModelPath(String strModelPath)
      {
         String strModelStoragePath = String.Empty;
         DataStorageServiceSettings dsServiceSettings = new DataStorageServiceSettings();
         String strModelPathAdjusted = strModelPath.Replace('/', '\\');
         // set strModelStoragePath as default model storage path
         strModelStoragePath = Path.Combine(dsServiceSettings.DefaultStoragePath, strModelPathAdjusted);

         if (!IsPathWithinFolder(dsServiceSettings.DefaultStoragePath, strModelStoragePath))
         {
            throw new System.ArgumentException("Model path is outside the storage folder.", "strModelPath");
         }

         return strModelStoragePath;
      }

      /// <summary>
      /// Both paths are made absolute and lose their trailing separators before the comparison.
      /// Matching on base + separator stops "C:\Store2" from counting as inside "C:\Store".
      /// </summary>
      private static bool IsPathWithinFolder(String strBasePath, String strPath)
      {
         char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
         String fullBase = String.IsNullOrEmpty(strBasePath) ? Directory.GetCurrentDirectory() : Path.GetFullPath(strBasePath);
         fullBase = fullBase.TrimEnd(separators);
         String fullPath = Path.GetFullPath(String.IsNullOrEmpty(strPath) ? "." : strPath).TrimEnd(separators);
         return fullPath.Equals(fullBase, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Returns physical path to a storage folder which is using supplied name.
      /// </summary>
      /// <param name="strStorageName">Unique name of a folder defined in NDS Settings.</param>
      /// <returns>Path to a storage folder (example, "C:\ModelStorage\").</returns>
      public static String GetStoragePathUsingStorageName(String strStorageName)
      {
         if (!String.IsNullOrEmpty(strStorageName))
         {
            DataStorageServiceSettings dsServiceSettings = new DataStorageServiceSettings();
            foreach (DiskStorageElement diskStorage in dsServiceSettings.DiskStorages)
            {
               // Storage names are compared case-insensitively, and the first match wins.
               if (String.Compare(strStorageName, diskStorage.StorageName, true) == 0)
                  return diskStorage.StoragePath;
            }
         }
         return String.Empty;
      }

      /// <summary>
      /// Returns the model name (the last path part with the .rvt extension) found in the given model data file path.
      /// </summary>
      /// <param name="modelDataFilePath">Path to a model data file.</param>
      /// <returns>Model name with extension, or an empty string if none was found.</returns>
      public static string GetModelNameFromModelDataFilePath(string modelDataFilePath)
      {
         String modelFullPath = string.Empty;
         if (!string.IsNullOrEmpty(modelDataFilePath))
         {
            char[] separator = new char[] { Path.DirectorySeparatorChar };
            string normalized = modelDataFilePath.Trim().Replace('/', '\\');
            // The split uses only the platform separator after slashes are replaced with
            // backslashes. It therefore relies on the separator being a backslash.
            System.Array pathPartsInReverseOrder = normalized.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            // The search runs from the end, so the innermost ".rvt" part is returned when several
            // parts have that extension.
            Array.Reverse(pathPartsInReverseOrder);
            foreach (string pathPart in pathPartsInReverseOrder)
            {
               if (Path.GetExtension(pathPart).Equals(".rvt", StringComparison.InvariantCultureIgnoreCase))
               {
                  modelFullPath = pathPart;
                  break;
               }
            }
         }

         return modelFullPath;
      }

      /// <summary>
      /// Gets model identity file path using model path.
      /// </summary>
      /// <param name="strModelPath">Path to the model.</param>
      /// <returns>Path where the model identity file is saved.</returns>
      public static String GetModelIdentificationFilePathUsingModelPath(String strModelPath)
      {
         String strModelStoragePath = GetModelStoragePathUsingModelPath(strModelPath);

         return GetModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath);
      }
      
      /// <summary>
      /// Gets model identity file path using model storage path.
      /// </summary>
      /// <param name="strModelStoragePath">Path to the model.</param>
      /// <returns>Path where the model identity file is saved.</returns>
      public static String GetModelIdentificationFilePathUsingModelStoragePath(String strModelStoragePath)
      {
         return Path.Combine(strModelStoragePath, "Model.rvt");
      }

      /// <summary>
      /// Gets the model identity from the stream.
      /// </summary>
      /// <param name="strRelativeStreamPathWithModelIdentiy">The path in the server's storage which belongs to this stream.</param>
      /// <returns>Model identity.</returns>
      public static ModelIdentity GetModelIdentityFromRelativeStreamPathWithModelIdentity(String strRelativeStreamPathWithModelIdentiy)
      {
         if (String.IsNullOrEmpty(strRelativeStreamPathWithModelIdentiy) ||
             strRelativeStreamPathWithModelIdentiy.IndexOfAny(new char[] { '\\', '/' }) < 0)
         {
            return ModelIdentity.InvalidModelIdentity;
         }

         // Doubled backslashes are collapsed so that the first segment is the identity even when
         // the input had repeated separators.
         String modifiedPath = strRelativeStreamPathWithModelIdentiy.Replace('/', '\\').Replace("\\\\", "\\");

         String modelIdentity = modifiedPath.Substring(0, modifiedPath.IndexOf("\\"));

         try
         {
            // The first segment must parse as a GUID. Anything else gives InvalidModelIdentity
            // instead of throwing.
            return new ModelIdentity(new GUIDValue(new Guid(modelIdentity)));

         }
         catch (Exception)
         {
            return ModelIdentity.InvalidModelIdentity;
         }
      }

      /// <summary>
      /// Given a path to a stream, returns a relative path to it including its parent folder in the path.
      /// </summary>
      /// <param name="strStreamStoragePathWithModelIdentity">Path to a stream.</param>
      /// <returns>Relative path including the parent folder.</returns>
      public static String GetRelativeStreamPathWithModelIdentityFromStreamStoragePathWithModelIdentity(String strStreamStoragePathWithModelIdentity)
      {
         String fileName = Path.GetFileName(strStreamStoragePathWithModelIdentity);

         String parentFolder = Path.GetDirectoryName(strStreamStoragePathWithModelIdentity);

         // The last part is 'Data' or 'Permissions' suffix
         int lastIndex = parentFolder.LastIndexOf("\\");
         parentFolder = parentFolder.Substring(0, lastIndex);

         int modelIdentityIndex = parentFolder.LastIndexOf("\\");

         parentFolder = parentFolder.Substring(modelIdentityIndex + 1);

         return Path.Combine(parentFolder, fileName);
      }

      /// <summary>
      /// Gets the server model path given a relative server path.
      /// </summary>
      /// <param name="strRelativeStreamPathWithModelIdentiy">The string with model identity.</param>
      /// <returns>The server path.</returns>
      public static String GetStreamStoragePathWithModelIdentityFromRelativeStreamPathWithModelIdentity(String strRelativeStreamPathWithModelIdentiy)
      {
         if (String.IsNullOrEmpty(strRelativeStreamPathWithModelIdentiy))
             return String.Empty;

         // An invalid identity gives an empty string, which the check below rejects. The identity
         // path is resolved under the default storage.
         ModelIdentity identity = GetModelIdentityFromRelativeStreamPathWithModelIdentity(strRelativeStreamPathWithModelIdentiy);
         string modelidentity = identity.isValid() ? identity.IdentityGUID.GUID.ToString() : String.Empty;

         String storagePath = Path.GetFileName(strRelativeStreamPathWithModelIdentiy);

         if (String.IsNullOrEmpty(modelidentity) ||
             String.IsNullOrEmpty(storagePath))
         {
            return String.Empty;
         }

         // Streams whose file name contains "ElementPermissions" go to the permissions folder. All
         // other streams go to the Data folder.
         if (storagePath.Contains("ElementPermissions"))
         {
            return Path.Combine(Path.Combine(GetModelStoragePathUsingModelPath(modelidentity), SharedUtils.ModelPermissionsFolderName()), storagePath);
         }

         return Path.Combine(GetModelDataPathUsingModelPath(modelidentity), storagePath);
      }

      public static string GetModelStoragePathUsingModelIdentity(ModelIdentity modelIdentity)
      {
         DataStorageServiceSettings dsServiceSettings = new DataStorageServiceSettings();
         return Path.Combine(dsServiceSettings.DefaultStoragePath, modelIdentity.IdentityGUID.GUID.ToString());
      }

      public static string GetRelativeStreamPathWithModelIdentityFromModelIdentityAndStreamFileName(ModelIdentity modelIdentity, String fileName)
      {
         return Path.Combine(modelIdentity.IdentityGUID.GUID.ToString(), fileName);
      }

      /// <summary>
      /// Gets server path from a given relative (to a server root) path of a stream and model path.
      /// </summary>
      /// <param name="strRelativeStreamPathWithModelIdentiy">The relative path.</param>
      /// <param name="strModelPath">The model path.</param>
      /// <returns>The server path.</returns>
      public static String GetStreamStoragePathFromRelativeStreamPathWithModelIdentiyAndModelPath(String strRelativeStreamPathWithModelIdentiy, String strModelPath)
      {
         if (String.IsNullOrEmpty(strRelativeStreamPathWithModelIdentiy) ||
             strRelativeStreamPathWithModelIdentiy.IndexOf("\\") < 0 ||
             String.IsNullOrEmpty(strModelPath))
         {
            return String.Empty;
         }

         String modifiedPath = strRelativeStreamPathWithModelIdentiy.Replace('/', '\\').Replace("\\\\", "\\");

         String storagePath = Path.GetFileName(modifiedPath);

         if (String.IsNullOrEmpty(strModelPath) ||
             String.IsNullOrEmpty(storagePath))
         {
            return String.Empty;
         }

         if (storagePath.Contains("ElementPermissions"))
         {
            return Path.Combine(Path.Combine(GetModelStoragePathUsingModelPath(strModelPath), SharedUtils.ModelPermissionsFolderName()), storagePath);
         }

         return Path.Combine(GetModelDataPathUsingModelPath(strModelPath), storagePath);
      }

      /// <summary>
      /// Obtain the list of cached model data folders that are locally cached.
      /// </summary>
      /// <param name="cachedModelDataFolderList">The output list of locally cached model data folders.</param>
      /// <returns>True if the cached model data folders were found, false otherwise.</returns>
      public static bool GetListOfCachedModelDataFolders(out ArrayList cachedModelDataFolderList, String localCachePath)
      {
         cachedModelDataFolderList = null;

         try
         {
            cachedModelDataFolderList = new ArrayList();
            if (!Directory.Exists(localCachePath))
               return false;

            char[] charsToTrim = {Path.DirectorySeparatorChar};
            List<string> directoryList = GetDirectoriesRecursively(localCachePath);
            foreach (string directory in directoryList)
            {
               string trimmedDirectory = directory.TrimEnd(charsToTrim);

               // The Contains check compares against the bare folder path, but the list holds the
               // "...\Data" path. Duplicates are therefore not detected by it.
               if (IsCachedModelFolder(trimmedDirectory) && !cachedModelDataFolderList.Contains(trimmedDirectory))
               {
                  cachedModelDataFolderList.Add(GetModelDataPathUsingModelStoragePath(trimmedDirectory));
               }
            }
         }
         catch (Exception)
         {
            // Any failure, including one while walking the tree, makes the result null and returns
            // false.
            cachedModelDataFolderList = null;
            return false;
         }
         return true;
      }

      public static string GetElementStreamName()
      {
         ModelDataStreamIdentifier elementStream = new ModelDataStreamIdentifier(ModelDataStreamType.mdstElementStream);
         return elementStream.DataName;
      }

      /// <summary>
      /// Returns every subdirectory below strDir, but not strDir itself, walked with an explicit
      /// stack so deep trees cannot overflow the call stack. The order is not sorted. Any access
      /// error stops the whole walk and is rethrown.
      /// </summary>
      public static List< String > GetDirectoriesRecursively( string strDir )
      {
         List<String> directoryArray = new List<String>();
         // iterative approach
         Stack<String> toProcess = new Stack<String>();
         toProcess.Push(strDir);
         while( toProcess.Count > 0 )
         {
            String directory = toProcess.Pop();
            try
            {
               directoryArray.AddRange(Directory.GetDirectories(directory));
               foreach( String d in Directory.GetDirectories(directory) )
               {
                  toProcess.Push(d);
               }
            }
            catch ( System.Exception e )
            {
               LogUtils.LogMessage(e);
               throw;
            }
         }
         
         return directoryArray;
      }

      /// <summary>
      /// A folder counts as a cached model when its last name part parses as a GUID.
      /// </summary>
      public static bool IsCachedModelFolder(string strDir)
      {
         try
         {
            DirectoryInfo dirInfo = new DirectoryInfo(strDir);
            String modelName = dirInfo.Name;
            new Guid(modelName);
         }
         catch (Exception)
         {
            return false;
         }
         return true;
      }

      public static string GetUserVisibleFullPathFromModelPath(ModelPath modelPath)
      {
         return String.Format("{0}{1}{2}{3}", "RSN://", modelPath.CentralServer, Path.AltDirectorySeparatorChar, modelPath.RelativePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
      }

      public static void ServerNameAndPath(string path, out string serverName, out string relativePath)
      {
         serverName = null;
         relativePath = path;

         path = path.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
         if (path.StartsWith("RSN://"))
         {
            path = path.Substring("RSN://".Length);
            
            int index = path.IndexOf(Path.AltDirectorySeparatorChar);
            if ( (String.IsNullOrWhiteSpace(path)) || (index < 1) )
            {
               throw new System.ArgumentException("Path starts with RSN:// but is malformed.");
            }

            serverName = path.Substring(0, index);
            relativePath = path.Substring(index + 1);
         }
      }
   }
}
