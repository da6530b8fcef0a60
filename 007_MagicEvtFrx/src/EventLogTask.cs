/*
 * Reads new records from one machine's event logs and sends each one as a syslog message over TCP
 * to a collector. Each record becomes a '#'-separated line. The constructor resolves the host
 * name, loads the saved record ID for each log from an XML file under the common application data
 * folder, and reconciles those IDs with the configured paths. QueryRemoteComputer goes through
 * each log and asks only for IDs above the saved one, and SendEventAndLogInformation streams the
 * results and reports back the last ID it handled. Progress is saved to the same file after each
 * log and again at the end. Once the shared wait event is set, work stops between records or
 * between logs.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using BelraLia.Logging.Extended;
using MagicEvtFrx.Config;
using System.IO;
using System.Net;
using CYRINO.Common.Net;
using System.Security;
using System.Text;
using CYRINO.Common.Formatter;
using System.Globalization;
using CYRINO.Common.XML;
using System.Linq;
using CYRINO.Common.Utils;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;



namespace MagicEvtFrx
{
    public class EventLogTask: IDisposable
    {
        private string _queryString = String.Empty;
        private string _serverName = String.Empty;
        private string _hostName = String.Empty;
        private string _domain = String.Empty;
        private string _userName = String.Empty;
        private SecureString _password = new SecureString();
        private string _paths = String.Empty;
        private Boolean _isLocalMachine = false;

        /// <summary>
        /// XPath filter filled with the last handled record ID; with 1500 it becomes
        /// *[System/EventRecordID&gt;1500], so records from 1501 onward are returned.
        /// </summary>
        string queryStringFormat = "*[System/EventRecordID>{0}]";

        private EventLogSession _session;

        /// <summary>
        /// Holds the record ID reached for each log, read from and written to the state file whose
        /// name is built from the domain and host.
        /// </summary>
        public EventLogTaskContexts _taskContexts;

        /// <summary>
        /// host that receives all collected Event Logs info
        /// </summary>
        private string _remoteIpAddress = "127.0.0.1";

        /// <summary>
        /// Port where remote Ip Address is listening
        /// </summary>
        private int _remotePort = 10010;

        /// <summary>
        /// tag to set all Syslog messages
        /// </summary>
        private string _tag = String.Empty;

        /// <summary>
        /// eventlogtask.xml path in ProgramData
        /// </summary>
        private string _dataPath = String.Empty;
        /// <summary>
        /// The same event ControllerX signals on Stop; it is tested with a zero timeout, so
        /// checking it never blocks the reading.
        /// </summary>
        private ManualResetEvent _waitEvent;

        public EventLogTask(Boolean isLocalMachine, string server, string domain, string user, string password, 
            string paths, string remoteIpAddress, int remotePort, string tag, ManualResetEvent waitEvent)
        {
            _isLocalMachine = isLocalMachine;

            // For the local machine, server, domain and user stay empty, which also leaves the
            // host name empty and makes the state file name "_.txt".
            if (!_isLocalMachine)
            {
                _serverName = server;
                _domain = domain;
                _userName = user;
            }


            _remoteIpAddress = remoteIpAddress;
            _remotePort = remotePort;
            _tag = tag;
            _waitEvent = waitEvent;

            //get local path
            _dataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Fabrikam\\MagicEvt\\";
            //if the _serverName is ip address we find the host name to use in host and send for a better filenames localization
            //Check if _serverName is ip address and get hostname
            IPAddress ipServerAddress;
            IPHostEntry hostEntry;
            if (IPAddress.TryParse(_serverName, out ipServerAddress))
            {
                try
                {
                    hostEntry = Dns.GetHostEntry(_serverName);
                    _hostName = hostEntry.HostName;
                }
                catch (Exception)
                {
                    _hostName = _serverName;
                }
            }
            else
            {
                _hostName = _serverName;
            }

            //Check if the Export directory exists  
            if (!Directory.Exists(_dataPath))
            {
                Directory.CreateDirectory(_dataPath);
            }

            // The password is copied into a SecureString and sealed as read-only before any
            // session is built from it.
            foreach (char c in password)
            {
                _password.AppendChar(c);
            }
            _password.MakeReadOnly();

            try
            {
                // Any read or parse failure is ignored and the empty context set below is used
                // instead, so a missing or unreadable file restarts every log from record 0.
                _taskContexts = ObjectXMLSerializer<EventLogTaskContexts>.Load(_dataPath + _domain + "_" + _hostName + ".txt");
            }
            catch (Exception) {}
            if(_taskContexts == null){
                _taskContexts = new EventLogTaskContexts();
            }

            // Keeps the saved IDs of the listed paths, adds new paths at 0 and drops paths that
            // are no longer listed; the result follows the configured order.
            _taskContexts.ParsePaths(paths);
        }

        /// <summary>
        /// Releases only the SecureString; the session and the state file are handled inside
        /// QueryRemoteComputer.
        /// </summary>
        public void Dispose()
        {
            if (_password != null)
            {
                _password.Dispose();
            }
        }


        /// <summary>
        /// Query the remoteLogFile
        /// </summary>
        public void QueryRemoteComputer()
        {
            string queryString = string.Empty;

            EventLogSession session = null;
            // For the local machine the session stays null and each query keeps its default
            // session, which reads the local logs.
            if (!_isLocalMachine)
            {
                session = new EventLogSession(_serverName, _domain, _userName, _password, SessionAuthentication.Default);
            }

            // SendEventAndLogInformation updates currentId by reference for each record it
            // handles, so records handled before a failure still count.
            long currentId = 0;
            for (int i = 0; i < _taskContexts.Contexts.Count; i++)
            {
                Console.WriteLine("Context: {0}, Init Record ID: {1}", _taskContexts.Contexts[i].Path, _taskContexts.Contexts[i].EventRecordId);
                
                queryString = String.Format(queryStringFormat, _taskContexts.Contexts[i].EventRecordId);
                EventLogQuery query = new EventLogQuery(_taskContexts.Contexts[i].Path, PathType.LogName, queryString);
                if (!_isLocalMachine)
                {
                    query.Session = session;
                }

                try
                {
                    // Reset to the saved ID for each log, so a log with no new records keeps its
                    // stored value.
                    currentId = _taskContexts.Contexts[i].EventRecordId;
                    // The using statement covers only the single call below, so the reader is
                    // disposed before the new ID is stored.
                    using (EventLogReader logReader = new EventLogReader(query))
                    SendEventAndLogInformation(logReader, ref currentId);

                    _taskContexts.Contexts[i].EventRecordId = currentId;

                }
                catch (EventLogException ex)
                {
                    ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                    Console.WriteLine("Could not query the remote computer! " + ex.Message);
                    // What was sent before the reader failed is kept; the other logs are still read.
                    _taskContexts.Contexts[i].EventRecordId = currentId;
                    continue;
                }

                //Save the checklist of what has been processed before starting with the next element
                ObjectXMLSerializer<EventLogTaskContexts>.Save(_taskContexts, _dataPath + _domain + "_" + _hostName + ".txt");

                // Checked only after the state has been saved, so stopping never loses the
                // progress of a log that has finished.
                if (_waitEvent.WaitOne(0))
                {
                    break;
                }
            }
            //Save the checklist of what has been processed before exit
            ObjectXMLSerializer<EventLogTaskContexts>.Save(_taskContexts, _dataPath + _domain + "_" + _hostName + ".txt");
            // The remote session is closed only after the final save; for the local machine it is
            // null and nothing is closed.
            session?.Dispose();

        }


        private void SendEventAndLogInformation(EventLogReader logReader, ref long eventRecordID)
        {
            StringBuilder message = new StringBuilder();
            // A new connection is made for each log and closed after that log's last record.
            MyTcpServer server = new MyTcpServer(_remoteIpAddress, _remotePort);

            if (server != null)
            {
                EventLogRecord eventLogRecord = null;
                byte[] byteMessage = null;

                Boolean continueProcess = false;
                string userString = string.Empty;

                // Connect 
                server.Connect(false);

                // ReadEvent returns null once no matching records remain, which ends the loop.
                for (EventRecord eventdetail = logReader.ReadEvent();
                    eventdetail != null;
                    eventdetail = logReader.ReadEvent())
                {
                    string sep = "#";
                    byteMessage = null;
                    message.Clear();

                    continueProcess = false;

                    try
                    {
                        // A record that is not an EventLogRecord fails this cast and goes to the
                        // general handler, like any other formatting error.
                        eventLogRecord = (EventLogRecord)eventdetail;

                        //Create record
                        message.Append("<166>");
                        // The fixed en-US culture keeps English month names whatever the machine's
                        // locale, giving for example "Mar 05 14:07:09 ".
                        message.Append(DateTime.Now.ToString("MMM dd HH:mm:ss ", new CultureInfo("en-US")));
                        message.Append("");
                        //Log machine name
                        message.Append(eventLogRecord.MachineName);
                        message.Append(" ");
                        message.Append("MSWinEventLog");
                        message.Append(sep);
                        message.Append("0");
                        message.Append(sep);
                        message.Append(eventLogRecord.LogName);
                        message.Append(sep);
                        message.Append(eventLogRecord.RecordId);
                        message.Append(sep);
                        message.Append(eventLogRecord.TimeCreated);
                        message.Append(sep);
                        message.Append(eventLogRecord.Id);
                        message.Append(sep);
                        message.Append(eventLogRecord.ProviderName);
                        message.Append(sep);
                        //User
                        try
                        {
                            userString = "";
                            if (eventLogRecord.UserId != null)
                            {
                                // A SID that cannot be mapped to an account name falls back to its
                                // SID string in the handler, and a record without a user gives an
                                // empty field.
                                userString = eventLogRecord.UserId.Translate(typeof(NTAccount)).ToString();
                            }
                        }
                        catch (Exception)
                        {
                            userString = eventLogRecord.UserId.ToString();
                        }
                        message.Append(userString);
                        message.Append(sep);
                        //Opcode
                        message.Append("N/A");
                        message.Append(sep);
                        //Logtype
                        //Audit result taken from the Keywords bits
                        if ((eventLogRecord.Keywords & 0x10000000000000) > 0)
                        {
                            // The failure bit is tested first, so a record that carries both bits
                            // reads Failure Audit.
                            message.Append("Failure Audit");
                        }
                        else if ((eventLogRecord.Keywords & 0x20000000000000) > 0)
                        {
                            message.Append("Success Audit");
                        }
                        else
                        {
                            // Keywords that are null, or that have neither bit set, give
                            // Information.
                            message.Append("Information");
                        }
                        message.Append(sep);
                        //Primary Server
                        message.Append(eventLogRecord.MachineName);
                        message.Append(sep);
                        //Task category
                        try { message.Append(eventLogRecord.TaskDisplayName); }
                        catch (EventLogNotFoundException) { message.Append("--Not Found --"); }
                        message.Append(sep);
                        //XML formed Event
                        try
                        {
                            // Any '#' inside the XML becomes '?', so the field separator stays
                            // unambiguous.
                            message.Append(eventdetail.ToXml().Replace(sep, "?"));
                        }
                        catch (Exception)
                        {
                            message.Append("");
                        }

                        message.Append(sep);
                        //Description (multi-line)
                        try { message.Append(eventdetail.FormatDescription()); }
                        catch (EventLogException) { }
                        // A description that cannot be formatted leaves this field empty, but the
                        // separator is still written.
                        message.Append(sep);
                        //EventData not supported anymore
                        message.Append("");
                        // CR and LF become text so each event fits on one line.
                        message.Replace("\r", "&0xD;").Replace("\n", "&0xA;");

                        //Same message structure, change header to syslog
                        byteMessage = BelraLiaLogMessageFormater.PrepareSyslogMessage(10, message.ToString(), DateTime.Now, _tag, _hostName);
                    }
                    catch (EventLogException ex)
                    {
                        // Marks the record as unsent; byteMessage stays null.
                        continueProcess = true;
                        ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                        try
                        {
                            // Wrapped in its own try because eventLogRecord may be null, or may
                            // still hold the previous record, when the cast failed.
                            ExtendedLogger.Write(string.Format("RecordId: {0}, RecordMachine: {1}, RemoteMachine: {2}", eventLogRecord.RecordId, eventLogRecord.MachineName, _serverName), System.Diagnostics.EventLogEntryType.Error);
                        }
                        catch (Exception) { }
                    }
                    catch (Exception ex)
                    {
                        continueProcess = true;
                        ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                        try
                        {
                            ExtendedLogger.Write(string.Format("RecordId: {0}, RecordMachine: {1}, RemoteMachine: {2}", eventLogRecord.RecordId, eventLogRecord.MachineName, _serverName), System.Diagnostics.EventLogEntryType.Error);
                        }
                        catch (Exception) { }
                    }

                    try
                    {
                        // Records that failed to format are skipped but still advance the saved ID
                        // below.
                        if (!continueProcess)
                        {
                            server.SendMessage(byteMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                        try
                        {
                            ExtendedLogger.Write(string.Format("RecordId: {0}, RecordMachine: {1}, RemoteMachine: {2}", eventLogRecord.RecordId, eventLogRecord.MachineName, _serverName), System.Diagnostics.EventLogEntryType.Error);
                        }
                        catch (Exception) { }
                        // A send failure stops this log before this record's ID is recorded, so
                        // the unsent record is sent again on the next poll.
                        break;
                    }

                    // Sent and skipped records alike advance the saved ID.
                    eventRecordID = (long)eventdetail.RecordId;

                    Console.WriteLine("Record ID: {0}", eventRecordID);        

                    // Stop is noticed between records, after the ID of the record just handled has
                    // been stored.
                    if (_waitEvent.WaitOne(0))
                    {
                        break;
                    }
                }

                //Close the server
                server.Close();
                server = null;
            }
        }

    }
}
