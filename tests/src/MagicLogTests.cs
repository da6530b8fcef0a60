/*
 * Runs the MagicLog program as a separate process and checks what it forwards. Each test builds an
 * application configuration from base settings plus a folder section of <add> elements, each
 * pointing a watched folder at a Collector port. Start then deletes the shared state database and
 * launches the program. Assertions read the lines a Collector received, the files left on disk and
 * the rows in the database's files table, polling because the program works in cycles with
 * PollingInterval set to 1. The last test instead loads the program's Settings class inside a
 * Sandbox and passes its result back through AppDomain data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the tests of one class one after another, which keeps the shared Database file
    /// from being cleared under a running test.
    /// </summary>
    public class MagicLogTests
    {
        /// <summary>
        /// State file in which the program keeps its per-file records. StateRows queries its files
        /// table, and Start deletes it so a run never resumes from an earlier test's positions.
        /// </summary>
        private const string Database = "/usr/share/fabrikam/MagicLog/data.db";
        /// <summary>
        /// Assembly-qualified type written as the folder section's type attribute, so the
        /// configuration loader can build the section from the &lt;add&gt; elements.
        /// </summary>
        private const string SectionType = "MagicLogFrx.Configuration.FolderSection, MagicLogFrx";

        /// <summary>
        /// Builds a full configuration from fixed base settings, with PollingInterval 1 and
        /// MaxDegreeOfParallelism 2, then applies any entries of more. Passing null folders drops
        /// both the section type and its body, which the missing-section test relies on.
        /// </summary>
        private static string Config(string log, string folders, bool enableFolders = true, Dictionary<string, string> more = null)
        {
            var settings = new Dictionary<string, string>
            {
                { "StartOptions", "N" }, { "EnableFolders", enableFolders.ToString() }, { "PollingInterval", "1" }, { "MaxDegreeOfParallelism", "2" },
                { "CertiticateSubjectDistinguishedName", TestPaths.TestCertificate().Subject }
            };
            // A null more counts as empty. Assigning through the indexer overwrites, so a key such
            // as CertiticateSubjectDistinguishedName given in more replaces the test certificate's
            // subject, while a new key such as EnableEventLogs is added.
            foreach (var setting in more ?? new Dictionary<string, string>())
                settings[setting.Key] = setting.Value;
            return ConfigFile.Xml(settings, log, folders == null ? null : SectionType, folders);
        }

        /// <summary>
        /// Builds one folder element that sends to loopback with facility 5. The attributes text is
        /// inserted raw, so callers pass ready name="value" pairs and handle any XML escaping
        /// themselves.
        /// </summary>
        private static string Folder(string name, string path, int port, string attributes)
        {
            return string.Format("<add name=\"{0}\" folderPath=\"{1}\" belraLiaServer=\"127.0.0.1\" port=\"{2}\" facility=\"5\" {3} />", name, path, port, attributes);
        }

        /// <summary>
        /// Removing the database first makes every file count as new, so a test sees its lines from
        /// the start rather than from a position stored by an earlier run.
        /// </summary>
        private static ProgramRun Start(string config, Dictionary<string, string> environment = null)
        {
            File.Delete(Database);
            return new ProgramRun("MagicLog.exe", config, "", environment);
        }

        /// <summary>
        /// Counts the state rows for one exact filename, spelled the way the program stores it;
        /// tests pass the same full path they configured. A fresh connection per call lets
        /// WaitUntil poll this while the program writes.
        /// </summary>
        private static int StateRows(string file)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Database))
            {
                connection.Open();
                var command = new SQLiteCommand("SELECT COUNT(*) FROM files WHERE filename = @name", connection);
                command.Parameters.AddWithValue("@name", file);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Four folders share two collectors: plain, multi and literal go to the plain one, and
        /// secure goes to the TLS one. The plain collector should therefore see five lines and no
        /// more.
        /// </summary>
        [Fact]
        public void TextFolders_SendEachRecordOnceWithItsSenderTag_ThenOnlyWhatIsAppended()
        {
            string root = TestPaths.NewFolder();
            string plain = Path.Combine(root, "plain"), multi = Path.Combine(root, "multi");
            Directory.CreateDirectory(plain);
            Directory.CreateDirectory(multi);
            // The # header line is dropped by ignoreLineStartsWith and skipped.txt by the *.log
            // pattern, leaving first, second and b1 from this folder.
            File.WriteAllText(Path.Combine(plain, "a.log"), "# header\nfirst\nsecond\n");
            File.WriteAllText(Path.Combine(plain, "b.log"), "b1\n");
            File.WriteAllText(Path.Combine(plain, "skipped.txt"), "not matched\n");
            // These two lines only end a record at the ';', so they arrive as one message that the
            // two parsers rearrange, as the expected m.log|record|start shows.
            File.WriteAllText(Path.Combine(multi, "m.log"), "start of\nrecord;\n");
            string literal = Path.Combine(root, "literal");
            Directory.CreateDirectory(literal);
            File.WriteAllText(Path.Combine(literal, "l.log"), "GET /index\n");
            // Gives the position of the folder name in the split path, so senderTagPathPosList
            // picks it and the next segment; for .../plain/a.log the tag becomes tag.plain.a.log.
            // The doubled braces in the Format call leave {0} and {1} in the attribute for the
            // program to fill.
            int folderPosition = Array.IndexOf(plain.Split('/'), "plain");
            string secure = Path.Combine(root, "secure");
            Directory.CreateDirectory(secure);
            File.WriteAllText(Path.Combine(secure, "s.log"), "over tls\n");
            // The program finds its client certificate by subject name in the LocalMachine store,
            // so the certificate must be added before the run.
            TestPaths.AddTestCertificate(StoreLocation.LocalMachine);

            // The literal folder's parser splits GET /index into two groups and rejoins them with
            // a space after the web prefix. The multi folder's parser0 keeps what precedes the
            // ';', and its second parser emits groups 2 then 1 joined by '|'.
            using (var tlsCollector = new Collector(secure: true))
            using (var collector = new Collector())
            using (var run = Start(Config(Path.Combine(root, "MagicLog.log"),
                Folder("secure", secure, tlsCollector.Port, "sendingSecure=\"true\" senderTag=\"tag.tls\"") +
                Folder("plain", plain, collector.Port, string.Format("filePattern=\"*.log\" ignoreLineStartsWith=\"#\" senderTag=\"tag.{{0}}.{{1}}\" senderTagPathPosList=\"{0},{1}\"", folderPosition, folderPosition + 1)) +
                Folder("multi", multi, collector.Port, "lineEndsWith=\";\" parser0=\"^(.*);\" selectParserGroup0=\"1\" parser=\"(\\w+) of\\s+(\\w+)\" selectParserGroups=\"2,1\" separator=\"|\" eventPrefix=\"@file\" senderTag=\"tag.multi\"") +
                Folder("literal", literal, collector.Port, "parser=\"(\\w+) (\\S+)\" selectParserGroups=\"1,2\" separator=\" \" eventPrefix=\"web\" senderTag=\"tag.literal\""))))
            {
                // The program output is the failure message, so a configuration error shows up in
                // the test result.
                Assert.True(collector.WaitForLines(5), run.Output);
                string header = "<46>" + collector.Lines[0].Substring(4, 16) + Environment.MachineName + " ";
                // Waiting a little longer before the exact comparison lets any duplicate line show
                // up. Lines are sorted because two folders are worked in parallel, and each is cut
                // at ' tag.' to drop the varying header.
                Thread.Sleep(1500);
                Assert.Equal(new[]
                {
                    "tag.literal: web GET /index", "tag.multi: m.log|record|start", "tag.plain.a.log: first", "tag.plain.a.log: second", "tag.plain.b.log: b1"
                }, collector.Lines.Select(l => l.Substring(l.IndexOf(" tag.") + 1)).OrderBy(l => l));
                // Priority 46 is facility 5 times 8 plus severity 6, the same for every folder
                // element here.
                Assert.All(collector.Lines, l => Assert.StartsWith("<46>", l));
                Assert.True(tlsCollector.WaitFor(l => l.EndsWith(" tag.tls: over tls")), run.Output);

                // a.log grows by third\n and only that is sent. b.log is rewritten from 3 bytes
                // (b1\n) down to 2 bytes (x\n), and x is sent, so a shrunken file is read again
                // from its start.
                File.AppendAllText(Path.Combine(plain, "a.log"), "third\n");
                File.WriteAllText(Path.Combine(plain, "b.log"), "x\n");
                Assert.True(collector.WaitFor(l => l.EndsWith("tag.plain.a.log: third")), run.Output);
                Assert.True(collector.WaitFor(l => l.EndsWith("tag.plain.b.log: x")), run.Output);
                Thread.Sleep(1500);
                // Seven is the five first lines plus third and x; the TLS line went to the other
                // collector and is counted there.
                Assert.Equal(7, collector.Lines.Count);
            }
        }

        /// <summary>
        /// The now folder deletes a file once it is sent, later also carries deleteIfOlderThan, and
        /// refused points at a port where nothing listens.
        /// </summary>
        [Fact]
        public void FinishedFiles_AreDeletedWithTheirState_AndARefusedFileKeepsItsPlace()
        {
            string root = TestPaths.NewFolder();
            string now = Path.Combine(root, "now"), later = Path.Combine(root, "later"), refused = Path.Combine(root, "refused");
            foreach (string folder in new[] { now, later, refused })
                Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(now, "done.log"), "sent then deleted\n");
            File.WriteAllText(Path.Combine(later, "recent.log"), "kept while recent\n");
            File.WriteAllText(Path.Combine(refused, "retry.log"), "r1\nr2\n");
            // A free port with no listener yet, so sending from the refused folder fails until the
            // late collector opens it.
            int refusedPort = TestPaths.FreePort();

            using (var collector = new Collector())
            using (var run = Start(Config(Path.Combine(root, "MagicLog.log"),
                Folder("now", now, collector.Port, "deleteWhenFinished=\"true\" senderTag=\"tag\"") +
                Folder("later", later, collector.Port, "deleteWhenFinished=\"true\" deleteIfOlderThan=\"1\" senderTag=\"tag\"") +
                Folder("refused", refused, refusedPort, "senderTag=\"tag\""))))
            {
                Assert.True(collector.WaitFor(l => l.EndsWith("tag: sent then deleted")), run.Output);
                // The file vanishing, not just its line arriving, shows that deleteWhenFinished
                // acted.
                Assert.True(TestPaths.WaitUntil(() => !File.Exists(Path.Combine(now, "done.log")), 10));
                Assert.True(collector.WaitFor(l => l.EndsWith("tag: kept while recent")));
                // After this wait recent.log still exists, so being sent does not by itself delete
                // a file in a folder that has deleteIfOlderThan set.
                Thread.Sleep(2500);
                Assert.True(File.Exists(Path.Combine(later, "recent.log")));
                // The deleted file's row went with it and the kept file's row stays. The refused
                // file has no row because nothing of it was delivered, so its place remains the
                // file's start.
                Assert.Equal(0, StateRows(Path.Combine(now, "done.log")));
                Assert.Equal(1, StateRows(Path.Combine(later, "recent.log")));
                Assert.Equal(0, StateRows(Path.Combine(refused, "retry.log")));

                // Opening a collector on the refused port lets the pending file go through; both
                // lines arrive once and in file order.
                using (var late = new Collector(port: refusedPort))
                {
                    Assert.True(late.WaitForLines(2), run.Output);
                    Assert.Equal(new[] { "tag: r1", "tag: r2" }, late.Lines.Select(l => l.Substring(l.IndexOf(" tag:") + 1)));
                }
            }
        }

        /// <summary>
        /// Reads a file's inode number through the stat command. Standard output is read to the end
        /// before WaitForExit, so a full pipe cannot block the child.
        /// </summary>
        private static string Inode(string file)
        {
            var stat = Process.Start(new ProcessStartInfo("stat", "-c %i \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string inode = stat.StandardOutput.ReadToEnd().Trim();
            stat.WaitForExit();
            return inode;
        }

        /// <summary>
        /// Minimal run: one folder named in under root, with the default pattern and sender tag
        /// 'tag'.
        /// </summary>
        private static ProgramRun StartOn(string root, Collector collector)
        {
            Directory.CreateDirectory(Path.Combine(root, "in"));
            return Start(Config(Path.Combine(root, "MagicLog.log"), Folder("in", Path.Combine(root, "in"), collector.Port, "senderTag=\"tag\"")));
        }

        /// <summary>
        /// Strips each line up to and including ' tag: ' (6 characters), leaving only the message.
        /// </summary>
        private static IEnumerable<string> Messages(Collector collector)
        {
            return collector.Lines.Select(l => l.Substring(l.IndexOf(" tag: ") + 6));
        }

        [Fact]
        public void TheStateOfADeletedFile_IsPurgedAfterTheNextCycle_WhileTheOthersStay()
        {
            string root = TestPaths.NewFolder();
            string gone = Path.Combine(root, "in", "gone.log"), kept = Path.Combine(root, "in", "kept.log");
            using (var collector = new Collector())
            using (var run = StartOn(root, collector))
            {
                File.WriteAllText(gone, "g1\n");
                File.WriteAllText(kept, "k1\n");
                Assert.True(collector.WaitForLines(2), run.Output);
                // Both files get a row first, so the wait after the delete measures the purge and
                // not a row that was never written.
                Assert.True(TestPaths.WaitUntil(() => StateRows(gone) == 1 && StateRows(kept) == 1, 10), run.Output);
                File.Delete(gone);
                Assert.True(TestPaths.WaitUntil(() => StateRows(gone) == 0, 10), run.Output);
                // Another cycle passes before the check that the purge removed only the deleted
                // file's row.
                Thread.Sleep(1500);
                Assert.Equal(1, StateRows(kept));
            }
        }

        /// <summary>
        /// Deleting a.log and creating b.log right away lets the filesystem give b.log the freed
        /// inode, which the test asserts before relying on it.
        /// </summary>
        [Fact]
        public void ANewFileOnTheInodeOfADeletedOne_IsSentFromItsStart()
        {
            string root = TestPaths.NewFolder();
            string a = Path.Combine(root, "in", "a.log"), b = Path.Combine(root, "in", "b.log");
            using (var collector = new Collector())
            using (var run = StartOn(root, collector))
            {
                File.WriteAllText(a, "a1\n");
                Assert.True(collector.WaitFor(l => l.EndsWith(" tag: a1")), run.Output);
                // The row for a holds its position after a1\n, 3 bytes in. If b were taken as the
                // same file at that position, b1\n would be skipped and only b2 sent.
                Assert.True(TestPaths.WaitUntil(() => StateRows(a) == 1, 10), run.Output);
                string inode = Inode(a);
                File.Delete(a);
                File.WriteAllText(b, "b1\nb2\n");
                Assert.Equal(inode, Inode(b));
                Assert.True(collector.WaitFor(l => l.EndsWith(" tag: b2")), run.Output);
                // Exactly a1, b1 and b2, in that order, proves that b.log was read from byte 0.
                Assert.Equal(new[] { "a1", "b1", "b2" }, Messages(collector));
            }
        }

        [Fact]
        public void EmptyLines_AreNotSent()
        {
            string root = TestPaths.NewFolder();
            using (var collector = new Collector())
            using (var run = StartOn(root, collector))
            {
                // Mixes LF and CRLF empty lines. Only the three non-empty lines should arrive, and
                // two must have no trailing carriage return.
                File.WriteAllText(Path.Combine(root, "in", "e.log"), "one\n\ntwo\r\n\r\n\nthree\n");
                Assert.True(collector.WaitFor(l => l.EndsWith(" tag: three")), run.Output);
                Thread.Sleep(1500);
                Assert.Equal(new[] { "one", "two", "three" }, Messages(collector));
            }
        }

        [Fact]
        public void ALineLongerThanOneRead_AndAFileWithoutALineEnding_AreSentWhole()
        {
            string root = TestPaths.NewFolder();
            // 3000 characters whose é takes two bytes in UTF-8, so the line is 4500 bytes and any
            // smaller read buffer splits it, possibly inside a character.
            string longLine = string.Concat(Enumerable.Repeat("x\u00e9", 1500));
            using (var collector = new Collector())
            using (var run = StartOn(root, collector))
            {
                File.WriteAllText(Path.Combine(root, "in", "long.log"), "ab\n" + longLine + "\n");
                // With no final newline, the text must still be sent as one line.
                File.WriteAllText(Path.Combine(root, "in", "unended.log"), "no line ending");
                Assert.True(collector.WaitFor(l => l.EndsWith(" tag: no line ending")), run.Output);
                Assert.True(collector.WaitFor(l => l.Contains("x\u00e9")), run.Output);
                Thread.Sleep(1500);
                // Ordinal order gives ab, then no line ending, then the line starting with x. The
                // long line must equal its 4500 bytes decoded without loss.
                Assert.Equal(new[] { "ab", "no line ending", longLine }, Messages(collector).OrderBy(m => m, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void AConnectionCutInTheMiddleOfAFile_LosesNoLine()
        {
            string root = TestPaths.NewFolder();
            // 20000 distinct numbered lines: Distinct filters out lines resent after a reconnect,
            // so only a missing line keeps the count short.
            string[] lines = Enumerable.Range(1, 20000).Select(i => "line " + i).ToArray();
            // The collector is built with cutAfter 100, so the program has to reconnect partway
            // through the file.
            using (var collector = new Collector(cutAfter: 100))
            using (var run = StartOn(root, collector))
            {
                File.WriteAllLines(Path.Combine(root, "in", "long.log"), lines);
                Assert.True(TestPaths.WaitUntil(() => Messages(collector).Distinct().Count() == lines.Length, 60), run.Output);
            }
        }

        [Fact]
        public void EvtxAndXelFiles_SendTheRecordsAfterTheStoredOne()
        {
            string root = TestPaths.NewFolder();
            string evtx = Path.Combine(root, "evtx", "Security.evtx"), xel = Path.Combine(root, "xel", "session.xel");
            // Writes an event log with records 1 and 2 for host dc01, using the helper of the
            // event-log tests.
            MagicEvtTests.WriteLog(evtx, "dc01", "Security", 1, 2);
            Directory.CreateDirectory(Path.GetDirectoryName(xel));
            // Builds one XEL event whose digit i appears in the timestamp and as duration i00; for
            // example, 1 gives duration 100.
            Func<int, string> xevent = i => string.Format("<event name=\"sql_batch_completed\" timestamp=\"2026-12-01T10:00:0{0}Z\"><data name=\"duration\"><value>{0}00</value></data><action name=\"username\"><value>sa</value></action></event>", i);
            File.WriteAllText(xel, "<events>" + xevent(1) + xevent(2) + "</events>");

            using (var collector = new Collector())
            using (var run = Start(Config(Path.Combine(root, "MagicLog.log"),
                Folder("evtx", Path.GetDirectoryName(evtx), collector.Port, "filePattern=\"*.evtx\" fileFormat=\"EVTX\" senderTag=\"tag.evtx\"") +
                Folder("xel", Path.GetDirectoryName(xel), collector.Port, "filePattern=\"*.xel\" fileFormat=\"XEL\" senderTag=\"tag.xel\""))))
            {
                // Two records from each file make four lines.
                Assert.True(collector.WaitForLines(4), run.Output);
                // The evtx line carries record number 2 and shows the record's line break written
                // as &0xA;.
                Assert.Contains(collector.Lines, l => l.Contains(" tag.evtx: <166>") && l.Contains(" dc01 MSWinEventLog#0#Security#2#") && l.EndsWith("#record 2&0xA;second line#"));
                // The xel line lists the event name, the file path with :0, then each data and
                // action value as name=value;.
                Assert.Contains(collector.Lines, l => l.EndsWith(" tag.xel: sql_batch_completed;" + xel + ":0;duration=100;username=sa;"));

                // Both files are rewritten with one more record. Since the stored record is the
                // second, only the third record of each should be sent.
                MagicEvtTests.WriteLog(evtx, "dc01", "Security", 1, 2, 3);
                File.WriteAllText(xel, "<events>" + xevent(1) + xevent(2) + xevent(3) + "</events>");
                Assert.True(collector.WaitFor(l => l.Contains("#Security#3#")), run.Output);
                Assert.True(collector.WaitFor(l => l.Contains("duration=300;")), run.Output);
                Thread.Sleep(1500);
                // Six is the four first lines plus one new record per file.
                Assert.Equal(6, collector.Lines.Count);
            }
        }

        [Fact]
        public void WindowsEventLogs_SendEachEntryWrittenToAListedLog()
        {
            string root = TestPaths.NewFolder();
            // Mono's event log implementation reads MONO_EVENTLOG_TYPE. The same local store path
            // is set in the test process and passed to the child, so an entry written here is seen
            // there.
            string store = "local:" + Path.Combine(root, "eventlog");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", store);
            EventLog.CreateEventSource("MagicLogTest", "Application");
            string log = Path.Combine(root, "MagicLog.log");

            // Folder reading is off and no folder section is given; event logs are read from
            // Application and sent with facility 3.
            using (var collector = new Collector())
            using (var run = Start(Config(log, null, false, new Dictionary<string, string>
            {
                { "EnableEventLogs", "true" }, { "WindowsLogs", "Application" }, { "BelraLiaServer", "127.0.0.1" },
                { "Port", collector.Port.ToString() }, { "SenderTag", "tag.eventlog" }, { "Facility", "3" }
            }), new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", store } }))
            {
                // Waits for the program's log to report that it is waiting for event logs before
                // writing the entry.
                Assert.True(TestPaths.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("Waiting for eventlogs"), 20), run.Output);
                EventLog.WriteEntry("MagicLogTest", "disk almost full", EventLogEntryType.Warning, 42);
                Assert.True(collector.WaitFor(l => l.Contains("disk almost full")), run.Output);
                // Single also asserts that only one line came in.
                string line = collector.Lines.Single();
                string host = Environment.MachineName;
                // Priority 30 is facility 3 times 8 plus severity 6.
                Assert.StartsWith("<30>", line);
                Assert.Contains(" " + host + " tag.eventlog: " + host + "#MSWinEventLog#0#Application#1#", line);
                // The event id 42 and the Warning type appear among the record's fields, and the
                // message text is carried twice.
                Assert.EndsWith("#42#(0)##0#Warning#" + host + "#(0)#disk almost full#disk almost full#MD5#", line);
            }
        }

        [Fact]
        public void WithoutAFolderSection_TheConfigurationErrorIsLoggedAndTheProgramEnds()
        {
            string log = Path.Combine(TestPaths.NewFolder(), "MagicLog.log");
            // With null folders the configuration has no folder section.
            using (var run = Start(Config(log, null)))
            {
                Assert.True(run.WaitForExit(30), run.Output);
                // The program exits on its own with code 0 even though its configuration failed,
                // and its own log records that the folder worker's exit method ran.
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Configuration File Error", run.Output);
                Assert.Contains("Folders: Exit method run", File.ReadAllText(log));
            }
        }

        [Fact]
        public void Settings_LoadSaveAndFolderSection()
        {
            string root = TestPaths.NewFolder();
            // The sandbox runs against a configuration with no settings, so Settings.Instance
            // there reports defaults.
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string>(), null)))
            {
                // A copy of MagicLog.exe with its own config beside it gives LoadSettings a second
                // file. In that config, MaxDegreeOfParallelism 'many' cannot be parsed.
                File.Copy(Path.Combine(TestPaths.Bin, "MagicLog.exe"), Path.Combine(sandbox.Folder, "MagicLog.exe"));
                File.WriteAllText(Path.Combine(sandbox.Folder, "MagicLog.exe.config"), Config(null, Folder("one", root, 1, "") + Folder("two", root, 2, ""), true,
                    new Dictionary<string, string> { { "CertiticateSubjectDistinguishedName", "CN=x" }, { "MaxDegreeOfParallelism", "many" } }));
                sandbox.Run(() =>
                {
                    var settings = MagicLogFrx.Config.Settings.Instance;
                    // Per the expected result, the defaults here come out as B, True, 100 and 1.
                    string defaults = string.Join("|", settings.StartOptions, settings.EnableFolders, settings.PollingInterval, settings.MaxDegreeOfParallelism);
                    // Saving the defaults writes them to the sandbox configuration, where the last
                    // assertion finds PollingInterval 100.
                    settings.Save();
                    // Loading the copy switches the settings to its values: N, two folder
                    // elements, CN=x, and 1 for the unparsable parallelism.
                    settings.LoadSettings(Path.Combine(Path.GetDirectoryName(MagicLogFrx.Config.Settings.Path), "MagicLog.exe"));
                    settings.PollingInterval = 30;
                    // This save goes to the copy's config, since the reload below returns 30 while
                    // the sandbox file keeps 100.
                    settings.Save();
                    settings.LoadSettings(Path.Combine(Path.GetDirectoryName(MagicLogFrx.Config.Settings.Path), "MagicLog.exe"));
                    // The sandboxed code runs apart from the test, so the result travels back as
                    // AppDomain data that sandbox["result"] reads.
                    AppDomain.CurrentDomain.SetData("result", defaults + "/" + string.Join("|", settings.StartOptions, settings.PollingInterval, settings.CertiticateSubjectDistinguishedName, settings.FolderSection.Elements.Count, settings.MaxDegreeOfParallelism));
                });
                Assert.Equal("B|True|100|1/N|30|CN=x|2|1", sandbox["result"]);
                Assert.Contains("key=\"PollingInterval\" value=\"100\"", File.ReadAllText(sandbox.ConfigPath));
            }
        }
    }
}
