/*
 * Base for model data streams other than element streams. It fixes the stream identifier for its
 * type and the data format version, and gives subclasses a lookup, through
 * ModelDataVersionManager, of the newest file for that stream in a model data folder.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.Helper.VersionManager;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    public abstract class ModelNonElementStreamBase
    {
        /// <summary>
        /// model data stream identifier
        /// </summary>
        protected ModelDataStreamIdentifier m_ModelDataStreamIdentifier;

        protected DataFormatVersion m_DataFormatVersion;

        protected ModelNonElementStreamBase
        (
            DataFormatVersion dataFormatVersion,
            ModelDataStreamType streamType
        )
        {
            // Element streams are rejected before any field is set.
            if (streamType == ModelDataStreamType.mdstElementStream)
            {
                throw new ArgumentException("stream type should not be element stream!");
            }
            m_ModelDataStreamIdentifier = new ModelDataStreamIdentifier(streamType);
            m_DataFormatVersion = dataFormatVersion;
        }

        /// <summary>
        /// Returns the path the version manager maps to this stream's DataName. It returns an empty
        /// string when the manager reports failure or has no entry for that name, so callers must
        /// treat empty as no file.
        /// </summary>
        protected virtual string getLastestStreamFileFromModelDataFolder(string modelDataFolderPath)
        {
            IDictionary<string, string> modelLatestStreams = new Dictionary<string, string>();
            IDictionary<int, string> idSharedDataStreams = new Dictionary<int, string>();

            ModelDataVersionManager modelDataVersionManager
              = new ModelDataVersionManager(modelDataFolderPath, this.m_DataFormatVersion);
            if ( ! modelDataVersionManager.GetLatestStreamFiles(ref modelLatestStreams, ref idSharedDataStreams) )
            {
                return string.Empty;
            }
            if ( ! modelLatestStreams.ContainsKey(this.m_ModelDataStreamIdentifier.DataName) )
            {
                return string.Empty;
            }
            return modelLatestStreams[this.m_ModelDataStreamIdentifier.DataName];
        }
    }
}
