/*
 * Tracks one file of an asynchronous upload as either a plain file name or a failure of one of
 * three kinds, each kind holding a matching exception. A record is built either from a type and a
 * name, or from a caught exception that selects the type. It is stored as a string by prefixing
 * the name with a type marker. deserializeRecord strips that marker and rebuilds the record
 * through the type constructor.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
   public class AsyncUploadTrackerRecord
   {
      public string           FileName    { get; set; }
      public RecordTypes      RecordType  { get; set; }
      public Exception        Exception   { get; set; }

      /// <summary>
      /// For File the Exception stays null. Any other value, including one the switch does not
      /// list, gets an exception built only from the file name.
      /// </summary>
      public AsyncUploadTrackerRecord(RecordTypes recType, string filename)
      {
         RecordType = recType;
         FileName = filename;
         switch(recType)
         {
            case RecordTypes.File:
               Exception = null;
               break;
            case RecordTypes.DataLockAbortedException:
               Exception = new DataStorageDataLockAbortedException(filename);
               break;
            case RecordTypes.PermissionLockAbortedException:
               Exception = new DataStoragePermissionLockAbortedException(filename);
               break;
            case RecordTypes.CommonException:
            default:
               Exception = new AsynchronousFileUploadException(filename);
               break;
         }
      }
      /// <summary>
      /// Classifies a caught exception by its WCF fault type and keeps it as the inner exception.
      /// Every exception other than the two lock faults becomes CommonException.
      /// </summary>
      public AsyncUploadTrackerRecord(Exception exception, string filename)
      {
         if (exception is FaultException<DataLockAbortedFault>)
         {
            RecordType = RecordTypes.DataLockAbortedException;
            Exception = new DataStorageDataLockAbortedException(filename, exception);
         }
         else if (exception is FaultException<PermissionLockAbortedFault>)
         {
            RecordType = RecordTypes.PermissionLockAbortedException;
            Exception = new DataStoragePermissionLockAbortedException(filename, exception);
         }
         else
         {
            RecordType = RecordTypes.CommonException;
            Exception = new AsynchronousFileUploadException(filename, exception);
         }
         FileName = filename;
      }

      /// <summary>
      /// File records serialize as the bare name, and all others get their marker prefixed. For
      /// example, a data-lock record for a.rvt gives DataLockAbortedException|a.rvt.
      /// </summary>
      public override string ToString()
      {
         if (RecordType == RecordTypes.File)
            return FileName;

         string exceptionDelimiter;

         if (RecordType == RecordTypes.DataLockAbortedException)
         {
            exceptionDelimiter = sDataLockAbortedExceptionDelimiter;
         }
         else if (RecordType == RecordTypes.PermissionLockAbortedException)
         {
            exceptionDelimiter = sPermissionLockAbortedExceptionDelimiter;
         }
         else
         // Common exception
         {
            exceptionDelimiter = sCommonExceptionDelimiter;
         }
         return exceptionDelimiter + FileName;
      }

      public static string serializeRecord(AsyncUploadTrackerRecord rec)
      {
         return rec.ToString();
      }

      /// <summary>
      /// Prefixes are tried in a fixed order, and a string that matches none of them becomes a File
      /// record. The rebuilt Exception has no inner exception, because the string keeps only the
      /// type and the name.
      /// </summary>
      public static AsyncUploadTrackerRecord deserializeRecord(string strValue)
      {
         RecordTypes recType;
         string filename;

         if (strValue.StartsWith(sDataLockAbortedExceptionDelimiter))
         {
            filename = strValue.Remove(0, sDataLockAbortedExceptionDelimiter.Length);
            recType = RecordTypes.DataLockAbortedException;
         }
         else if (strValue.StartsWith(sPermissionLockAbortedExceptionDelimiter))
         {
            filename = strValue.Remove(0, sPermissionLockAbortedExceptionDelimiter.Length);
            recType = RecordTypes.PermissionLockAbortedException;
         }
         else if (strValue.StartsWith(sCommonExceptionDelimiter))
         {
            filename = strValue.Remove(0, sCommonExceptionDelimiter.Length);
            recType = RecordTypes.CommonException;
         }
         else
         // No exceptions - everything is fine
         {
            filename = strValue;
            recType = RecordTypes.File;
         }

         return new AsyncUploadTrackerRecord(recType, filename);
      }


      /// <summary>
      /// Each marker ends in '|' and is matched case-sensitively by StartsWith. Serializing and
      /// parsing must therefore use these exact values.
      /// </summary>
      private static string sCommonExceptionDelimiter = "CommonException|";
      private static string sDataLockAbortedExceptionDelimiter = "DataLockAbortedException|";
      private static string sPermissionLockAbortedExceptionDelimiter = "PermissionLockAbortedException|";
   }
}
