// Stand-in for the factory of Castle.Core's log4net integration (package Castle.Core-log4net),
// which the package registry does not serve. Written here from what BlockTimer calls: it reads
// a log4net configuration file and hands each logger on to log4net.
using System;
using System.IO;
using Castle.Core.Logging;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Castle.Services.Logging.Log4netIntegration
{
   /// <summary>
   /// Makes loggers configured by one log4net configuration file. A relative file name resolves
   /// against the program's base folder. All factories configure one repository: a new
   /// configuration file replaces the one before, and the earlier appenders are closed.
   /// </summary>
   public class ExtendedLog4netFactory
   {
      private static readonly ILoggerRepository sRepository = LogManager.CreateRepository(typeof(ExtendedLog4netFactory).FullName);

      public ExtendedLog4netFactory(string configFile)
      {
         string configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile);
         sRepository.ResetConfiguration();
         XmlConfigurator.Configure(sRepository, new FileInfo(configFilePath));
      }

      public IExtendedLogger Create(string name)
      {
         return new ExtendedLog4netLogger(LogManager.GetLogger(sRepository.Name, name));
      }
   }
}
