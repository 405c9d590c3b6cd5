using System.Configuration;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration
{
   /// <summary>
   /// A model kept in a named storage: &lt;add modelName="..." storageName="..."/&gt;.
   /// </summary>
   public class ModelToStorageMapEntryElement : ConfigurationElement
   {
      [ConfigurationProperty("modelName", IsRequired = true, IsKey = true)]
      public string ModelName
      {
         get { return (string)this["modelName"]; }
      }

      [ConfigurationProperty("storageName", IsRequired = true)]
      public string StorageName
      {
         get { return (string)this["storageName"]; }
      }
   }
}
