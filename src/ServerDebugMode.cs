/*
 * Reads server feature switches from an optional "ServerDebug.ini" file in the executing
 * assembly's folder and caches them as booleans in the static constructor, which the public
 * accessors then return. Each switch is looked up by IsEnabled, which rescans the file for a
 * "name=number" line and falls back to a per-switch default when the file, the line or a readable
 * value is missing. Some switches are chained, so one can only be on when the switch it depends on
 * is also on. The values are cached the first time the class is used, so edits to the file only
 * take effect in a new process.
 */
using Autodesk.Revit.RS.Common.ClientServer.Helper.ModelStorage;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;
using System;
using System.IO;
using System.Reflection;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
    public static class ServerDebugMode
    {
        private const string gStrServerDebugModeFileName = "ServerDebug.ini";

        public static bool IsTransactionalSafetyEnabled()
        {
            return sIsTransactionalSafetyEnabled;
        }

        public static bool IsAllowReadWhileWrite()
        {
            return sIsAllowReadWhileWrite;
        }

        public static bool IsHighCompatibilityModelLockEnabled()
        {
            return sIsHighCompatibilityModelLockEnabled;
        }

        public static bool IsUploadAsyncToCentralEnabled()
        {
            return sIsUploadAsyncToCentralEnabled;
        }

        public static bool IsUploadAsyncToCentralEnabledOnClient()
        {
            return sIsUploadAsyncToCentralEnabledOnClient;
        }

        public static bool IsPurgeOldDataVersionsEnabled()
        {
            return sIsPurgeOldDataVersionsEnabled;
        }

        public static bool IsKeepLocalServerCacheOnCoHostedServersEnabled()
        {
            return sIsKeepLocalServerCacheOnCoHostedServersEnabled;
        }

        public static bool IsUploadDataInChunksEnabled()
        {
            return sIsUploadDataInChunksEnabled;
        }

        public static bool IsEliminateElementStreamWithZeroElementEnabled()
        {
            return sIsEliminateElementStreamWithZeroElementEnabled;
        }

        /// <summary>
        /// Takes the assembly's CodeBase URI and unescapes its path, so encoded characters such as
        /// %20 become spaces, before taking the directory name.
        /// </summary>
        private static string ServerDebugFileLocation
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// This is to read the server options from a file for debugging server.
        /// The option file is expected under <see cref="ServerDebugFileLocation"/>, the folder of the executing assembly.
        /// </summary>
        /// <returns>
        /// The given default if the option file or the server option does not exist, otherwise true if the value of the server option is not 0.
        /// </returns>
        public static bool IsEnabled(String strServerOption, bool bReturnEnabledIfServerOptionNotPresent)
        {
            TextReader reader = null;
            // This default is also the result when reading fails partway, because the catch block
            // leaves returnValue unchanged. A value already parsed from an earlier line therefore
            // survives a later exception.
            bool returnValue = bReturnEnabledIfServerOptionNotPresent;

            try
            {
                string fullFileName = Path.Combine(ServerDebugFileLocation, gStrServerDebugModeFileName);
                if (!File.Exists(fullFileName))
                {
                    return returnValue;
                }

                reader = new StreamReader(fullFileName);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!String.IsNullOrEmpty(line))
                    {
                        // Splits on every '=', so "Name=1" gives ["Name","1"], and only the first
                        // two parts are used. Empty lines are skipped above.
                        string[] words = line.Split(new Char[] { '=' });

                        // A line that starts with '=' ends the scan and returns whatever has been
                        // found so far, so later lines are not read.
                        if (String.IsNullOrEmpty(words[0]))
                        {
                            return returnValue;
                        }
                        else if (words[0].Equals(strServerOption, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Names match without regard to case, and when an option appears more
                            // than once the last readable line wins. A non-numeric value, or a
                            // line with no "=" part, throws, and the catch then returns the value
                            // held at that point. Convert.ToBoolean maps 0 to false and any other
                            // integer to true, so "Name=2" enables the option.
                            int returnIntValue = Convert.ToInt32(words[1]);
                            returnValue = Convert.ToBoolean(returnIntValue);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Runs once, before any member is used. Because &amp;&amp; short-circuits,
        /// AllowReadWhileWrite is only read from the file when transactional safety is on, and
        /// HighCompatibilityModelLock only when AllowReadWhileWrite ended up true. For example,
        /// "AllowReadWhileWrite=0" also turns the model lock option off, whatever its own line
        /// says. Transactional safety and zero-element stream elimination are fixed at true and
        /// ignore the file.
        /// </summary>
        static ServerDebugMode()
        {
            sIsTransactionalSafetyEnabled = true;
            sIsAllowReadWhileWrite = sIsTransactionalSafetyEnabled && IsEnabled("AllowReadWhileWrite", true);
            sIsHighCompatibilityModelLockEnabled = sIsAllowReadWhileWrite && IsEnabled("HighCompatibilityModelLock", true);
            sIsUploadAsyncToCentralEnabled = IsEnabled("UploadAsyncToCentral", true);
            sIsUploadAsyncToCentralEnabledOnClient = IsEnabled("UploadAsyncToCentralEnabledOnClient", false);
            sIsPurgeOldDataVersionsEnabled = IsEnabled("PurgeOldDataVersions", true);
            sIsKeepLocalServerCacheOnCoHostedServersEnabled = IsEnabled("KeepLocalServerCacheOnCoHostedServers", false);
            sIsUploadDataInChunksEnabled = IsEnabled("UploadDataInChunksEnabled", true);
            sIsEliminateElementStreamWithZeroElementEnabled = true;
        }


        /// <summary>
        /// These fields have no initializers and are only set by the static constructor, which the
        /// runtime runs before any accessor reads them.
        /// </summary>
        private static bool sIsTransactionalSafetyEnabled;
        private static bool sIsAllowReadWhileWrite;
        private static bool sIsHighCompatibilityModelLockEnabled;
        private static bool sIsUploadAsyncToCentralEnabled;
        private static bool sIsUploadAsyncToCentralEnabledOnClient;
        private static bool sIsPurgeOldDataVersionsEnabled;
        private static bool sIsKeepLocalServerCacheOnCoHostedServersEnabled;
        private static bool sIsUploadDataInChunksEnabled;
        private static bool sIsEliminateElementStreamWithZeroElementEnabled;
    }
}
