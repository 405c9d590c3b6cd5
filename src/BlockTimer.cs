using System.Reflection;
using System;
using Castle.Core.Logging;
using Castle.Services.Logging.Log4netIntegration;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
   /// <summary>
   /// Provide a simple timer class to be used in 'usingBlock' scope to help to record time spent of block execution.
   /// It uses either the name of the block or a pass-in string to as its identity.
   /// </summary>
   public class BlockTimer : IDisposable
   {
      /// <summary>
      /// Every timer writes through one shared logger. Switching the config file replaces that
      /// logger for all instances.
      /// </summary>
      private const string sLoggerName = "BlockTimer";
      private static string sConfigFileName;
      private static IExtendedLogger sLogger;
      private static bool sDebugEnabled;

      public static void SetConfigFileName(string configFileName)
      {
         sConfigFileName = configFileName;
         ExtendedLog4netFactory factory = new ExtendedLog4netFactory(sConfigFileName);
         sLogger = factory.Create(sLoggerName);

         // The debug flag is read once here. A later change to the log level has no effect until
         // SetConfigFileName is called again.
         sDebugEnabled = sLogger.IsDebugEnabled;
      }
      static BlockTimer()
      {
         // The static constructor loads the default config the first time the class is used. A
         // later SetConfigFileName call replaces it.
         sConfigFileName = "log4Net.config"; //default value
         SetConfigFileName(sConfigFileName);
      }

      /// <summary>
      /// A Constructor
      /// </summary>
      /// <param name="msg">Message used to identify the timer, it is also printed into log.</param>
      public BlockTimer(string msg)
      {
         mMessage = msg;
         // The start line is written at Info level, but only when Debug is enabled, so both lines
         // appear or neither does.
         if (sDebugEnabled)
         {
            sLogger.InfoFormat("BlockStart: {0}", msg);
         }
      }

      /// <summary>
      /// A Constructor, it uses the calling method type and name as message
      /// </summary>
      /// <param name="methodBase">using System.Reflection.MethodBase.GetCurrentMethod to get it.</param>
      public BlockTimer(MethodBase methodBase):this( string.Format("{0}.{1}", methodBase.DeclaringType.FullName, methodBase.Name))
      {
      }

      /// <summary>
      /// Implementation of IDiposable
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         System.GC.SuppressFinalize(this);
      }

      /// <summary>
      /// IDisposable Implementation
      /// </summary>
      /// <param name="disposing"></param>
      protected virtual void Dispose(bool disposing)
      {
         if (disposing)
         {
            // No duration is logged. The elapsed time has to be read from the log timestamps of
            // BlockStart and BlockEnd.
            if (sDebugEnabled)
            {
               //log end time
               sLogger.DebugFormat("BlockEnd: {0}", mMessage);
            }
         }
      }

      private string mMessage = string.Empty;
   }
}
