/*
 * Forwards new Windows event log entries to a remote server over TCP. The constructor reads
 * optional app settings and falls back to defaults when a setting is missing. DoEventLogs then
 * creates the client and hooks one EntryWritten handler onto each configured log, and blocks on
 * _signal until Stop sets it. For each new entry, ev_EntryWritten builds a '#'-separated text with
 * CreateSysLogMessage, wraps it with PrepareSyslogMessage, connects the shared _client if needed
 * and sends it. The constructor must run before DoEventLogs, and _client is null until DoEventLogs
 * creates it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Configuration;
using BelraLia.Logging.Extended;
using CYRINO.Common.Formatter;
using CYRINO.Common.Net;

namespace MagicLogFrx
{
    public class EventLogs
    {

        #region Members
        /// <summary>
        /// Names of logs to watch, taken from the comma-separated WindowsLogs setting; null when
        /// that setting is absent or empty.
        /// </summary>
        private string[] _eventLogs;
        AutoResetEvent _signal;
        private string _belraLiaServer; 
        private bool _sendingSecure;
        private string _senderTag;
        private int _port;
        private string _protocol;
        private int _facility;
        /// <summary>
        /// Created by DoEventLogs and used by ev_EntryWritten for every entry; it is connected
        /// lazily there, not here.
        /// </summary>
        MyTcpServer _client;
        #endregion Members

        #region Constructor
        public EventLogs()
        {
            try
            {
                string elogs = "";


                // Each setting is optional; when a key is missing the field keeps its default or
                // stays null.
                if (ConfigurationManager.AppSettings["WindowsLogs"] != null)
                    elogs = ConfigurationManager.AppSettings["WindowsLogs"];
                // Split does not trim, so "Application, System" yields " System", with a leading
                // space, as the second log name.
                if (!String.IsNullOrEmpty(elogs))
                    _eventLogs = elogs.Split(new char[] { ',' });

                if (ConfigurationManager.AppSettings["BelraLiaServer"] != null)
                    _belraLiaServer = ConfigurationManager.AppSettings["BelraLiaServer"];

                _sendingSecure = false;
                if (ConfigurationManager.AppSettings["SendingSecure"] != null)
                    bool.TryParse(ConfigurationManager.AppSettings["SendingSecure"], out _sendingSecure);

                if (ConfigurationManager.AppSettings["SenderTag"] != null)
                    _senderTag = ConfigurationManager.AppSettings["SenderTag"];


                // 1468 is used when the key is absent or its value cannot be parsed.
                _port = 1468;
                if (ConfigurationManager.AppSettings["Port"] != null)
                    _port = Int32.TryParse(ConfigurationManager.AppSettings["Port"], out int port) ? port : _port;

                _protocol = "TCP";
                if (ConfigurationManager.AppSettings["Protocol"] != null)
                    _protocol = ConfigurationManager.AppSettings["Protocol"];

                // Same pattern: an absent or unparsable value keeps 10.
                _facility = 10;
                if (ConfigurationManager.AppSettings["Facility"] != null)
                    _facility = Int32.TryParse(ConfigurationManager.AppSettings["Facility"], out int facility) ? facility : _facility;

                // Created unsignaled, so the WaitOne in DoEventLogs blocks until Stop calls Set;
                // if an earlier step throws, this line is skipped and _signal stays null.
                _signal = new AutoResetEvent(false);

            }
            catch (ConfigurationException ce)
            {
                ExtendedLogger.Write(string.Format("Message: {0}", ce.Message));
                ExtendedLogger.Write(string.Format("Source: {0}", ce.Source));
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ce.StackTrace));
                Console.WriteLine("Configuration File Error. See log file for more details...");

            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message));
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source));
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace));
                Console.WriteLine("Configuration File Error. See log file for more details...");
            }
        }
        #endregion Constructor


        #region Workers
        public void DoEventLogs(object param)
        {

            try
            {
                // Only constructs the client; the connection is made in ev_EntryWritten whenever
                // IsOk is false.
                _client = new MyTcpServer(_belraLiaServer, _port);

                if(_sendingSecure)
                    _client.Certificate = Utils.CertificateHelpers.GetCertificate();

                List<EventLog> events = new List<EventLog>();
                // One delegate is shared by all watchers, so entries from every log go through
                // ev_EntryWritten.
                EntryWrittenEventHandler entryWrittenHandler  = new EntryWrittenEventHandler(ev_EntryWritten);

                EventLog eLog;
                // With no configured logs nothing is watched, but the method still blocks until
                // Stop.
                foreach (string logName in _eventLogs ?? new string[0])
                {
                    eLog = new EventLog();
                    eLog.Log = logName;
                    // Without this flag EntryWritten is not raised for new entries.
                    eLog.EnableRaisingEvents = true;
                    eLog.EntryWritten += entryWrittenHandler;

                    events.Add(eLog);
                    
                }

                ExtendedLogger.Write("Waiting for eventlogs");
                _signal.WaitOne();
                // Disposing the watchers after the wait stops further callbacks before the finally
                // block closes the client they use.
                foreach (EventLog log in events)
                    log.Dispose();


            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message));
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source));
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace));
                Console.WriteLine("Configuration File Error. See log file for more details...");
            }
            finally
            {
                // Runs on success and on failure, so the client is closed whenever it was created.
                if(_client != null)
                    _client.Close();
            }
        }

        public void Stop()
        {
            ExtendedLogger.Write("Eventlogs stopping...");
            if (_signal != null)
            {
                // Releases the WaitOne in DoEventLogs; being an auto-reset event, it lets one
                // waiter through and then resets.
                _signal.Set();
                ExtendedLogger.Write("Eventlogs stopped");
            }
        }
        #endregion Workers


        #region EventHandlers
        /// <summary>
        /// Called for each new entry in any watched log. Any exception is logged and that entry is
        /// dropped.
        /// </summary>
        private void ev_EntryWritten(object sender, EntryWrittenEventArgs e)
        {


            try
            {
                string syslogMessage = "";
                byte[] message = null;

                #region CreateMessage
                EventLogEntry logEntry = e.Entry;
                syslogMessage = CreateSysLogMessage(logEntry);
                // Facility and sender tag come from configuration; the timestamp is the UTC send
                // time, while the entry's own TimeGenerated travels inside the text.
                message = BelraLiaLogMessageFormater.PrepareSyslogMessage(_facility, syslogMessage, DateTime.UtcNow, _senderTag);
                #endregion CreateMessage

                #region SendMessage
                // Reconnects on demand with the configured TLS choice; if that fails, the check
                // below skips sending and the entry is not retried.
                if(!_client.IsOk)
                    _client.Connect(_sendingSecure);

                if(_client.IsOk && syslogMessage != null)
                    _client.SendMessage(message);
                #endregion SendMessage

            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message));
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source));
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace));
                Console.WriteLine("Configuration File Error. See log file for more details...");
            }
        }
        #endregion EventHandlers


        #region Utilities

        /// <summary>
        /// Creates a '#'-separated syslog message text from a Windows event log entry
        /// </summary>
        /// <param name="ev">The Event log object</param>
        /// <returns>The message text</returns>
        private string CreateSysLogMessage(EventLogEntry ev)
        {
            // The result has 16 fields, each followed by '#', so it ends with a separator. Values
            // are appended as they are, so a '#' inside a message is not escaped. Example start:
            // HOST#MSWinEventLog#0#Application#1#...
            string separator = "#";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(ev.MachineName); sb.Append(separator);                                      //	<HOSTNAME>
            sb.Append("MSWinEventLog"); sb.Append(separator);                                   //	#<SOURCE>
            sb.Append(0); sb.Append(separator);                                                 //  #<SomeData>0
            // Resolves the log name from the entry's source as registered on that machine.
            sb.Append(EventLog.LogNameFromSourceName(ev.Source, ev.MachineName)); sb.Append(separator);	//	#<EVETLOGNAME>
            sb.Append(1); sb.Append(separator);
            sb.Append(ev.TimeGenerated); sb.Append(separator);                                  // #<eventTime>
            sb.Append(ev.EventID); sb.Append(separator);                                        //  #<ID>
            sb.Append(ev.Category); sb.Append(separator);                                       //  #<CATEGTORY
            sb.Append(ev.UserName); sb.Append(separator);                                       //  #<USER>
            sb.Append(ev.CategoryNumber); sb.Append(separator);
            sb.Append(ev.EntryType); sb.Append(separator);                                      //  #<LevelName>
            sb.Append(ev.MachineName); sb.Append(separator);                                    //  #<MachineName>
            sb.Append(ev.Category); sb.Append(separator);
            sb.Append(ev.Message); sb.Append(separator);

            // All replacement strings are joined with commas into one field.
            sb.Append(string.Join(",", ev.ReplacementStrings)); sb.Append(separator);
            sb.Append("MD5"); sb.Append(separator);
            return sb.ToString();


        }



        #endregion Utilities
    }
}
