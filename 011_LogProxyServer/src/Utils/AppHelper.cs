/*
 * Launches a companion executable with a fixed argument, one for start and another for stop, and
 * does not wait for it to finish. The path comes from the ProxyServerContainerPath app setting
 * when that names an existing file; otherwise a fixed file name next to the running assembly is
 * used. Each step, and any failure, is written to the emergency log instead of being thrown.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using BelraLia.Logging.Extended;

namespace LogProxyServer.Utils
{
    public class AppHelper
    {
        public static void Start()
        {
            RunSysLogSendFilesApp("-apps");
        }

        public static void Stop()
        {
            RunSysLogSendFilesApp("-quit");
        }

        private static void RunSysLogSendFilesApp(string arguments)
        {
            string applicationPath = null;
            try
            {
                if (ConfigurationManager.AppSettings["ProxyServerContainerPath"] != null)
                {
                    applicationPath = ConfigurationManager.AppSettings["ProxyServerContainerPath"];
                }
                // File.Exists returns false for null, so a missing setting also falls back to the
                // default path.
                if (!File.Exists(applicationPath))
                {
                    // The fallback path is not checked; if the file is missing, Process.Start
                    // throws and the catch below logs the error.
                    applicationPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ProxyServerContainer20.exe");
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(applicationPath);
                    // FileInfo resolves a relative setting against the current directory, so this
                    // always rebuilds a full path.
                    applicationPath = Path.Combine(fileInfo.DirectoryName, fileInfo.Name);
                }

                ExtendedLogger.EmergencyWrite("ProxyServerContainer Path: " + (string.IsNullOrEmpty(applicationPath) ? "Null" : applicationPath), "Emergency", @"C:\Temp");
                // UseShellExecute false runs the executable directly, with its own folder as the
                // working directory.
                Process.Start(
                    new ProcessStartInfo(applicationPath, arguments)
                    {
                        WorkingDirectory = Path.GetDirectoryName(applicationPath),
                        UseShellExecute = false
                    });
                ExtendedLogger.EmergencyWrite(string.Format("Running ProxyServerContainer. Arguments: {0} ", arguments), "Emergency", @"C:\Temp");
            }
            catch (Exception ex)
            {
                ExtendedLogger.EmergencyWrite(string.Format("Error: {0}", ex.Message), "Emergency", @"C:\Temp");
                ExtendedLogger.EmergencyWrite(string.Format("Source: {0}", ex.Source), "Emergency", @"C:\Temp");
                ExtendedLogger.EmergencyWrite(string.Format("StackTrace: {0}", ex.StackTrace), "Emergency", @"C:\Temp");
            }
        }
    }
}
