/*
 * Polls configured folders for log files, reads each file's lines through a reader that keeps
 * per-file state in a database, reshapes each line with configured regular expressions, and sends
 * it as a syslog message over TCP, with a client certificate when a folder asks for secure
 * sending. DoFolders is the thread entry: it loads settings once, then repeats a pass of
 * ProcessFolders and PurgeDb, waiting PollingInterval seconds between passes until Exit sets bExit
 * and signals waitEvent. Each pass hands every matching file to ProcessGeneralFile in parallel.
 * After a file is read, the reader's place is saved, or the file and its record are deleted when
 * the folder is set to do so. All database access goes through the static _syncDb lock, and every
 * worker reads bExit, so a stop can end a file part-way.
 */
using BelraLia.Logging.Extended;
using MagicLogFrx.ContextReaders;
using MagicLogFrx.Data;
using CYRINO.Common.Net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

using CYRINO.Common.Formatter;

namespace MagicLogFrx
{
    /// <summary>
    /// Holds the settings and stop state shared by the polling loop and the parallel file workers.
    /// </summary>
    class Folders
    {
        /// <summary>
        /// Folder entries from configuration; each gives a path, file pattern, search option and
        /// the parsing and sending settings for its files.
        /// </summary>
        List<MagicLogFrx.Configuration.FolderElement> _paths = new List<MagicLogFrx.Configuration.FolderElement>();
        /// <summary>
        /// Signalled by Exit so the wait between passes ends at once instead of after the full
        /// polling interval.
        /// </summary>
        ManualResetEvent waitEvent = new ManualResetEvent(false);

        int _maxDegreeOfParallelism = 2;
        /// <summary>
        /// Seconds to wait between passes.
        /// </summary>
        int _pollingInterval = 10;
        private string _certiticateSubjectDistinguishedName;

        /// <summary>
        /// Stop flag read by the loop in DoFolders and by each worker for every line it reads.
        /// </summary>
        public bool bExit;

        private void LoadSettings()
        {
            try
            {

                _paths = Configuration.ConfigHelper.GetFolderList();
                // ConfigurationErrorsException derives from ConfigurationException, so a missing
                // folder list lands in the handler below and stops the service before its first
                // pass.
                if (_paths == null)
                {
                    throw new ConfigurationErrorsException();
                }

                
                // int.TryParse writes 0 when it fails, so an unparseable PollingInterval becomes 0
                // rather than keeping the default of 10; a missing key keeps the default.
                if (ConfigurationManager.AppSettings["PollingInterval"] != null)
                {
                    int.TryParse(ConfigurationManager.AppSettings["PollingInterval"], out _pollingInterval);
                }

                if (ConfigurationManager.AppSettings["MaxDegreeOfParallelism"] != null)
                {
                    // As above, an unparseable value becomes 0; ParallelOptions rejects 0, so
                    // ProcessFolders would then log an error on every pass.
                    int.TryParse(ConfigurationManager.AppSettings["MaxDegreeOfParallelism"], out _maxDegreeOfParallelism);
                }
            }
            catch (ConfigurationException ex)
            {
                // With bExit set before the loop, DoFolders skips every pass and goes straight to
                // ExitEvent.Exit.
                bExit = true;
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                Console.WriteLine("Configuration File Error. See log file for more details...");
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Sets the flag before signalling, so the woken loop sees bExit and leaves. Workers still
        /// inside a file see it on their next line.
        /// </summary>
        public bool Exit()
        {
            bExit = true;
            waitEvent.Set();
            ExtendedLogger.Write("Folders: Exit method run", System.Diagnostics.EventLogEntryType.Information);
            return true;
        }

        /// <summary>
        /// Runs until bExit is set. Each pass errors is logged and the loop goes on, so one bad
        /// pass doesn't stop polling.
        /// </summary>
        public void DoFolders(object param)
        {
            LoadSettings();

            while (!bExit)
            {
                try
                {
                    // ProcessFolders returns only when every file of the pass is done, so PurgeDb
                    // never runs while files are being read.
                    ProcessFolders(null);

                    PurgeDb();
                    
                }
                catch (Exception ex)
                {
                    ExtendedLogger.Write(string.Format("Message: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("Source: {0}", ex.Source), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                }
                finally
                {
                    // Returns early when Exit sets the event. Reset makes the next wait block
                    // again for the full interval.
                    waitEvent.WaitOne(TimeSpan.FromSeconds(_pollingInterval));
                    waitEvent.Reset();
                }
            }

            // Reached only once the loop has ended.
            ExitEvent.Exit();
        }

        public void ProcessFolders(object param)
        {
            IEnumerable<FileLogConfig> files;
            try
            {
                // The query is lazy: folders that don't exist are skipped, and files are found
                // only as Parallel.ForEach pulls them. Each file is paired with its folder entry
                // so the worker has its settings.
                files = _paths.Where(d => Directory.Exists(d.FolderPath))
                            .SelectMany(folder => Directory.EnumerateFiles(folder.FolderPath, folder.FilePattern, folder.SearchOption), (folder, file) => new FileLogConfig { ConfigFolderLog = folder, FileName = file });

                    // Parallel.ForEach runs up to _maxDegreeOfParallelism files at a time and
                    // blocks until all are handled.
                    Console.WriteLine("Start Processing files...");
                    // Process files

                    Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = _maxDegreeOfParallelism }, (currentFile) => DoFiles(currentFile));

                    Console.WriteLine("End Processing files...");
            }
            catch (Exception ex)
            {
                // Errors escaping Parallel.ForEach, from enumeration or a worker, come wrapped in
                // an AggregateException, so the inner exception below carries the real cause.
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                if (ex.InnerException != null)
                {
                    ExtendedLogger.Write(string.Format("Inner exception: {0}", ex.InnerException.Message), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("Inner exception. Stack Trace: {0}", ex.InnerException.StackTrace.ToString()), System.Diagnostics.EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// With no parser the line passes through unchanged. Otherwise only the first match's
        /// parserGroup value is kept, and no match gives an empty string. Example: "[a] b" with
        /// parser "\[(\w)\] (\w)" and group 2 gives "b".
        /// </summary>
        private string PreProcessLine(string input, string parser, int parserGroup)
        {
            string output = string.Empty;
            if (!string.IsNullOrEmpty(parser))
            {
                string[] values =
                    Regex.Matches(input, parser, RegexOptions.Singleline)
                         .Cast<Match>()
                         .Select(m => m.Groups[parserGroup].Value)
                         .ToArray();
                if (values.Length > 0)
                {
                    output = values[0];
                }
            }
            else
            {
                output = input;
            }

            return output;
        }

        /// <summary>
        /// Joins the chosen groups of each match with the separator, then joins all matches the
        /// same way. Example: "x=1 y=2", parser "(\w)=(\d)", groups "2", separator "|" gives "1|2";
        /// with prefix "app.log" it gives "app.log|1|2". No match gives an empty string, and the
        /// prefix is not added.
        /// </summary>
        private string ProcessLine(string input, string parser, string separator, string parserGroups, string eventPrefix)
        {
            string output = string.Empty;
            if (!string.IsNullOrEmpty(parser))
            {
                string[] values = parserGroups.Split(',');
                // A group list entry that isn't a number makes Convert.ToInt32 throw. The worker's
                // handler catches it and no line of that file is sent.
                int[] groups = values.Select(n => Convert.ToInt32(n)).ToArray();

                string[] belraLiaComValues =
                    Regex.Matches(input, parser, RegexOptions.Singleline)
                         .Cast<Match>()
                         .Select(m =>
                                     {
                                         StringBuilder tmpValue = new StringBuilder();

                                         foreach (var group in groups)
                                         {
                                             if (tmpValue.Length > 0)
                                             {
                                                 tmpValue.Append(separator);
                                             }
                                             tmpValue.Append(m.Groups[group].Value);
                                         }

                                         return tmpValue.ToString();
                                     })
                         .ToArray();

                if (belraLiaComValues.Length > 0)
                {
                    output = string.Join(separator, belraLiaComValues);

                    if (!string.IsNullOrEmpty(eventPrefix))
                    {
                        output = eventPrefix + separator + output;
                    }
                }
            }
            else
            {
                output = input;
            }

            return output;
        }

        /// <summary>
        /// An unparseable or missing Facility becomes 0 through int.TryParse. The timestamp is the
        /// local time of sending, not the time in the log line.
        /// </summary>
        private byte [] ProcessSysLog(string input,MagicLogFrx.Configuration.FolderElement config,string processedSenderTag)
        {
            int facility = 0;
            int.TryParse(config.Facility,out facility);
            return BelraLiaLogMessageFormater.PrepareSyslogMessage(facility, input, DateTime.Now, processedSenderTag);
        }
        
        /// <summary>
        /// This method: 
        /// - Take every File Config
        /// - Looks for log files
        /// - Sends log information to BelraLia proceso
        /// </summary>
        /// <param name="workingFile">Folder Configuration</param>
        private void DoFiles(FileLogConfig workingFile)
        {
            // Runs on Parallel.ForEach worker threads. Each call has its own reader and connection
            // and shares only the _syncDb-guarded database and bExit.
            ProcessGeneralFile(workingFile);
        }

        /// <summary>
        /// Sends each non-ignored line of one file, then deletes the file or saves the reader's
        /// place. A failed connect or send returns early with contextReader set to null, so the
        /// finally block saves nothing.
        /// </summary>
        private void ProcessGeneralFile(FileLogConfig workingFile)
        {
            ExtendedLogger.Write(string.Format("Processing {0} file", workingFile.FileName), System.Diagnostics.EventLogEntryType.Information);
            Console.WriteLine("Processing file: {0}", workingFile.FileName);

            MyTcpServer mytcpClient = null;
            
            bool deleteFile = false;
            NContextReader contextReader = null;
            try
            {
                // The reader loads the file's stored state, so it is made under the same lock as
                // the writes: a read beside a write fails with "database is locked".
                lock (_syncDb)
                {
                    contextReader = NContextReader.Create(workingFile.FileName, workingFile.FileName,
                                                         workingFile.ConfigFolderLog.LineEndsWith, workingFile.ConfigFolderLog.FileFormat
                                                         , null
                                                         );
                }

                // Lazy: lines are read from the file as the foreach below asks for them, and null
                // lines are skipped.
                var log = from line in contextReader
                          where line != null
                          select line;

                int port = 1468;
                // The parsed value goes into a separate variable, so an unparseable Port keeps
                // 1468.
                port = int.TryParse(workingFile.ConfigFolderLog.Port, out int value) ? value : port;
                mytcpClient = new MyTcpServer(workingFile.ConfigFolderLog.BelraLiaServer, port);
                if (workingFile.ConfigFolderLog.SendingSecure)
                {
                    // Null when no certificate matches the configured subject name.
                    mytcpClient.Certificate = GetCertificate();
                }
                
                string formattedLine = string.Empty;
                string preprocessedLine = string.Empty;
                byte [] message = null;
                foreach (var line in log)
                {
                    // Leaves the file part-way. The finally block still saves the reader's place,
                    // and the delete check below skips files left this way.
                    if (bExit)
                    {
                        ExtendedLogger.Write("Folders: ProcessGeneralFile: Exit", System.Diagnostics.EventLogEntryType.Information);
                        break;
                    }   
                    
                    // String.StartsWith is true for an empty prefix, so an empty
                    // IgnoreLineStartsWith matches every line and skips them all.
                    if (!line.Line.StartsWith(workingFile.ConfigFolderLog.IgnoreLineStartsWith))
                    {
                        if (!string.IsNullOrEmpty(workingFile.ConfigFolderLog.Parser0))
                        {
                            int parserGroup = 0;
                            // A missing or unparseable SelectParserGroup0 gives group 0, the whole
                            // match.
                            int.TryParse(workingFile.ConfigFolderLog.SelectParserGroup0, out parserGroup);
                            preprocessedLine = PreProcessLine(line.Line, workingFile.ConfigFolderLog.Parser0, parserGroup);
                        }
                        else
                        {
                            preprocessedLine = line.Line;
                        }

                        string eventPrefix = ProcessEventPrefix(workingFile.FileName, workingFile.ConfigFolderLog.Separator, workingFile.ConfigFolderLog.EventPrefix);
                        formattedLine = ProcessLine(preprocessedLine, 
                                                            workingFile.ConfigFolderLog.Parser, 
                                                            workingFile.ConfigFolderLog.Separator, 
                                                            workingFile.ConfigFolderLog.SelectParserGroups,
                                                            eventPrefix);
                        // The line's own line break is replaced by one line feed, appended only to
                        // non-empty results.
                        formattedLine = formattedLine.TrimEnd('\r', '\n');
                        if (formattedLine.Length > 0)
                        {
                            formattedLine = formattedLine + '\n';
                        }

                        // A bad SenderTagPathPosList throws here for every line. The general
                        // handler below catches it, and nothing from this file is sent.
                        string processedSenderTag = ProcessSenderTag(workingFile.FileName, 
                                                                                      workingFile.ConfigFolderLog.SenderTag,
                                                                                      workingFile.ConfigFolderLog.SenderTagPathPosList);

                        message = ProcessSysLog(formattedLine, workingFile.ConfigFolderLog,processedSenderTag);

                        if (message.Length > 0)
                        {
                            // Reconnects when the connection is not usable. If that also fails,
                            // or the send fails, reading of this file stops and its stored place
                            // is kept (nothing is saved), so the file is retried from there.
                            if (!mytcpClient.IsOk)
                            {
                                // The connection is opened lazily at the first message to send,
                                // and again after it stops being usable. A file with nothing to
                                // send never connects.
                                mytcpClient.Connect(workingFile.ConfigFolderLog.SendingSecure);
                                if (!mytcpClient.IsOk)
                                {
                                    contextReader = null;
                                    return;
                                }
                            }

                            try
                            {
                                mytcpClient.SendMessage(message);
                            }
                            catch (IOException ex)
                            {
                                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                                contextReader = null;
                                return;
                            }
                        }
                    }
                }

                // A file left early because the program is stopping is not finished.
                if (workingFile.ConfigFolderLog.DeleteWhenFinished && !bExit)
                {
                    // 0 deletes a fully read file at once. Otherwise the file must be unwritten
                    // for that many hours. Example: with 24, a file last written 30 hours ago is
                    // deleted; one written 10 hours ago is kept and its place saved.
                    if (workingFile.ConfigFolderLog.DeleteIfOlderThan == 0)
                    {
                        deleteFile = true;
                    }
                    else
                    {
                        FileInfo fileInfo = new FileInfo(workingFile.FileName);

                        if (DateTime.UtcNow - fileInfo.LastWriteTimeUtc > TimeSpan.FromHours(workingFile.ConfigFolderLog.DeleteIfOlderThan))
                        {
                            deleteFile = true;
                        }
                    }
                }

                if (deleteFile)
                {
                    // Only logged here. The record and the file are removed in the finally block.
                    ExtendedLogger.Write(string.Format("Deleting file: {0}", workingFile.FileName), System.Diagnostics.EventLogEntryType.Information);
                }
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);

                // The reader stays non-null, so the finally block still runs UpdateDb for it after
                // Continue is set.
                if (contextReader != null)
                {
                    contextReader.Continue = true;
                }
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Message: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("Source: {0}", ex.Source), System.Diagnostics.EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);

                if (contextReader != null)
                {
                    contextReader.Continue = true;
                }
            }
            finally
            {
                // The connection is closed only when it is still usable. One that failed, or never
                // opened, is left as is.
                if (mytcpClient != null)
                {
                    if (mytcpClient.IsOk)
                    {
                        mytcpClient.Close();
                    }
                }

                // A deleted file has its state record removed instead of saved; the record is
                // found by the file's id, so it is removed before the file.
                if (deleteFile)
                {
                    lock (_syncDb)
                    {
                        DBLogFileStateOperations.DeleteByFileName(workingFile.FileName);
                    }
                    File.Delete(workingFile.FileName);
                }
                else
                {
                    lock (_syncDb)
                    {
                        // Null when the reader couldn't be created or after an early return, so no
                        // place is saved then.
                        if (contextReader != null)
                        {
                            contextReader.UpdateDb();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances. It guards reader creation, UpdateDb, record
        /// deletion and PurgeDb, all of which touch the same database.
        /// </summary>
        private static object _syncDb = new object();
        
        /// <summary>
        /// Removes the stored state of every file that no longer exists.
        /// </summary>
        private void PurgeDb()
        {
            lock (_syncDb)
            {
                // Deleted files and files removed outside this program both lose their records
                // here on the next pass.
                IDataOperations data = new DataOperationsDb();
                foreach (var item in data.GetAll())
                {
                    if (!File.Exists(item.FileName))
                    {
                        data.DeleteByFileId(item.FileId);
                    }
                }
            }
        }

        private X509Certificate GetCertificate()
        {
            X509Certificate certificate = null;

            // Read again on each call. When the key is absent, the name from an earlier call or
            // null is used.
            if (ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"] != null)
            {
                _certiticateSubjectDistinguishedName = ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"];
            }

                
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                // Uses the local machine's personal store. OpenExistingOnly makes Open throw if
                // that store doesn't exist, and that error reaches the worker's general handler.
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, 
                                                                                                                            _certiticateSubjectDistinguishedName, 
                                                                                                                            false);
                // Only the first match is used when several certificates share the subject name.
                if (collection.Count > 0)
                {
                    certificate = collection[0];
                }
            }
            finally
            {
                store.Close();
            }

            return certificate;
        }

        /// <summary>
        /// Builds "a_b_c" from the three path segments ending at index pos, with dots turned into
        /// dashes, and formats it into senderTag. Example: "C:\logs\web\app.log" with pos 3 gives
        /// "logs_web_app-log".
        /// </summary>
        private string ProcessSenderTag(string fullFilePath,string senderTag,int pos)
        {
            string info = senderTag;

            string[] tmp = fullFilePath.Split('\\', '/');
            if (pos > tmp.Length)
                pos = 0;


            string name = string.Format("{0}_{1}_{2}", tmp[pos-2], tmp[pos-1], tmp[pos]);
            string name2 = name.Replace(".", "-");
            
            info = string.Format(senderTag, name2);

            return info;
        }

        /// <summary>
        /// posList holds comma-separated indexes into the path split on its separators. Example:
        /// "C:\logs\web\app.log" with posList "2,3" and senderTag "{0}.{1}" gives "web.app.log". An
        /// empty posList returns senderTag without formatting.
        /// </summary>
        private string ProcessSenderTag(string fullFilePath, string senderTag, string posList)
        {
            string info = senderTag;

            string[] tmp = fullFilePath.Split('\\', '/');
            // A null or empty posList returns senderTag unformatted, so any braces in it stay
            // literal.
            if (!string.IsNullOrEmpty(posList))
            {
                string[] tmpPosList = posList.Split(',');
                int pos = 0;
                if (tmpPosList.Length > 0)
                {
                    List<string> aux = new List<string>();
                    bool bErrorConfig = false;
                    foreach (var v in tmpPosList)
                    {
                        if (int.TryParse(v,out pos))
                        {
                            // Indexes count from 0 at the drive or first segment. An index past
                            // the last segment, or a non-numeric entry, marks the setting as
                            // wrong.
                            if (tmp.Length > pos)
                            {
                                aux.Add(tmp[pos]);
                            }
                            else
                            {
                                bErrorConfig = true;
                            }
                        }
                        else
                        {
                            bErrorConfig = true;
                        }
                        // Checked after each entry, so the first bad entry throws and the rest are
                        // not read.
                        if (bErrorConfig)
                        {
                            throw new ArgumentOutOfRangeException(posList, @"Error in config file");
                        }
                    }
                    string[] args = aux.ToArray<string>();
                    // senderTag must use no placeholder index beyond the number of positions
                    // given, or string.Format throws.
                    info = string.Format(senderTag, args);
                }
            }
            return info;
        }

        private string ProcessEventPrefix(string fullFilePath, string separator, string eventPrefix)
        {
            string info = null;

            if (!string.IsNullOrEmpty(eventPrefix))
            {
                string[] tmp = fullFilePath.Split('\\', '/');
                List<string> aux = new List<string>();
                if (tmp.Length > 0)
                {
                    // Splitting a string always yields at least one element, so this branch always
                    // runs once eventPrefix is non-empty.
                    if (eventPrefix.StartsWith("@"))
                    {
                        if (eventPrefix.Equals("@file"))
                        {
                            aux.Add(tmp.Last<string>());
                        }
                    }
                    else
                    {
                        aux.Add(eventPrefix);
                    }
                    info = string.Join(separator, aux);
                }
            }
            return info;
        }
    }
}
