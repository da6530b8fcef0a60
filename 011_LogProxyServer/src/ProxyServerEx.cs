/*
 * Alternative server that leaves listening to an asynchronous socket listener and forwards each
 * piece of content it reads to the shared proxy queue as a persistible message. The single
 * instance is created at type load and reads no settings in its constructor. Start launches a
 * listener thread, which sets the address, port and content callback on the listener before
 * starting it, plus a queue cache maintenance thread and a file-folder thread. Stop stops the
 * listener, then aborts and joins all three threads.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CYRINO.Common.Net;
using CYRINO.Common.Utils;
using CYRINO.Common.Net.Async.Server;

namespace LogProxyServer
{
    /// <summary>
    /// Represents the Server object.
    /// </summary>
    internal class ProxyServerEx
    {
        private static readonly ProxyServerEx _server = new ProxyServerEx();
        private static object _outputLockObj = new object();
        /// <summary>
        /// One listener object for the life of the instance; Listen configures it.
        /// </summary>
        private AsynchronousSocketListener _listener = new AsynchronousSocketListener();
        private Thread _listenerThread;
        private Thread _cacheMaintenanceThread;
        private Thread _fileCacheMaintenanceThread;

        #region Properties
        public IPAddress ListeningIPInterface
        {
            get
            {
                // Defaults to loopback, also for a value that is present but fails to parse.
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
                // Defaults to 10000, also for a value that is present but not an integer.
                int listeningPort = 10000;
                if (ConfigurationManager.AppSettings["ListeningPort"] != null)
                {
                    listeningPort = int.TryParse(ConfigurationManager.AppSettings["ListeningPort"], out int parsed) ? parsed : listeningPort;
                }
                return listeningPort;
            }
        }
        #endregion

        private ProxyServerEx()
        {}

        public static ProxyServerEx Server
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
            // Unlike ProxyServer, the file-folder thread starts whatever the cache setting is, and
            // the queue thread runs CacheMaintenance.
            _listenerThread = new Thread(Listen);
            _cacheMaintenanceThread = new Thread(ProxyQueue.CacheMaintenance);
            _fileCacheMaintenanceThread = new Thread(SysLogSendFilesDortalix.Worker.DoFolders);
            _listenerThread.Start(this);
            _cacheMaintenanceThread.Start();
            _fileCacheMaintenanceThread.Start();
            return true;
        }

        /// <summary>
        /// Stop the services listening and stops cache mantenaince.
        /// </summary>
        public void Stop()
        {
            // Stopping the listener first lets the listener thread leave its blocking call; all
            // three threads are then joined.
            _listener.StopListening();
            _listenerThread.Abort();
            _cacheMaintenanceThread.Abort();
            _fileCacheMaintenanceThread.Abort();
            _listenerThread.Join();
            _cacheMaintenanceThread.Join();
            _fileCacheMaintenanceThread.Join();
        }

        /// <summary>
        /// Worker thread to accept connections.
        /// </summary>
        /// <param name="obj">The object representing the </param>
        private static void Listen(object obj)
        {
            ProxyServerEx proxyServer = (ProxyServerEx)obj;
            // Address and port are read from config on the listener thread when Start runs, not in
            // the constructor.
            proxyServer._listener.ListeningIPAddress = proxyServer.ListeningIPInterface;
            proxyServer._listener.ListeningPort = proxyServer.ListeningPort;
            // Called for each piece of content the listener reads; the result of AddData is
            // discarded.
            proxyServer._listener.ReadedContentDelegate = (n) =>
                {
                    ProxyQueue.AddData(new QueueMessage() { Message = n, IsPersistible = true });
                };
            try
            {
                // A failed bind is logged and ends the listener thread.
                proxyServer._listener.StartListening();
            }
            catch (Exception ex)
            {
                BelraLia.Logging.Extended.ExtendedLogger.Write(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        } 
    }
}
