/*
 * Keeps a text file with one serialized record per line: File records for uploads in progress and
 * exception records logged against a file name. Every operation opens the file through
 * SharedUtils.openFileWithRetry, reads or writes through the shared stream, reader and writer
 * fields, and then calls CloseStreams, so each field holds at most one open file at a time.
 * AddFileInfo creates the file if needed and appends a File record. RemoveFileInfo rewrites the
 * file without that record. The query methods report what is listed, and Delete removes the whole
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
   public class AsyncUploadTracker : IDisposable
   {
      /// <summary>
      /// Path of the tracker file; every operation opens it again by this path rather than keeping
      /// it open between calls.
      /// </summary>
      private string mTrackerFilePath;
      /// <summary>
      /// Set by each operation before it reads or writes, and cleared again by CloseStreams;
      /// ReadAll and the writers all work on whatever stream this holds.
      /// </summary>
      private FileStream mFileStream;
      private StreamReader mReader;
      private StreamWriter mWriter;

      public AsyncUploadTracker(string trackerFilePath)
      {
         mTrackerFilePath = trackerFilePath;
      }

      /// <summary>
      /// Opening a StreamWriter with append set to false creates an empty file; an existing file is
      /// left untouched because of the Exists check.
      /// </summary>
      private void CreateFileIfDoesNotExist()
      {
         if (!File.Exists(mTrackerFilePath) )
         {
            using (StreamWriter tw = new StreamWriter( mTrackerFilePath, false ) ) 
            {
               tw.Close();
            }
         }
      }

      /// <summary>
      /// Needs mFileStream already open. It seeks to offset 0 and discards any buffered data so
      /// reading starts at the first byte even after earlier use of the stream. Reading stops at
      /// the end of the file or at the first empty line, so records after a blank line are not
      /// returned.
      /// </summary>
      private List<AsyncUploadTrackerRecord> ReadAll()
      {
         List<AsyncUploadTrackerRecord> retVal = new List<AsyncUploadTrackerRecord>();
         mReader = new StreamReader(mFileStream);
         mReader.BaseStream.Seek(0, SeekOrigin.Begin);
         mReader.DiscardBufferedData();

         string line = mReader.ReadLine();
         while (!string.IsNullOrEmpty(line))
         {
            retVal.Add(AsyncUploadTrackerRecord.deserializeRecord(line));
            line = mReader.ReadLine();
         }

         return retVal;
      }

      /// <summary>
      /// Creates the file first so the open succeeds on first use. Any failure is logged and
      /// rethrown, and the streams are closed in every case.
      /// </summary>
      public void AddFileInfo( string fileName )
      {
         CreateFileIfDoesNotExist();
         try
         {
            mFileStream = SharedUtils.openFileWithRetry(mTrackerFilePath, false);
            if (mFileStream == null)
            {
               throw new System.IO.IOException("Unable to add entry to the tracker file for model: " + System.IO.Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
            }
            mWriter = new StreamWriter(mFileStream);
            // Writing from the end keeps the existing records; the new record is appended as one
            // more line.
            mWriter.BaseStream.Seek(0, SeekOrigin.End);

            mWriter.WriteLine(
               AsyncUploadTrackerRecord.serializeRecord(
               new AsyncUploadTrackerRecord(RecordTypes.File, fileName)));

            mWriter.Flush();
         }
         catch (System.Exception ex)
         {
            LogUtils.LogMessage(ex);
            throw;
         }
         finally
         {
            CloseStreams();
         }
      }

      /// <summary>
      /// Makes at most 10 attempts: count++ &lt; 10 holds for count 0 through 9. A missing entry or
      /// a missing tracker file ends the loop without an error. Any other failure closes the
      /// streams, waits one second and tries again; after the tenth failure the method returns
      /// without throwing.
      /// </summary>
      public void RemoveFileInfo(string fileName)
      {
         int maxCount = 10;
         int count = 0;
         try
         {
            while (count++ < maxCount)
            {
               try
               {
                  mFileStream = SharedUtils.openFileWithRetry(mTrackerFilePath, false);
                  if (mFileStream == null)
                  {
                     throw new System.IO.IOException("Unable to add entry to the tracker file for model: " + System.IO.Path.GetDirectoryName(mTrackerFilePath) + " file: " + fileName);
                  }

                  List<AsyncUploadTrackerRecord> records = ReadAll();
                  int numRecords = records.Count;

                  bool found = false;
                  for (int i = 0; i < numRecords; i++)
                  {
                     if (records[i].RecordType == RecordTypes.File &&
                         records[i].FileName.Equals(fileName))
                     {
                        // Only the first matching File record is removed; breaking at once also
                        // avoids the index shift that RemoveAt causes.
                        records.RemoveAt(i);
                        found = true;
                        break;
                     }
                  }

                  if (!found)
                  {
                     InvalidDataException exception = new InvalidDataException("No entry for: " + fileName + " in tracker file for model: " + mTrackerFilePath);
                     LogUtils.LogMessage(exception);
                     throw exception;
                  }

                  mWriter = new StreamWriter(mFileStream);
                  // Truncates the file so the remaining records written below replace the old
                  // content instead of being appended to it.
                  mWriter.BaseStream.SetLength(0);
                  foreach (AsyncUploadTrackerRecord record in records)
                  {
                     mWriter.WriteLine(AsyncUploadTrackerRecord.serializeRecord(record));
                  }
                  mWriter.Flush();
                  break; // exit the loop see if the tracker file is now deleted
               }
               catch (InvalidDataException) // exit the loop if everything else is fine except for the fact there is actually no file info record for the one being deleted.
               {
                  break;
               }
               catch (System.IO.FileNotFoundException) // if the tracker file does not exist at all, exit the loop
               {
                  LogUtils.LogMessage("Tracker file was not found while trying to remove entry for: " + fileName);
                  break;
               }
               catch (Exception ex)
               {
                  LogUtils.LogMessage("Unable to remove file info for: " + fileName);
                  LogUtils.LogMessage(ex);
                  // Closing before the pause releases the file, so the next attempt opens it
                  // afresh.
                  CloseStreams();
                  System.Threading.Thread.Sleep(1000);
               }
            }
         }
         finally
         {
            CloseStreams();
         }
      }

      /// <summary>
      /// Returns true only when a File record has exactly this file name (case-sensitive Equals). A
      /// missing file, or a null result from GetAllAsyncUploadStatusRecords, counts as not in
      /// progress.
      /// </summary>
      public bool IsUploadInProgress(string fileName)
      {
         if (!File.Exists(mTrackerFilePath))
         {
            return false;
         }

         List<AsyncUploadTrackerRecord> records = GetAllAsyncUploadStatusRecords();
         if (records == null)
         {
            return false;
         }
         foreach (AsyncUploadTrackerRecord record in records)
         {
            if (record.RecordType == RecordTypes.File &&
                record.FileName.Equals(fileName))
            {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Builds a comma-terminated list of the string forms of all File records: two records a and
      /// b give "a,b,". Exception records are skipped, so the result is true only when at least one
      /// File record exists.
      /// </summary>
      public bool IsAnyUploadInProgress(out string inProgressFiles)
      {
         inProgressFiles = string.Empty;
         if (!File.Exists(mTrackerFilePath))
         {
            return false;
         }

         List<AsyncUploadTrackerRecord> records = GetAllAsyncUploadStatusRecords();
         if (records == null || records.Count <= 0)
         {
            return false;
         }

         foreach (AsyncUploadTrackerRecord record  in records)
         {
            if (record.RecordType == RecordTypes.File )
            {
               inProgressFiles += record + ",";
            }
         }

         if (string.IsNullOrEmpty(inProgressFiles))
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Returns null when the file does not exist, including when it disappears between the Exists
      /// check and the open. Other errors are logged and rethrown.
      /// </summary>
      public List<AsyncUploadTrackerRecord> GetAllAsyncUploadStatusRecords()
      {
         if (!File.Exists(mTrackerFilePath))
         {
            return null;
         }
         try
         {
            mFileStream = SharedUtils.openFileWithRetry(mTrackerFilePath, true);
            return ReadAll();
         }
         catch (System.IO.FileNotFoundException)
         {
            LogUtils.LogMessage("AsyncTracker file not found. Perhaps deleted during earlier queries");
            return null;
         }
         catch (System.Exception ex)
         {
            LogUtils.LogMessage("ERROR during checking of async upload status in Commit Save: " + System.IO.Path.GetFileName(mTrackerFilePath));
            LogUtils.LogMessage(ex);
            throw;
         }
         finally
         {
            CloseStreams();
         }
      }

      /// <summary>
      /// Failures are only logged, so callers continue even if the file remains on disk.
      /// </summary>
      public void Delete()
      {
         try
         {
            SharedUtils.deleteFileWithRetry(mTrackerFilePath, 20, 200);
         }
         catch (System.Exception ex)
         {
            LogUtils.LogMessage(ex);
            LogUtils.LogMessage("Failed to delete tracker file: " + mTrackerFilePath);
         }
      }

      /// <summary>
      /// Appends an exception record for the given file name. Unlike AddFileInfo it does not create
      /// the file; a missing tracker file is logged and otherwise ignored.
      /// </summary>
      public void LogException(string filename, System.Exception exception)
      {
         try
         {
            string serializeBuffer = AsyncUploadTrackerRecord.serializeRecord(new AsyncUploadTrackerRecord(exception, filename));
            mFileStream = SharedUtils.openFileWithRetry(mTrackerFilePath, false);
            mWriter = new StreamWriter(mFileStream);
            mWriter.BaseStream.Seek(0, SeekOrigin.End);
            mWriter.WriteLine(serializeBuffer);
            mWriter.Flush();
         }
         catch (System.IO.FileNotFoundException)
         {
            LogUtils.LogMessage("Tracker file was not found while trying to log exception for: " + filename);
         }
         catch (Exception ex)
         {
            LogUtils.LogMessage(ex);
            throw;
         }
         finally
         {
            CloseStreams();
         }
      }

      public void Dispose()
      {
         // Cleanup managed and unmanaged resources
         Dispose(true);

         // Suppression of Finalize for this object.  Required due to the protection level
         // of both Dispose methods is publicly visible (and non-virtual).
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool bDisposing)
      {
         // If disposing equals true, we can dispose all the managed resources.
         // This is because we know setting references to NULL won't cause reference
         // count counter to reach zero.
         if (bDisposing)
         {
            CloseStreams();
         }
      }

      /// <summary>
      /// Flushes and disposes the writer, then the reader, then the file stream. Each field is set
      /// to null, so a second call does nothing. Errors are logged and rethrown.
      /// </summary>
      public void CloseStreams()
      {
         try
         {
            if (mWriter != null)
            {
               mWriter.Flush();
               mWriter.Dispose();
               mWriter = null;
            }

            if (mReader != null)
            {
               mReader.Dispose();
               mReader = null;
            }

            if (mFileStream != null)
            {
               mFileStream.Close();
               mFileStream.Dispose();
               mFileStream = null;
            }
         }
         catch (System.Exception ex)
         {
            LogUtils.LogMessage("Error manipulating asynchronous upload tracker file: " + mTrackerFilePath);
            LogUtils.LogMessage(ex);
            throw;
         }
      }

      static public string sTrackerFileNameSuffix = "AsyncTracker.dat";
   }
}
