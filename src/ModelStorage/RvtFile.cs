using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using OpenMcdf;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// Writes a model file, an OLE compound file (structured storage), from a model's data folder.
    /// </summary>
    public class RvtFile
    {
        /// <summary>
        /// Creates the compound file with one stream for each data file, named by its data name and
        /// holding the uncompressed first entry of its .dat archive, and one stream for each element
        /// stream file, named by its stream number and holding that file's bytes.
        /// </summary>
        /// <returns>true when the file is written; false, logged, when it cannot be.</returns>
        public static bool GenerateRvtFileFromModelFolder(IDictionary<string, string> dataFileMap, IDictionary<int, string> compoundFileMap,
            DataFormatVersion dataFormatVersion, string strRvtFilePath)
        {
            try
            {
                using (RootStorage rootStorage = RootStorage.Create(strRvtFilePath))
                {
                    foreach (KeyValuePair<string, string> dataFile in dataFileMap)
                    {
                        using (Stream dataStream = ZipUtils.DecompressEntry(dataFile.Value, 0))
                        using (CfbStream cfbStream = rootStorage.CreateStream(dataFile.Key))
                        {
                            dataStream.CopyTo(cfbStream);
                        }
                    }

                    foreach (KeyValuePair<int, string> elementStreamFile in compoundFileMap)
                    {
                        using (FileStream fileStream = File.OpenRead(elementStreamFile.Value))
                        using (CfbStream cfbStream = rootStorage.CreateStream(elementStreamFile.Key.ToString()))
                        {
                            fileStream.CopyTo(cfbStream);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogUtils.LogMessage("Failed to generate the model file: " + strRvtFilePath);
                LogUtils.LogMessage(ex);
                return false;
            }
        }
    }
}
