/*
 * Reads records from an event log file and turns each into a single '#'-separated text line. It
 * resumes after the record whose RecordId is stored as the shared per-file position. GetEnumerator
 * finds that record's bookmark by scanning the file through LogRecordCollection, seeks to it,
 * skips the first record read, and yields each later record as a FileLineItem. It stores each
 * record's RecordId as the position once the consumer asks for the next item. ToBox builds the
 * line and tolerates failures in account lookup, category, XML and message formatting.
 */
using System;
using BelraLia.Logging.Extended;
using MagicLogFrx.Configuration;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace MagicLogFrx.ContextReaders
{
    public class NContextEvtReaderImpl : NContextReader
    {
       /// <summary>
       /// "*" selects every event in the file.
       /// </summary>
       private string _xpathquery = "*";

        public NContextEvtReaderImpl(string file, string fileName, string LineEndsWith, FileFormatEnum fileFormat) : 
                                    base(file, fileName, LineEndsWith, fileFormat)
        {

        }

        public override void Initialize()
        {
          
        }

        public override IEnumerator<FileLineItem> GetEnumerator()
        {
            // Here Position holds a RecordId, not a byte offset; a negative value means there is
            // no bookmark and reading starts at the first record.
            long position = this._fileContextLine.Position;
            // Finding the bookmark opens a second reader and scans from the start of the file
            // until the id matches.
            var bookmark = GetEventBookmark(position);
            var query = new EventLogQuery(base._file, PathType.FilePath, _xpathquery);

            using (var reader = new EventLogReader(query))
            {

                bool bookmarkSkipped = false;
                if (bookmark != null)
                { reader.Seek(bookmark); }
                while (true)
                {
                    var eventInstance = (EventLogRecord)reader.ReadEvent();

                    // A null from ReadEvent means the end of the file and ends the iteration.
                    if (eventInstance == null) { break; }

                    if (bookmark != null && !bookmarkSkipped) { bookmarkSkipped = true; continue; }

                    yield return new FileLineItem()
                    {
                        FileName = _file,
                        Line = ToBox(eventInstance),
                        IsEnd = (eventInstance == null),
                        LocalContext = _fileContextLine,
                        BytesReaded = 0
                    };
                    // The position is advanced only after the consumer resumes the iterator, so a
                    // record whose line was not handled is read again next time.
                    _fileContextLine.Position = (long)eventInstance.RecordId;
                    // The yielded line is already a string, so disposing the record here does not
                    // affect items handed out.
                    eventInstance.Dispose();
                }
            }
        }
        /// <summary>
        /// Example: with Position 1500, the file is scanned for RecordId 1500 and that record's
        /// Bookmark is returned; if no record has that id, null is returned and GetEnumerator reads
        /// from the first record.
        /// </summary>
        private EventBookmark GetEventBookmark(long eventID)
        {
            if (eventID < 0) { return null; }

            // The query is lazy: FirstOrDefault stops at the first match, and ending the iteration
            // early disposes the inner reader through its using block.
            var records = from record in LogRecordCollection(_file, "*")
                          where record.RecordId == eventID
                          select record;

            var match = records.FirstOrDefault();
            if (match != null) { return match.Bookmark; }

            return null;
        }

        /// <summary>
        /// Yields records one at a time. With a bookmark, it starts after it by the same skip-first
        /// rule as GetEnumerator; here it is only ever called with the file and "*".
        /// </summary>
        private IEnumerable<EventLogRecord> LogRecordCollection(string filename, string xpathquery = "*", EventBookmark bookmark = null)
        {
            var query = new EventLogQuery(filename, PathType.FilePath, xpathquery);

            using (var reader = new EventLogReader(query))
            {
                bool bookmarkSkipped = false;
                if (bookmark != null)
                { reader.Seek(bookmark); }
                while (true)
                {
                    var eventInstance = (EventLogRecord)reader.ReadEvent();

                    if (eventInstance == null) { yield break; }

                    if (bookmark != null && !bookmarkSkipped) { bookmarkSkipped = true; continue; }
                    yield return eventInstance;

                }
            }
        }

        private string ToBox(EventRecord eventInstance)
        {
            StringBuilder line = new StringBuilder();
            string sep = "#";
            string account = string.Empty;

            EventLogRecord ev = (EventLogRecord)eventInstance;

            line.Append("<166>");
            // This stamps the time of conversion, not the event's own time, which follows later as
            // TimeCreated; en-US keeps month abbreviations English on every machine.
            line.Append(DateTime.Now.ToString("MMM dd HH:mm:ss ", new CultureInfo("en-US")));
            line.Append("");

            line.Append(ev.MachineName);
            line.Append(" ");
            line.Append("MSWinEventLog"); //6
            line.Append(sep);

            line.Append("0"); //7
            line.Append(sep);

            line.Append(ev.LogName); //8
            line.Append(sep);

            line.Append(ev.RecordId); //9
            line.Append(sep);

            
            // TimeCreated is nullable and is appended with its culture-dependent default format; a
            // null value appends nothing.
            line.Append(ev.TimeCreated); //10
            line.Append(sep);


            line.Append(ev.Id); //11
            line.Append(sep);

            line.Append(ev.ProviderName); //12
            line.Append(sep);

            try
            {
                account = "";
                if (ev.UserId != null)
                {
                    // The SID is translated to an account name; if translation throws, the catch
                    // falls back to the SID's own string.
                    account = ((SecurityIdentifier)ev.UserId)
                        .Translate(typeof(NTAccount)).ToString();
                }
            }
            catch (System.Exception)
            {
                account = ev.UserId.ToString();
            }
            line.Append(account); //13
            line.Append(sep);

            line.Append("N/A"); //14
            line.Append(sep);

            // Keywords is nullable, so a null value makes both tests false and gives Information;
            // a record with both bits set is labelled Failure Audit because that bit is tested
            // first.
            if ((ev.Keywords & 0x0010000000000000) > 0)
            {
                line.Append("Failure Audit"); //15  
            }
            else if ((ev.Keywords & 0x0020000000000000) > 0)
            {
                line.Append("Success Audit"); //15
            }
            else
            {
                line.Append("Information"); //15
            }
            line.Append(sep);

            line.Append(ev.MachineName); //16
            line.Append(sep);

            try
            {
                line.Append(ev.TaskDisplayName); // 17 Category
            }
            catch (EventLogNotFoundException)
            {
                line.Append("--Not Found --");
            }
            line.Append(sep);

            try
            {
                // '#' inside the XML becomes '?', so the XML cannot add extra fields to the line.
                line.Append(eventInstance.ToXml().Replace(sep, "?"));
            }
            catch (System.Exception)
            {
                line.Append("");
            }
            line.Append(sep);

 
            try
            {
                // If the message cannot be formatted, the exception is swallowed and the field
                // stays empty.
                line.Append(eventInstance.FormatDescription()); //18 Message
            }
            catch (EventLogException)
            {

            }
            line.Append(sep);

            line.Append(""); //19 Data

            
            // Every CR and LF inside the fields is escaped before the final CRLF is added, so each
            // record is exactly one line.
            line.Replace("\r", "&0xD;").Replace("\n", "&0xA;").Append("\r\n");
            return line.ToString();
        }

        /// <summary>
        /// Nothing to do here: the enumerator updates the position itself for every record.
        /// </summary>
        public override void UpdatePosition()
        {
        }
    }
}
