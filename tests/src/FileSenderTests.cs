/*
 * These tests cover the SysLogSendFilesDortalix file sender. Each runs the code under test inside
 * a Sandbox whose config file comes from ConfigFile.Xml, with a folder section of add entries
 * built by Folder. StartCrusher and StopCrusher must run in the same sandbox, because the static
 * _crusher they share exists once per AppDomain. Results are checked through a Collector receiving
 * the sent lines, the .cfx state file kept next to each read file, and the sender.log error log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SysLogSendFilesDortalix;
using SysLogSendFilesDortalix.Configuration;
using SysLogSendFilesDortalix.Context;
using Xunit;

namespace Tests
{
    public class FileSenderTests
    {
        /// <summary>
        /// This is the assembly-qualified type that ConfigFile.Xml names as the handler of the
        /// folder section.
        /// </summary>
        private const string SectionType = "SysLogSendFilesDortalix.Configuration.FolderSection, SysLogSendFilesDortalix";
        private static Crusher _crusher;

        private static string Folder(string name, string folder, string pattern, int port, string extra = "")
        {
            // Builds one add entry for a folder; extra is appended as raw attributes, such as
            // isCache or sendingSecure.
            return string.Format("<add name=\"{0}\" folderPath=\"{1}\" filePattern=\"{2}\" senderTag=\"tag.files\" facility=\"3\" port=\"{3}\" belraLiaServer=\"127.0.0.1\" {4}/>", name, folder, pattern, port, extra);
        }

        private static void StartCrusher(Sandbox sandbox)
        {
            sandbox.Run(() =>
            {
                // Statics are per AppDomain, so TIME_SLEEP is set here in the sandbox, before the
                // Crusher exists; setting it in the test domain would not reach the Crusher.
                CommonSettings.TIME_SLEEP = 5000;
                _crusher = new Crusher();
                _crusher.Start();
            });
        }

        private static void StopCrusher(Sandbox sandbox)
        {
            sandbox.Run(() =>
            {
                _crusher.Stop();
                // The worker thread is private, so it is read by reflection. Whether it ended
                // within 6000 ms is passed out as AppDomain data.
                var worker = (Thread)typeof(Crusher).GetField("_workerFolders", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_crusher);
                AppDomain.CurrentDomain.SetData("stopped", worker.Join(6000));
            });
        }

        [Fact]
        public void Crusher_SendsTheNewLinesOfThisMachinesFiles_AndDeletesSentCacheFiles()
        {
            string logs = TestPaths.NewFolder(), cache = TestPaths.NewFolder();
            string log = Path.Combine(logs, Environment.MachineName + "_app.log");
            string cached = Path.Combine(cache, Environment.MachineName + "_cache.log");
            // In UTF-8 the file is 12 bytes: "one" 3, CRLF 2, CRLF 2, "tw" 2, é 2 and LF 1. That
            // matches the Position saved in the .cfx below, and the blank middle line is one of
            // the four lines awaited.
            File.WriteAllText(log, "one\r\n\r\ntw\u00e9\n");
            // Only files named after this machine are read, so this line must never arrive.
            File.WriteAllLines(Path.Combine(logs, "otherhost_app.log"), new[] { "not mine" });
            // Lines in a cache folder are already in syslog form and are sent unchanged.
            // Afterwards the cache file and its .cfx are deleted.
            File.WriteAllLines(cached, new[] { "<14>Dec 01 10:00:00 host tag: cached line" });

            using (var collector = new Collector())
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string>(), Path.Combine(logs, "sender.log"), SectionType,
                Folder("logs", logs, "_app.log", collector.Port) + Folder("cache", cache, "_cache.log", collector.Port, "isCache=\"true\""))))
            {
                StartCrusher(sandbox);
                Assert.True(collector.WaitForLines(4));
                Thread.Sleep(500);
                Assert.Equal(4, collector.Lines.Count);
                // Facility 3 gives priority 3*8+6 = 30. Substring(4, 16) copies the "Mmm dd
                // hh:mm:ss " timestamp, so only the priority, host, tag and message are checked.
                Assert.Contains(collector.Lines, l => l == "<30>" + l.Substring(4, 16) + Environment.MachineName + " tag.files: one");
                Assert.Contains("<14>Dec 01 10:00:00 host tag: cached line", collector.Lines);
                Assert.True(TestPaths.WaitUntil(() => !File.Exists(cached) && !File.Exists(cached + ".cfx"), 10));
                Assert.Contains("Position=\"12\"", File.ReadAllText(log + ".cfx"));

                // An appended line is sent from the saved position, which then becomes 12+6 = 18.
                File.AppendAllText(log, "three\n");
                Assert.True(collector.WaitFor(l => l.EndsWith(": three"), 15));
                // The rewritten file is 4 bytes, shorter than the saved 18, so it is read again
                // from its start.
                File.WriteAllText(log, "new\n");
                Assert.True(collector.WaitFor(l => l.EndsWith(": new"), 15));
                // Empty entries are dropped before each message is cut after ": ", and the rest
                // are sorted ordinally to ignore the order of arrival.
                Assert.Equal(new[] { "cached line", "new", "one", "three", "tw\u00e9" }, collector.Lines.Where(l => l.Length > 0).Select(l => l.Substring(l.IndexOf(": ") + 2)).OrderBy(l => l, StringComparer.Ordinal));
                StopCrusher(sandbox);
                Assert.True((bool)sandbox["stopped"]);
            }
        }

        [Fact]
        public void Crusher_RetriesARefusedCollector_AndSendsOverTlsWithTheStoreCertificate()
        {
            TestPaths.AddTestCertificate(StoreLocation.CurrentUser);
            string logs = TestPaths.NewFolder();
            string log = Path.Combine(logs, Environment.MachineName + ".log");
            File.WriteAllLines(log, new[] { "secure line" });
            // Nothing listens on this port yet, so the first sends are refused. The .cfx check
            // shows that no state is saved before a send succeeds; the collector opened later on
            // the same port must still get the line.
            int port = TestPaths.FreePort();
            var settings = new Dictionary<string, string> { { "CertiticateSubjectDistinguishedName", TestPaths.TestCertificate().Subject }, { "StoreName", "My" }, { "StoreLocation", "CurrentUser" } };

            using (var sandbox = new Sandbox(ConfigFile.Xml(settings, Path.Combine(logs, "sender.log"), SectionType, Folder("secure", logs, ".log", port, "sendingSecure=\"true\""))))
            {
                StartCrusher(sandbox);
                Thread.Sleep(2000);
                Assert.False(File.Exists(log + ".cfx"));
                using (var collector = new Collector(secure: true, port: port))
                {
                    Assert.True(collector.WaitFor(l => l.EndsWith(" tag.files: secure line"), 15));
                }
                StopCrusher(sandbox);
            }
            // Each refused attempt is written to sender.log with the target address.
            Assert.Contains("Error connecting to 127.0.0.1:" + port, File.ReadAllText(Path.Combine(logs, "sender.log")));
        }

        [Fact]
        public void Worker_WithoutAFolderSection_LogsTheErrorAndReturns()
        {
            string log = Path.Combine(TestPaths.NewFolder(), "sender.log");
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string>(), log)))
            {
                sandbox.Run(() =>
                {
                    // Without a folder section, LoadConfig returns false and logs the error, and
                    // DoFolders must return without throwing.
                    AppDomain.CurrentDomain.SetData("loaded", Worker.LoadConfig());
                    Worker.DoFolders();
                });
                Assert.False((bool)sandbox["loaded"]);
            }
            Assert.Contains("Error loading config file", File.ReadAllText(log));

            // The second entry has no name, and "True:1" shows that only the named folder is kept.
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string>(), log, SectionType, Folder("named", "/tmp", ".log", 1) + "<add folderPath=\"/tmp\" />")))
            {
                sandbox.Run(() => AppDomain.CurrentDomain.SetData("loaded", Worker.LoadConfig() + ":" + ConfigHelper.GetFolderList().Count));
                Assert.Equal("True:1", sandbox["loaded"]);
            }
        }

        [Fact]
        public void PurgeFilesFromStore_DeletesFilesOlderThanDaysRemain()
        {
            string store = TestPaths.NewFolder();
            File.WriteAllText(Path.Combine(store, "old.log"), "old");
            // The file is 10 days old, past a DaysRemain of 5. new.log is recent and stays.
            File.SetLastWriteTime(Path.Combine(store, "old.log"), DateTime.Now.AddDays(-10));
            File.WriteAllText(Path.Combine(store, "new.log"), "new");
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string> { { "PrivateFolder", store }, { "DaysRemain", "5" } }, null)))
            {
                sandbox.Run(SysLogSendFilesDortalix.Utils.MaintenanceStoreHelper.PurgeFilesFromStore);
            }
            Assert.Equal(new[] { "new.log" }, Directory.GetFiles(store).Select(Path.GetFileName));
            // A DaysRemain that is not a number deletes nothing and does not throw.
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string> { { "PrivateFolder", store }, { "DaysRemain", "many" } }, null)))
            {
                sandbox.Run(SysLogSendFilesDortalix.Utils.MaintenanceStoreHelper.PurgeFilesFromStore);
            }
            Assert.Equal(new[] { "new.log" }, Directory.GetFiles(store).Select(Path.GetFileName));
        }

        [Fact]
        public void FileContext_SavesLoadsAndDeletesTheStateOfAFile()
        {
            string file = Path.Combine(TestPaths.NewFolder(), "app.log");
            var context = new FileContext(file);
            // Position and Continue must survive the round trip through app.log.cfx, and FileName
            // comes from the path given to the constructor.
            context.Context.Position = 42;
            context.Context.Continue = false;
            context.SaveContext();

            var loaded = new FileContext(file);
            loaded.LoadContext();
            Assert.Equal(42, loaded.Context.Position);
            Assert.False(loaded.Context.Continue);
            Assert.Equal(file, loaded.Context.FileName);
            loaded.DeleteContext();
            Assert.False(File.Exists(file + ".cfx"));
        }

        /// <summary>Runs startStop with the setting naming a script that records its arguments.</summary>
        internal static void AssertStartsWithAppsThenQuit(string setting, CrossAppDomainDelegate startStop)
        {
            string folder = TestPaths.NewFolder();
            string script = Path.Combine(folder, "program.sh");
            string arguments = Path.Combine(folder, "arguments.txt");
            // The script appends its arguments to a file, one line per run, and chmod makes it
            // executable. The two runs are separate processes, so the test waits for both lines,
            // in the order -apps then -quit.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" >> " + arguments + "\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string> { { setting, script } }, null)))
            {
                sandbox.Run(startStop);
            }
            Assert.True(TestPaths.WaitUntil(() => File.Exists(arguments) && File.ReadAllLines(arguments).Length == 2, 10));
            Assert.Equal(new[] { "-apps", "-quit" }, File.ReadAllLines(arguments));
        }

        [Fact]
        public void AppHelper_StartsTheSenderProgramWithAppsAndQuit()
        {
            AssertStartsWithAppsThenQuit("SysLogSendFilePath", () =>
            {
                SysLogSendFilesDortalix.Utils.AppHelper.Start();
                // The pause lets the first run start before Stop launches the second.
                Thread.Sleep(500);
                SysLogSendFilesDortalix.Utils.AppHelper.Stop();
            });
        }
    }
}
