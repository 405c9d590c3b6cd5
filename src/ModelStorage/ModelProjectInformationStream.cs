/*
 * Loads a model's project information as XML. The newest project-information stream file is found
 * through the base lookup, then its compressed entry at index 0 is decompressed and parsed. A
 * missing file or any failure gives null rather than an exception.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;

using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.VersionManager;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    public class ModelProjectInformationStream : ModelNonElementStreamBase
    {
        #region Constructors

        public ModelProjectInformationStream
        (
            DataFormatVersion dataFormatVersion
        )
            : base
        (
            dataFormatVersion,
            ModelDataStreamType.mdstProjectInformation
        )
        {
        }
        #endregion

        /// <summary>
        /// read data from the given model data folder
        /// </summary>
        public XmlDocument ReadFromModelDataFolder
        (
            string modelDataFolderPath
        )
        {
            // An empty path from the lookup reaches File.Exists, which returns false for it, so a
            // folder with no such stream yields null.
            string projectInfoFilename = getLastestStreamFileFromModelDataFolder(modelDataFolderPath);
            return ReadFromStreamFile(projectInfoFilename);
        }

        /// <summary>
        /// read data from the given stream file
        /// </summary>
        protected XmlDocument ReadFromStreamFile
        (
            string streamFilename
        )
        {
            try
            {
                // it is ok if project information file does not exist
                if (!File.Exists(streamFilename))
                {
                    return null;
                }

                using (Stream projectInformationDataStream = ZipUtils.DecompressEntry(streamFilename, 0))
                {
                    XmlDocument projectInformationData = new XmlDocument();
                    projectInformationData.Load(projectInformationDataStream);
                    projectInformationDataStream.Close();
                    return projectInformationData;
                }
            }
            catch (Exception ex)
            {
                // Decompression and XML errors are logged and turned into null, so callers see the
                // same result as for a missing file.
                LogUtils.logException(ex);
                return null;
            }
        }
    }
}
