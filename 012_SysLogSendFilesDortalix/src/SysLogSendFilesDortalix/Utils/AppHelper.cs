/*
 * Launches an external executable whose path comes from the SysLogSendFilePath app setting,
 * passing one command-line switch: Start sends "-apps" and Stop sends "-quit".
 */
using System.Diagnostics;
using System.IO;

namespace SysLogSendFilesDortalix.Utils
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
            string filePath = null;

            // When SysLogSendFilePath is not set, filePath stays null and is passed on as the file
            // name.
            if (System.Configuration.ConfigurationManager.AppSettings["SysLogSendFilePath"] != null)
            {
                filePath = System.Configuration.ConfigurationManager.AppSettings["SysLogSendFilePath"];
            }

            // The launched process runs with its working directory set to the folder that holds
            // the executable.
            ProcessStartInfo processInfo = new ProcessStartInfo(filePath, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(filePath)
            };

            // Process.Start returns as soon as the process is launched, without waiting for it to
            // exit.
            Process.Start(processInfo);
        }
    }
}
