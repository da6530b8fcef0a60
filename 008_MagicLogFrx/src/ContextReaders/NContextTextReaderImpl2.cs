/*
 * Reads a growing text log from a saved byte position and hands it on as records, where a record
 * is one or more lines that ends with a line ending in `_lineEndsWith`. `Initialize` must run
 * first: it picks the encoding from the file's byte-order mark, creates the one decoder used for
 * every chunk, and builds the line-ending byte patterns. `GetEnumerator` reads 2048-byte chunks
 * and decodes them to UTF-8 up to the last line ending. It buffers that text in a memory stream
 * and splits it into lines there, carrying any tail to the next chunk. `_fileContextLine.Position`
 * is updated as chunks finish, so the next run resumes after the last complete line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MagicLogFrx.Configuration;
using MagicLogFrx.Utils;

namespace MagicLogFrx.ContextReaders
{
    public class NContextTextReaderImpl2 : NContextReader
    {
        /// <summary>
        /// Chunk size in bytes for each read from the file.
        /// </summary>
        const long BUFFER_SIZE = 2048;

        private Encoding _fileEncoding;
        private Decoder _decoder;
        /// <summary>
        /// Byte length of the line ending that `LastIndexOfEOL` last found; `GetEnumerator` reads
        /// it right after that call to find where a chunk's complete lines end.
        /// </summary>
        private int _currentEoLPatternSize;
        /// <summary>
        /// "\r\n" is added before "\n", so a CRLF ending is tried first and both of its bytes are
        /// counted.
        /// </summary>
        private List<byte[]> _eolPatterns = new List<byte[]>();

        public NContextTextReaderImpl2(string file, string fileName, string LineEndsWith, FileFormatEnum fileFormat)
            : base(file, fileName, LineEndsWith, fileFormat)
        { }

        public override void Initialize()
        {
            _fileEncoding = GetEncoding(_file);
            _decoder = _fileEncoding.GetDecoder();
            _eolPatterns.Add(_fileEncoding.GetBytes("\r\n"));
            _eolPatterns.Add(_fileEncoding.GetBytes("\n"));
        }

        /// <summary>
        /// Looks at the first four bytes only and falls back to `Encoding.Default` when no mark
        /// matches, including for files shorter than four bytes.
        /// </summary>
        private static Encoding GetEncoding(string filename)
        {
            byte[] bom = new byte[4];
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                file.Read(bom, 0, 4);
            }

            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            // The little-endian UTF-32 mark starts like the UTF-16 one, so it is checked first.
            if (bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0 && bom[3] == 0) return Encoding.UTF32;
            if (bom[0] == 0xff && bom[1] == 0xfe) return Encoding.Unicode;
            if (bom[0] == 0xfe && bom[1] == 0xff) return Encoding.BigEndianUnicode;
            // Big-endian UTF-32 mark; the encoding is created with byte-order-mark support.
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return new UTF32Encoding(true, true);
            return Encoding.Default;
        }

        public override IEnumerator<FileLineItem> GetEnumerator()
        {
            var fileInfo = new FileInfo(_file);

            // Nothing is read unless the context asks to continue or the file was written after
            // the last processed time.
            if (!_fileContextLine.Continue && !(fileInfo.LastWriteTime.ToUniversalTime() > _fileContextLine.LastTimeProcessed))
                yield break;

            StringBuilder lineBuilder = new StringBuilder();
            string line;
            string text;

            using (var fileStream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new BinaryReader(fileStream, _fileEncoding))
            {
                byte[] buffer = new byte[BUFFER_SIZE];
                int bytesRead = 0;
                int eolIndex = 0;

                // A saved position past the end of the file, as after truncation, restarts reading
                // from byte 0.
                _fileContextLine.Position = _fileContextLine.Position > fileInfo.Length ? 0 : _fileContextLine.Position;
                reader.BaseStream.Seek(_fileContextLine.Position, SeekOrigin.Begin);

                var memoryStream = new MemoryStream();
                // The `StreamReader` uses its default UTF-8 encoding, which matches the bytes that
                // `ToUtf8` writes into the memory stream.
                using (var streamReader = new StreamReader(memoryStream))
                {
                    byte[] converted = null;

                    while (reader.BaseStream.Position != reader.BaseStream.Length)
                    {
                        // Zeroing the buffer keeps bytes from the previous chunk out of the
                        // line-ending search, which scans the whole buffer.
                        Array.Clear(buffer, 0, buffer.Length);
                        bytesRead = reader.Read(buffer, 0, buffer.Length);

                        // Only bytes up to and including the last line ending in this chunk are
                        // decoded now, so a line split across reads is not cut in half. A chunk
                        // with no line ending is all kept for the next one.
                        eolIndex = LastIndexOfEOL(buffer);
                        if (eolIndex < 0)
                        {
                            // A chunk with no line ending only adds to the pending text, and no
                            // record is produced for it.
                            converted = ToUtf8(buffer, 0, bytesRead);
                            memoryStream.Write(converted, 0, converted.Length);
                            continue;
                        }
                        converted = ToUtf8(buffer, 0, eolIndex + _currentEoLPatternSize);
                        memoryStream.Write(converted, 0, converted.Length);
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        while ((line = streamReader.ReadLine()) != null)
                        {
                            lineBuilder.AppendLine(line);
                            // Lines are gathered until one ends with the configured suffix;
                            // `AppendLine` puts the newline back, so a record keeps its line
                            // breaks.
                            if (!line.EndsWith(_lineEndsWith))
                                continue;

                            text = lineBuilder.ToString();
                            lineBuilder.Clear();

                            yield return new FileLineItem()
                            {
                                FileName = _file,
                                Line = text,
                                IsEnd = reader.BaseStream.Position != reader.BaseStream.Length,
                                LocalContext = _fileContextLine,
                                BytesReaded = bytesRead
                            };
                        }

                        // Every line of this chunk has been handed on, so the position moves to the
                        // end of its last line ending.
                        _fileContextLine.Position = reader.BaseStream.Position - bytesRead + eolIndex + _currentEoLPatternSize;

                        // Guarda o resto do buffer depois do ultimo fim de linha
                        memoryStream.SetLength(0);
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        // The bytes after the last line ending are decoded and kept as the start
                        // of the next chunk's text.
                        converted = ToUtf8(buffer, eolIndex + _currentEoLPatternSize, bytesRead - (eolIndex + _currentEoLPatternSize));
                        memoryStream.Write(converted, 0, converted.Length);
                    }

                    // After the last chunk, any text still left in the stream is split into lines
                    // with the same rule, and the position moves to the end of the file.
                    _fileContextLine.Position = reader.BaseStream.Position;
                    // A non-zero stream position means a tail with no line ending is still pending
                    // from the last chunk.
                    if (memoryStream.Position > 0)
                    {
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        while ((line = streamReader.ReadLine()) != null)
                        {
                            lineBuilder.AppendLine(line);
                            if (!line.EndsWith(_lineEndsWith))
                                continue;

                            text = lineBuilder.ToString();
                            lineBuilder.Clear();

                            yield return new FileLineItem()
                            {
                                FileName = _file,
                                Line = text,
                                IsEnd = reader.BaseStream.Position != reader.BaseStream.Length,
                                LocalContext = _fileContextLine,
                                BytesReaded = bytesRead
                            };
                        }
                    }

                    // Lines left without the closing suffix are still handed on as one final
                    // record, so trailing text is not dropped.
                    if (lineBuilder.Length > 0)
                    {
                        yield return new FileLineItem()
                        {
                            FileName = _file,
                            Line = lineBuilder.ToString(),
                            IsEnd = reader.BaseStream.Position != reader.BaseStream.Length,
                            LocalContext = _fileContextLine,
                            BytesReaded = reader.BaseStream.Position
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Decodes with one decoder for the whole file, so a character split between two chunks
        /// stays whole.
        /// </summary>
        private byte[] ToUtf8(byte[] bytes, int index, int count)
        {
            // Because the decoder keeps state between calls, the bytes of a multi-byte character
            // split across chunks are joined on the next call.
            char[] chars = new char[_decoder.GetCharCount(bytes, index, count)];
            _decoder.GetChars(bytes, index, count, chars, 0);
            return Encoding.UTF8.GetBytes(chars);
        }

        /// <summary>
        /// Returns the byte index of the last match of the first pattern found, or -1, and records
        /// that pattern's length. For example, a chunk ending "...x\r\n" at bytes 1000–1001 gives
        /// 1000 and size 2.
        /// </summary>
        private int LastIndexOfEOL(byte[] buffer)
        {
            int index = -1;
            for (int i = 0; i < _eolPatterns.Count; i++)
            {
                index = ByteArrayOps.LastIndexOf(buffer, _eolPatterns[i]);
                if (index > -1)
                {
                    _currentEoLPatternSize = _eolPatterns[i].Length;
                    break;
                }
            }
            return index;
        }

        public override void UpdatePosition()
        {
        }
    }
}
