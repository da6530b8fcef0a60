/*
 * Sends the lines of one log file to a syslog receiver over TCP, resuming where the previous pass
 * stopped. ProcessFile loads a saved context for the file, which holds a read position and a
 * continue flag. It then connects, optionally with a certificate and a configured proxy, and reads
 * from the saved byte offset line by line. Each line is sent, and the offset advances only after
 * that send succeeds. At the end the offset, the time and whether data is left unread are saved,
 * so the next call resumes at the first unsent line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SysLogSendFilesDortalix.Context;
using BelraLia.Logging.Extended;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using CYRINO.Common.Utils;
using CYRINO.Common.Net;
using CYRINO.Common.Formatter;

namespace SysLogSendFilesDortalix
{
    public class LogFile
    {
        string _filePathName;
        FileInfo _fileInfo;
        FileContext _fileContext;
        /// <summary>
        /// Byte offset in the file of the first line not yet sent; it is loaded from the context
        /// and saved back after each pass.
        /// </summary>
        long _filePosition;
        /// <summary>
        /// True when the last pass stopped before the end of the file, so the next pass runs even
        /// if the file has not been written since.
        /// </summary>
        bool _fileContinue = false;
        bool _canDelete = false;
        public bool CanDelete
        {
            get { return _canDelete; }
        }
        public bool FileContinue
        {
            get { return _fileContinue; }
        }
        public LogFile(string filePathName)
        {
            _filePathName = filePathName;
        }
        /// <summary>
        /// The facility and senderTag arguments are used only when sysLogFormatter is false; ip and
        /// port name the receiver.
        /// </summary>
        public void ProcessFile(int facility, string senderTag, bool sysLogFormatter, string ip, int port, bool sendingSecure)
        {
            // Files with the .cfx extension are skipped, and ToLower makes the check
            // case-insensitive.
            if (Path.GetExtension(_filePathName).ToLower() == ".cfx")
                return;
            if (File.Exists(_filePathName))
            {
                LoadContext();
                _fileInfo = new FileInfo(_filePathName);
                // A pass runs only if the previous one left data unsent or the file changed after
                // the last processed time; otherwise no connection is made.
                if (_fileContinue || _fileInfo.LastWriteTime > _fileContext.Context.LastTimeProcessed)
                {
                    MyTcpServer myTcpClient = new MyTcpServer(ip, port);
                    try
                    {
                        if (sendingSecure)
                        {
                            myTcpClient.Certificate = GetCertificate();
                        }
                        myTcpClient.Proxy = ProxyConfigHelper.LoadProxyConfig();
                        myTcpClient.Connect(sendingSecure);
                        // Nothing is read or saved unless the connection reports IsOk, so a failed
                        // connect leaves the context unchanged.
                        if (myTcpClient.IsOk)
                        {
                            string sLine = "";
                            // Sharing read, write and delete lets another process keep appending
                            // to, or removing, the file while it is read here.
                            FileStream fileStream = new FileStream(_filePathName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                            using (StreamReader streamReader = new StreamReader(fileStream))
                            using (FileStream peek = new FileStream(_filePathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                // A saved place past the end means the file was truncated or
                                // replaced, so it is read from its start; a UTF-8 mark there is
                                // counted in the place.
                                if (_filePosition > fileStream.Length)
                                    _filePosition = 0;
                                if (_filePosition == 0 && peek.ReadByte() == 0xEF && peek.ReadByte() == 0xBB && peek.ReadByte() == 0xBF)
                                    _filePosition = 3;
                                streamReader.BaseStream.Seek(_filePosition, SeekOrigin.Begin);
                                while ((sLine = streamReader.ReadLine()) != null)
                                {
                                    // The line's bytes in the file, with the CR LF or LF that ends
                                    // it (none on a last line without one).
                                    long lineBytes = streamReader.CurrentEncoding.GetByteCount(sLine);
                                    // Example: at offset 3 the UTF-8 line "abc" is 3 bytes, so the
                                    // byte at offset 6 is peeked; if it is a CR, the line counts
                                    // as 5 bytes and the next offset is 8.
                                    peek.Position = _filePosition + lineBytes;
                                    int lineBreak = peek.ReadByte();
                                    lineBytes += lineBreak == '\r' ? 2 : lineBreak == '\n' ? 1 : 0;

                                    // ReadLine strips the line break, so the platform newline is
                                    // added back, though not to empty lines.
                                    if (sLine.Length > 0)
                                        sLine += Environment.NewLine;

                                    byte[] result = null;
                                    // With sysLogFormatter set, the line goes out as plain encoded
                                    // text; otherwise PrepareSyslogMessage wraps it with the
                                    // facility, the current time and the sender tag.
                                    if (sysLogFormatter)
                                        result = EncodingHelper.GetEncoding().GetBytes(sLine);
                                    else
                                         result = BelraLiaLogMessageFormater.PrepareSyslogMessage(facility, sLine, DateTime.Now, senderTag);
                                    try
                                    {
                                        myTcpClient.SendMessage(result);
                                    }
                                    catch (Exception)
                                    {
                                        // A failed send ends the loop without advancing the
                                        // offset, so the same line is sent again on the next pass.
                                        break;
                                    }
                                    _filePosition += lineBytes;
                                    _fileContinue = true;
                                }
                                // Recomputed from the reader, this is true when the loop stopped
                                // with data still unread, for example after a failed send before
                                // the last line.
                                _fileContinue = !streamReader.EndOfStream;
                                _fileContext.Context.Position = _filePosition;
                                _fileContext.Context.LastTimeProcessed = DateTime.Now;
                                _fileContext.Context.Continue = _fileContinue;
                                // Position, time and flag are saved together after every pass that
                                // connected.
                                _fileContext.SaveContext();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the certificate lookup, connecting or reading are logged
                        // with message and stack but not rethrown.
                        ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("Stack: {0}", ex.StackTrace), EventLogEntryType.Error);
                    }
                    finally
                    {
                        // The client is closed on every path, including a failed connect.
                        myTcpClient.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh context for the path on each call and copies its position and continue
        /// flag into the fields.
        /// </summary>
        private void LoadContext()
        {
            _fileContext = new FileContext(_filePathName);
            _fileContext.LoadContext();
            _filePosition = _fileContext.Context.Position;
            _fileContinue = _fileContext.Context.Continue;
        }
        /// <summary>
        /// Without a subject name in settings, the certificate comes from a resource; otherwise it
        /// is looked up by subject in the configured store.
        /// </summary>
        private X509Certificate GetCertificate()
        {
            X509Certificate certificate = null;
            string subjectDistinguishedName = "";
            if (ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"] != null)
                subjectDistinguishedName = ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"];

            StoreName storeName = StoreName.My;
            // Defaults are My and CurrentUser; a value that is not an enum name makes Enum.Parse
            // throw, which ProcessFile logs, and then nothing is sent.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["StoreName"]))
                storeName = (StoreName)Enum.Parse(typeof(StoreName), ConfigurationManager.AppSettings["StoreName"]);

            StoreLocation storeLocation = StoreLocation.CurrentUser;
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["StoreLocation"]))
                storeLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), ConfigurationManager.AppSettings["StoreLocation"]);
            ProxyConfigHelper.LoadProxyConfig();

            if (string.IsNullOrEmpty(subjectDistinguishedName))
                certificate = CertificateHelper.GetCertificateFromResource(null, null);
            else
                certificate = CertificateHelper.GetCertificateFromStore(subjectDistinguishedName, storeName, storeLocation);
            return certificate;
        }
    }
}
