// Stand-in for the logger of Castle.Core's log4net integration (package Castle.Core-log4net),
// which the package registry does not serve. Castle.Core's LevelFilteredLogger carries the
// ILogger members; each entry is handed on to the log4net logger, whose configured level this
// logger takes.
using System;
using Castle.Core.Logging;
using log4net;
using log4net.Util;

namespace Castle.Services.Logging.Log4netIntegration
{
   /// <summary>
   /// An IExtendedLogger that writes through one log4net logger.
   /// </summary>
   public class ExtendedLog4netLogger : LevelFilteredLogger, IExtendedLogger
   {
      private ILog mLog;

      /// <summary>
      /// The level is read from the log4net logger only here, so later changes to log4net's
      /// configuration never reach this logger. Castle's log4net logger instead asks log4net on
      /// each call.
      /// </summary>
      public ExtendedLog4netLogger(ILog log)
         : base(log.Logger.Name, LevelOf(log.Logger))
      {
         mLog = log;
      }

      public IContextProperties GlobalProperties
      {
         get { return new ContextProperties(GlobalContext.Properties); }
      }

      public IContextProperties ThreadProperties
      {
         get { return new ContextProperties(ThreadContext.Properties); }
      }

      public IContextStacks ThreadStacks
      {
         get { return new ContextStacks(); }
      }

      public override Castle.Core.Logging.ILogger CreateChildLogger(string loggerName)
      {
         return new ExtendedLog4netLogger(LogManager.GetLogger(mLog.Logger.Repository.Name, Name + "." + loggerName));
      }

      protected override void Log(LoggerLevel loggerLevel, string loggerName, string message, Exception exception)
      {
         mLog.Logger.Log(typeof(ExtendedLog4netLogger), ToLog4netLevel(loggerLevel), message, exception);
      }

      private static LoggerLevel LevelOf(log4net.Core.ILogger logger)
      {
         foreach (LoggerLevel loggerLevel in new[] { LoggerLevel.Trace, LoggerLevel.Debug, LoggerLevel.Info, LoggerLevel.Warn, LoggerLevel.Error, LoggerLevel.Fatal })
         {
            if (logger.IsEnabledFor(ToLog4netLevel(loggerLevel)))
            {
               return loggerLevel;
            }
         }
         return LoggerLevel.Off;
      }

      private static log4net.Core.Level ToLog4netLevel(LoggerLevel loggerLevel)
      {
         switch (loggerLevel)
         {
            case LoggerLevel.Trace: return log4net.Core.Level.Trace;
            case LoggerLevel.Debug: return log4net.Core.Level.Debug;
            case LoggerLevel.Info: return log4net.Core.Level.Info;
            case LoggerLevel.Warn: return log4net.Core.Level.Warn;
            case LoggerLevel.Error: return log4net.Core.Level.Error;
            case LoggerLevel.Fatal: return log4net.Core.Level.Fatal;
            default: return log4net.Core.Level.Off;
         }
      }

      private class ContextProperties : IContextProperties
      {
         private ContextPropertiesBase mProperties;

         public ContextProperties(ContextPropertiesBase properties)
         {
            mProperties = properties;
         }

         public object this[string key]
         {
            get { return mProperties[key]; }
            set { mProperties[key] = value; }
         }
      }

      private class ContextStacks : IContextStacks
      {
         public IContextStack this[string key]
         {
            get { return new ContextStack(ThreadContext.Stacks[key]); }
         }
      }

      private class ContextStack : IContextStack
      {
         private ThreadContextStack mStack;

         public ContextStack(ThreadContextStack stack)
         {
            mStack = stack;
         }

         public int Count
         {
            get { return mStack.Count; }
         }

         public void Clear()
         {
            mStack.Clear();
         }

         public string Pop()
         {
            return mStack.Pop();
         }

         public IDisposable Push(string message)
         {
            return mStack.Push(message);
         }
      }
   }
}
