/*
 * Lets the configuration system build the diskStorages list by making an empty element for each
 * entry and keying it by its storage name.
 */
using System.Configuration;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration
{
   /// <summary>
   /// The &lt;diskStorages&gt; list, keyed by storage name.
   /// </summary>
   public class DiskStorageElementCollection : ConfigurationElementCollection
   {
      protected override ConfigurationElement CreateNewElement()
      {
         return new DiskStorageElement();
      }

      protected override object GetElementKey(ConfigurationElement element)
      {
         return ((DiskStorageElement)element).StorageName;
      }
   }
}
