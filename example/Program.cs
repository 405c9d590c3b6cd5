/*
 * Builds a sample model the way the storage server lays one out, then reads it back. It derives
 * the storage folder from the model path and writes an identification file that records the data
 * format. It fills the data folder with one single-entry zip archive per non-element stream and
 * one element stream file. It then reads the project information straight from that folder and
 * generates a model file next to the program under a fresh central identity. Last, it prints that
 * file's basic file information and the server nodes listed in the program's base folder.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using ICSharpCode.SharpZipLib.Zip;

namespace Example
{
   /// <summary>
   /// Uses the library as the storage server would: makes a model in the configured storage, reads
   /// its project information, generates its model file and lists the server nodes.
   /// </summary>
   class Program
   {
      static void Main()
      {
         // The same format is recorded in the identification file and passed again to each stream
         // reader and to the generator below.
         const DataFormatVersion dataFormatVersion = DataFormatVersion.dfvDifferentialSynchronization;
         string modelPath = "Example\\Tower.rvt";

         using (new BlockTimer("Example model"))
         {
            string storagePath = ModelPathUtils.GetModelStoragePathUsingModelPath(modelPath);
            ModelIdentificationFile.create(ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(storagePath), ModelIdentificationFile.FileVersion.Version_2_0)
               .setDataFormatVersion(dataFormatVersion);

            string dataPath = ModelPathUtils.GetModelDataPathUsingModelStoragePath(storagePath);
            Directory.CreateDirectory(dataPath);
            // Each file name begins with its stream's data name. For example,
            // mdstProjectInformation loses its "mdst" prefix and is lower-cased to
            // "projectinformation", giving "projectinformation.1.dat".
            WriteArchive(Path.Combine(dataPath, "globaldata.1.dat"), "global data");
            WriteArchive(Path.Combine(dataPath, "basicfileinfo.1.dat"), new BasicFileInfo { Username = "jdoe", BuildVersion = "20260101", LocaleWhenSaved = "ENU" }.ToString());
            WriteArchive(Path.Combine(dataPath, "transmissiondata.1.dat"), "transmission data");
            WriteArchive(Path.Combine(dataPath, "projectinformation.1.dat"), "<ProjectInformation><Name>Tower</Name><Number>42</Number></ProjectInformation>");
            File.WriteAllText(Path.Combine(dataPath, "0_1.rws"), "element stream");

            Console.WriteLine("Project information:");
            Console.WriteLine(new ModelProjectInformationStream(dataFormatVersion).ReadFromModelDataFolder(dataPath).OuterXml);

            string modelFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tower.rvt");
            // NewModelIdentity makes a new GUID on each call, so it is read once and the same
            // object is both passed to the generator and printed.
            ModelIdentity centralIdentity = ModelIdentity.NewModelIdentity;
            SharedUtils.GenerateRvtFileFromModelDataFolder(dataPath, dataFormatVersion, modelFilePath, true, centralIdentity, "RSN://server01/Example/Tower.rvt");
            Console.WriteLine();
            Console.WriteLine("Model file {0}, new central identity {1}:", modelFilePath, centralIdentity.IdentityGUID.GUID);
            // Reading the basic file information back from the generated compound file shows that
            // the archive's content was carried over into it.
            Console.Write(new ModelBasicFileInfoStream(dataFormatVersion).ReadFromRVTFile(modelFilePath));
         }

         using (NodeInfoIniFileHandler nodeInfo = new NodeInfoIniFileHandler(AppDomain.CurrentDomain.BaseDirectory))
         {
            Console.WriteLine();
            Console.WriteLine("Server nodes: " + string.Join(", ", nodeInfo.Nodes().ToArray()));
         }
         Console.WriteLine("Block timing log: " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BlockTimer.log"));
      }

      /// <summary>
      /// Writes a zip archive whose one entry holds the UTF-8 bytes of the content. The model file
      /// generator reads entry index 0, so only the entry's position matters, not its name.
      /// </summary>
      static void WriteArchive(string path, string content)
      {
         // Disposing the ZipOutputStream finishes the archive and, by SharpZipLib's default, also
         // closes the file stream it was given.
         using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
         {
            zip.PutNextEntry(new ZipEntry("data"));
            byte[] data = Encoding.UTF8.GetBytes(content);
            zip.Write(data, 0, data.Length);
         }
      }
   }
}
