/*
 * Runs the main polling loop. It first purges old stored files and loads the folder list from
 * ConfigHelper. It then walks every configured entry on each pass, and for each entry whose
 * FolderPath exists it builds a Folders instance and calls DoFolder. The static Exit flag is the
 * shared stop signal. The pause between passes is taken in 5-second slices that each check Exit,
 * so setting it stops the loop within about five seconds. LoadConfig fills the same static list
 * from the folderSection section instead.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using System.Configuration;
using System.Net.Sockets;
using FileWatcher;
using BelraLia.Logging.Extended;

using SysLogSendFilesDortalix.Configuration;
using SysLogSendFilesDortalix.Utils;


namespace SysLogSendFilesDortalix
{
    public class Worker
    {
        #region Var Fields
        /// <summary>
        /// DoFolders resets this to false on entry, so a true set before that call does not stop
        /// the loop.
        /// </summary>
        public static bool Exit = false;
        private static List<CustomElement> _paths = new List<CustomElement>();
        #endregion

        #region Method Static

        /// <summary>
        /// Returns false and leaves _paths untouched when the section or its Elements is missing.
        /// Otherwise it replaces _paths, even when no entry has a non-empty Name.
        /// </summary>
        public static bool LoadConfig()
        {
            bool hasData = true;

            FolderSection folderSection = (FolderSection)ConfigurationManager.GetSection("folderSection");

            if (folderSection == null || folderSection.Elements == null)
            {
                hasData = false;
            }

            if (hasData)
            {
                _paths = new List<CustomElement>();
                foreach (CustomElement customItem in folderSection.Elements)
                {
                    if (customItem.Name != null && customItem.Name != "")
                    {
                        _paths.Add(customItem);
                    }
                }
            }

            return hasData;
        }

        public static void DoFolders()
        {
            try
            {
                MaintenanceStoreHelper.PurgeFilesFromStore();
           
                // This replaces anything LoadConfig stored in _paths. A null result logs an error
                // and returns before the loop starts.
                _paths = ConfigHelper.GetFolderList();
                if (_paths == null)
                {
                    ExtendedLogger.Write("Error loading config file", EventLogEntryType.Error);
                    return;
                }

                Exit = false;
                int sysLogPort = 1468;
                while (!Exit)
                {
                    try
                    {
                        // An exception from one entry skips the rest of this pass. It is logged,
                        // and the next pass runs after the usual pause.
                        foreach (CustomElement customItem in _paths)
                        {
                            int.TryParse(customItem.Port, out sysLogPort);
                            if (Directory.Exists(customItem.FolderPath))
                            {
                                Folders folder = new Folders(customItem);
                                folder.DoFolder();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
                        ExtendedLogger.Write(ex.StackTrace, EventLogEntryType.Error);
                    }

                    {
                        // With TIME_SLEEP 30000 this is 6 slices of 5000 ms. A TIME_SLEEP below
                        // 5000 gives zero slices, and the next pass starts at once.
                        for (int i = 0; (i < (CommonSettings.TIME_SLEEP / 5000)) && !Exit; i++)
                            Thread.Sleep(5000);
                    }

                }
            }
            catch (ConfigurationException ex)
            {
                // Only exceptions outside the per-pass try, such as from loading the folder list
                // or from the pause, reach here, and DoFolders then returns.
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
                ExtendedLogger.Write(ex.StackTrace, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
                ExtendedLogger.Write(ex.StackTrace, EventLogEntryType.Error);
            }
        }
        #endregion
    }

}
