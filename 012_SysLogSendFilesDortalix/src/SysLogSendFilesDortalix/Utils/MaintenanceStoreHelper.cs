/*
 * Deletes old files from a private store folder. That folder defaults to data\private beside the
 * running assembly, and the PrivateFolder app setting can replace it. A file is deleted when its
 * creation time is more than DaysRemain days old, and only the folder's top level is scanned. Any
 * exception, including one from a single delete, ends the purge. It is then written through
 * ExtendedLogger.EmergencyWrite as three lines: message, source and stack trace.
 */
using System;
using System.IO;
using System.Reflection;

using BelraLia.Logging.Extended;

namespace SysLogSendFilesDortalix.Utils
{
    public class MaintenanceStoreHelper
    {
        public static void PurgeFilesFromStore()
        {
            try
            {
                ExtendedLogger.Write("Debug", "Purge old files.", System.Diagnostics.EventLogEntryType.Information);
                // Files older than this many days are deleted; a DaysRemain that fails to parse
                // keeps 30.
                int daysRemain = 30;

                if (System.Configuration.ConfigurationManager.AppSettings["DaysRemain"] != null)
                {
                    // For example, DaysRemain "7" gives 7, while "seven" leaves 30.
                    daysRemain = int.TryParse(System.Configuration.ConfigurationManager.AppSettings["DaysRemain"], out int days) ? days : daysRemain;
                }

                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\data\\";

                // GetDirectoryName drops the trailing separator, so the result names the private
                // folder itself.
                string privatePath = Path.GetDirectoryName(assemblyPath + "\\private\\");
                if (System.Configuration.ConfigurationManager.AppSettings["PrivateFolder"] != null)
                {
                    privatePath = System.Configuration.ConfigurationManager.AppSettings["PrivateFolder"];
                }

                // When the folder does not exist, nothing is deleted and nothing is logged.
                if (Directory.Exists(privatePath))
                {
                    var files = Directory.GetFiles(privatePath, "*.*");
                    FileInfo fileInfo = null;
                    foreach (var file in files)
                    {
                        fileInfo = new FileInfo(file);
                        // With daysRemain 30, a file created 31 days ago has a CreationTime plus
                        // 30 days that lies one day in the past, so it is deleted. A file created
                        // 29 days ago is kept.
                        if (fileInfo.CreationTime.AddDays(daysRemain) < DateTime.Now)
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // These emergency writes go to a fixed folder, separate from the normal
                // ExtendedLogger.Write calls.
                ExtendedLogger.EmergencyWrite(string.Format("Error: {0}", exception.Message), "Emergency", @"C:\Temp");
                ExtendedLogger.EmergencyWrite(string.Format("Source: {0}", exception.Source), "Emergency", @"C:\Temp");
                ExtendedLogger.EmergencyWrite(string.Format("StackTrace: {0}", exception.StackTrace), "Emergency", @"C:\Temp");
            }
        }
    }
}
