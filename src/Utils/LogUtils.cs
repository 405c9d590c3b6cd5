using System;
using System.Diagnostics;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
   /// <summary>
   /// The library's log. Everything goes through System.Diagnostics.Trace, so each trace listener
   /// the program configures, DataStorageMultipleXmlWritersTraceListener among them, receives it.
   /// </summary>
   public static class LogUtils
   {
      public static void LogMessage(string message)
      {
         Trace.TraceInformation(message);
      }

      public static void LogMessage(Exception exception)
      {
         Trace.TraceError(exception.ToString());
      }

      public static void logException(Exception exception)
      {
         LogMessage(exception);
      }

      public static void logComment(string comment)
      {
         LogMessage(comment);
      }
   }
}
