/*
 * Scans a model's data folder to find the newest "<name>.<major>.dat" file for each non-element
 * stream and the "<number>_<count>.rws" file with the lowest count for each element stream number,
 * and queues every superseded copy for deletion. Initialize builds this shared state through
 * DetermineNonElementStream and DetermineElementStream and can validate it with CheckSanity.
 * DeleteOldStreamFiles and GetLatestStreamFiles call Initialize lazily, then either delete the
 * queued files or report the kept ones. The data format version given at construction decides
 * which range of non-element stream types is expected.
 */
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.VersionManager
{
    public class ModelDataVersionManager
    {
        private string mModelDataPath;
        private DataFormatVersion mDataFormatVersion;
        /// <summary>
        /// This is the highest non-element stream type expected for this format. Initialize and
        /// CheckSanity walk every stream type from mdstGlobalData up to and including it.
        /// </summary>
        public ModelDataStreamType LastModelDataStreamType
        {
            get { return mLastModelDataStreamType; }
        }
        /// <summary>
        /// Only a successful Initialize sets this. Once it is true, later calls reuse the scanned
        /// state instead of rescanning, so files added afterwards are not seen.
        /// </summary>
        private bool mIsInitialized;
        /// <summary>
        /// Keyed by stream data name, each entry holds the highest major version found. The
        /// following list collects superseded and minor-versioned .dat file names.
        /// </summary>
        private IDictionary<String, NonElemStreamVersionAndFileNamePair> mNonElementStreamLatestVersionDict;
        private ICollection<String> mNonElementStreamFileNamesToDelete;
        /// <summary>
        /// Keyed by element stream number, each entry holds the lowest element count found. The
        /// following list collects the other .rws files for the same numbers.
        /// </summary>
        private IDictionary<int, ElemStreamElementCountAndFileNamePair> mElementStreamLatestVersionDict;
        private ICollection<String> mElementStreamFileNamesToDelete;

        /// <summary>
        /// Any exception, whether from resolving the storage path, scanning or deleting a file, is
        /// logged and not rethrown, so callers get no signal that the purge failed.
        /// </summary>
        public static void PurgeOldDataVersions(string strModelPath, string userName)
        {
            try
            {
                LogUtils.LogMessage("Begin to PurgeOldDataVersions to model: " + strModelPath);

                string strModelStorage = ModelPathUtils.GetModelStoragePathUsingModelPath(strModelPath);
                ModelDataVersionManager versionMgr = new ModelDataVersionManager(strModelStorage);
                versionMgr.DeleteOldStreamFiles();

                LogUtils.LogMessage("End to PurgeOldDataVersions to model: " + strModelPath);
            }
            catch (Exception ex)
            {
                LogUtils.LogMessage(ex);
            }
        }

        /// <summary>
        /// Derives both the data folder and the format version from the model storage path, then
        /// delegates to the main constructor.
        /// </summary>
        public ModelDataVersionManager(string strModelStoragePath)
            : this(ModelPathUtils.GetModelDataPathUsingModelStoragePath(strModelStoragePath), ModelIdentificationFile.DataFormatVersionFromModelStoragePath(strModelStoragePath))
        {
        }

        public ModelDataVersionManager(string modelDataPath, DataFormatVersion formatVersion)
        {
            mModelDataPath = modelDataPath;
            mDataFormatVersion = formatVersion;

            mIsInitialized = false;

            // Selects the last expected stream type, so older formats require fewer streams. The
            // default case covers any format not listed by expecting streams up to
            // mdstProjectInformation.
            switch (mDataFormatVersion)
            {
                case DataFormatVersion.PreWIP:
                    mLastModelDataStreamType = ModelDataStreamType.mdstBasicFileInfo;
                    break;
                case DataFormatVersion.dfvUseProjectLocation:
                case DataFormatVersion.DAT_148:
                    mLastModelDataStreamType = ModelDataStreamType.mdstTransmissionData;
                    break;
                case DataFormatVersion.dfvDifferentialSynchronization:
                    mLastModelDataStreamType = ModelDataStreamType.mdstProjectInformation;
                    break;
                default:
                    mLastModelDataStreamType = ModelDataStreamType.mdstProjectInformation;
                    break;
            }
        }

        /// <summary>
        /// A value of -1 means no element stream has been recorded; otherwise this holds the
        /// highest stream number seen.
        /// </summary>
        private int mLatestElementStreamNum = -1;
        /// <summary>
        /// Field initializers run before the constructor body, so the constructor's switch always
        /// replaces this value.
        /// </summary>
        private ModelDataStreamType mLastModelDataStreamType = ModelDataStreamType.mdstProjectInformation;

        /// <summary>
        /// Rebuilds every collection on each call, so calling it again rescans the folder from
        /// scratch. It throws DirectoryNotFoundException for a null, empty or missing data path.
        /// With checkSanity set, CheckSanity reports missing streams by throwing
        /// FileNotFoundException rather than by returning false.
        /// </summary>
        public bool Initialize(bool checkSanity)
        {
            mIsInitialized = false;

            if (String.IsNullOrEmpty(mModelDataPath) || !Directory.Exists(mModelDataPath))
            {
                throw new System.IO.DirectoryNotFoundException("Not found " + mModelDataPath);
            }

            mNonElementStreamLatestVersionDict = new Dictionary<String, NonElemStreamVersionAndFileNamePair>();
            mNonElementStreamFileNamesToDelete = new List<String>();
            mElementStreamLatestVersionDict = new Dictionary<int, ElemStreamElementCountAndFileNamePair>();
            mElementStreamFileNamesToDelete = new List<String>();
            mLatestElementStreamNum = -1;

            ModelDataStreamType nonElemStreamType = ModelDataStreamType.mdstGlobalData;
            // Advances by incrementing the enum, so this relies on the stream types from
            // mdstGlobalData to the last type having consecutive values.
            while (nonElemStreamType <= mLastModelDataStreamType)
            {
                ModelDataStreamIdentifier nonElemStreamId = new ModelDataStreamIdentifier(nonElemStreamType);
                String nonElemStreamDataName = nonElemStreamId.DataName;
                String strSearchStringByName = nonElemStreamDataName + ".*.dat";

                // A search pattern whose extension has exactly three characters also matches
                // longer extensions that begin with it, such as ".data". The exact extension test
                // below removes those files.
                String[] nonElemStreamFiles = Directory.GetFiles(mModelDataPath, strSearchStringByName);
                foreach (String nonElemStreamFullPath in nonElemStreamFiles)
                {
                    if (Path.GetExtension(nonElemStreamFullPath).ToLowerInvariant() != ".dat")
                    {
                        continue;
                    }

                    String nonElemStreamFileName = Path.GetFileName(nonElemStreamFullPath);
                    DetermineNonElementStream(nonElemStreamDataName, nonElemStreamFileName);
                }

                ++nonElemStreamType;
            }

            String elemStreamSearchString = "*.rws";
            // Same three-character pattern behaviour as for the .dat files, which is why the exact
            // ".rws" test follows.
            String[] elemStreamFiles = Directory.GetFiles(mModelDataPath, elemStreamSearchString);
            foreach (String elemStreamFullPath in elemStreamFiles)
            {
                if (Path.GetExtension(elemStreamFullPath).ToLowerInvariant() != ".rws")
                {
                    continue;
                }

                String elemStreamFileName = Path.GetFileName(elemStreamFullPath);
                DetermineElementStream(elemStreamFileName);
            }

            // When no sanity check is requested, the state counts as initialized whatever the scan
            // found, even if no streams were found.
            bool isInitialized = !checkSanity || CheckSanity();
            mIsInitialized = isInitialized;
            return isInitialized;
        }

        /// <summary>
        /// Delete unneccessary streams.
        /// </summary>
        public void DeleteOldStreamFiles()
        {
            try
            {
                // Any failure to initialize ends the call without deleting anything. This includes
                // a missing folder and the exceptions CheckSanity throws.
                if (!mIsInitialized)
                {
                    if (!Initialize(true))
                    {
                        return;
                    }
                }
            }
            catch (Exception)
            {
                return;
            }

            if (mNonElementStreamFileNamesToDelete != null && mNonElementStreamFileNamesToDelete.Count > 0)
            {
                foreach (String oldNonElemStreamFileName in mNonElementStreamFileNamesToDelete)
                {
                    String fullPath = Path.Combine(mModelDataPath, oldNonElemStreamFileName);
                    File.Delete(fullPath);
                }
            }

            if (mElementStreamFileNamesToDelete != null && mElementStreamFileNamesToDelete.Count > 0)
            {
                foreach (String oldElemStreamFileName in mElementStreamFileNamesToDelete)
                {
                    String fullPath = Path.Combine(mModelDataPath, oldElemStreamFileName);
                    File.Delete(fullPath);
                }
            }

            // Deletes element streams with zero elements, except the highest-numbered one, which
            // is kept even when empty. Their dictionary entries stay in place, and
            // GetLatestStreamFiles skips them by the same rule.
            if (ServerDebugMode.IsEliminateElementStreamWithZeroElementEnabled())
            {
                foreach (int elemStreamNum in mElementStreamLatestVersionDict.Keys)
                {
                    if (mElementStreamLatestVersionDict[elemStreamNum].ElementCount <= 0 && elemStreamNum != mLatestElementStreamNum)
                    {
                        String oldElemStreamFileName = mElementStreamLatestVersionDict[elemStreamNum].StreamFileName;
                        String fullPath = Path.Combine(mModelDataPath, oldElemStreamFileName);
                        File.Delete(fullPath);
                    }
                }
            }

            // Also delete orphaned "*.chk" files, which might be caused by crashes.
            String chkFilterString = "*.chk";
            String[] allChkFiles = Directory.GetFiles(mModelDataPath, chkFilterString);
            foreach (String chkFull in allChkFiles)
            {
                // Same exact-extension check as in Initialize, so files such as ".chkx" are not
                // deleted.
                if (Path.GetExtension(chkFull).ToLowerInvariant() != ".chk")
                {
                    continue;
                }

                File.Delete(chkFull);
            }
        }

        /// <summary>
        /// Runs the sanity check if this call triggers initialization.
        /// </summary>
        public bool GetLatestStreamFiles(ref IDictionary<String, String> nonElemStreamFiles, ref IDictionary<int, String> elemStreamFiles)
        {
            return GetLatestStreamFiles(ref nonElemStreamFiles, ref elemStreamFiles, true);
        }

        /// <summary>
        /// Unlike DeleteOldStreamFiles, exceptions from initialization reach the caller. The caller
        /// supplies both dictionaries, and Add throws ArgumentException if a key is already
        /// present. checkSanity only has an effect when this call triggers Initialize.
        /// </summary>
        public bool GetLatestStreamFiles(ref IDictionary<String, String> nonElemStreamFiles, ref IDictionary<int, String> elemStreamFiles, bool checkSanity)
        {
            try
            {
                if (!mIsInitialized)
                {
                    if (!Initialize(checkSanity))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            foreach (String nonElemStreamName in mNonElementStreamLatestVersionDict.Keys)
            {
                nonElemStreamFiles.Add(nonElemStreamName, Path.Combine(mModelDataPath, mNonElementStreamLatestVersionDict[nonElemStreamName].StreamFileName));
            }

            foreach (int elemStreamNumber in mElementStreamLatestVersionDict.Keys)
            {
                // Example: streams 1_0, 2_40 and 3_0 yield entries for 2 and 3. Stream 1 is left
                // out because it is empty and is not the latest, while stream 3 is kept because it
                // is the latest.
                if (mElementStreamLatestVersionDict[elemStreamNumber].ElementCount > 0 || elemStreamNumber == mLatestElementStreamNum)
                {
                    elemStreamFiles.Add(elemStreamNumber, Path.Combine(mModelDataPath, mElementStreamLatestVersionDict[elemStreamNumber].StreamFileName));
                }
            }

            return true;
        }

        /// <summary>
        /// Pairs the chosen version of one non-element stream with the file name that holds it.
        /// </summary>
        private class NonElemStreamVersionAndFileNamePair
        {
            public NonElemStreamVersionAndFileNamePair(VersionNumber version, String filename)
            {
                StreamVersion = version;
                StreamFileName = filename;
            }

            public VersionNumber StreamVersion { get; set; }
            public String StreamFileName { get; set; }
        }

        /// <summary>
        /// Pairs the lowest element count found for one element stream number with the file name
        /// that holds it.
        /// </summary>
        private class ElemStreamElementCountAndFileNamePair
        {
            public ElemStreamElementCountAndFileNamePair(int elemCount, String filename)
            {
                ElementCount = elemCount;
                StreamFileName = filename;
            }

            public int ElementCount { get; set; }
            public String StreamFileName { get; set; }
        }

        /// <summary>
        /// Examples: "name.12.dat" becomes ["name","12"], a major-12 candidate; "name.12.1.dat"
        /// becomes ["name","12","1"], a minor copy. "name.dat" (one part) and "a.b.c.d.dat" (four
        /// parts) are ignored.
        /// </summary>
        private void DetermineNonElementStream(String nonElementStreamDataName, String nonElementStreamFileName)
        {
            if (String.IsNullOrEmpty(nonElementStreamDataName) || String.IsNullOrEmpty(nonElementStreamFileName))
            {
                return;
            }

            char[] delimiters = new char[] { '.' };
            String[] splittedFileNameWithoutExtension = Path.GetFileNameWithoutExtension(nonElementStreamFileName).Split(delimiters);
            if (splittedFileNameWithoutExtension.Length <= 1 || splittedFileNameWithoutExtension.Length >= 4)
            {
                return;
            }

            int versionMajor = -1;

            try
            {
                // Convert.ToInt32 throws on non-numeric text, so such files are skipped. They are
                // neither kept nor queued for deletion.
                versionMajor = Convert.ToInt32(splittedFileNameWithoutExtension[1]);
            }
            catch (Exception)
            {
                return;
            }

            // The stream name must equal the lowercased file prefix exactly, and negative majors
            // are ignored.
            if (nonElementStreamDataName.CompareTo(splittedFileNameWithoutExtension[0].ToLower()) != 0 || versionMajor < 0)
            {
                return;
            }

            VersionNumber newVersion = null;
            if (splittedFileNameWithoutExtension.Length == 2)
            {
                newVersion = new VersionNumber(versionMajor);
            }
            else
            {
                // A file with a minor part is never kept. It is queued for deletion only when the
                // minor parses to a value that is not negative.
                int versionMinor = -1;

                try
                {
                    versionMinor = Convert.ToInt32(splittedFileNameWithoutExtension[2]);
                }
                catch (Exception)
                {
                    return;
                }

                if (versionMinor >= 0)
                    mNonElementStreamFileNamesToDelete.Add(nonElementStreamFileName);  // old versions, left there by revit

                return;
            }

            // Example: "name.3.dat" then "name.5.dat" keeps 5 and queues "name.3.dat". A later
            // "name.4.dat" is queued itself.
            if (!mNonElementStreamLatestVersionDict.ContainsKey(nonElementStreamDataName))
            {
                mNonElementStreamLatestVersionDict[nonElementStreamDataName] = new NonElemStreamVersionAndFileNamePair(newVersion, nonElementStreamFileName);
            }
            else
            {
                NonElemStreamVersionAndFileNamePair versionAndFileName = mNonElementStreamLatestVersionDict[nonElementStreamDataName];
                if (newVersion.Version > versionAndFileName.StreamVersion.Version)
                {
                    mNonElementStreamLatestVersionDict[nonElementStreamDataName] = new NonElemStreamVersionAndFileNamePair(newVersion, nonElementStreamFileName);
                    mNonElementStreamFileNamesToDelete.Add(versionAndFileName.StreamFileName);
                }
                else if (newVersion.Version == versionAndFileName.StreamVersion.Version)
                {
                    // Same version: keep the entry found first.
                }
                else
                {
                    mNonElementStreamFileNamesToDelete.Add(nonElementStreamFileName);  // also old file left there by revit
                }
            }
        }

        /// <summary>
        /// Handles "&lt;number&gt;_&lt;count&gt;.rws" files; for example, "7_250.rws" is stream 7
        /// with 250 elements. Names without exactly one underscore, or with non-numeric or negative
        /// parts, are ignored.
        /// </summary>
        private void DetermineElementStream(String elementStreamFileName)
        {
            if (String.IsNullOrEmpty(elementStreamFileName))
            {
                return;
            }

            char[] delimiters = new char[] { '_' };
            String[] splittedFileNameWithoutExtension = Path.GetFileNameWithoutExtension(elementStreamFileName).Split(delimiters);
            if (splittedFileNameWithoutExtension.Length != 2)
            {
                return;
            }

            int streamNumber = -1;
            int numberOfElements = -1;

            try
            {
                streamNumber = Convert.ToInt32(splittedFileNameWithoutExtension[0]);
                numberOfElements = Convert.ToInt32(splittedFileNameWithoutExtension[1]);
            }
            catch (Exception)
            {
                return;
            }

            if (streamNumber < 0 || numberOfElements < 0)
            {
                return;
            }

            if (!mElementStreamLatestVersionDict.ContainsKey(streamNumber))
            {
                mElementStreamLatestVersionDict[streamNumber] = new ElemStreamElementCountAndFileNamePair(numberOfElements, elementStreamFileName);

                // Only a new stream number can raise the maximum, so updating it on first
                // insertion is enough.
                mLatestElementStreamNum = Math.Max(mLatestElementStreamNum, streamNumber);  // Update the latest element stream num
            }
            else
            {
                ElemStreamElementCountAndFileNamePair elemCountAndFileName = mElementStreamLatestVersionDict[streamNumber];
                // When a stream number appears twice, the lower element count is kept. For
                // example, "7_250.rws" then "7_100.rws" keeps "7_100.rws" and queues "7_250.rws".
                if (numberOfElements < elemCountAndFileName.ElementCount)
                {
                    mElementStreamLatestVersionDict[streamNumber] = new ElemStreamElementCountAndFileNamePair(numberOfElements, elementStreamFileName);
                    mElementStreamFileNamesToDelete.Add(elemCountAndFileName.StreamFileName);
                }
                else if (numberOfElements == elemCountAndFileName.ElementCount)
                {
                    // Same element count: keep the entry found first.
                }
                else
                {
                    mElementStreamFileNamesToDelete.Add(elementStreamFileName);  // old file left there by revit
                }
            }
        }

        /// <summary>
        /// Returns false only when Initialize has not yet built the dictionaries. Every other
        /// failure is logged and then thrown as FileNotFoundException. It requires each non-element
        /// stream type up to the last one to have a valid version and an existing file, at least
        /// one element stream, and every kept element stream file to still exist.
        /// </summary>
        private bool CheckSanity()
        {
            if (mNonElementStreamLatestVersionDict == null || mElementStreamLatestVersionDict == null)
            {
                return false;
            }

            ModelDataStreamType nonElemStreamType = ModelDataStreamType.mdstGlobalData;
            while (nonElemStreamType <= mLastModelDataStreamType)
            {
                ModelDataStreamIdentifier nonElemStreamId = new ModelDataStreamIdentifier(nonElemStreamType);
                // The lookup uses the lowercased data name, so it only finds entries that
                // DetermineNonElementStream recorded under that same text.
                String nonElemStreamDataName = nonElemStreamId.DataName.ToLower();

                if (!mNonElementStreamLatestVersionDict.ContainsKey(nonElemStreamDataName))
                {
                    LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: stream [{0:s}] does not exist.", nonElemStreamDataName));
                    throw new System.IO.FileNotFoundException("Not found stream file.", nonElemStreamDataName);
                }

                NonElemStreamVersionAndFileNamePair versionAndFileName = mNonElementStreamLatestVersionDict[nonElemStreamDataName];
                if (!versionAndFileName.StreamVersion.isValid() || !File.Exists(Path.Combine(mModelDataPath, versionAndFileName.StreamFileName)))
                {
                    LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: stream [{0:s}] has invliad version ({1:d},{2:d}) or nonexisting stream file {3:s}.",
                        nonElemStreamDataName, versionAndFileName.StreamVersion.Major, versionAndFileName.StreamVersion.Minor, versionAndFileName.StreamFileName));
                    throw new System.IO.FileNotFoundException("Not found latest stream file.", nonElemStreamDataName);
                }

                ++nonElemStreamType;
            }

            // An empty element stream dictionary fails the check even when all non-element streams
            // are present.
            if (mElementStreamLatestVersionDict.Count <= 0)
            {
                LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: have no valid element stream."));
                throw new System.IO.FileNotFoundException("Not found any element stream file.");
            }

            foreach (ElemStreamElementCountAndFileNamePair elemCountAndFileNamePair in mElementStreamLatestVersionDict.Values)
            {
                if (!File.Exists(Path.Combine(mModelDataPath, elemCountAndFileNamePair.StreamFileName)))
                {
                    LogUtils.LogMessage(string.Format("ModelDataVersionManager Sanity Check: element stream file {0:s} does not exists.", elemCountAndFileNamePair.StreamFileName));
                    throw new System.IO.FileNotFoundException("Not found stream file.", elemCountAndFileNamePair.StreamFileName);
                }
            }

            return true;
        }
    }
}
