using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MagicEvtFrx;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs MagicEvt.exe against event XML files under EVENTLOG_ROOT and checks the syslog lines a
    /// local Collector receives.
    /// </summary>
    public class MagicEvtTests
    {
        /// <summary>
        /// Saved record IDs live here, outside each test's folder, in files named
        /// domain_server.txt. Runs and tests share them, which is why server names are random.
        /// </summary>
        private const string StateFolder = "/usr/share/Fabrikam/MagicEvt";

        /// <summary>Writes a log of Windows event XML for the event-log stand-in.</summary>
        internal static void WriteLog(string file, string computer, string channel, params long[] recordIds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Each ID is both EventID and EventRecordID. The message's embedded newline is
            // expected as "&0xA;" in the sent line.
            string events = string.Concat(recordIds.Select(id => string.Format(
                "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><Provider Name=\"Test\" /><EventID>{0}</EventID>" +
                "<Keywords>0x8020000000000000</Keywords><TimeCreated SystemTime=\"2026-12-01T10:00:00.000Z\" /><EventRecordID>{0}</EventRecordID>" +
                "<Channel>{1}</Channel><Computer>{2}</Computer></System><RenderingInfo><Message>record {0}\nsecond line</Message></RenderingInfo></Event>",
                id, channel, computer)));
            // The whole document is written beside the target first, then copied over it, so the
            // target is replaced only once the full text exists.
            File.WriteAllText(file + ".tmp", "<Events>" + events + "</Events>");
            File.Copy(file + ".tmp", file, true);
        }

        private static string Config(string folder, int port, string machinesFile = "machines.xml")
        {
            return ConfigFile.Xml(new Dictionary<string, string>
            {
                { "StartOptions", "N" }, { "PollingInterval", "1" }, { "MaxDegreeOfParallelism", "4" },
                { "MachinesListFile", Path.Combine(folder, machinesFile) }, { "MachinesListFileEncrypted", "true" },
                { "BelraLiaServer", "127.0.0.1" }, { "Port", port.ToString() }, { "SenderTag", "tag.evt" }
            }, Path.Combine(folder, "MagicEvt.log"));
        }

        /// <summary>
        /// The format slots don't follow the parameter order: encrypted fills {4} and password
        /// fills {5}.
        /// </summary>
        private static string Machine(string server, string domain, string paths, bool local, string password = "", bool encrypted = false)
        {
            return string.Format("<MachineItem><ServerName>{0}</ServerName><Domain>{1}</Domain><UserName>svc</UserName><Encrypted>{4}</Encrypted>" +
                "<Password>{5}</Password><EventPaths>{2}</EventPaths><IsLocalMachine>{3}</IsLocalMachine></MachineItem>",
                server, domain, paths, local ? "true" : "false", encrypted ? "true" : "false", password);
        }

        private static void WriteMachines(string folder, params string[] machines)
        {
            File.WriteAllText(Path.Combine(folder, "machines.xml"), "<ArrayOfMachineItem>" + string.Concat(machines) + "</ArrayOfMachineItem>");
        }

        [Fact]
        public void Console_SendsTheNewRecordsOfEachMachine_AndResumesAfterTheSavedId()
        {
            string folder = TestPaths.NewFolder();
            string root = Path.Combine(folder, "EventLogs");
            string remote = "srv-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Removes saved state from earlier runs so the records checked below are sent starting
            // from no saved ID.
            File.Delete(Path.Combine(StateFolder, "_.txt"));
            WriteLog(Path.Combine(root, "localhost", "Application.xml"), "localhost", "Application", 1, 2);
            WriteLog(Path.Combine(root, remote, "Security.xml"), remote, "Security", 5);
            // The local machine lists a path with no log ("Setup"). The "down-" machine has no log
            // folder and must be reported as unavailable while the others are still sent.
            WriteMachines(folder, Machine("localhost", "", "Setup, Application", true), Machine("down-" + remote, "CORP", "Security", false, "pw"), Machine(remote, "CORP", "Security", false, "pw"));
            var environment = new Dictionary<string, string> { { "EVENTLOG_ROOT", root } };

            using (var collector = new Collector())
            {
                using (var run = new ProgramRun("MagicEvt.exe", Config(folder, collector.Port), "-c", environment))
                {
                    // Three lines: Application 1 and 2, and Security 5.
                    Assert.True(collector.WaitForLines(3), run.Output);
                    string line = collector.Lines.Single(l => l.Contains("#Security#5#"));
                    // An outer header with the sender tag wraps an inner syslog line whose fields
                    // are separated by '#'.
                    Assert.Matches(@"^<86>\w{3} \d\d \d\d:\d\d:\d\d " + remote + @" tag\.evt: <166>\w{3} \d\d \d\d:\d\d:\d\d " + remote +
                        " MSWinEventLog#0#Security#5#.*#5#Test##N/A#Success Audit#" + remote + "##<Event>.*</Event>#record 5&0xA;second line#$", line);
                    // The local machine is sent under this host's name, not "localhost".
                    Assert.Contains(collector.Lines, l => l.StartsWith("<86>") && l.Contains(" " + Environment.MachineName + " tag.evt: ") && l.Contains("#Application#2#"));

                    // Appending record 3 during the run must send only 3; the count at the end
                    // checks 1 and 2 aren't resent.
                    WriteLog(Path.Combine(root, "localhost", "Application.xml"), "localhost", "Application", 1, 2, 3);
                    Assert.True(collector.WaitFor(l => l.Contains("#Application#3#")), run.Output);
                    Assert.Contains("The RPC server is unavailable: down-" + remote, File.ReadAllText(Path.Combine(folder, "MagicEvt.log")));
                }
                // After the run ends, the last ID sent is saved under the domain and server name.
                Assert.Contains("<EventRecordId>5</EventRecordId>", File.ReadAllText(Path.Combine(StateFolder, "CORP_" + remote + ".txt")));

                // A second run with the same collector must send only record 4, which shows it
                // resumed after the saved IDs.
                WriteLog(Path.Combine(root, "localhost", "Application.xml"), "localhost", "Application", 1, 2, 3, 4);
                using (var run = new ProgramRun("MagicEvt.exe", Config(folder, collector.Port), "-c", environment))
                {
                    Assert.True(collector.WaitFor(l => l.Contains("#Application#4#")), run.Output);
                }
                foreach (string record in new[] { "#Application#1#", "#Application#2#", "#Application#3#", "#Security#5#" })
                    Assert.Single(collector.Lines, l => l.Contains(record));
            }
        }

        private static ProgramRun StartService(string folder, string config, out string pid)
        {
            // Under mono-service the lock file receives the service's pid once it has started.
            var run = new ProgramRun("MagicEvt.exe", config, "", new Dictionary<string, string> { { "EVENTLOG_ROOT", Path.Combine(folder, "EventLogs") } }, "mono-service -l:{folder}/service.lock");
            string lockFile = Path.Combine(run.Folder, "service.lock");
            Assert.True(TestPaths.WaitUntil(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, 20), run.Output);
            pid = File.ReadAllText(lockFile).Trim();
            return run;
        }

        private static void StopService(string folder, string pid)
        {
            // SIGTERM runs the service's stop path, which logs the stopped message awaited below.
            System.Diagnostics.Process.Start("kill", "-TERM " + pid).WaitForExit();
            Assert.True(TestPaths.WaitUntil(() => File.ReadAllText(Path.Combine(folder, "MagicEvt.log")).Contains("[MagicEvent stopped...]"), 20));
            Assert.Contains("[MagicEvent started...]", File.ReadAllText(Path.Combine(folder, "MagicEvt.log")));
        }

        [Fact]
        public void Service_StartsPollingOnStartAndStopsOnStop()
        {
            string folder = TestPaths.NewFolder();
            string remote = "svc-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            WriteLog(Path.Combine(folder, "EventLogs", remote, "System.xml"), remote, "System", 1);
            WriteMachines(folder, Machine(remote, "CORP", "System", false));
            string pid;
            using (var collector = new Collector())
            using (var run = StartService(folder, Config(folder, collector.Port), out pid))
            {
                try
                {
                    Assert.True(collector.WaitFor(l => l.Contains("#System#1#")), run.Output);
                }
                finally
                {
                    // In finally so the service process is ended even when the poll assert fails.
                    StopService(folder, pid);
                }
            }
        }

        [Fact]
        public void Service_WithAMissingMachinesFile_SaysSoKeepsRunningAndStops()
        {
            string folder = TestPaths.NewFolder();
            string pid;
            // Nothing is sent in this test, so no collector listens on the port.
            using (var run = StartService(folder, Config(folder, 1514, "missing.xml"), out pid))
            {
                Assert.True(TestPaths.WaitUntil(() => File.Exists(Path.Combine(folder, "MagicEvt.log")) &&
                    File.ReadAllText(Path.Combine(folder, "MagicEvt.log")).Contains("missing.xml doesn't exist"), 20), run.Output);
                // Waits past the error message to show the service keeps running instead of
                // exiting. /proc/<pid> exists only while the process is alive.
                Thread.Sleep(4000);
                Assert.True(Directory.Exists("/proc/" + pid), "The service ended.");
                StopService(folder, pid);
            }
        }

        [Fact]
        public void Console_SendsARecordWhoseSendFailedOnceTheCollectorIsBack()
        {
            string folder = TestPaths.NewFolder();
            string remote = "out-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string log = Path.Combine(folder, "EventLogs", remote, "Application.xml");
            WriteLog(log, remote, "Application", 1);
            WriteMachines(folder, Machine(remote, "CORP", "Application", false));
            // No collector listens at first, so every send is refused until one is opened.
            int port = TestPaths.FreePort();
            string runLog = Path.Combine(folder, "MagicEvt.log");
            // Counts connection errors in the run log; zero while the log doesn't exist yet.
            Func<int> refusals = () => File.Exists(runLog) ? Regex.Matches(File.ReadAllText(runLog), "Error connecting to 127.0.0.1:" + port).Count : 0;

            using (var run = new ProgramRun("MagicEvt.exe", Config(folder, port), "-c", new Dictionary<string, string> { { "EVENTLOG_ROOT", Path.Combine(folder, "EventLogs") } }))
            {
                // The collector is disposed after record 1, so records 2 and 3 are refused.
                using (var collector = new Collector(port: port))
                    Assert.True(collector.WaitFor(l => l.Contains("#Application#1#")), run.Output);
                for (int last = 2; last <= 3; last++)
                {
                    WriteLog(log, remote, "Application", Enumerable.Range(1, last).Select(i => (long)i).ToArray());
                    int before = refusals();
                    // Two more refusals after each write show that sends were tried and failed
                    // after the record was added.
                    Assert.True(TestPaths.WaitUntil(() => refusals() >= before + 2, 20), run.Output);
                }
                using (var collector = new Collector(port: port))
                {
                    Assert.True(collector.WaitFor(l => l.Contains("#Application#3#")), run.Output);
                    // Gives time for duplicates to arrive before the exact list is checked.
                    Thread.Sleep(2500);
                    // The reopened collector must get 2 and then 3, once each and in order.
                    Assert.Equal(new[] { "2", "3" }, collector.Lines.Select(l => Regex.Match(l, @"#Application#(\d+)#").Groups[1].Value));
                }
            }
        }

        [Fact]
        public void EncryptedMachinesFile_KeepsEncryptedPasswords_EncryptsPlainOnes_AndIsPolled()
        {
            string folder = TestPaths.NewFolder();
            string encrypted;
            // -s prints the encrypted form of the string as hex after "String result:".
            using (var run = new ProgramRun("MagicEvt.exe", null, "-s s3cret"))
            {
                Assert.True(run.WaitForExit(30));
                encrypted = Regex.Match(run.Output, @"String result: \s*([0-9A-F]+)").Groups[1].Value;
            }
            Assert.NotEmpty(encrypted);
            Assert.DoesNotContain("s3cret", encrypted);
            string web = "web-" + Guid.NewGuid().ToString("N").Substring(0, 8), db = "db-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // One password is already encrypted and flagged; the other is plain and not flagged.
            WriteMachines(folder, Machine(web, "CORP", "Security", false, encrypted, true), Machine(db, "CORP", "System", false, "plain", false));

            using (var run = new ProgramRun("MagicEvt.exe", null, "-e " + Path.Combine(folder, "machines.xml")))
            {
                Assert.True(run.WaitForExit(30));
                // -e writes the file again as <name>.enc.
                Assert.Contains("machines.xml.enc created ok", run.Output);
            }
            var saved = System.Xml.Linq.XDocument.Load(Path.Combine(folder, "machines.xml.enc")).Root.Elements("MachineItem").ToList();
            Assert.Equal(new[] { "true", "true" }, saved.Select(m => (string)m.Element("Encrypted")));
            // A password already flagged as encrypted is copied unchanged.
            Assert.Equal(encrypted, (string)saved[0].Element("Password"));
            Assert.Matches("^[0-9A-F]+$", (string)saved[1].Element("Password"));
            // The plain password is now hex and differs from the encrypted "s3cret".
            Assert.NotEqual(encrypted, (string)saved[1].Element("Password"));

            WriteLog(Path.Combine(folder, "EventLogs", web, "Security.xml"), web, "Security", 1);
            WriteLog(Path.Combine(folder, "EventLogs", db, "System.xml"), db, "System", 1);
            // Polling with the .enc file shows both passwords are read back.
            using (var collector = new Collector())
            using (var run = new ProgramRun("MagicEvt.exe", Config(folder, collector.Port, "machines.xml.enc"), "-c", new Dictionary<string, string> { { "EVENTLOG_ROOT", Path.Combine(folder, "EventLogs") } }))
            {
                Assert.True(collector.WaitFor(l => l.Contains(" " + web + " MSWinEventLog#0#Security#1#")), run.Output);
                Assert.True(collector.WaitFor(l => l.Contains(" " + db + " MSWinEventLog#0#System#1#")), run.Output);
            }

            // An unclosed root element makes the file unreadable as XML.
            File.WriteAllText(Path.Combine(folder, "broken.xml"), "<ArrayOfMachineItem>");
            foreach (var expected in new Dictionary<string, string> { { "missing.xml", "missing.xml doesn't exist" }, { "broken.xml", "broken.xml could not be read" } })
            {
                using (var run = new ProgramRun("MagicEvt.exe", null, "-e " + Path.Combine(folder, expected.Key)))
                {
                    Assert.True(run.WaitForExit(30), expected.Key);
                    Assert.Contains(expected.Value, run.Output);
                }
            }
        }

        [Fact]
        public void Controller_PollsAgainWhenStartedAfterAStop()
        {
            string folder = TestPaths.NewFolder();
            string remote = "re-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string log = Path.Combine(folder, "EventLogs", remote, "System.xml");
            WriteLog(log, remote, "System", 1);
            WriteMachines(folder, Machine(remote, "CORP", "System", false));
            // The controller runs in this process, so the variable is set here. It is cleared in
            // finally so it doesn't reach other tests.
            Environment.SetEnvironmentVariable("EVENTLOG_ROOT", Path.Combine(folder, "EventLogs"));
            try
            {
                using (var collector = new Collector())
                using (var sandbox = new Sandbox(Config(folder, collector.Port)))
                {
                    sandbox.Run(() => ControllerX.Instance.Start());
                    Assert.True(collector.WaitFor(l => l.Contains("#System#1#")));
                    sandbox.Run(() => ControllerX.Instance.Stop());
                    // Record 2 is written only after the stopped controller has had time to
                    // finish, so its arrival shows the second Start polls again.
                    Thread.Sleep(3000);
                    WriteLog(log, remote, "System", 1, 2);
                    sandbox.Run(() => ControllerX.Instance.Start());
                    Assert.True(collector.WaitFor(l => l.Contains("#System#2#")));
                    sandbox.Run(() => ControllerX.Instance.Stop());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVENTLOG_ROOT", null);
            }
        }

        [Fact]
        public void CommandLine_InstallsUninstallsPrintsUsageAndRefusesBadOptions()
        {
            // Each option must exit without reaching "Running". An unknown option prints the usage
            // that lists -i.
            foreach (var expected in new Dictionary<string, string> { { "-i", "Installing..." }, { "-u", "Uninstalling..." }, { "--help", "-s --senc <string>" }, { "--bogus", "-i --install" } })
            {
                using (var run = new ProgramRun("MagicEvt.exe", null, expected.Key))
                {
                    Assert.True(run.WaitForExit(30), expected.Key);
                    Assert.Contains(expected.Value, run.Output);
                    Assert.DoesNotContain("Running", run.Output);
                }
            }
        }

        [Fact]
        public void TaskContexts_KeepTheSavedIdsOfListedPaths()
        {
            var contexts = new EventLogTaskContexts();
            // Security is first here, so index 0 gets the saved ID 40.
            contexts.ParsePaths("Security,Application");
            contexts.Contexts[0].EventRecordId = 40;
            contexts.ParsePaths("Application, Security, System");
            // Reparsing follows the new order, trims spaces and keeps each listed path's saved ID:
            // Security keeps 40 though it moved to second place, and new paths start at 0.
            Assert.Equal(new[] { "Application:0", "Security:40", "System:0" }, contexts.Contexts.Select(c => c.Path + ":" + c.EventRecordId));
            // An empty list leaves the contexts as they were.
            contexts.ParsePaths("");
            Assert.Equal(3, contexts.Contexts.Count);
        }

        [Fact]
        public void Settings_LoadEachKeyOrItsDefault_AndSaveChangesBack()
        {
            string folder = TestPaths.NewFolder();
            using (var sandbox = new Sandbox(Config(folder, 1514)))
            {
                // LoadSettings reads <exe>.config beside the given exe path. This config has no
                // keys but an unconvertible Port, so every value should come from the defaults.
                File.WriteAllText(Path.Combine(sandbox.Folder, "empty.exe"), "");
                File.WriteAllText(Path.Combine(sandbox.Folder, "empty.exe.config"), ConfigFile.Xml(new Dictionary<string, string> { { "Port", "not a number" } }, null));
                sandbox.Run(() =>
                {
                    var settings = MagicEvtFrx.Config.Settings.Instance;
                    // Values from the sandbox config: N|1|1514|tag.evt|True.
                    string loaded = string.Join("|", settings.StartOptions, settings.PollingInterval, settings.Port, settings.SenderTag, settings.MachinesListFileEncrypted);
                    settings.Port = 2514;
                    settings.SenderTag = "changed";
                    settings.Save();
                    settings.LoadSettings(MagicEvtFrx.Config.Settings.Path);
                    string reloaded = string.Join("|", settings.Port, settings.SenderTag);
                    settings.LoadSettings(Path.Combine(Path.GetDirectoryName(MagicEvtFrx.Config.Settings.Path), "empty.exe"));
                    string defaults = string.Join("|", settings.StartOptions, settings.PollingInterval, settings.MaxDegreeOfParallelism, settings.MachinesListFile, settings.Port, settings.BelraLiaServer, settings.SenderTag, settings.MachinesListFileEncrypted);
                    // Saving after loading the defaults writes them into empty.exe.config;
                    // StartOptions B is checked below.
                    settings.Save();
                    // The code runs through the sandbox, so the result comes back as domain data
                    // read by sandbox["result"].
                    AppDomain.CurrentDomain.SetData("result", loaded + "/" + reloaded + "/" + defaults);
                });
                // The invalid Port falls back to the default 10010, and the missing
                // MachinesListFile gives an empty string.
                Assert.Equal("N|1|1514|tag.evt|True/2514|changed/B|100|1||10010|127.0.0.1|box.win|True", sandbox["result"]);
                Assert.Contains("value=\"2514\"", File.ReadAllText(sandbox.ConfigPath));
                Assert.Contains("key=\"StartOptions\" value=\"B\"", File.ReadAllText(Path.Combine(sandbox.Folder, "empty.exe.config")));
            }
        }
    }
}
