using System;
using System.Configuration;
using System.IO;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration
{
   /// <summary>
   /// The storage settings section of a program's .config file:
   /// &lt;dataStorageService defaultStoragePath="..."&gt; with &lt;diskStorages&gt; and
   /// &lt;modelToStorageMap&gt; lists. A relative path resolves against the program's base folder.
   /// </summary>
   public class DataStorageServiceSection : ConfigurationSection
   {
      public const string sSectionName = "dataStorageService";

      [ConfigurationProperty("defaultStoragePath", IsRequired = true)]
      public string DefaultStoragePath
      {
         get { return ResolvePath((string)this["defaultStoragePath"]); }
      }

      [ConfigurationProperty("diskStorages")]
      public DiskStorageElementCollection DiskStorages
      {
         get { return (DiskStorageElementCollection)this["diskStorages"]; }
      }

      [ConfigurationProperty("modelToStorageMap")]
      public ModelToStorageMapEntryElementCollection ModelToStorageMapEntries
      {
         get { return (ModelToStorageMapEntryElementCollection)this["modelToStorageMap"]; }
      }

      internal static string ResolvePath(string path)
      {
         return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
      }
   }
}
