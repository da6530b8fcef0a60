/*
 * Tests the relay program, which takes lines on TCP and UDP and forwards them. Some tests start
 * the ProxyServerContainer executable through ProgramRun, and others call its library classes
 * inside a Sandbox. The Relay helper picks free ports and a folder and holds the settings
 * dictionary; a test edits Settings, then Config turns them into the configuration, including a
 * folder section that watches the private cache folder. Out-of-process tests send through
 * Relay.Send or a UdpClient and read what a Collector received. Sandboxed tests reach private
 * fields and handlers by reflection and return one joined result string through AppDomain data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LogProxyServer;
using Xunit;

namespace Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Assembly-qualified type of the folder section carried by the relay's configuration.
        /// </summary>
        private const string SectionType = "SysLogSendFilesDortalix.Configuration.FolderSection, SysLogSendFilesDortalix";

        /// <summary>
        /// Per-test relay setup whose fields are set at construction, so each instance gets its own
        /// two listening ports and a fresh folder.
        /// </summary>
        private sealed class Relay
        {
            public int TcpPort = TestPaths.FreePort();
            public int UdpPort = TestPaths.FreePort();
            public string Folder = TestPaths.NewFolder();
            /// <summary>
            /// Stays editable until Config is called, which reads PrivateFolder and SendingPort
            /// from it at that moment.
            /// </summary>
            public Dictionary<string, string> Settings;

            /// <summary>
            /// sendingPort is where the relay forwards to; tests that never deliver pass 1 or 1514.
            /// </summary>
            public Relay(int sendingPort)
            {
                // Base values the tests assert against. UDP text is read as WINDOWS-1252 and
                // tagged box.udp, the cache folder is private under the relay folder, and
                // OriginTagTagList is sent with the box.origin tag.
                Settings = new Dictionary<string, string>
                {
                    { "StartOptions", "N" }, { "ListeningIPInterface", "127.0.0.1" }, { "ListeningPort", TcpPort.ToString() },
                    { "UdpListeningPort", UdpPort.ToString() }, { "UdpEncoding", "WINDOWS-1252" }, { "AddTag", "true" }, { "SenderTag", "box.udp" },
                    { "SendingIpAddress", "127.0.0.1" }, { "SendingPort", sendingPort.ToString() }, { "SendingSecure", "false" },
                    { "MaxConnections", "3" }, { "MaxThreads", "2" }, { "BufferLimit", "100000" }, { "DelayLimit", "5000" }, { "CompressType", "0" },
                    { "CertiticateSubjectDistinguishedName", "" }, { "StoreName", "My" }, { "StoreLocation", "CurrentUser" },
                    { "EnableCache", "false" }, { "PrivateFolder", Path.Combine(Folder, "private") }, { "DaysRemain", "7" },
                    { "HeartBeatTag", "box.heartbeat" }, { "TokenSeparator", "|" }, { "ProcessList", "ProxyServerContainer" },
                    { "OriginTag", "box.origin" }, { "OriginTagTagList", "relay,test" }
                };
            }

            /// <summary>
            /// The single folder element watches the private folder for _*.log files, is marked
            /// isCache, and sends to the same SendingPort, so it reflects the Settings at call
            /// time.
            /// </summary>
            public string Config()
            {
                return ConfigFile.Xml(Settings, Path.Combine(Folder, "relay.log"), SectionType,
                    string.Format("<add name=\"cache\" folderPath=\"{0}\" filePattern=\"_*.log\" isCache=\"true\" belraLiaServer=\"127.0.0.1\" port=\"{1}\" />", Settings["PrivateFolder"], Settings["SendingPort"]));
            }

            /// <summary>
            /// Polls by opening and closing a TCP connection, where a SocketException means the
            /// port is not open yet. The test fails if the port does not open within the WaitUntil
            /// limit of 20.
            /// </summary>
            public void WaitUntilListening()
            {
                Assert.True(TestPaths.WaitUntil(() =>
                {
                    try
                    {
                        new TcpClient("127.0.0.1", TcpPort).Close();
                        return true;
                    }
                    catch (SocketException)
                    {
                        return false;
                    }
                }, 20));
            }

            /// <summary>
            /// Uses one connection per call, so two calls reach the relay as two connections. The
            /// pause keeps the connection open for 200 ms before the using block closes it.
            /// </summary>
            public void Send(string text)
            {
                using (var client = new TcpClient("127.0.0.1", TcpPort))
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    client.GetStream().Write(data, 0, data.Length);
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Expects five lines: three TCP lines, the origin line and the UDP datagram.
        /// </summary>
        [Fact]
        public void Relay_ForwardsEachTcpLineAndUdpDatagramAsOneLine()
        {
            using (var collector = new Collector())
            {
                var relay = new Relay(collector.Port);
                using (var run = new ProgramRun("ProxyServerContainer.exe", relay.Config(), "-a"))
                {
                    relay.WaitUntilListening();
                    relay.Send("first line\nsecond line\n");
                    // The empty line between the two must not be forwarded.
                    relay.Send("before empty\n\nafter empty\n");
                    // é becomes a single windows-1252 byte, and the relay, set to WINDOWS-1252 for
                    // UDP, must turn it back into é.
                    byte[] datagram = Encoding.GetEncoding("windows-1252").GetBytes("caf\u00e9 datagram");
                    new UdpClient().Send(datagram, datagram.Length, "127.0.0.1", relay.UdpPort);

                    // The failure message shows the collector's connection count and the lines
                    // received.
                    Assert.True(collector.WaitFor(l => l.EndsWith(" box.udp: caf\u00e9 datagram")), collector.Connections + ":" + string.Join("\n", collector.Lines));
                    Assert.True(collector.WaitForLines(5), run.Output);
                    Thread.Sleep(1000);
                    string host = " " + Environment.MachineName + " ";
                    // TCP lines pass through without a header, which is why they are picked as the
                    // lines not starting with '<'. Sorting removes the order between the two
                    // connections.
                    Assert.Equal(new[] { "before empty", "first line", "second line" }, collector.Lines.Where(l => !l.StartsWith("<")).OrderBy(l => l));
                    // The origin and UDP lines carry a header with priority, machine name and tag,
                    // and Single rules out a second copy of either.
                    Assert.Single(collector.Lines, l => l.StartsWith("<54>") && l.EndsWith(host + "box.origin: relay,test"));
                    Assert.Single(collector.Lines, l => l.StartsWith("<86>") && l.Contains(host + "box.udp: "));
                    // A total of five leaves no room for an empty or repeated line.
                    Assert.Equal(5, collector.Lines.Count);
                }
            }
        }

        [Fact]
        public void Relay_SendsCompressedOverTlsWithTheStoreCertificate()
        {
            // The relay looks up its certificate by subject in the store named by StoreLocation,
            // CurrentUser, so the test certificate goes there.
            TestPaths.AddTestCertificate(StoreLocation.CurrentUser);
            // This collector expects TLS and gzip, matching SendingSecure true and CompressType 1.
            using (var collector = new Collector(secure: true, gzip: true))
            {
                var relay = new Relay(collector.Port);
                relay.Settings["SendingSecure"] = "true";
                relay.Settings["CompressType"] = "1";
                relay.Settings["CertiticateSubjectDistinguishedName"] = TestPaths.TestCertificate().Subject;
                relay.Settings["MaxThreads"] = "1";
                using (var run = new ProgramRun("ProxyServerContainer.exe", relay.Config(), "-a"))
                {
                    relay.WaitUntilListening();
                    relay.Send("secret line\n");
                    Assert.True(TestPaths.WaitUntil(() => collector.Connections > 0, 10));
                    Thread.Sleep(1500);
                }
                // Delivery is checked only after the run is disposed and the relay ends, because a
                // compressed stream may hold data until it is closed; a connection alone proved
                // nothing.
                Assert.True(collector.WaitFor(l => l == "secret line"), string.Join("\n", collector.Lines));
            }
        }

        [Fact]
        public void Heartbeat_AndOriginTag_GoOutAfterThirtySecondsWithoutData()
        {
            using (var collector = new Collector())
            {
                var relay = new Relay(collector.Port);
                using (var run = new ProgramRun("ProxyServerContainer.exe", relay.Config(), "-a"))
                {
                    // A wait of 45 leaves room for the idle period before the first heartbeat.
                    Assert.True(collector.WaitFor(l => l.Contains(" box.heartbeat: HeartBeat|"), 45), run.Output);
                    string heartbeat = collector.Lines.First(l => l.Contains(" box.heartbeat: HeartBeat|"));
                    // Split on the '|' TokenSeparator: field 1 is a session GUID, field 2 contains
                    // ProxyServerContainer, field 3 is the machine name, and field 4 is an IPv4
                    // address.
                    string[] fields = heartbeat.Substring(heartbeat.IndexOf("HeartBeat|")).Split('|');
                    Assert.True(Guid.TryParse(fields[1], out Guid session));
                    Assert.Contains("ProxyServerContainer,", fields[2]);
                    Assert.Equal(Environment.MachineName, fields[3]);
                    Assert.True(IPAddress.TryParse(fields[4], out IPAddress address) && address.AddressFamily == AddressFamily.InterNetwork);
                    // The origin line follows without any data being sent, and no received line is
                    // empty.
                    Assert.True(collector.WaitFor(l => l.EndsWith(" box.origin: relay,test")));
                    Assert.DoesNotContain("", collector.Lines);
                }
            }
        }

        [Fact]
        public void FileCache_KeepsWhatCannotBeDelivered_AndTheWorkerResendsIt()
        {
            // Nothing listens on this free port yet; the first collector below opens it and goes
            // away after one line.
            int port = TestPaths.FreePort();
            var relay = new Relay(port);
            // Caching is on and there is one thread, so undelivered lines are written to files in
            // the private folder.
            relay.Settings["EnableCache"] = "true";
            relay.Settings["MaxThreads"] = "1";
            string cache = relay.Settings["PrivateFolder"];
            using (var run = new ProgramRun("ProxyServerContainer.exe", relay.Config(), "-a"))
            {
                using (var collector = new Collector(port: port))
                {
                    relay.WaitUntilListening();
                    relay.Send("delivered\n");
                    Assert.True(collector.WaitFor(l => l == "delivered"), run.Output);
                }
                // The collector is gone before these lines are sent, so they cannot be delivered.
                Thread.Sleep(500);
                relay.Send("after the collector left 1\nafter the collector left 2\nafter the collector left 3\n");
                // Cache files are named after the machine and end in .log; the test waits for one
                // to appear.
                Assert.True(TestPaths.WaitUntil(() => Directory.Exists(cache) && Directory.GetFiles(cache, Environment.MachineName + "_*.log").Any(), 15), run.Output);
                // Single requires exactly one cache file, and it must hold the last of the three
                // lines.
                string cached = File.ReadAllText(Directory.GetFiles(cache, Environment.MachineName + "_*.log").Single());
                Assert.Contains("after the collector left 3", cached);

                // A new collector on the same port lets the cached file be sent, after which the
                // cache folder empties.
                using (var collector = new Collector(port: port))
                {
                    Assert.True(collector.WaitFor(l => l == "after the collector left 3", 45), run.Output);
                    Assert.True(TestPaths.WaitUntil(() => !Directory.GetFiles(cache).Any(), 10));
                }
            }
        }

        [Fact]
        public void Queue_DelaysAndRefusesAboveTheBufferLimits()
        {
            // Two limit pairs, each expected to give True for the first four messages and False
            // for the fifth.
            foreach (var limits in new[] { new { Buffer = "2", Delay = "10", Expected = "True,True,True,True,False" }, new { Buffer = "3", Delay = "1", Expected = "True,True,True,True,False" } })
            {
                // Sending port 1 is never used; only the queue is exercised.
                var relay = new Relay(1);
                relay.Settings["BufferLimit"] = limits.Buffer;
                relay.Settings["DelayLimit"] = limits.Delay;
                using (var sandbox = new Sandbox(relay.Config()))
                {
                    sandbox.Run(() =>
                    {
                        // Adds five persistible messages, and results holds what each AddData call
                        // returned.
                        var results = Enumerable.Range(0, 5).Select(i => ProxyQueue.AddData(new QueueMessage { Message = "m" + i, IsPersistible = true })).ToList();
                        int queued = 0;
                        // Drains the queue until GetData returns null, counting every message
                        // taken out.
                        while (ProxyQueue.GetData() != null)
                            queued++;
                        AppDomain.CurrentDomain.SetData("result", string.Join(",", results) + "/" + queued + "/" + ProxyQueue.IsEmpty());
                    });
                    // All five come out and the queue is then empty, so the fifth message was
                    // queued even though its AddData returned False.
                    Assert.Equal(limits.Expected + "/5/True", sandbox["result"]);
                }
            }
        }

        [Fact]
        public void Workers_ReplaceAFailingConnection_AndCachePersistibleLinesOnly()
        {
            // Port 0 lets the system choose a free port. The thread below accepts each connection
            // and closes it at once with linger 0, which resets it, so every send fails; accepted
            // counts the attempts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int accepted = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        client.Client.LingerState = new LingerOption(true, 0);
                        client.Close();
                        Interlocked.Increment(ref accepted);
                    }
                }
                catch (Exception)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
            var relay = new Relay(((IPEndPoint)listener.LocalEndpoint).Port);
            // With caching on, lines that cannot be delivered go to files in the private folder.
            relay.Settings["EnableCache"] = "true";
            string cache = relay.Settings["PrivateFolder"];
            using (var sandbox = new Sandbox(relay.Config()))
            {
                sandbox.Run(() =>
                {
                    // The worker bunch is given the queue's private static _dataAddedEvent, read
                    // by reflection.
                    var dataAdded = (ManualResetEvent)typeof(ProxyQueue).GetField("_dataAddedEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    var bunch = new LogProxyServer.Threads.MyWorkerThreadBunch("127.0.0.1", 0, false, null, null, 3, 1, dataAdded);
                    bunch.StartNewThread("worker");
                    Thread.Sleep(500);
                    // Alternates non-persistible and persistible messages, with pauses between
                    // them, while every connection keeps being reset.
                    for (int i = 0; i < 3; i++)
                    {
                        ProxyQueue.AddData(new QueueMessage { Message = "heartbeat " + i, IsPersistible = false });
                        Thread.Sleep(300);
                        ProxyQueue.AddData(new QueueMessage { Message = "persistible " + i, IsPersistible = true });
                        Thread.Sleep(300);
                    }
                    // After CloseAll, setting the event releases any worker still waiting on it.
                    bunch.CloseAll();
                    dataAdded.Set();
                });
            }
            listener.Stop();
            string cached = string.Concat(Directory.GetFiles(cache).Select(File.ReadAllText));
            // Only the persistible lines reach the cache, in order, and the heartbeat lines are
            // dropped.
            Assert.Equal(new[] { "persistible 0", "persistible 1", "persistible 2" }, cached.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // At least four accepted connections show that new connections kept being opened after
            // each reset.
            Assert.True(accepted >= 4);
        }

        [Fact]
        public void Window_StartsAndStopsTheRelay_AndClosingStopsARunningOne()
        {
            using (var collector = new Collector())
            {
                var relay = new Relay(collector.Port);
                using (var sandbox = new Sandbox(relay.Config()))
                {
                    // The port goes into sandbox data because the code inside Run reads it through
                    // AppDomain data rather than from relay.
                    sandbox["port"] = relay.TcpPort;
                    sandbox.Run(() =>
                    {
                        var form = new ProxyServerContainer.Form1();
                        // field and call reach Form1's private buttons, list box and event
                        // handlers by reflection, and each handler gets the form as its sender.
                        Func<string, object> field = name => typeof(ProxyServerContainer.Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        Action<string, EventArgs> call = (name, args) => typeof(ProxyServerContainer.Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, args });
                        string states = "";
                        // Records the Enabled states of the start and stop buttons as Start|Stop;.
                        Action record = () => states += ((Button)field("btnStart")).Enabled + "|" + ((Button)field("btnStop")).Enabled + ";";
                        record();
                        call("btnStart_Click", EventArgs.Empty);
                        record();
                        call("btnStop_Click", EventArgs.Empty);
                        record();
                        call("btnStart_Click", EventArgs.Empty);
                        // 16 is the byte length of "from the window\n": 15 characters plus the
                        // newline.
                        using (var client = new TcpClient("127.0.0.1", (int)AppDomain.CurrentDomain.GetData("port")))
                            client.GetStream().Write(Encoding.UTF8.GetBytes("from the window\n"), 0, 16);
                        // Gives the relay time to forward the line before the window closes.
                        Thread.Sleep(3000);
                        // Closing the form while the relay runs must stop it: the list box gets a
                        // second Server Stopped... and the port refuses connections afterwards.
                        call("Form1_FormClosed", new FormClosedEventArgs(CloseReason.UserClosing));
                        record();
                        AppDomain.CurrentDomain.SetData("result", states + string.Join(";", ((ListBox)field("listBox1")).Items.Cast<object>()));
                    });
                    // Button states go True|False, False|True and True|False, then stay False|True
                    // after the close, while the list records each start and stop.
                    Assert.Equal("True|False;False|True;True|False;False|True;Server Started...;Server Stopped...;Server Started...;Server Stopped...", sandbox["result"]);
                    Assert.True(collector.WaitFor(l => l == "from the window"));
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", relay.TcpPort).Close());
                }
            }
        }

        [Fact]
        public void Service_StartsTheRelayOnStartAndStopsItOnStop()
        {
            using (var collector = new Collector())
            {
                var relay = new Relay(collector.Port);
                // mono-service runs the program as a service and writes its process id to the lock
                // file in the run folder.
                using (var run = new ProgramRun("ProxyServerContainer.exe", relay.Config(), "", null, "mono-service -l:{folder}/service.lock"))
                {
                    string lockFile = Path.Combine(run.Folder, "service.lock");
                    // Waits until the lock file holds text, which is the pid later used to stop
                    // the service.
                    Assert.True(TestPaths.WaitUntil(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, 20), run.Output);
                    string pid = File.ReadAllText(lockFile).Trim();
                    try
                    {
                        relay.WaitUntilListening();
                        relay.Send("through the service\n");
                        Assert.True(collector.WaitFor(l => l == "through the service"));
                    }
                    finally
                    {
                        // TERM is sent in finally, so the service process ends even when an
                        // assertion above fails.
                        System.Diagnostics.Process.Start("kill", "-TERM " + pid).WaitForExit();
                    }
                    string log = Path.Combine(relay.Folder, "relay.log");
                    // The relay log records the stop, and the listening port then refuses
                    // connections.
                    Assert.True(TestPaths.WaitUntil(() => File.ReadAllText(log).Contains("Service Stopped..."), 20));
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", relay.TcpPort).Close());
                }
            }
        }

        [Fact]
        public void CommandLine_InstallWritesTheProgramsPathUnderItsPort_AndTheOtherOptionsEnd()
        {
            var relay = new Relay(1);
            // -i writes the program's path into a file named after the listening port under this
            // fixed folder.
            string portFile = "/usr/share/belralia/ProxyServerContainer/" + relay.TcpPort;
            // Each option starts a new run that must exit by itself, and the value is text its
            // output must contain.
            foreach (var expected in new Dictionary<string, string> { { "-i", "Installing..." }, { "-u", "Uninstalling..." }, { "--help", "-a --apps" }, { "-q", "" } })
            {
                using (var run = new ProgramRun("ProxyServerContainer.exe", relay.Config(), expected.Key))
                {
                    Assert.True(run.WaitForExit(30), expected.Key);
                    Assert.Contains(expected.Value, run.Output);
                    if (expected.Key == "-i")
                        Assert.Equal(Path.Combine(run.Folder, "ProxyServerContainer.exe"), File.ReadAllText(portFile).Trim());
                }
            }
            // The port file is removed so that a later run does not find it.
            File.Delete(portFile);
        }

        [Fact]
        public void AppHelper_StartsTheContainerWithAppsAndQuit()
        {
            // Uses the shared helper from the file sender tests with the setting name
            // ProxyServerContainerPath, passing it a start, a short wait and a stop of AppHelper.
            FileSenderTests.AssertStartsWithAppsThenQuit("ProxyServerContainerPath", () =>
            {
                LogProxyServer.Utils.AppHelper.Start();
                Thread.Sleep(500);
                LogProxyServer.Utils.AppHelper.Stop();
            });
        }

        [Fact]
        public void ProxyServer_KeepsTheDefaultAddressAndPortsForValuesThatDoNotParse()
        {
            var relay = new Relay(1514);
            relay.Settings["ListeningIPInterface"] = "not an address";
            relay.Settings["ListeningPort"] = "x";
            relay.Settings["UdpListeningPort"] = "y";
            using (var sandbox = new Sandbox(relay.Config()))
            {
                // Reads the server's listening address and ports after the configuration gives
                // values that cannot be parsed.
                sandbox.Run(() => AppDomain.CurrentDomain.SetData("result", string.Join(";", ProxyServer.Server.ListeningIPInterface, ProxyServer.Server.ListeningPort, ProxyServer.Server.UdpListeningPort)));
                Assert.Equal("127.0.0.1;10000;10000", sandbox["result"]);
            }
        }

        [Fact]
        public void ProxySettings_LoadEachKeyOrItsDefault_AndSaveChangesBack()
        {
            var relay = new Relay(1514);
            relay.Settings["StoreName"] = "Root";
            relay.Settings["StoreLocation"] = "LocalMachine";
            using (var sandbox = new Sandbox(relay.Config()))
            {
                // A zero-length empty.exe beside empty.exe.config gives LoadSettings a second
                // configuration whose only key is an unparsable ListeningPort.
                File.WriteAllText(Path.Combine(sandbox.Folder, "empty.exe"), "");
                File.WriteAllText(Path.Combine(sandbox.Folder, "empty.exe.config"), ConfigFile.Xml(new Dictionary<string, string> { { "ListeningPort", "not a port" } }, null));
                sandbox.Run(() =>
                {
                    var settings = ProxyServerCommon.Config.Settings.Instance;
                    // Values loaded from the relay configuration: 1514, Root, LocalMachine,
                    // relay,test and True.
                    string loaded = string.Join(";", settings.SendingPort, settings.MyStoreName, settings.MyStoreLocation, settings.OriginTagTagList, settings.AddTag);
                    settings.SendingPort = 2514;
                    settings.MyStoreName = StoreName.CertificateAuthority;
                    // Save writes to the loaded configuration, the sandbox's file, where value
                    // 2514 is found at the end.
                    settings.Save();
                    settings.LoadSettings(ProxyServerCommon.Config.Settings.Path);
                    string reloaded = string.Join(";", settings.SendingPort, settings.MyStoreName);
                    // Switching to empty.exe gives defaults for every key it lacks, and 0 for its
                    // unparsable ListeningPort, unlike the 10000 the server keeps.
                    settings.LoadSettings(Path.Combine(Path.GetDirectoryName(ProxyServerCommon.Config.Settings.Path), "empty.exe"));
                    string defaults = string.Join(";", settings.StartOptions, settings.ListeningPort, settings.UdpEncoding, settings.AddTag, settings.MaxConnections, settings.MaxThreads,
                        settings.BufferLimit, settings.DelayLimit, settings.MyStoreName, settings.MyStoreLocation, settings.EnableCache, settings.PrivateFolder, settings.DaysRemain,
                        settings.HeartBeatTag, settings.TokenSeparator);
                    settings.UdpEncoding = "utf-8";
                    // This save goes to empty.exe.config, since the reload below returns utf-8.
                    settings.Save();
                    settings.LoadSettings(Path.Combine(Path.GetDirectoryName(ProxyServerCommon.Config.Settings.Path), "empty.exe"));
                    AppDomain.CurrentDomain.SetData("result", loaded + "/" + reloaded + "/" + defaults + "/" + settings.UdpEncoding);
                });
                // Among the defaults, PrivateFolder is .\\ and HeartBeatTag is
                // box.stat.win.heartbeat, which differs from the box.heartbeat the relay config
                // sets.
                Assert.Equal("1514;Root;LocalMachine;relay,test;True/2514;CertificateAuthority/B;0;WINDOWS-1252;False;5;1;100000;5000;My;CurrentUser;False;.\\;7;box.stat.win.heartbeat;|/utf-8", sandbox["result"]);
                Assert.Contains("value=\"2514\"", File.ReadAllText(sandbox.ConfigPath));
            }
        }
    }
}
