/*
 * Writes XML trace output to a rotating series of numbered files, name.N.ext, in the directory of
 * the path given at construction. Each trace override first calls checkQuota. That call opens the
 * first file, or, once the current file reaches the size quota, opens a file with the next number,
 * moves the listener's Writer onto it and deletes the oldest numbered files beyond the count
 * quota. The first rotation scans the directory, so numbering continues after the highest existing
 * file and older files join the deletion queue. Quotas come from the maxFileCount and
 * maxFileSizeInKB configuration attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper {
    public class DataStorageMultipleXmlWritersTraceListener : System.Diagnostics.XmlWriterTraceListener {
        private const String sFileCountQuotaAttribute = "maxFileCount";
        private const String sFileSizeQuotaAttribute = "maxFileSizeInKB";

        private const String sDefaultLogFileName = "defaultLogFile";
        private const String sDefaultLogFileExtention = ".svclog";
        
        private const int sDefaultMaxFileCount = 4;
        private const int sDefaultMaxFileSize = 256 * 1024 * 1024;

        /// <summary>
        /// Read from the attributes on first use and then cached. A missing, unparsable, zero or
        /// negative value selects 4 files; because the cached value is then positive, the attribute
        /// is not read again.
        /// </summary>
        private int MaxFileCount {
            get {
                if (mMaxFileCount <= 0) {
                    try {
                        String maxFileCountStr = this.Attributes[sFileCountQuotaAttribute];
                        if (maxFileCountStr != null) {
                            mMaxFileCount = int.Parse(maxFileCountStr);
                        }
                    } catch (Exception) {
                    }

                    if (mMaxFileCount <= 0) {
                        mMaxFileCount = sDefaultMaxFileCount;
                    }
                }
                return mMaxFileCount;
            }
        }

        /// <summary>
        /// Cached lazily like MaxFileCount, but the result is in bytes; with no usable attribute it
        /// becomes 268435456 (256 MB).
        /// </summary>
        private int MaxFileSize {
            get {
                if (mMaxFileSize <= 0) {
                    try {
                        String maxFileSizeInKBStr = this.Attributes[sFileSizeQuotaAttribute];
                        if (maxFileSizeInKBStr != null) {
                            // Configured in KB, stored in bytes: 1024 becomes 1048576. Values
                            // above about 2 million KB overflow int and select the default.
                            mMaxFileSize = checked(int.Parse(maxFileSizeInKBStr) * 1024);
                        }
                    } catch (Exception) {
                    }

                    if (mMaxFileSize <= 0) {
                        mMaxFileSize = sDefaultMaxFileSize;
                    }
                }

                return mMaxFileSize;
            }
        }

        private String mDirectoryPath = String.Empty;
        private String mFileNameWithoutExt = String.Empty;
        private String mFileExtention = String.Empty;

        private int mMaxFileCount = -1;
        private int mMaxFileSize = -1;
        /// <summary>
        /// Highest file number in use; -1 means none, so the first new file gets number 0.
        /// </summary>
        private int mExistingGreatestFileNum = -1;

        /// <summary>
        /// Numbered file paths, lowest number first, with each new file appended; stays null until
        /// the first rotation fills it from a directory scan.
        /// </summary>
        private Queue<String> mExistingNumberedFilePathQueue;
        /// <summary>
        /// Null until the first trace call, which is what makes checkQuota open the first file.
        /// </summary>
        private FileStream mCurrentFileStream;

        /// <summary>
        /// The MemoryStream only gives the base a Writer to replace; no file is opened until
        /// something is traced. For C:\logs\app.svclog the files become C:\logs\app.0.svclog,
        /// app.1.svclog and so on.
        /// </summary>
        public DataStorageMultipleXmlWritersTraceListener(String filePath) 
            : base(new MemoryStream()) { 
            mDirectoryPath = Path.GetDirectoryName(filePath);
            mFileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            mFileExtention = Path.GetExtension(filePath);
        }

        /// <summary>
        /// The default path has no directory part, so files land in the current directory, e.g.
        /// defaultLogFile.&lt;guid&gt;.0.svclog.
        /// </summary>
        public DataStorageMultipleXmlWritersTraceListener()
            : this(String.Format("{0}.{1}{2}",
                                 sDefaultLogFileName,
                                 Guid.NewGuid(),
                                 sDefaultLogFileExtention)) {
        }

        /// <summary>
        /// Appends the two quota names to the base list so the configuration system accepts them as
        /// attributes of this listener.
        /// </summary>
        override protected String[] GetSupportedAttributes() {
            String[] existingAttributes = base.GetSupportedAttributes();
            int existingAttributeCount = (existingAttributes != null) ? existingAttributes.Length : 0;

            int newAttributeCount = existingAttributeCount + 2;
            String[] newAttributes = new String[newAttributeCount];

            if (existingAttributes != null) {
                Array.Copy(existingAttributes, newAttributes, existingAttributes.Length);
            }

            newAttributes[newAttributeCount - 2] = sFileCountQuotaAttribute;
            newAttributes[newAttributeCount - 1] = sFileSizeQuotaAttribute;

            return newAttributes;
        }


        /// <summary>
        /// Each override rotates before delegating, so the entry goes into the new file. The check
        /// only sees bytes that have reached the file stream, so a file can end somewhat larger
        /// than MaxFileSize.
        /// </summary>
        override public void TraceData(System.Diagnostics.TraceEventCache eventCache, String source, System.Diagnostics.TraceEventType eventType, int id, Object data) {
            checkQuota();
            base.TraceData(eventCache, source, eventType, id, data);
        }
    
        override public void TraceEvent(System.Diagnostics.TraceEventCache eventCache, String source, System.Diagnostics.TraceEventType eventType, int id) {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id);
        }
        
        override public void TraceData(System.Diagnostics.TraceEventCache eventCache, String source, System.Diagnostics.TraceEventType eventType, int id, params Object[] data) {
            checkQuota();
            base.TraceData(eventCache, source, eventType, id, data);
        }

        override public void TraceEvent(System.Diagnostics.TraceEventCache eventCache, String source, System.Diagnostics.TraceEventType eventType, int id, String format, params Object[] args) {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        override public void TraceEvent(System.Diagnostics.TraceEventCache eventCache, String source, System.Diagnostics.TraceEventType eventType, int id, String message) {
            checkQuota();
            base.TraceEvent(eventCache, source, eventType, id, message);
        }

        override public void TraceTransfer(System.Diagnostics.TraceEventCache eventCache, String source, int id, String message, Guid relatedActivityId) {
            checkQuota();
            base.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }



        
        private void checkQuota() {
            if (mCurrentFileStream == null ||
                mCurrentFileStream.Length >= MaxFileSize) {
                createNewFileStream();
            }
        }

        private void createNewFileStream() {
            if (mExistingNumberedFilePathQueue == null) {
                retrieveExistingNumberedFilePaths();
            }

            // Next number after the highest, wrapping to 0 at Int32.MaxValue: 7 gives 8, and an
            // empty scan (-1) gives 0.
            int newFileNum = 0;
            if (mExistingGreatestFileNum < Int32.MaxValue) {
                newFileNum = mExistingGreatestFileNum + 1;
            }

            String newFilePath = compileNumberedFilePath(newFileNum);

            FileStream oldFileStream = mCurrentFileStream;
            // FileMode.Create truncates any file that already has this name.
            mCurrentFileStream = new System.IO.FileStream(newFilePath, System.IO.FileMode.Create);
            mExistingNumberedFilePathQueue.Enqueue(newFilePath);
            mExistingGreatestFileNum = newFileNum;

            // The new writer is installed before the old one is closed and keeps the old encoding;
            // on the first call the old writer is the one over the MemoryStream.
            System.IO.TextWriter oldWriter = this.Writer;
            this.Writer = new System.IO.StreamWriter(mCurrentFileStream, oldWriter.Encoding);
            oldWriter.Close();

            if (oldFileStream != null) {
                oldFileStream.Close();
            }

            // We basically allow existing file count to reach mMaxFileCount + 1 (when a new log file is created).
            // For the file number 0 (the initial log file), a special check is required to make sure it is deleted 
            // when there is only the initial log file and a new log file is just created.
            while ((mExistingNumberedFilePathQueue.Count > MaxFileCount) ||
                   (newFileNum == 0  &&  mExistingNumberedFilePathQueue.Count > 1)) {
                // With MaxFileCount 4 and files 3 to 7 queued after creating 7, the count of 5
                // removes and deletes file 3. A failed delete is ignored, but the path has still
                // left the queue, so each pass shrinks it and the loop ends.
                try {
                    System.IO.File.Delete(mExistingNumberedFilePathQueue.Dequeue());
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Lists top-level files matching name.*ext and takes the text between "name." and the next
        /// period as the number. For example, app.12.svclog yields 12, while app.old.svclog fails
        /// to parse and is skipped. The sorted table puts the queue in ascending number order, so
        /// the oldest files are deleted first.
        /// </summary>
        private void retrieveExistingNumberedFilePaths() {
            SortedDictionary<int, String> numberedFilePathTable = new SortedDictionary<int, string>();
            mExistingGreatestFileNum = -1;

            // An empty directory part means the current directory, since DirectoryInfo rejects an
            // empty path.
            String directoryPath = String.IsNullOrEmpty(mDirectoryPath) ? "." : mDirectoryPath;
            System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(directoryPath);
            System.IO.FileInfo[] fileInfos = directoryInfo.GetFiles(
                String.Format("{0}.*{1}", mFileNameWithoutExt, mFileExtention),
                System.IO.SearchOption.TopDirectoryOnly);

            foreach (System.IO.FileInfo fileInfo in fileInfos) {
                int num = -1;
                try {
                    int nameNumStartIndex = mFileNameWithoutExt.Length + 1; // 1 for the period (.)
                    String nameNumStr = fileInfo.Name.Substring(nameNumStartIndex).Split('.')[0];
                    num = int.Parse(nameNumStr);
                } catch (Exception) {
                }

                if (num >= 0) {
                    if ((mExistingGreatestFileNum < num)) {
                        mExistingGreatestFileNum = num;
                    }
                    // Numbers like "5" and "05" both parse to 5; the file found last is kept.
                    numberedFilePathTable[num] = fileInfo.FullName;
                }
            }

            mExistingNumberedFilePathQueue = new Queue<String>(numberedFilePathTable.Values);
        }

        /// <summary>
        /// Path.Combine with an empty directory returns just the file name, which then resolves
        /// against the current directory.
        /// </summary>
        private String compileNumberedFilePath(int fileNum) {
            String numberedFileName = String.Format("{0}.{1}{2}", mFileNameWithoutExt, fileNum, mFileExtention);
            String numberedFilePath = System.IO.Path.Combine(mDirectoryPath, numberedFileName);

            return numberedFilePath;
        }
    }
}
