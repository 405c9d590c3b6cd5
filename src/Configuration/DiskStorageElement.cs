/*
 * Reads one <add> entry of the diskStorages list as a required name, which is the entry's key, and
 * a required folder path.
 */
using System.Configuration;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration
{
   /// <summary>
   /// A named storage folder: &lt;add storageName="..." storagePath="..."/&gt;.
   /// </summary>
   public class DiskStorageElement : ConfigurationElement
   {
      [ConfigurationProperty("storageName", IsRequired = true, IsKey = true)]
      public string StorageName
      {
         get { return (string)this["storageName"]; }
      }

      [ConfigurationProperty("storagePath", IsRequired = true)]
      public string StoragePath
      {
         // Path.Combine keeps a rooted path as it is, so only a relative one such as "data"
         // becomes the base folder plus "data".
         get { return DataStorageServiceSection.ResolvePath((string)this["storagePath"]); }
      }
   }
}
