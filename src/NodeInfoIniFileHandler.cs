/*
 * Reads the list of server names from a node info file, guarded by a mutex obtained by a fixed
 * name. Construction finds the file path and gets the mutex. Nodes takes the mutex, reads the file
 * line by line and returns the trimmed, distinct entries that pass
 * SharedUtils.isWellFormedServerName, logging every rejected line. Dispose closes the mutex.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Configuration;
using Autodesk.Revit.RS.Common.ClientServer.Helper.Utils;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper
{
   public class NodeInfoIniFileHandler : IDisposable
   {
      private const String iniFileName = "RSN.ini";
      private const String iniFileLockName = "{5D8C673C-15A3-4D26-B437-001599A83D17}";
      private Mutex iniFileLock = null;
      private String iniFileFullPath = null;

      public NodeInfoIniFileHandler()
      {
         locateIniFileAndSecureMutex(null);
      }
      public NodeInfoIniFileHandler(String secondaryFolder)
      {
         locateIniFileAndSecureMutex(secondaryFolder);
      }

      /// <summary>
      /// Prefers the file under the common application data folder. The secondary folder is tried
      /// only when that file is missing and a folder was given. If neither file exists the path
      /// stays null, and Nodes later logs that no file was found.
      /// </summary>
      private void locateIniFileAndSecureMutex(String secondaryFolder)
      {
         String commonAppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
         String suggestedDataIniFileFolder = String.Format(@"Autodesk\Revit Server {0}\Config", "2013");
         iniFileFullPath = Path.Combine(commonAppDataFolder, suggestedDataIniFileFolder, NodeInfoIniFileHandler.iniFileName);

         if (!File.Exists(iniFileFullPath) && !String.IsNullOrEmpty(secondaryFolder))
         {
            iniFileFullPath = Path.Combine(secondaryFolder, iniFileName);
            if (!File.Exists(iniFileFullPath))
            {
               iniFileFullPath = null;
            }
         }

         iniFileLock = SharedUtils.getMutexWithGivenName(iniFileLockName);
      }

      public ArrayList Nodes()
      {
         ArrayList foundAndValidatedNodes = new ArrayList();

         try
         {
            iniFileLock.WaitOne();

            // File.Exists returns false for a null path, so a file that was never located ends up
            // in the else branch instead of throwing.
            if (File.Exists(iniFileFullPath))
            {
               int lineIndex = 0;
               string[] iniFileContent = System.IO.File.ReadAllLines(iniFileFullPath);
               foreach (String currentLine in iniFileContent)
               {
                  if (!String.IsNullOrEmpty(currentLine))
                  {
                     String currentEntry = currentLine.Trim();
                     // Duplicates are detected after trimming, so "srv" and " srv " count as the
                     // same entry; only the first is kept.
                     if (!foundAndValidatedNodes.Contains(currentEntry))
                     {
                        if (SharedUtils.isWellFormedServerName(currentEntry))
                        {
                           foundAndValidatedNodes.Add(currentEntry);
                        }
                        else
                        {
                           LogUtils.LogMessage(String.Format("Entry \"{0}\" found on line {1} in node info file \"{2}\" is not a valid server name.", currentEntry, lineIndex, iniFileFullPath));
                        }
                     }
                     else
                     {
                        LogUtils.LogMessage(String.Format("Duplicate entry \"{0}\" found on line {1} in node info file \"{2}\".", currentEntry, lineIndex, iniFileFullPath));
                     }
                  }
                  // Counts every line, including empty ones, so logged line numbers are zero-based
                  // positions in the file.
                  lineIndex++;
               }
            }
            else
            {
               LogUtils.LogMessage(String.Format("Failed to find node info file \"{0}\".", iniFileFullPath));
            }
         }
         finally
         {
            // Released in finally so an exception while reading the file does not leave the mutex
            // held.
            iniFileLock.ReleaseMutex();
         }

         return foundAndValidatedNodes;
      }

      #region IDisposable Members
      public void Dispose()
      {
         // Cleanup managed and unmanaged resources
         Dispose(true);

         // Suppression of Finalize for this object.  Required due to the protection level
         // of both Dispose methods is publicly visible (and non-virtual).
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Only the managed path closes the mutex; the mutex is released again by Nodes after each
      /// read, so closing it here does not end a wait in progress.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         // If disposing equals true, we can dispose all the managed resources.
         // This is because we know setting references to NULL won't cause reference
         // count counter to reach zero.
         if (disposing)
         {
            if (iniFileLock != null)
            {
               iniFileLock.Close();
            }
         }
      }
      #endregion
   }
}
