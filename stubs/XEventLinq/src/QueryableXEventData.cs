// Stand-in for Microsoft.SqlServer.XEvent.Linq, which ships only inside SQL Server. It reads an
// XML rendering of an extended-events file:
// <events><event name="" timestamp=""><data name=""><value/></data><action name=""><value/></action></event></events>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SqlServer.XEvent.Linq
{
    public class PublishedEventField
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class PublishedAction
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class PublishedEvent
    {
        public string Name { get; internal set; }
        /// <summary>The file and the ordinal of the event in it.</summary>
        public string Location { get; internal set; }
        public DateTimeOffset Timestamp { get; internal set; }
        public IEnumerable<PublishedEventField> Fields { get; internal set; }
        public IEnumerable<PublishedAction> Actions { get; internal set; }
    }

    public class QueryableXEventData : IEnumerable<PublishedEvent>
    {
        private readonly string _file;

        public QueryableXEventData(string fileName)
        {
            _file = fileName;
        }

        public IEnumerator<PublishedEvent> GetEnumerator()
        {
            // Field and action values stay the strings read from each value element, whereas the
            // real library gives typed values.
            return XDocument.Load(_file).Root.Elements("event").Select((e, i) => new PublishedEvent
            {
                Name = (string)e.Attribute("name"),
                Location = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", _file, i),
                Timestamp = DateTimeOffset.Parse((string)e.Attribute("timestamp"), CultureInfo.InvariantCulture),
                Fields = e.Elements("data").Select(d => new PublishedEventField { Name = (string)d.Attribute("name"), Value = (string)d.Element("value") }).ToList(),
                Actions = e.Elements("action").Select(a => new PublishedAction { Name = (string)a.Attribute("name"), Value = (string)a.Element("value") }).ToList()
            }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
