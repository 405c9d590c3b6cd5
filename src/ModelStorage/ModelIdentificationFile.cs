/*
 * Reads and rewrites a small XML identification file for a stored model, whose on-disk layout
 * comes in three generations: an empty file, a CentralModel root without a version attribute, and
 * a root carrying version "2.0". The constructor detects the generation once and caches it. Every
 * getter and setter branches on that cached value, either returning a fixed identity or format for
 * the older layouts or opening the file and querying a child element by XPath. Setters and
 * upgrades load the whole document, edit it in memory, then truncate the stream and save it back.
 * Malformed or unreadable content surfaces as DataStorageModelCorruptedException.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions;
using Autodesk.Revit.RS.Common.ClientServer.Helper.TransactionalSafety;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    public class ModelIdentificationFile
    {

        private string mIdentificationFilePath = string.Empty;
        /// <summary>
        /// The constructor replaces this default with the version detected on disk, and nothing
        /// re-reads the file afterwards, so the value changes only through upgradeToIfNeeded.
        /// </summary>
        private FileVersion mFileVersion = FileVersion.Version_2_0;
        public ModelIdentificationFile(string strIdentificationFilePath)
        {
            mIdentificationFilePath = strIdentificationFilePath;
            // Throws when the file is missing, is not loadable XML, or carries an unrecognised
            // version attribute, so a constructed instance holds one of the three known
            // generations.
            mFileVersion = getFileVersion(mIdentificationFilePath);
        }

        public string ModelIdentificationFilePath
        {
            get { return mIdentificationFilePath; }
        }

        /// <summary>
        /// Steps run in sequence, and each one updates the cached version, so one call can climb
        /// several generations. From Version_0_0 with target Version_2_0, the first block rewrites
        /// the file as Version_1_0; the second block then sees Version_1_0 and converts it again. A
        /// target at or below the current version changes nothing.
        /// </summary>
        public void upgradeToIfNeeded(FileVersion newFileVersion)
        {
            if (mFileVersion < newFileVersion && mFileVersion == FileVersion.Version_0_0)
            {
                // Upgrade from Version_0_0 to Version_1_0  a new permissions identity is created for the new version.
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlElement rootElement = createRootElement(xmlDoc, FileVersion.Version_1_0);

                    // An empty file has no identity of its own (getPermissionsIdentity reports the
                    // fixed 2011 identity for it), so the upgrade writes a newly created
                    // permissions identity.
                    PermissionsIdentity newId = PermissionsIdentity.NewPermissionsIdentity;
                    createChildElement(rootElement, sPermissionsIdentity, newId.IdentityGUID.GUID.ToString());

                    // Rewinding and truncating before Save replaces the old bytes entirely;
                    // without SetLength, a document shorter than the old content would leave
                    // trailing bytes behind and the file would no longer load.
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    rootElement.OwnerDocument.Save(fileStream);
                }
                mFileVersion = FileVersion.Version_1_0;
            }

            if (mFileVersion < newFileVersion && mFileVersion == FileVersion.Version_1_0)
            {
                // Upgrade from Version_1_0 to Version_2_0  need to load the old permissions identity, and transfer it to the new version.
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false))
                {
                    XmlDocument xmlDoc = getXmlDocument(fileStream);
                    XmlElement xmlRoot = getRootElement(xmlDoc);

                    // A missing PermissionsIdentity element leaves elementGUID null, and the
                    // resulting exception inside the try is reported as corruption, just like an
                    // unparsable GUID.
                    XmlElement elementGUID = xmlRoot.SelectSingleNode(sPermissionsIdentity) as XmlElement;
                    PermissionsIdentity oldPermissionsId;
                    try
                    {
                        Guid currentGUID = new Guid(elementGUID.InnerText);
                        oldPermissionsId = new PermissionsIdentity(new GUIDValue(currentGUID));
                    }
                    catch (Exception ex)
                    {
                        throw new DataStorageModelCorruptedException("Failed to get PermissionsIdentity.", ex);
                    }

                    // File version upgrade to Version_2_0
                    // Update the version attribute filed in the xml root element.
                    xmlRoot.SetAttribute(sVersionAttributeName, sIdentificationFileVersion);

                    // The model identity reuses the old permissions GUID, and Version_2_0 files
                    // derive their permissions identity from the model identity, so
                    // getPermissionsIdentity reports the same GUID before and after the upgrade.
                    ModelIdentity newId = new ModelIdentity(oldPermissionsId.IdentityGUID);

                    XmlElement xmlModelIdentity = xmlDoc.CreateElement(sModelIdentity);
                    xmlModelIdentity.InnerText = newId.IdentityGUID.GUID.ToString();
                    // ReplaceChild puts ModelIdentity where the PermissionsIdentity element was,
                    // so the upgraded file holds one in place of the other rather than both.
                    xmlRoot.ReplaceChild(xmlModelIdentity, elementGUID);
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    xmlRoot.OwnerDocument.Save(fileStream);
                }
                mFileVersion = FileVersion.Version_2_0;
            }
        }

        /// <summary>
        /// Empty-file models report the 2011 format without touching disk. Other versions read
        /// CentralModel/DataFormatVersion and parse its text as an enum member name, so a value
        /// written by setDataFormatVersion round-trips through ToString and Enum.Parse.
        /// </summary>
        public DataFormatVersion getDataFormatVersion()
        {
            if (mFileVersion == FileVersion.Version_0_0)
            {
                return DataFormatVersion.DataFormatVersionFor2011;
            }

            // The retry helper is opened with the flag set to true wherever the file is only read,
            // and false wherever it is written back.
            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);

                string queryString = sSlash + sRootElementName + sSlash + sDataFormatVersion;
                // A missing element yields null here; dereferencing it inside the try turns that
                // case into the same corruption exception as text that doesn't parse.
                XmlElement elementVersion = xmlDoc.SelectSingleNode(queryString) as XmlElement;

                try
                {
                    return (DataFormatVersion)Enum.Parse(typeof(DataFormatVersion), elementVersion.InnerText);
                }
                catch (Exception ex)
                {
                    throw new DataStorageModelCorruptedException("Failed to get DataFormatVersion.", ex);
                }
            }
        }

        /// <summary>
        /// Mirrors getDataFormatVersion for the PermissionsFormatVersion element, with the fixed
        /// 2011 value for empty files.
        /// </summary>
        public PermissionsFormatVersion getPermissionsFormatVersion()
        {
            if (mFileVersion == FileVersion.Version_0_0)
            {
                return PermissionsFormatVersion.PermissionsFormatVersionFor2011;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);

                string queryString = sSlash + sRootElementName + sSlash + sPermissionsFormatVersion;
                XmlElement elementVersion = xmlDoc.SelectSingleNode(queryString) as XmlElement;

                try
                {
                    return (PermissionsFormatVersion)Enum.Parse(typeof(PermissionsFormatVersion), elementVersion.InnerText);
                }
                catch (Exception ex)
                {
                    throw new DataStorageModelCorruptedException("Failed to get PermissionsFormatVersion.", ex);
                }
            }
        }

        /// <summary>
        /// The identity source depends on the generation: a fixed 2011 identity for empty files,
        /// the stored PermissionsIdentity GUID for Version_1_0, and for Version_2_0 a
        /// PermissionsIdentity wrapping the ModelIdentity GUID, so the two identities share one
        /// GUID.
        /// </summary>
        public PermissionsIdentity getPermissionsIdentity()
        {
            if (mFileVersion == FileVersion.Version_0_0)
            {
                return PermissionsIdentity.PermissionsIdentityFor2011;
            }

            if (mFileVersion == FileVersion.Version_1_0)
            {
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true))
                {
                    XmlDocument xmlDoc = getXmlDocument(fileStream);

                    string queryString = sSlash + sRootElementName + sSlash + sPermissionsIdentity;
                    XmlElement permissionsIdentityElement = xmlDoc.SelectSingleNode(queryString) as XmlElement;

                    try
                    {
                        Guid permissionsGuid = new Guid(permissionsIdentityElement.InnerText);
                        return new PermissionsIdentity(new GUIDValue(permissionsGuid));
                    }
                    catch (Exception ex)
                    {
                        throw new DataStorageModelCorruptedException("Failed to get PermissionsIdentity.", ex);
                    }
                }
            }
            else
            {
                ModelIdentity modelId = getModelIdentity();
                return new PermissionsIdentity(modelId.IdentityGUID);
            }
        }

        /// <summary>
        /// Files older than Version_2_0 have no ModelIdentity element, so they get the fixed
        /// pre-2013 identity without the file being opened.
        /// </summary>
        public ModelIdentity getModelIdentity()
        {
            if (mFileVersion < FileVersion.Version_2_0)
            {
                return ModelIdentity.IdentityForModelsPre2013;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, true))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);

                string queryString = sSlash + sRootElementName + sSlash + sModelIdentity;
                XmlElement modelIdentityElement = xmlDoc.SelectSingleNode(queryString) as XmlElement;

                try
                {
                    Guid modelGuid = new Guid(modelIdentityElement.InnerText);
                    return new ModelIdentity(new GUIDValue(modelGuid));
                }
                catch (Exception ex)
                {
                    throw new DataStorageModelCorruptedException("Failed to get ModelIdentity.", ex);
                }
            }
        }

        /// <summary>
        /// Returns false, writing nothing, for an empty file or a document whose root isn't
        /// CentralModel. Otherwise it removes the existing DataFormatVersion children, so
        /// duplicates collapse to one, and appends the new value as the last child of the root.
        /// </summary>
        public bool setDataFormatVersion(DataFormatVersion dataFormatVersion)
        {
            if (mFileVersion == FileVersion.Version_0_0)
            {
                return false;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);
                XmlElement rootElement = getRootElement(xmlDoc);
                if (rootElement == null)
                {
                    return false;
                }

                if (rootElement.SelectNodes(sDataFormatVersion).Count > 0)
                {
                    foreach (XmlNode childNode in rootElement.SelectNodes(sDataFormatVersion))
                    {
                        rootElement.RemoveChild(childNode);
                    }
                }

                // The value is stored as the enum member name, which is what getDataFormatVersion
                // parses back.
                createChildElement(rootElement, sDataFormatVersion, dataFormatVersion.ToString());
                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.SetLength(0);
                rootElement.OwnerDocument.Save(fileStream);
            }

            return true;
        }

        /// <summary>
        /// Same removal-and-append rewrite as setDataFormatVersion, applied to the
        /// PermissionsFormatVersion element.
        /// </summary>
        public bool setPermissionsFormatVersion(PermissionsFormatVersion permissionsFormatVersion)
        {
            if (mFileVersion == FileVersion.Version_0_0)
            {
                return false;
            }
            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);
                XmlElement rootElement = getRootElement(xmlDoc);
                if (rootElement == null)
                {
                    return false;
                }

                if (rootElement.SelectNodes(sPermissionsFormatVersion).Count > 0)
                {
                    foreach (XmlNode childNode in rootElement.SelectNodes(sPermissionsFormatVersion))
                    {
                        rootElement.RemoveChild(childNode);
                    }
                }

                createChildElement(rootElement, sPermissionsFormatVersion, permissionsFormatVersion.ToString());
                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.SetLength(0);
                rootElement.OwnerDocument.Save(fileStream);
            }

            return true;
        }

        /// <summary>
        /// Only Version_1_0 files store a permissions identity of their own, so only they get a new
        /// one written. Empty files return the fixed 2011 identity, and Version_2_0 files return
        /// the identity derived from the current model identity, with nothing changed on disk.
        /// </summary>
        public PermissionsIdentity setNewPermissionsIdentity()
        {
            if (mFileVersion == FileVersion.Version_0_0)
            {
                return PermissionsIdentity.PermissionsIdentityFor2011;
            }

            if (mFileVersion == FileVersion.Version_1_0)
            {
                // Created before the file is opened; a missing CentralModel root returns null and
                // discards it without writing.
                PermissionsIdentity newId = PermissionsIdentity.NewPermissionsIdentity;
                using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false))
                {
                    XmlDocument xmlDoc = getXmlDocument(fileStream);
                    XmlElement rootElement = getRootElement(xmlDoc);
                    if (rootElement == null)
                    {
                        return null;
                    }

                    if (rootElement.SelectNodes(sPermissionsIdentity).Count > 0)
                    {
                        foreach (XmlNode childNode in rootElement.SelectNodes(sPermissionsIdentity))
                        {
                            rootElement.RemoveChild(childNode);
                        }
                    }

                    createChildElement(rootElement, sPermissionsIdentity, newId.IdentityGUID.GUID.ToString());
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    rootElement.OwnerDocument.Save(fileStream);
                }
                return newId;
            }

            return getPermissionsIdentity();
        }

        /// <summary>
        /// For Version_2_0 files, replacing the model identity also changes what
        /// getPermissionsIdentity reports, since that identity is derived from it. Older files
        /// return the pre-2013 identity and are left unchanged, and a missing CentralModel root
        /// returns null.
        /// </summary>
        public ModelIdentity setNewModelIdentity()
        {
            if (mFileVersion < FileVersion.Version_2_0)
            {
                return ModelIdentity.IdentityForModelsPre2013;
            }

            ModelIdentity newId = ModelIdentity.NewModelIdentity;
            using (FileStream fileStream = SharedUtils.openFileWithRetry(mIdentificationFilePath, false))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);
                XmlElement rootElement = getRootElement(xmlDoc);
                if (rootElement == null)
                {
                    return null;
                }

                if (rootElement.SelectNodes(sModelIdentity).Count > 0)
                {
                    foreach (XmlNode childNode in rootElement.SelectNodes(sModelIdentity))
                    {
                        rootElement.RemoveChild(childNode);
                    }
                }

                createChildElement(rootElement, sModelIdentity, newId.IdentityGUID.GUID.ToString());
                fileStream.Seek(0, SeekOrigin.Begin);
                fileStream.SetLength(0);
                rootElement.OwnerDocument.Save(fileStream);
            }
            return newId;
        }

        /// <summary>
        /// Builds a fresh file of the requested generation, then opens it through the constructor,
        /// which re-detects the version from what was just written. File.Create truncates any
        /// existing file at the path.
        /// </summary>
        public static ModelIdentificationFile create(string identificationFilePath, FileVersion fileVersion)
        {
            string folderPath = System.IO.Path.GetDirectoryName(identificationFilePath);
            if (!Directory.Exists(folderPath))
            {
                // Creates the missing folder chain so that File.Create below can succeed.
                Directory.CreateDirectory(folderPath);
            }

            // Version_0_0 is represented by a zero-length file, which getFileVersion recognises by
            // its length alone.
            if (fileVersion == FileVersion.Version_0_0)
            {
                using (FileStream fileStream = File.Create(identificationFilePath))
                {
                    fileStream.SetLength(0);
                }
            }
            else
            {
                using (FileStream fileStream = File.Create(identificationFilePath))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlElement rootElement = createRootElement(xmlDoc, fileVersion);

                    // Version_1_0 files carry a PermissionsIdentity element and no version
                    // attribute; other versions get the version attribute from createRootElement
                    // and a ModelIdentity element instead.
                    if (fileVersion == FileVersion.Version_1_0)
                    {
                        PermissionsIdentity newId = PermissionsIdentity.NewPermissionsIdentity;
                        createChildElement(rootElement, sPermissionsIdentity, newId.IdentityGUID.GUID.ToString());
                    }
                    else
                    {
                        ModelIdentity newId = ModelIdentity.NewModelIdentity;
                        createChildElement(rootElement, sModelIdentity, newId.IdentityGUID.GUID.ToString());
                    }

                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.SetLength(0);
                    rootElement.OwnerDocument.Save(fileStream);
                }
            }

            return new ModelIdentificationFile(identificationFilePath);
        }

        /// <summary>
        /// Maps a model storage path to its identification file path through ModelPathUtils, then
        /// reads the format, throwing the same corruption exceptions as the constructor and the
        /// getter.
        /// </summary>
        public static DataFormatVersion DataFormatVersionFromModelStoragePath(string strModelStoragePath)
        {
            string strIdentificationFilePath = ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath);
            ModelIdentificationFile identificationFile = new ModelIdentificationFile(strIdentificationFilePath);
            return identificationFile.getDataFormatVersion();
        }

        public static PermissionsFormatVersion PermissionsFormatVersionFromModelStoragePath(string strModelStoragePath)
        {
            string strIdentificationFilePath = ModelPathUtils.GetModelIdentificationFilePathUsingModelStoragePath(strModelStoragePath);
            ModelIdentificationFile identificationFile = new ModelIdentificationFile(strIdentificationFilePath);
            return identificationFile.getPermissionsFormatVersion();
        }

        /// <summary>
        /// Classifies by content. A 0-byte file gives Version_0_0; a CentralModel root without a
        /// version attribute gives Version_1_0; version 2.0, compared case-insensitively, gives
        /// Version_2_0; any other attribute value, such as 3.0, throws. A missing file throws too.
        /// </summary>
        private static FileVersion getFileVersion(string identificationFilePath)
        {
            if (!File.Exists(identificationFilePath))
            {
                throw new DataStorageModelCorruptedException("Didn't find the identification: " + identificationFilePath);
            }

            FileInfo info = new FileInfo(identificationFilePath);
            if (info.Length == 0)
            {
                return FileVersion.Version_0_0;
            }

            using (FileStream fileStream = SharedUtils.openFileWithRetry(identificationFilePath, true))
            {
                XmlDocument xmlDoc = getXmlDocument(fileStream);

                XmlElement rootElement = getRootElement(xmlDoc);
                if (!rootElement.HasAttribute(sVersionAttributeName))
                {
                    return FileVersion.Version_1_0;
                }

                string fileVersion = rootElement.GetAttribute(sVersionAttributeName);
                if (string.Compare(fileVersion, sIdentificationFileVersion, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return FileVersion.Version_2_0;
                }
                else
                {
                    throw new DataStorageModelCorruptedException("Unknown identification file version: " + identificationFilePath);
                }
            }
        }

        /// <summary>
        /// Returns null only for a null stream; any load failure is rethrown as corruption naming
        /// the file, so callers see one exception type for malformed XML.
        /// </summary>
        private static XmlDocument getXmlDocument(FileStream fileStream)
        {
            if (fileStream == null)
            {
                return null;
            }

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(fileStream);
            }
            catch (Exception ex)
            {
                throw new DataStorageModelCorruptedException("Can't load the identification: " + fileStream.Name, ex);
            }
            return xmlDoc;
        }

        /// <summary>
        /// Returns null when the document's root element isn't named CentralModel, which the
        /// setters treat as a reason to return without writing.
        /// </summary>
        private static XmlElement getRootElement(XmlDocument xmlDocument)
        {
            if (xmlDocument == null)
            {
                return null;
            }

            XmlElement rootElement = xmlDocument.SelectSingleNode(sSlash + sRootElementName) as XmlElement;
            return rootElement;
        }

        /// <summary>
        /// The declaration is inserted before the root after the root is appended, so the saved
        /// document starts with an XML 1.0 declaration. The version attribute is added only for
        /// Version_2_0 and later, matching how getFileVersion tells Version_1_0 from Version_2_0.
        /// </summary>
        private static XmlElement createRootElement(XmlDocument xmlDocument, FileVersion identificationFileVersion)
        {
            XmlDeclaration xmlDec = xmlDocument.CreateXmlDeclaration(sXMLDocVersion, null, null);
            XmlElement rootElement = xmlDocument.CreateElement(sRootElementName);
            if (identificationFileVersion >= FileVersion.Version_2_0)
            {
                rootElement.SetAttribute(sVersionAttributeName, sIdentificationFileVersion);
            }
            xmlDocument.AppendChild(rootElement);
            xmlDocument.InsertBefore(xmlDec, rootElement);
            return rootElement;
        }

        /// <summary>
        /// A null or empty text leaves the new element empty instead of setting InnerText; the
        /// element is appended after any existing children.
        /// </summary>
        private static XmlElement createChildElement(XmlElement parentElement, string childElementName, string subInnerText)
        {
            XmlElement childElement = parentElement.OwnerDocument.CreateElement(childElementName);
            if (!string.IsNullOrEmpty(subInnerText))
            {
                childElement.InnerText = subInnerText;
            }
            parentElement.AppendChild(childElement);
            return childElement;
        }

        static readonly string sXMLDocVersion = "1.0";
        /// <summary>
        /// Written into new root elements and compared against on load; changing it would make
        /// existing Version_2_0 files fail to open as an unknown version.
        /// </summary>
        static readonly string sIdentificationFileVersion = "2.0";
        static readonly string sRootElementName = "CentralModel";
        static readonly string sVersionAttributeName = "version";
        static readonly string sDataFormatVersion = "DataFormatVersion";
        static readonly string sPermissionsFormatVersion = "PermissionsFormatVersion";
        static readonly string sPermissionsIdentity = "PermissionsIdentity";
        static readonly string sModelIdentity = "ModelIdentity";
        /// <summary>
        /// Joined with the element names to form absolute XPath queries such as
        /// /CentralModel/ModelIdentity.
        /// </summary>
        static readonly string sSlash = @"/";

        // File version of model identification file
        public enum FileVersion { Version_0_0, Version_1_0, Version_2_0, LatestVersion = Version_2_0 };
    }
}
