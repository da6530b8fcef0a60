using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace MagicEvtFrx
{
    /// <summary>
    /// Represents a task context to query a Event Log path
    /// </summary>
    [Serializable()]
    public class EventLogQueryContext
    {
        /// <summary>
        /// Path as is written in the Event Log name property
        /// </summary>
        public string Path;

        /// <summary>
        /// EventRecordId for query based on xpath queries
        /// </summary>
        public long EventRecordId;

        public EventLogQueryContext(string path, long eventRecordId)
        {
            this.Path = path;
            this.EventRecordId = eventRecordId;
        }

        public EventLogQueryContext()
        {
        }
    }

    /// <summary>
    /// Returns the Event Log contexts obtained at last process execution (to recover in-flight state)
    /// </summary>
    public class EventLogTaskContexts
    {
        [XmlIgnore]
        List<EventLogQueryContext> _contexts = new List<EventLogQueryContext>();

        public EventLogTaskContexts()
        {
        }

        /// <summary>
        /// Transforms the string containing all the paths into an List of contexts ready to be queried
        /// </summary>
        /// <param name="paths">Comma separated Event Log paths</param>
        public void ParsePaths(string paths)
        {
            // A null or empty path list leaves any loaded contexts unchanged.
            if (String.IsNullOrEmpty(paths))
            {
                return;
            }

            // Entries are trimmed, so "Security, Application" gives the path "Application".
            var pathsArr = paths.Split(',').Select(p => p.Trim()).ToArray();

            var contexts = new List<EventLogQueryContext>();

            if (pathsArr != null && pathsArr.Length > 0)
            {
                foreach (var p in pathsArr)
                {
                    // Reuses the saved context with the same path, keeping its record ID; a new
                    // path starts at 0.
                    var count = _contexts.Where(n => n.Path == p).Count();
                    if (count > 0)
                    {
                        var context = _contexts.Where(n => n.Path == p).First();
                        contexts.Add(context);
                    }
                    else
                    {
                        // A path listed twice gets two contexts; the second comes from the same
                        // saved entry, so both share one object.
                        contexts.Add(new EventLogQueryContext(p, 0));
                    }
                }

                // Replaces the list, so logs no longer configured lose their saved IDs on the next
                // save.
                _contexts = contexts;
            }
        }

        public List<EventLogQueryContext> Contexts
        {
            get { return _contexts; }
            set { _contexts = value; }
        }
    }

}
