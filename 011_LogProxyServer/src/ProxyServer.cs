/*
 * Receives log lines over TCP and datagrams over UDP, and adds each one to the shared proxy queue
 * as a persistible message. A single instance is built at type load; its constructor copies the
 * tag, sender and encoding settings into static fields and creates the TCP listener and UDP socket
 * from app settings. Start raises process priority, starts the listener and launches threads to
 * accept clients, receive datagrams and maintain the queue, plus a folder worker when caching is
 * enabled. Accepted clients and datagrams are handed to the thread pool, which turns them into
 * queue messages.
 */
using System;
using System.Net.Sockets;
using System.Threading;


using CYRINO.Common.Utils;

using System.IO;

using CYRINO.Common.Formatter;
using System.Net;
using System.Configuration;
using System.Text;
using System.Diagnostics;
using CYRINO.Common.Net;
using BelraLia.Logging.Extended;

namespace LogProxyServer
{
    /// <summary>
    /// Represents the Server object.
    /// </summary>
    public sealed  class ProxyServer
    {
        /// <summary>
        /// Built in the type initializer, so a failure in the constructor, such as the UDP port
        /// already being bound, surfaces on the first access to Server.
        /// </summary>
        private static readonly ProxyServer _server = new ProxyServer();
        private static object _outputLockObj = new object();
        /// <summary>
        /// Static copies read by pool threads in ProcessUdpClient; set once by the constructor.
        /// </summary>
        private static bool _addTag;
        private static string _senderTag;
        private static Encoding _udpEncoding;

        private TcpListener _listener;
        private Thread _listenerThread;
        private Thread _cacheMaintenanceThread;
        private Thread _fileCacheMaintenanceThread;

        private UdpClient _receiver;
        private Thread _receiverThread;

        #region Properties
        public IPAddress ListeningIPInterface
        {
            get
            {
                // Config is read on each get; an absent or unparsable value gives loopback.
                IPAddress listeningIPAddress = IPAddress.Loopback;
                if (ConfigurationManager.AppSettings["ListeningIPInterface"] != null)
                {
                    listeningIPAddress = IPAddress.TryParse(ConfigurationManager.AppSettings["ListeningIPInterface"], out IPAddress parsed) ? parsed : listeningIPAddress;
                }
                return listeningIPAddress;
            }
        }

        public int ListeningPort
        {
            get
            {
                int listeningPort = 10000;
                if (ConfigurationManager.AppSettings["ListeningPort"] != null)
                {
                    // A value that is present but not an integer keeps the default of 10000.
                    listeningPort = int.TryParse(ConfigurationManager.AppSettings["ListeningPort"], out int parsed) ? parsed : listeningPort;
                }
                return listeningPort;
            }
        }

        public int UdpListeningPort
        {
            get
            {
                // Same default as TCP; TCP and UDP ports are separate, so both can use 10000.
                int listeningPort = 10000;
                if (ConfigurationManager.AppSettings["UdpListeningPort"] != null)
                {
                    listeningPort = int.TryParse(ConfigurationManager.AppSettings["UdpListeningPort"], out int parsed) ? parsed : listeningPort;
                }
                return listeningPort;
            }
        }

        public bool AddTag
        {
            get
            {
                bool addTag = false;
                if (ConfigurationManager.AppSettings["AddTag"] != null)
                {
                    // TryParse sets addTag to false when parsing fails, so any text other than
                    // true or false counts as false.
                    bool.TryParse(ConfigurationManager.AppSettings["AddTag"], out addTag);
                }
                return addTag;
            }
        }

        public string SenderTag
        {
            get
            {
                string senderTag = "";
                if (ConfigurationManager.AppSettings["SenderTag"] != null)
                {
                    senderTag = ConfigurationManager.AppSettings["SenderTag"];
                }
                return senderTag;
            }
        }

        public Encoding UdpEncoding
        {
            get
            {
                string encoding = "WINDOWS-1252";
                if (ConfigurationManager.AppSettings["UdpEncoding"] != null)
                {
                    encoding = ConfigurationManager.AppSettings["UdpEncoding"];
                }

                // An unknown encoding name makes GetEncoding throw, and because the constructor
                // reads this property, construction of the instance fails.
                return Encoding.GetEncoding(encoding);
            }
        } 
        #endregion

        private ProxyServer()
        {
            _addTag = AddTag;
            _senderTag = SenderTag;
            _udpEncoding = UdpEncoding;

            // Created but not started; Start begins listening.
            _listener = new TcpListener(ListeningIPInterface, ListeningPort);
            _receiver = new UdpClient(UdpListeningPort);
        }

        public static ProxyServer Server
        {
            get
            {
                return _server;
            }
        }

        /// <summary>
        /// Starts ProxyServer services.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            StartSettings();
            try
            {
                // Starting the listener is the only step whose failure makes Start return false,
                // and no threads are created in that case.
                _listener.Start();
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
                return false;
            }
            _listenerThread = new Thread(Listen);
            _receiverThread = new Thread(Receive);
            _cacheMaintenanceThread = new Thread(ProxyQueue.CacheMaintenanceWorkerThreads);
            // The listener and socket are passed as thread arguments, so each thread works on the
            // object that was current at Start.
            _listenerThread.Start(_listener);
            _cacheMaintenanceThread.Start();
            _receiverThread.Start(_receiver);
            // Only need to start if Cache is Enabled
            if (ProxyServerCommon.Config.Settings.Instance.EnableCache)
            {
                // Stop checks the same setting to decide whether to abort this thread, so the
                // setting must have the same value at Stop as at Start.
                _fileCacheMaintenanceThread = new Thread(SysLogSendFilesDortalix.Worker.DoFolders);
                _fileCacheMaintenanceThread.Start();
            }            
            return true;
        }

        /// <summary>
        /// Stop the services listening and stops cache mantenaince.
        /// </summary>
        public void Stop()
        {
            // Closing the listener and socket first breaks the threads out of blocking accept and
            // receive calls. Only the listener and receiver threads are joined afterwards.
            _listener.Stop();
            _receiver.Close();
            _listenerThread.Abort();
            _receiverThread.Abort();
            _cacheMaintenanceThread.Abort();
            if (ProxyServerCommon.Config.Settings.Instance.EnableCache)
            {
                _fileCacheMaintenanceThread.Abort();
            }
            _listenerThread.Join();
            _receiverThread.Join();
            // A new UDP socket, bound as in the constructor, for the next Start.
            _receiver = new UdpClient(UdpListeningPort);
        }

        private void StartSettings()
        {
            ProcessStartHelper.SetPriority(ProxyServerCommon.Config.Settings.Instance.StartOptions);
        }

        /// <summary>
        /// Worker thread to accept connections.
        /// </summary>
        /// <param name="obj">The object representing the </param>
        private static void Listen(object obj)
        {
            TcpListener listener = (TcpListener)obj;
            try
            {
                while(true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // QueueUserWorkItem returns false when it cannot queue the item, so this loop
                    // keeps retrying until the client is queued.
                    while(!ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessClient), client))
                    {}
                }
            }
            catch (ThreadAbortException tex)
            {
                // The runtime raises the abort again when this handler ends, so the thread still
                // terminates.
                ExtendedLogger.Write(tex.Message, EventLogEntryType.Error);
            }
            catch (SocketException ex)
            {
                // Closing the listener in Stop while this thread is blocked in AcceptTcpClient
                // ends here.
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
            }
            catch (InvalidOperationException)
            {
                // Stop closed the socket while this thread was not blocked on it.
            }
        }

        private static void Receive(object obj)
        {
            UdpClient client = (UdpClient)obj;
            try
            {
                // Receive overwrites endpoint with each datagram's sender; the value is not used
                // afterwards.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    byte [] msg = client.Receive(ref endpoint);
                    // Each datagram is handed to the pool as raw bytes and decoded there.
                    while (!ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessUdpClient), msg))
                    { }
                }
            }
            catch (ThreadAbortException tex)
            {
                ExtendedLogger.Write(tex.Message, EventLogEntryType.Error);
            }
            catch (SocketException ex)
            {
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
            }
            catch (InvalidOperationException)
            {
                // Stop closed the socket while this thread was not blocked on it.
            }
        }

        private static void ProcessClient(object obj)
        {
            TcpClient client = (TcpClient)obj;
            try
            {
                DoMessageProcessing(client);
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                // The client is closed after processing, whether or not processing failed.
                client.Close();
            }
        }

        private static void DoMessageProcessing(TcpClient client)
        {
            Stream netStream = client.GetStream();
            StreamReader sr = new StreamReader(netStream);
            string line = string.Empty;
            try
            {
                // The loop ends on an empty line or at end of stream, where ReadLine returns null,
                // and also when the queue refuses a line.
                while (client.Connected)
                {
                    line = sr.ReadLine();

                    // Every line is logged before the empty check, including the final null.
                    ExtendedLogger.Write("Debug", string.Format("Received: {0}", line), EventLogEntryType.Information);

                    if (string.IsNullOrEmpty(line))
                    {
                        break;
                    }

                    // If the queue refuses a line, the connection ends; lines queued earlier stay
                    // queued.
                    if (!ProxyQueue.AddData(new QueueMessage() { Message = line, IsPersistible = true }))
                    {
                        ExtendedLogger.Write("DoMessageProcessing. Conection closed by Queue", EventLogEntryType.Information);
                        break;
                    }
                    line = null;
                }
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                sr.Close();
                netStream.Close();
            }
        }

        private static void ProcessUdpClient(object obj)
        {
            byte [] datagram = (byte[])obj;
            // The whole datagram is decoded as one message with the configured encoding; it is not
            // split into lines.
            string text = _udpEncoding.GetString(datagram);
            string newMessage = "";
            if (_addTag)
            {
                // With tagging on, the text is reformatted with the current UTC time and the
                // sender tag, and the resulting bytes are decoded back using the helper's
                // encoding.
                byte [] syslogMessage = BelraLiaLogMessageFormater.PrepareSyslogMessage(10, text, DateTime.UtcNow, _senderTag);
                newMessage = EncodingHelper.GetEncoding().GetString(syslogMessage);
            }
            else
            {
                newMessage = text;
            }
            ProxyQueue.AddData(new QueueMessage() { Message = newMessage, IsPersistible = true });
        }
    }
}
