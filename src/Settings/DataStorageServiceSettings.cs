/*
 * Reads the dataStorageService section once, when an instance is made, and hands out its values.
 * If the .config file lacks the section, GetSection returns null and every property then throws a
 * NullReferenceException.
 */
using System.Configuration;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Settings
{
   /// <summary>
   /// The storage settings, read from the calling program's .config file each time one is made.
   /// </summary>
   public class DataStorageServiceSettings
   {
      private DataStorageServiceSection mSection;

      public DataStorageServiceSettings()
      {
         mSection = (DataStorageServiceSection)ConfigurationManager.GetSection(DataStorageServiceSection.sSectionName);
      }

      public string DefaultStoragePath
      {
         // The section resolves the path against the program's base folder each time it is read.
         get { return mSection.DefaultStoragePath; }
      }

      public DiskStorageElementCollection DiskStorages
      {
         get { return mSection.DiskStorages; }
      }

      public ModelToStorageMapEntryElementCollection ModelToStorageMapEntries
      {
         get { return mSection.ModelToStorageMapEntries; }
      }
   }
}
