/*
 * Prints events from a remote machine's event logs to the console and tracks, for each log, the
 * last record ID seen, so repeated queries return only newer records. Calls must come in order:
 * set Paths, then OpenSession, then QueryRemoteComputer. OpenSession builds the session and one
 * context per comma-separated path, each starting at ID 0. QueryRemoteComputer then queries each
 * path in turn through the shared currentContext field. Nothing is saved or sent, so progress
 * lives only in the instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Security;

namespace MagicEvtFrx
{
    /// <summary>
    /// Represents a context for the last processed eventRecordId.
    /// </summary>
    public class LTEventLogQueryContext
    {
        public string path;
        public Int64 EventRecordId;

        public LTEventLogQueryContext()
        {
        }
    }

    /// <summary>
    /// Helper class for the entire process.
    /// </summary>
    class LTEventLog
    {
        private string _queryString = String.Empty;
        private string _serverName = String.Empty;
        private string _domain = String.Empty;
        private string _userName = String.Empty;
        private SecureString _password = new SecureString();

        /// <summary>
        /// One context per path, filled by OpenSession; the list is empty until then, so
        /// QueryRemoteComputer does nothing before it.
        /// </summary>
        List<LTEventLogQueryContext> _contexts = new List<LTEventLogQueryContext>();

        private string _paths = String.Empty;
        public string Paths
        {
            set { _paths = value; }
            get { return _paths; }
        }

        private EventLogSession _session;

        /// <summary>
        /// Set by QueryRemoteComputer before each path is queried; QueryRemoteComputerPath reads
        /// it, and DisplayEventAndLogInformation advances its ID.
        /// </summary>
        LTEventLogQueryContext currentContext;

        public LTEventLog()
        {
            _queryString = "*[System/EventRecordID>9]";

            string passwordString = "<password>";
            foreach (char c in passwordString)
            {
                _password.AppendChar(c);
            }
        }

        public LTEventLog(string server, string domain, string user, string password)
        {
            _serverName = server;
            _domain = domain;
            _userName = user;

            foreach (char c in password)
            {
                _password.AppendChar(c);
            }

        }

        public void OpenSession()
        {
            //Opens the session and frees the _password object
            _session = new EventLogSession(_serverName, _domain, _userName, _password, SessionAuthentication.Default);
            // The SecureString is disposed right after the session is built, so OpenSession can
            // run only once per instance.
            _password.Dispose();

            //Adds every path do the _context list
            string[] paths = _paths.Split(',');
            // Entries are not trimmed, so "Security, Application" gives the path " Application"
            // with a leading space.
            foreach (string s in paths)
            {
                LTEventLogQueryContext context = new LTEventLogQueryContext();
                context.path = s;
                context.EventRecordId = 0;
                _contexts.Add(context);
            }
        }

        public void QueryRemoteComputer()
        {
            foreach (LTEventLogQueryContext context in _contexts)
            {
                currentContext = context;
                QueryRemoteComputerPath();
            }
        }
        private void QueryRemoteComputerPath()
        {
            // With EventRecordId 0 every record is returned; after records up to 742 have been
            // printed, the next call asks for *[System/EventRecordID>742].
            string queryString = string.Format("*[System/EventRecordID>{0}]", currentContext.EventRecordId);
            EventLogQuery query = new EventLogQuery(currentContext.path, PathType.LogName, queryString);
            query.Session = _session;

            try
            {
                using (EventLogReader logReader = new EventLogReader(query))
                DisplayEventAndLogInformation(logReader);
            }
            catch (EventLogException ex)
            {
                // Only this path is abandoned; its context keeps the ID of the last record
                // printed, and the next path is still queried.
                Console.WriteLine("Could not query the remote computer! " + ex.Message);
            }
        }

        private void DisplayEventAndLogInformation(EventLogReader logReader)
        {
            for (EventRecord eventdetail = logReader.ReadEvent();
                eventdetail != null;
                eventdetail = logReader.ReadEvent())
            {
                Console.WriteLine("-----------------------------------------------------");
                Console.WriteLine("EventRecordID: {0}", eventdetail.RecordId);
                // Updated for each record, so the next query for this path starts after the last
                // record printed.
                currentContext.EventRecordId = eventdetail.RecordId.Value;
                Console.WriteLine("Event ID: {0}", eventdetail.Id);
                Console.WriteLine("Publisher: {0}", eventdetail.ProviderName);
                try { Console.WriteLine("Description: {0}", eventdetail.FormatDescription()); }
                catch (EventLogException) { }

                // Always cast it into correct format to get right value,
                // here the format is EventLogRecord for an Event log and
                // EventLogRecord for a classic log
                EventLogRecord eventLogRecord = (EventLogRecord)eventdetail;
                Console.WriteLine("Container Event Log: {0}",
                eventLogRecord.ContainerLog);
            }
        }
    }
}
