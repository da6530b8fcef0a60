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
        /// <summary>
        /// Eagerly created singleton; the constructor is private, so Server is the only instance.
        /// </summary>
        private static readonly ProxyServerEx _server = new ProxyServerEx();
        private static object _outputLockObj = new object();
        private AsynchronousSocketListener _listener = new AsynchronousSocketListener();
        private Thread _listenerThread;
        private Thread _cacheMaintenanceThread;
        private Thread _fileCacheMaintenanceThread;

        #region Properties
        public IPAddress ListeningIPInterface
        {
            get
            {
                // Defaults to loopback. A value that is present but fails to parse leaves
                // IPAddress.None, because TryParse overwrites the out value.
                IPAddress listeningIPAddress = IPAddress.Loopback;
                if (ConfigurationManager.AppSettings["ListeningIPInterface"] != null)
                {
                    IPAddress.TryParse(ConfigurationManager.AppSettings["ListeningIPInterface"], out listeningIPAddress);
                }
                return listeningIPAddress;
            }
        }

        public int ListeningPort
        {
            get
            {
                // Defaults to 10000. A value that is present but not an integer yields 0 rather
                // than the default.
                int listeningPort = 10000;
                if (ConfigurationManager.AppSettings["ListeningPort"] != null)
                {
                    int.TryParse(ConfigurationManager.AppSettings["ListeningPort"], out listeningPort);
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
            // Listen gets this instance as its start argument because it is static and reads
            // _listener from it.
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
            // Stopping the listener first lets Listen leave StartListening before its thread is
            // aborted.
            _listener.StopListening();
            _listenerThread.Abort();
            _cacheMaintenanceThread.Abort();
            _fileCacheMaintenanceThread.Abort();
            _listenerThread.Join();
            _listenerThread.Join();
        }

        /// <summary>
        /// Worker thread to accept connections.
        /// </summary>
        /// <param name="obj">The object representing the </param>
        private static void Listen(object obj)
        {
            ProxyServerEx proxyServer = (ProxyServerEx)obj;
            proxyServer._listener.ListeningIPAddress = proxyServer.ListeningIPInterface;
            proxyServer._listener.ListeningPort = proxyServer.ListeningPort;
            // Every line read is queued as persistible, so it can be written to the file cache if
            // sending fails.
            proxyServer._listener.ReadedContentDelegate = (n) =>
                {
                    ProxyQueue.AddData(new QueueMessage() { Message = n, IsPersistible = true });
                };
            try
            {
                // Exceptions are swallowed, so a failed bind ends the listener thread silently.
                proxyServer._listener.StartListening();
            }
            catch (Exception)
            { }
        } 
    }
}
