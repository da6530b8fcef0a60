using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CYRINO.Common.Formatter;
using CYRINO.Common.Net;
using CYRINO.Common.Net.Async.Server;
using CYRINO.Common.Utils;
using CYRINO.Common.XML;
using MagicConfigCore.Utils;
using MagicEvtFrx.Config;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void MyTcpServer_DeliversEachSyslogLineOnce()
        {
            using (var collector = new Collector())
            {
                var server = new MyTcpServer("127.0.0.1", collector.Port);
                server.Connect(false);
                Assert.True(server.IsOk);

                // The expected prefixes give facility times 8 plus 6: facility 10 gives 86 and
                // facility 1 gives 14. The day is zero-padded, the year is dropped, and the host
                // defaults to the machine name unless it is passed, as on the next line.
                server.SendMessage(BelraLiaLogMessageFormater.PrepareSyslogMessage(10, "hello", new DateTime(2026, 3, 5, 14, 7, 9), "app.tag"));
                server.SendMessage(BelraLiaLogMessageFormater.PrepareSyslogMessage(1, "from web01", new DateTime(2026, 11, 25, 1, 2, 3), "tag", "web01"));
                // This message already ends in a line feed, so no second one may be added; the
                // exact three-line list below would fail on an extra empty line.
                server.SendMessage("ends with its own line feed\n");
                server.Close();

                Assert.True(collector.WaitForLines(3));
                // The pause lets any stray extra line arrive before the exact comparison, since
                // WaitForLines returns as soon as three are in.
                Thread.Sleep(200);
                Assert.Equal(new[]
                {
                    "<86>Mar 05 14:07:09 " + Environment.MachineName + " app.tag: hello",
                    "<14>Nov 25 01:02:03 web01 tag: from web01",
                    "ends with its own line feed"
                }, collector.Lines);
                // Close leaves the sender no longer usable.
                Assert.False(server.IsOk);
            }
        }

        [Fact]
        public void MyTcpServer_SendsOverTlsPresentingItsCertificate()
        {
            using (var collector = new Collector(secure: true))
            {
                // The certificate must be set before Connect(true) opens the TLS session, and the
                // collector is started in secure mode to accept it.
                var server = new MyTcpServer("127.0.0.1", collector.Port) { Certificate = TestPaths.TestCertificate() };
                server.Connect(true);
                server.SendMessage("over tls");
                Assert.True(server.IsOk);
                Assert.True(collector.WaitFor(l => l == "over tls"));
            }
        }

        [Fact]
        public void MyTcpServer_CompressesEachMessage()
        {
            using (var collector = new Collector(gzip: true))
            {
                // The collector is built with gzip: true and must still yield each message as its
                // own line, in order.
                var server = new MyTcpServer("127.0.0.1", collector.Port) { CompressType = (COMPRESS_TYPE)1 };
                server.Connect(false);
                server.SendMessage("first compressed");
                server.SendMessage("second compressed");
                server.Close();
                Assert.True(collector.WaitForLines(2));
                Assert.Equal(new[] { "first compressed", "second compressed" }, collector.Lines);
            }
        }

        [Fact]
        public void MyTcpServer_TunnelsThroughAConnectProxy()
        {
            using (var collector = new Collector())
            {
                // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
                // for the proxy settings.
                var proxy = new TcpListener(IPAddress.Loopback, 0);
                proxy.Start();
                string request = null;
                var tunnel = new Thread(() =>
                {
                    using (var client = proxy.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var head = new StringBuilder();
                        // The head is read one byte at a time up to the blank line, so that no
                        // tunnelled bytes are consumed. The thread then answers 200 and copies the
                        // rest to the collector until the client closes.
                        while (!head.ToString().EndsWith("\r\n\r\n"))
                            head.Append((char)stream.ReadByte());
                        request = head.ToString();
                        byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(ok, 0, ok.Length);
                        using (var target = new TcpClient("127.0.0.1", collector.Port))
                            stream.CopyTo(target.GetStream());
                    }
                }) { IsBackground = true };
                tunnel.Start();

                var server = new MyTcpServer("127.0.0.1", collector.Port) { Proxy = new ProxySettings { Address = "127.0.0.1", Port = ((IPEndPoint)proxy.LocalEndpoint).Port } };
                server.Connect(false);
                server.SendMessage("through the proxy");
                // Close ends the client stream, which lets CopyTo in the tunnel thread return.
                server.Close();

                Assert.True(collector.WaitFor(l => l == "through the proxy"));
                // The sender must first ask the proxy for a CONNECT to the collector's address and
                // port, in HTTP/1.1 form.
                Assert.StartsWith("CONNECT 127.0.0.1:" + collector.Port + " HTTP/1.1\r\n", request);
                proxy.Stop();
            }
        }

        [Fact]
        public void MyTcpServer_RefusedConnectionAndClosedPeer()
        {
            // Nothing listens on the free port, so Connect fails without throwing; the failure
            // shows only in IsOk and in SendMessage throwing IOException.
            var refused = new MyTcpServer("127.0.0.1", TestPaths.FreePort());
            refused.Connect(false);
            Assert.False(refused.IsOk);
            Assert.Throws<IOException>(() => refused.SendMessage("nowhere"));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = new MyTcpServer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            server.Connect(false);
            // The peer is accepted and closed at once. The first writes can still succeed into the
            // socket buffers, so up to 50 sends 50 ms apart (about 2.5 s) give the reset time to
            // surface as an IOException.
            listener.AcceptTcpClient().Close();
            listener.Stop();
            Assert.Throws<IOException>(() =>
            {
                for (int i = 0; i < 50; i++)
                {
                    server.SendMessage("to a closed peer");
                    Thread.Sleep(50);
                }
            });
            Assert.False(server.IsOk);
        }

        [Fact]
        public void ObjectXMLSerializer_SavesAndLoadsAList()
        {
            string file = Path.Combine(TestPaths.NewFolder(), "machines.xml");
            // The second machine has an empty password and IsLocalMachine set, which must both
            // survive the round trip. Items are compared through ToString rather than by equality.
            var machines = new List<MachineItem>
            {
                new MachineItem { ServerName = "web01", Domain = "CORP", UserName = "svc", Encrypted = false, Password = "pw", EventPaths = "Security" },
                new MachineItem { ServerName = "localhost", Encrypted = false, Password = "", IsLocalMachine = true }
            };
            ObjectXMLSerializer<List<MachineItem>>.Save(machines, file);
            var loaded = ObjectXMLSerializer<List<MachineItem>>.Load(file);
            Assert.Equal(machines.Select(m => m.ToString()), loaded.Select(m => m.ToString()));
            Assert.True(loaded[1].IsLocalMachine);
        }

        [Fact]
        public void ProcessStartHelper_SetsThePriorityNamedByStartOptions()
        {
            try
            {
                // "B" gives BelowNormal, an unknown letter leaves the current priority as it is,
                // and "N" gives Normal.
                ProcessStartHelper.SetPriority("B");
                Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetCurrentProcess().PriorityClass);
                ProcessStartHelper.SetPriority("unknown");
                Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetCurrentProcess().PriorityClass);
                ProcessStartHelper.SetPriority("N");
                Assert.Equal(ProcessPriorityClass.Normal, Process.GetCurrentProcess().PriorityClass);
            }
            finally
            {
                // Priority is a property of the whole test process, so it is reset even when an
                // assertion fails.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
            }
        }

        [Fact]
        public void AsynchronousSocketListener_HandsOnEachLineOfEachClientUntilStopped()
        {
            var lines = new List<string>();
            var listener = new AsynchronousSocketListener
            {
                ListeningIPAddress = IPAddress.Loopback,
                ListeningPort = TestPaths.FreePort(),
                ReadedContentDelegate = line => { lock (lines) lines.Add(line); }
            };
            // StartListening blocks until StopListening, so it runs on its own thread. The wait
            // below probes with empty connections until the port accepts, and those probes add no
            // lines.
            var thread = new Thread(listener.StartListening);
            thread.Start();
            Assert.True(TestPaths.WaitUntil(() => { try { new TcpClient("127.0.0.1", listener.ListeningPort).Close(); return true; } catch (SocketException) { return false; } }, 10));

            // Each client sends two lines and closes. Lines are handed on from the listener's
            // threads, so the list is locked and sorted before the comparison, because the
            // clients' lines may interleave.
            foreach (string client in new[] { "a", "b" })
            {
                using (var tcp = new TcpClient("127.0.0.1", listener.ListeningPort))
                {
                    byte[] data = Encoding.UTF8.GetBytes(client + "1\n" + client + "2\n");
                    tcp.GetStream().Write(data, 0, data.Length);
                }
            }
            Assert.True(TestPaths.WaitUntil(() => { lock (lines) return lines.Count == 4; }, 10));
            listener.StopListening();
            // Join succeeding shows that StopListening makes StartListening return.
            Assert.True(thread.Join(10000));
            Assert.Equal(new[] { "a1", "a2", "b1", "b2" }, lines.OrderBy(l => l));
        }

        [Fact]
        public void CertificatesHelper_ListsTheStoresCertificatesOfTheKnownIssuers()
        {
            // Both certificates go into the current user's My store. The lookup must list the test
            // certificate (CN=localhost, O=BelraLia) and leave out the one from other.pfx.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(TestPaths.TestCertificate());
            store.Add(new X509Certificate2(TestPaths.Data("other.pfx"), "test"));
            store.Close();

            List<string> subjects = CertificatesHelper.GetCertificates("My", "CurrentUser");

            Assert.Contains(subjects, s => s.Contains("CN=localhost") && s.Contains("O=BelraLia"));
            Assert.DoesNotContain(subjects, s => s.Contains("CN=other"));
            // An empty store name gives null rather than an empty list.
            Assert.Null(CertificatesHelper.GetCertificates("", "CurrentUser"));
        }

        [Fact]
        public void CertificatesHelper_DownloadCertificate_PostsTheSignedRequestAndInstallsTheAnswer()
        {
            int port = TestPaths.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            var requests = new List<Dictionary<string, string>>();
            // This fake service loops until http.Stop makes GetContext throw, which the catch
            // below absorbs. For each form post it recomputes the sign as lowercase hex
            // HMAC-SHA256, keyed with "secret", over apiKey+pwd+timestamp+type. It answers 200
            // with test.pfx only when the sign matches and apiKey is "key"; otherwise it answers
            // 403 with an empty body.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = http.GetContext();
                        var form = new StreamReader(context.Request.InputStream).ReadToEnd().Split('&')
                            .Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                        requests.Add(form);
                        byte[] sign = new HMACSHA256(Encoding.UTF8.GetBytes("secret")).ComputeHash(Encoding.UTF8.GetBytes(form["apiKey"] + form["pwd"] + form["timestamp"] + form["type"]));
                        bool valid = form["sign"] == string.Concat(sign.Select(b => b.ToString("x2")));
                        context.Response.StatusCode = valid && form["apiKey"] == "key" ? 200 : 403;
                        byte[] body = valid && form["apiKey"] == "key" ? File.ReadAllBytes(TestPaths.Data("test.pfx")) : new byte[0];
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();

            try
            {
                // The helper finds the service through the CertificateUrl setting. With apiKey
                // "wrong" the service answers 403, and the message of the resulting exception is
                // passed out of the sandbox.
                using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string> { { "CertificateUrl", "http://127.0.0.1:" + port + "/api/domain/certificate" } }, null)))
                {
                    sandbox.Run(() =>
                    {
                        CertificatesHelper.DownloadCertificate("key", "secret", "test");
                        try
                        {
                            CertificatesHelper.DownloadCertificate("wrong", "secret", "test");
                        }
                        catch (Exception ex)
                        {
                            AppDomain.CurrentDomain.SetData("error", ex.Message);
                        }
                    });
                    Assert.Equal("Error installing certificate", sandbox["error"]);
                }
            }
            finally
            {
                http.Stop();
            }

            // The first, accepted request carries type pkcs12 and the password given as the third
            // argument.
            Assert.Equal("pkcs12", requests[0]["type"]);
            Assert.Equal("test", requests[0]["pwd"]);
            // The accepted answer must end up in the local machine's My store, matched by
            // thumbprint.
            var machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            machineStore.Open(OpenFlags.ReadOnly);
            Assert.Contains(machineStore.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == TestPaths.TestCertificate().Thumbprint);
            machineStore.Close();
        }

        [Fact]
        public void NumbersAndServices_AnswerWithoutAServiceControlManager()
        {
            Assert.True(Numbers.IsNumericInt("42"));
            Assert.False(Numbers.IsNumericInt("4.2"));
            // 99999999999 is beyond the int range, so it is not a numeric int.
            Assert.False(Numbers.IsNumericInt("99999999999"));
            Assert.False(Numbers.IsNumericInt(null));

            // Without a service control manager, the status is null and start, stop and restart
            // return without throwing. Calling Free twice checks that a repeated release also does
            // not throw.
            Assert.Null(ServicesHelper.GetServiceStatus("MagicEventService"));
            ServicesHelper.StartService("MagicEventService", 100);
            ServicesHelper.StopService("MagicEventService", 100);
            ServicesHelper.RestartService("MagicEventService", 100);
            BelraLia.SysLogTraceListener.TraceListenerHelper.Free();
            BelraLia.SysLogTraceListener.TraceListenerHelper.Free();
        }
    }
}
