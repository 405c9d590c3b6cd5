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
   /// against the program's base folder. Each factory configures a repository of its own, so a
   /// second configuration file replaces the first for the loggers made after it.
   /// </summary>
   public class ExtendedLog4netFactory
   {
      private ILoggerRepository mRepository;

      public ExtendedLog4netFactory(string configFile)
      {
         string configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile);
         mRepository = LogManager.CreateRepository(Guid.NewGuid().ToString());
         XmlConfigurator.Configure(mRepository, new FileInfo(configFilePath));
      }

      public IExtendedLogger Create(string name)
      {
         return new ExtendedLog4netLogger(LogManager.GetLogger(mRepository.Name, name));
      }
   }
}
