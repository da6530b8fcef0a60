/*
 * Starts and stops the program's background work through one process-wide instance. The private
 * constructor reads two on/off switches from the app settings. Start sets the process priority
 * from Settings and makes the entry assembly's folder the current directory. It then starts a
 * worker thread for Folders, EventLogs, or both, depending on those switches. Stop acts only on
 * workers that Start created: it asks Folders to exit and gives its thread a few seconds before
 * aborting it, then stops EventLogs and aborts that thread.
 */
using System.Configuration;
using System.IO;
using System.Reflection;
using MagicLogFrx.Config;
using MagicLogFrx.Utils.Disk;
using BelraLia.Logging.Extended;
using System.Diagnostics;
using CYRINO.Common.Utils;

namespace MagicLogFrx
{

    public class Controller
    {
        /// <summary>
        /// This is built when the type is first used, so the app settings are read once per
        /// process.
        /// </summary>
        private static readonly Controller _controller = new Controller();

        private System.Threading.Thread _eventLogsWorkerThread = null;
        private System.Threading.Thread _fileWorkerThread = null;
        private EventLogs _eventLogs = null;

        /// <summary>
        /// When a key is missing, the defaults apply: folder processing is on and event-log
        /// processing is off.
        /// </summary>
        private readonly bool _enableFolders = true;
        private readonly bool _enableEventLogs = false;
        private Folders _folders = null;

        private Controller()
        {
            if (ConfigurationManager.AppSettings["EnableFolders"] != null)
            {
                // TryParse writes false when the text does not parse, so a present but unparsable
                // value such as "yes" turns folders off despite the true default.
                bool.TryParse(ConfigurationManager.AppSettings["EnableFolders"], out _enableFolders);
            }
            if (ConfigurationManager.AppSettings["EnableEventLogs"] != null)
            {
                bool.TryParse(ConfigurationManager.AppSettings["EnableEventLogs"], out _enableEventLogs);
            }
        }

        public static Controller Instance { get { return _controller; } }

        public bool Start()
        {
            StartSettings();

            // From here on, relative paths resolve against the executable's folder rather than the
            // folder the process was launched from.
            var exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Directory.SetCurrentDirectory(exeDir);

            if (_enableFolders)
            {
                ExtendedLogger.Write("EnableFolders: " + (_enableFolders ? "True" : "False"), EventLogEntryType.Information);
                _folders = new Folders();
                // DoFolders runs on its own thread and receives a null argument, since Start
                // passes none.
                _fileWorkerThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(_folders.DoFolders));
                _fileWorkerThread.Start();
            }

            if (_enableEventLogs)
            {
                ExtendedLogger.Write("EnableEventLogs: True", EventLogEntryType.Information);
                _eventLogs = new EventLogs();
                _eventLogsWorkerThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(_eventLogs.DoEventLogs));
                _eventLogsWorkerThread.Start();
            }

            return true;
        }

        private void StartSettings()
        {
            ProcessStartHelper.SetPriority(Settings.Instance.StartOptions);
        }

        public bool Stop()
        {
            if (_folders != null)
            {
                _folders.Exit();
            }

            if (_fileWorkerThread != null)
            {
                int count = 0;
                // This polls once a second, so the folder thread gets at most three checks (about
                // three seconds) to end after Exit before it is aborted. The first check comes
                // only after one full second of sleep.
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    count++;
                } while (_fileWorkerThread.IsAlive && count < 3);
                if (_fileWorkerThread.IsAlive)
                {
                    _fileWorkerThread.Abort();
                }
            }
            if (_eventLogs != null)
            {
                _eventLogs.Stop();
            }
            // The event-log thread gets no wait after Stop; it is aborted at once.
            if (_eventLogsWorkerThread != null)
            {
                _eventLogsWorkerThread.Abort();
            }
            return true;
        }
    }
}
