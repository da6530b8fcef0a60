/*
 * Reads an Extended Events .xel file through `QueryableXEventData` and turns each event into one
 * record line. Each line holds the event name, its location, and every field and action as
 * name=value, all separated by ";". The saved position holds the timestamp ticks of the last event
 * handed on, so on later runs only newer events are produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.XEvent.Linq;
using MagicLogFrx.Configuration;
using MagicLogFrx.Exceptions;

namespace MagicLogFrx.ContextReaders
{
    internal class NContextXelReaderImpl : NContextReader
    {
        const string SEPARATOR = ";";
        public NContextXelReaderImpl(string file, string fileName, string LineEndsWith, FileFormatEnum fileFormat)
            : base(file, fileName, LineEndsWith, fileFormat)
        { }

        public override void Initialize()
        {
        }

        public override IEnumerator<FileLineItem> GetEnumerator()
        {
            var xelFile = new QueryableXEventData(_file);
            StringBuilder line = new StringBuilder();

            foreach (var evt in xelFile)
            {
                //Valida se este evento ja foi processado
                if (evt.Timestamp.Ticks <= _fileContextLine.Position)
                    continue;

                line.Append(evt.Name);
                line.Append(SEPARATOR);
                line.Append(evt.Location);
                line.Append(SEPARATOR);

                foreach (var @field in evt.Fields)
                {
                    // Each entry is written as name=value followed by the separator, for example
                    // "duration=5;".
                    line.Append(String.Format("{0}={1}{2}", @field.Name, @field.Value, SEPARATOR));
                }

                foreach (var action in evt.Actions)
                {
                    line.Append(String.Format("{0}={1}{2}", action.Name, action.Value, SEPARATOR));
                }

                // Carriage returns and line feeds are replaced with escape text, so an event
                // always stays on one line.
                line.Replace("\r", "&0xD;").Replace("\n", "&0xA;");

                yield return new FileLineItem()
                {
                    FileName = _file,
                    Line = line.ToString(),
                    IsEnd = false,
                    LocalContext = _fileContextLine,
                    BytesReaded = 0
                };

                // This runs only after the caller asks for the next item, so the position advances
                // past an event once it has been consumed.
                _fileContextLine.Position = evt.Timestamp.Ticks;
                // The next event starts with an empty line.
                line.Clear();
            }
        }

        public override void UpdatePosition()
        {
        }
    }
}
