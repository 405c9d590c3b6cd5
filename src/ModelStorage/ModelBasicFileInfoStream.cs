/*
 * Reads and writes the basic file information stream inside a model's compound file, as UTF-8 text
 * of "Key: value" lines. Reading opens the file read-only, finds the stream by its data name, and
 * ReadBasicFileInfo parses the lines into a BasicFileInfo. Writing opens the file for update,
 * creates the stream if it is missing, and replaces its whole content with the text of the given
 * BasicFileInfo.
 */
using System;
using System.IO;
using System.Text;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using OpenMcdf;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage
{
    /// <summary>
    /// Basic file information stream of a model file. The stream holds the text that
    /// BasicFileInfo.ToString prints, encoded in UTF-8.
    /// </summary>
    public class ModelBasicFileInfoStream : ModelNonElementStreamBase
    {
        /// <summary>
        /// Reading and writing both use this one encoding, so text written here reads back
        /// unchanged.
        /// </summary>
        private static readonly Encoding sEncoding = Encoding.UTF8;

        /// <summary>
        /// The worksharing states as BasicFileInfo.ToString prints them, in WorksharingState order.
        /// </summary>
        private static readonly string[] sWorksharingStateNames = { "Local", "Central", "In progress", "Created Local" };

        public ModelBasicFileInfoStream
        (
            DataFormatVersion dataFormatVersion
        )
            : base
        (
            dataFormatVersion,
            ModelDataStreamType.mdstBasicFileInfo
        )
        {
        }

        /// <summary>
        /// Returns the basic file information of the model file, or null when the file has no such
        /// stream. Its Version stays BasicFileInfo's default, the newest, so writing it back prints
        /// every line, the ones that the stream lacked included.
        /// </summary>
        public BasicFileInfo ReadFromRVTFile(string strRvtFilePath)
        {
            using (RootStorage rootStorage = RootStorage.OpenRead(strRvtFilePath))
            {
                CfbStream cfbStream;
                if (!rootStorage.TryOpenStream(m_ModelDataStreamIdentifier.DataName, out cfbStream))
                {
                    // Null tells the caller the file has no such stream, unlike a stream with no
                    // lines, which yields a default BasicFileInfo.
                    return null;
                }

                using (StreamReader reader = new StreamReader(cfbStream, sEncoding))
                {
                    return ReadBasicFileInfo(reader);
                }
            }
        }

        /// <summary>
        /// Replaces the content of the model file's basic file information stream.
        /// </summary>
        public void WriteToRVTFile(string strRvtFilePath, BasicFileInfo info)
        {
            using (RootStorage rootStorage = RootStorage.Open(strRvtFilePath, FileMode.Open))
            {
                CfbStream cfbStream;
                if (!rootStorage.TryOpenStream(m_ModelDataStreamIdentifier.DataName, out cfbStream))
                {
                    // The stream is created empty, so the write below fills it the same way it
                    // replaces an existing one.
                    cfbStream = rootStorage.CreateStream(m_ModelDataStreamIdentifier.DataName);
                }

                using (cfbStream)
                {
                    byte[] data = sEncoding.GetBytes(info.ToString());
                    // Truncating first means a shorter text leaves none of the old content behind:
                    // writing 100 bytes over 120 would otherwise keep the last 20 old bytes.
                    cfbStream.SetLength(0);
                    cfbStream.Write(data, 0, data.Length);
                }
            }
        }

        private static BasicFileInfo ReadBasicFileInfo(TextReader reader)
        {
            BasicFileInfo info = new BasicFileInfo();

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Only the first ": " splits the line, so a value may itself hold ": ". A line
                // without it is skipped.
                int separatorIndex = line.IndexOf(": ");
                if (separatorIndex < 0)
                {
                    continue;
                }

                // Adding 2 skips the separator: "Username: jdoe" has the separator at index 8,
                // giving the key "Username" and the value "jdoe".
                string value = line.Substring(separatorIndex + 2);
                switch (line.Substring(0, separatorIndex))
                {
                    case "Worksharing":
                        // "Not enabled" is in no list entry, so WorksharingState keeps its default
                        // for such a file.
                        info.IsWorkshared = value != "Not enabled";
                        int stateIndex = Array.IndexOf(sWorksharingStateNames, value);
                        if (stateIndex >= 0)
                        {
                            info.WorksharingState = (WorksharingState)stateIndex;
                        }
                        break;
                    case "Username":
                        info.Username = value;
                        break;
                    case "Central Model Path":
                        info.CentralPath = value;
                        break;
                    case "Revit Build":
                        info.BuildVersion = value;
                        break;
                    case "Last Save Path":
                        info.SavedPath = value;
                        break;
                    case "Open Workset Default":
                        // int.Parse, bool.Parse and the Guid constructor throw a FormatException
                        // on a malformed value, which ends the read. A repeated key overwrites the
                        // earlier value, and an unknown key is ignored.
                        info.OpenWorksetDefault = int.Parse(value);
                        break;
                    case "Revit LT File":
                        info.IsLT = bool.Parse(value);
                        break;
                    case "Central Model Identity":
                        info.CentralIdentity = new ModelIdentity(new GUIDValue(new Guid(value)));
                        break;
                    case "Locale When Saved":
                        info.LocaleWhenSaved = value;
                        break;
                }
            }
            return info;
        }
    }
}
