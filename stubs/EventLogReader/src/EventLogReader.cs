// Stand-in for System.Diagnostics.Eventing.Reader (the Windows event-log service), which Mono
// lacks. A log is a file of Windows event XML (<Events><Event><System>...</System></Event></Events>).
// For PathType.FilePath the query path is that file; for PathType.LogName it is
// <root>/<machine>/<LogName>.xml, with root from EVENTLOG_ROOT (else EventLogs under the current
// folder) and machine the session's server (localhost without a session). A missing machine
// folder throws EventLogException, as an unreachable host does. The query's XPath is evaluated on
// the events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public enum SessionAuthentication
    {
        Default = 0,
        Negotiate = 1,
        Kerberos = 2,
        Ntlm = 3
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogSession : IDisposable
    {
        /// <summary>
        /// Only the server is kept; domain, user, password and logOnType are ignored, whereas the
        /// real session uses them to log on to the remote machine.
        /// </summary>
        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
            Server = server;
        }

        internal string Server { get; private set; }

        public void Dispose() { }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            ThePathType = pathType;
            Query = query;
        }

        internal string Path { get; private set; }
        internal PathType ThePathType { get; private set; }
        internal string Query { get; private set; }

        public EventLogSession Session { get; set; }
    }

    public sealed class EventBookmark
    {
        internal EventBookmark(long recordId)
        {
            RecordId = recordId;
        }

        internal long RecordId { get; private set; }
    }

    public abstract class EventRecord : IDisposable
    {
        public abstract long? RecordId { get; }
        public abstract int Id { get; }
        public abstract string ProviderName { get; }
        public abstract string MachineName { get; }
        public abstract string LogName { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract SecurityIdentifier UserId { get; }
        public abstract long? Keywords { get; }
        public abstract string TaskDisplayName { get; }
        public abstract EventBookmark Bookmark { get; }
        public abstract string ToXml();
        public abstract string FormatDescription();
        public void Dispose() { }
    }

    public class EventLogRecord : EventRecord
    {
        private readonly XElement _event;

        internal EventLogRecord(XElement eventElement, string containerLog)
        {
            _event = eventElement;
            ContainerLog = containerLog;
        }

        public string ContainerLog { get; private set; }

        private string System(string name)
        {
            var element = _event.Element("System");
            return element == null ? null : (string)element.Element(name);
        }

        private string Attribute(string element, string attribute)
        {
            var system = _event.Element("System");
            var e = system == null ? null : system.Element(element);
            return e == null ? null : (string)e.Attribute(attribute);
        }

        private string Rendering(string name)
        {
            var rendering = _event.Element("RenderingInfo");
            return rendering == null ? null : (string)rendering.Element(name);
        }

        public override long? RecordId { get { return (long?)ParseLong(System("EventRecordID")); } }
        public override int Id { get { return int.Parse(System("EventID") ?? "0", CultureInfo.InvariantCulture); } }
        public override string ProviderName { get { return Attribute("Provider", "Name"); } }
        public override string MachineName { get { return System("Computer"); } }
        public override string LogName { get { return System("Channel"); } }

        public override DateTime? TimeCreated
        {
            get
            {
                string time = Attribute("TimeCreated", "SystemTime");
                return time == null ? (DateTime?)null : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToLocalTime();
            }
        }

        public override SecurityIdentifier UserId
        {
            get
            {
                string sid = Attribute("Security", "UserID");
                return sid == null ? null : new SecurityIdentifier(sid);
            }
        }

        public override long? Keywords
        {
            get
            {
                string keywords = System("Keywords");
                if (keywords == null)
                    return null;
                return keywords.StartsWith("0x")
                    ? unchecked((long)ulong.Parse(keywords.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                    : long.Parse(keywords, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The task name and message are read from the event's own RenderingInfo element, whereas
        /// the real record looks them up in the provider's metadata.
        /// </summary>
        public override string TaskDisplayName { get { return Rendering("Task"); } }
        public override EventBookmark Bookmark { get { return new EventBookmark(RecordId ?? 0); } }
        public override string ToXml() { return _event.ToString(SaveOptions.DisableFormatting); }
        public override string FormatDescription() { return Rendering("Message"); }

        private static long? ParseLong(string value)
        {
            return value == null ? (long?)null : long.Parse(value, CultureInfo.InvariantCulture);
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly List<EventLogRecord> _records;
        private int _next;

        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = eventQuery.Path;
            if (eventQuery.ThePathType == PathType.LogName)
            {
                string root = Environment.GetEnvironmentVariable("EVENTLOG_ROOT");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Directory.GetCurrentDirectory(), "EventLogs");
                string machine = eventQuery.Session == null ? "localhost" : eventQuery.Session.Server;
                string machineFolder = Path.Combine(root, machine);
                if (!Directory.Exists(machineFolder))
                    throw new EventLogException(string.Format("The RPC server is unavailable: {0}", machine));
                file = Path.Combine(machineFolder, eventQuery.Path + ".xml");
            }
            if (!File.Exists(file))
                throw new EventLogNotFoundException(string.Format("The specified channel could not be found: {0}", eventQuery.Path));

            var document = XDocument.Load(file);
            foreach (var element in document.Descendants())
                element.Name = element.Name.LocalName;
            foreach (var attribute in document.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).ToList())
                attribute.Remove();
            _records = document.Root.XPathSelectElements(eventQuery.Query)
                .Select(e => new EventLogRecord(e, eventQuery.Path)).ToList();
        }

        public EventRecord ReadEvent()
        {
            return _next < _records.Count ? _records[_next++] : null;
        }

        /// <summary>
        /// Positions the reader on the bookmarked record, so that the next ReadEvent returns it.
        /// </summary>
        public void Seek(EventBookmark bookmark)
        {
            int index = _records.FindIndex(r => r.RecordId == bookmark.RecordId);
            _next = index < 0 ? _records.Count : index;
        }

        public void Dispose() { }
    }
}
