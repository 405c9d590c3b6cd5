/*
 * Extracts one entry of a zip archive into memory. The method walks the entries in order and
 * copies the chosen one in 4 KB chunks.
 */
using System.IO;
using System.Security;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using ICSharpCode.SharpZipLib.Zip;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Utils
{
   public class ZipUtils
   {
      public static Stream DecompressEntry(string filename, int entryIndex)
      {
         MemoryStream ms = null;

         using (ZipInputStream s = new ZipInputStream(File.OpenRead(filename)))
         {
            byte[] data = new byte[4096];
            int entryCount = 0;

            // entryIndex counts from zero. If the archive has fewer entries, the loop ends and
            // null is returned.
            while (s.GetNextEntry() != null)
            {
               if (entryCount == entryIndex)
               {
                  // copy the data
                  ms = new MemoryStream();
                  int len;
                  while ((len = s.Read(data, 0, data.Length)) > 0)
                  {
                     ms.Write(data, 0, len);
                  }
                  // The stream is rewound so callers read the data from the start.
                  ms.Position = 0;
                  break;
               }
               entryCount++;
            }

            s.Close();
         }

         return ms;
      }
   }
}
