/*
 * Lets the configuration system build the modelToStorageMap list by making an empty element for
 * each entry.
 */
using System.Configuration;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration
{
   /// <summary>
   /// The &lt;modelToStorageMap&gt; list, keyed by model name.
   /// </summary>
   public class ModelToStorageMapEntryElementCollection : ConfigurationElementCollection
   {
      protected override ConfigurationElement CreateNewElement()
      {
         return new ModelToStorageMapEntryElement();
      }

      protected override object GetElementKey(ConfigurationElement element)
      {
         // The key is the model name alone, so the map finds a model's storage by that name, and
         // the storage name plays no part in the key.
         return ((ModelToStorageMapEntryElement)element).ModelName;
      }
   }
}
