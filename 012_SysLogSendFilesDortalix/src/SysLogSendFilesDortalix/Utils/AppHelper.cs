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
            string fileDir = null;

            // When SysLogSendFilePath is not set, fileDir stays null and is passed on as the file
            // name.
            if (System.Configuration.ConfigurationManager.AppSettings["SysLogSendFilePath"] != null)
            {
                fileDir = System.Configuration.ConfigurationManager.AppSettings["SysLogSendFilePath"];
            }

            // The sender runs from its own folder so relative paths it uses resolve there.
            ProcessStartInfo processInfo = new ProcessStartInfo(fileDir, arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(fileDir)
            };

            Process.Start(processInfo);
        }
    }
}
