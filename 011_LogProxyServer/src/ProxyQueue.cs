/*
 * Buffers log messages in one static in-memory queue and forwards each one as a line of text over
 * TCP to a configured receiver, over a plain or secure connection. Producers call AddData, which
 * enqueues under _cacheLockObj, signals _dataAddedEvent and slows the caller as the queue grows,
 * while GetData dequeues under the same lock. CacheMaintenance and
 * CacheMaintenanceRotatingConnections each loop forever, waiting on the event and draining the
 * queue themselves, through one reused client or a round-robin set of clients.
 * CacheMaintenanceWorkerThreads instead starts worker threads that share the event and keeps only
 * the housekeeping on its own thread. Each loop queues a heartbeat after 30 seconds without new
 * data and, at most once an hour, an origin-tag message, both through AddData.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

using LogProxyServer.DAL;

using ProxyServerCommon.Config;

using BelraLia.Logging.Extended;
using CYRINO.Common.Formatter;
using CYRINO.Common.Net;
using CYRINO.Common.Utils;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics.Contracts;
using System.Security.Cryptography.X509Certificates;
using LogProxyServer.Threads;
using System.Collections.Concurrent;

namespace LogProxyServer
{
  public static class ProxyQueue
  {
    
    /// <summary>
    /// Unbounded: AddData never refuses an item and only reports overload through its return value.
    /// Guarded by _cacheLockObj in AddData and GetData.
    /// </summary>
    private static Queue<QueueMessage> _cache = new Queue<QueueMessage>();

    /// <summary>
    /// Manual-reset: once AddData sets it, it stays signaled until a maintenance loop calls Reset,
    /// so a loop that was busy when data arrived still sees the signal on its next wait.
    /// </summary>
    static ManualResetEvent _dataAddedEvent = new ManualResetEvent(false);
    static object _cacheLockObj = new object();
    /// <summary>
    /// Held by CacheMaintenance and CacheMaintenanceRotatingConnections for a whole wait-and-drain
    /// pass, including the wait of up to 30 seconds.
    /// </summary>
    static object _statsLockObj = new object();
    /// <summary>
    /// Throttle in milliseconds, shared by all producers.
    /// </summary>
    static int delay = 0;
    /// <summary>
    /// Both limits are read once, when the class is first used, so later setting changes do not
    /// reach them.
    /// </summary>
    static int delayLimit = ProxyServerCommon.Config.Settings.Instance.DelayLimit;
    static int bufferLimit = ProxyServerCommon.Config.Settings.Instance.BufferLimit;

    /// <summary>
    /// Enqueues the message even when it returns false; false only tells the producer the queue is
    /// overloaded. Example with bufferLimit 1000 and delayLimit 50: each add while more than 1000
    /// items are queued raises delay by 1 ms; once the count is below 500 each add halves delay (40
    /// becomes 20); from 500 to 1000 it falls by 1. The result is false while delay exceeds 50 or
    /// more than 2000 items are queued.
    /// </summary>
    public static bool AddData(QueueMessage message)
    {
        bool ok = false;

        Monitor.Enter(_cacheLockObj);
        _cache.Enqueue(message);
        
        // Set while the lock is still held, so a maintenance loop woken by it can only dequeue
        // once this method releases the lock.
        _dataAddedEvent.Set();

        if (_cache.Count > bufferLimit)
        {
            delay++;
        }
        else if (delay > 0)
        {
            if (_cache.Count < bufferLimit / 2)
            {
                delay /= 2;
            }
            else
            {
                delay--;
                delay = Math.Max(delay, 0);
            }
        }

        ok = true;
        if (delay > delayLimit || _cache.Count > (bufferLimit * 2)) {
          ok = false;
        }

        Monitor.Exit(_cacheLockObj);

        // Sleeps after releasing the lock, so the throttle slows only the calling thread and not
        // GetData. Heartbeats and origin tags added by a maintenance loop make that loop's own
        // thread sleep here.
        Thread.Sleep(delay);

      return ok;
    }

    

    /// <summary>
    /// Gets the next message from the queue.
    /// </summary>
    /// <returns>The next message, or null if the queue is empty.</returns>
    public static QueueMessage GetData()
    {
      QueueMessage processedData = null;

      Monitor.Enter(_cacheLockObj);

      // Returns null on an empty queue instead of letting Queue.Dequeue throw.
      if (_cache.Count > 0)
      {
        processedData = _cache.Dequeue();
      }

      Monitor.Exit(_cacheLockObj);

      return processedData;
    }

    public static bool IsEmpty()
    {
      return _cache.Count == 0;
    }

        /// <summary>
        /// Single-client consumer that reads its settings from appSettings and then loops forever.
        /// Each pass waits up to 30 seconds for data, calls Connect on the one reused client and
        /// sends every queued message. It ends only through a thread abort or an exception escaping
        /// the loop, which is logged.
        /// </summary>
        public static void CacheMaintenance()
        {
            MyTcpServer myTcpServerClient = null;
            X509Certificate certificate = null;

            try
            {
                string sendingIpAddress = null;
                if (ConfigurationManager.AppSettings["SendingIpAddress"] != null)
                {
                    sendingIpAddress = ConfigurationManager.AppSettings["SendingIpAddress"];
                }

                // If SendingPort is present but not a number, TryParse sets the port to 0 instead
                // of keeping 10000.
                int sendingPort = 10000;
                if (ConfigurationManager.AppSettings["SendingPort"] != null)
                {
                    int.TryParse(ConfigurationManager.AppSettings["SendingPort"], out sendingPort);
                }

                bool sendingSecure = false;
                if (ConfigurationManager.AppSettings["SendingSecure"] != null)
                {
                    // An unparsable SendingSecure value results in false.
                    bool.TryParse(ConfigurationManager.AppSettings["SendingSecure"], out sendingSecure);
                }

                string processList = null;
                if (ConfigurationManager.AppSettings["ProcessList"] != null)
                {
                    processList = ConfigurationManager.AppSettings["ProcessList"];
                }

                string tokenSeparator = "|";
                if (ConfigurationManager.AppSettings["TokenSeparator"] != null)
                {
                    tokenSeparator = ConfigurationManager.AppSettings["TokenSeparator"];
                }

                string heartBeatTag = "";
                if (ConfigurationManager.AppSettings["HeartBeatTag"] != null)
                {
                    heartBeatTag = ConfigurationManager.AppSettings["HeartBeatTag"];
                }

                string certiticateSubjectDistinguishedName = "";
                if (ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"] != null)
                {
                    certiticateSubjectDistinguishedName = ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"];
                }

                StoreName storeName = StoreName.My;
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["StoreName"]))
                {
                    // Enum.Parse here is case-sensitive and throws on an unknown name, which ends
                    // the method before the loop starts.
                    storeName = (StoreName)Enum.Parse(typeof(StoreName), ConfigurationManager.AppSettings["StoreName"]);
                }

                StoreLocation storeLocation = StoreLocation.CurrentUser;
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["StoreLocation"]))
                {
                    storeLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), ConfigurationManager.AppSettings["StoreLocation"]);
                }

                ProxySettings proxySetting = ProxyConfigHelper.LoadProxyConfig();
                if (sendingSecure)
                {
                    certificate = CertificateHelper.GetCertificateFromStore(certiticateSubjectDistinguishedName, storeName, storeLocation);
                }

                ProcessManagement processManagement = null;

                if (!string.IsNullOrEmpty(processList))
                {
                    processManagement = new ProcessManagement(processList);
                }

                // One id for the whole run of this method, carried in every heartbeat it queues.
                string sessionId = Guid.NewGuid().ToString();

                while (true)
                {
                    // Taken before the wait and released only after the drain, so two maintenance
                    // loops in one process cannot interleave their passes.
                    Monitor.Enter(_statsLockObj);

                    // On a 30-second timeout the heartbeat is queued, and because it lands in the
                    // queue it is sent in this same pass.
                    if (!_dataAddedEvent.WaitOne(30000))
                    {
                        AddHeartBeat(processManagement, tokenSeparator, sessionId, heartBeatTag);
                    }

                    // Reset before draining, so an item added during the drain sets the event
                    // again and the next wait returns at once.
                    _dataAddedEvent.Reset();

                    SendOriginTags();

                    // Send data
                    QueueMessage data = null;
                    if (_cache.Count > 0)
                    {
                        bool isOk = false;

                        try
                        {
                            // The client object is created once and kept across passes, and
                            // Connect is called on it at the start of every pass that has data.
                            if (myTcpServerClient == null)
                            {
                                myTcpServerClient = new MyTcpServer(sendingIpAddress, sendingPort);
                                myTcpServerClient.Proxy = proxySetting;
                            }

                            myTcpServerClient.Certificate = certificate;

                            myTcpServerClient.Connect(sendingSecure);
                            // If the connect fails, isOk stays false and the loop below dequeues
                            // messages without sending them.
                            isOk = myTcpServerClient.IsOk;
                        }
                        catch (Exception ex)
                        {
                            isOk = false;

                            // Fatal Error!
                            ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                            ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                        }

                        string strData = "";
                        // Drains until empty, including items added during the drain, so a steady
                        // stream of producers keeps this pass running and _statsLockObj held.
                        while (_cache.Count > 0)
                        {
                            data = GetData();
                            try
                            {
                                if (isOk)
                                {
                                    // Each message goes out as one line; the newline is added
                                    // here, not by the producers.
                                    strData = data.Message + Environment.NewLine;
                                    try
                                    {
                                        myTcpServerClient.SendMessage(strData);
                                    }
                                    catch (Exception ex)
                                    {
                                        // After one failed send, isOk stays false for the rest of
                                        // this pass, so no further send is tried until the next
                                        // pass reconnects.
                                        isOk = false;
                                        // Fatal Error!
                                        ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                                        ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                                    }
                                }

                                if (!isOk && data.IsPersistible)
                                {
                                }
                            }
                            catch (Exception ex)
                            {
                                isOk = false;
                                // Fatal Error!
                                ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                                ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                            }

                        }
                    }

                    Monitor.Exit(_statsLockObj);

                    ExtendedLogger.Write(String.Format("{0} Cache maintenance complete.", DateTime.Now), EventLogEntryType.Information);

                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
              ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
              ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Starts two days in the past so that the first SendOriginTags call passes the one-hour
        /// check and sends at once.
        /// </summary>
        private static DateTime _lastSendOriginTags = DateTime.UtcNow.AddDays(-2);

        /// <summary>
        /// Queues at most one origin-tag message per hour: a call 59 minutes after the last send
        /// returns early, while one at 61 minutes sends.
        /// </summary>
        private static void SendOriginTags()
        {
            if ((DateTime.UtcNow - _lastSendOriginTags) < TimeSpan.FromHours(1))
            {
                return;
            }

            // Send the origin tags
            string strData = null;

            string originTag = "";
            if (ConfigurationManager.AppSettings["OriginTag"] != null)
            {
                originTag = ConfigurationManager.AppSettings["OriginTag"];
            }

            // With no OriginTag configured the timestamp is not updated, so the setting is read
            // again on every pass.
            if (string.IsNullOrEmpty(originTag)) return;

            string originTagList = null;
            if (ConfigurationManager.AppSettings["OriginTagTagList"] != null)
            {
                originTagList = ConfigurationManager.AppSettings["OriginTagTagList"];
            }
            
            // The tag list and the origin tag take the same argument positions as the heartbeat
            // text and heartBeatTag in AddHeartBeat.
            byte[] originTagData = BelraLiaLogMessageFormater.PrepareSyslogMessage((int)SyslogMessageSeverity.Information, originTagList, DateTime.Now.ToUniversalTime(), originTag);
            strData = EncodingHelper.GetEncoding().GetString(originTagData);

            // Marked persistible, unlike heartbeats, so CacheMaintenanceRotatingConnections writes
            // it to FileStore when it cannot be sent.
            AddData(new QueueMessage() { Message = strData, IsPersistible = true });

            _lastSendOriginTags = DateTime.UtcNow;

        }

        

        #region NETWORK.DEVICE.PROCESSES

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry, or an empty string if there is
        /// none; IPv6 addresses are skipped.
        /// </summary>
        private static string LocalIPAddress()
        {
          IPHostEntry host;
          string localIP = "";

          // If name resolution throws, the exception passes through AddHeartBeat to the calling
          // loop's outer catch, which logs it and returns.
          host = Dns.GetHostEntry(Dns.GetHostName());
          foreach (IPAddress ip in host.AddressList)
          {
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
              localIP = ip.ToString();
              break;
            }
          }

          return localIP;
        }
        

        /// <summary>
        /// Wraps the heartbeat line as an informational syslog message under heartBeatTag and
        /// queues it through AddData.
        /// </summary>
        private static void AddHeartBeat(ProcessManagement processManagement, string tokenSeparator, string sessionId, string heartBeatTag)
        { 
            string processList = "";
            if (processManagement != null)
            {
                processList = processManagement.GetActiveProcesses();
            }
        
            // Fields are HeartBeat, session id, process list, machine name and IPv4 address. Each
            // field is followed by the separator; the sender adds the line break.
            string dataReceived = String.Format("HeartBeat{0}{1}{2}{3}{4}{5}{6}{7}{8}", tokenSeparator, sessionId, tokenSeparator, processList, tokenSeparator, Environment.MachineName, tokenSeparator, LocalIPAddress(), tokenSeparator);

            byte[] syslogData = BelraLiaLogMessageFormater.PrepareSyslogMessage((int)SyslogMessageSeverity.Information, dataReceived, DateTime.Now.ToUniversalTime(), heartBeatTag);
            string strData = EncodingHelper.GetEncoding().GetString(syslogData);

            // Not persistible, so CacheMaintenanceRotatingConnections does not write a heartbeat
            // it failed to send to FileStore.
            AddData(new QueueMessage() { Message = strData, IsPersistible = false });

        }
        #endregion

        /// <summary>
        /// Consumer that spreads messages over up to maxConnections clients in round-robin order,
        /// with settings from Settings.Instance instead of appSettings. Every message gets its own
        /// Connect call on the next slot. With maxConnections 3, messages go to slots 0, 1, 2, 0
        /// and so on, and the slot index carries over between passes. maxConnections must be at
        /// least 1 for the slot index to be valid.
        /// </summary>
        public static void CacheMaintenanceRotatingConnections()
        {
            List<MyTcpServer> myTcpServerClientList = new List<MyTcpServer>();

            X509Certificate certificate = null;

            try
            {
                string sendingIpAddress = ProxyServerCommon.Config.Settings.Instance.SendingIpAddress;
                int sendingPort = ProxyServerCommon.Config.Settings.Instance.SendingPort;
                bool sendingSecure = ProxyServerCommon.Config.Settings.Instance.SendingSecure;           
                string processList = ProxyServerCommon.Config.Settings.Instance.ProcessList;
                string tokenSeparator = ProxyServerCommon.Config.Settings.Instance.TokenSeparator;
                string heartBeatTag = ProxyServerCommon.Config.Settings.Instance.HeartBeatTag;
                string certiticateSubjectDistinguishedName = ProxyServerCommon.Config.Settings.Instance.CertiticateSubjectDistinguishedName;
                StoreName storeName = ProxyServerCommon.Config.Settings.Instance.MyStoreName;
                StoreLocation storeLocation = ProxyServerCommon.Config.Settings.Instance.MyStoreLocation;
                int maxConnections = ProxyServerCommon.Config.Settings.Instance.MaxConnections;
                int maxThreads = ProxyServerCommon.Config.Settings.Instance.MaxThreads;
                
                ProxySettings proxySetting = ProxyConfigHelper.LoadProxyConfig();
                if (sendingSecure)
                {
                  certificate = CertificateHelper.GetCertificateFromStore(certiticateSubjectDistinguishedName, storeName, storeLocation);
                }

                ProcessManagement processManagement = null;

                if (!string.IsNullOrEmpty(processList))
                {
                  processManagement = new ProcessManagement(processList);
                }

                string sessionId = Guid.NewGuid().ToString();

                MyTcpServer myTcpServerClient = null;
                int i = 0;
                int connection;
                // Fills the list with nulls so every slot index can be read and assigned; clients
                // are created on first use.
                for (connection=0; connection<maxConnections; connection++)
                {
                    myTcpServerClientList.Add(null);
                }

                while (true)
                {
                    Monitor.Enter(_statsLockObj);

                    if (!_dataAddedEvent.WaitOne(30000))
                    {
                        AddHeartBeat(processManagement, tokenSeparator, sessionId, heartBeatTag);
                    }

                    _dataAddedEvent.Reset();

                    SendOriginTags();

                    // Send data
                    QueueMessage data = null;
                    if (_cache.Count > 0)
                    {
                        bool isOk = false;
                    
                        string strData = "";
                        while (_cache.Count > 0)
                        {
                            try
                            {
                                // A client is created only when its slot is empty, and its proxy
                                // and certificate are set only at that point.
                                myTcpServerClient = myTcpServerClientList[i];
                                if (myTcpServerClient == null)
                                {
                                    myTcpServerClient = new MyTcpServer(sendingIpAddress, sendingPort);
                                    myTcpServerClient.Proxy = proxySetting;
                                    myTcpServerClient.Certificate = certificate;
                                }

                                myTcpServerClient.Connect(sendingSecure);
                                isOk = myTcpServerClient.IsOk;
                                // Reached only when Connect did not throw. After an exception the
                                // slot and index stay unchanged, so the next message retries the
                                // same slot.
                                myTcpServerClientList[i] = myTcpServerClient;
                                i++;

                                if (i >= maxConnections)
                                {
                                    i = 0;
                                }
                            }
                            catch (Exception ex)
                            {
                                isOk = false;
                                // Fatal Error!
                                ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                                ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                            }

                            // Dequeued even when the connection failed, so a failing receiver does
                            // not stall the drain.
                            data = GetData();
                            try
                            {
                                if (isOk)
                                {
                                    strData = data.Message + Environment.NewLine;
                                    try
                                    {
                                        myTcpServerClient.SendMessage(strData);
                                    }
                                    catch (Exception ex)
                                    {
                                        isOk = false;
                                        // Fatal Error!
                                        ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                                        ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                                    }
                                }

                                // Persistible messages that could not be sent, such as origin
                                // tags, go to FileStore; heartbeats are dropped.
                                if (!isOk && data.IsPersistible)
                                {
                                    FileStore.WriteData(data.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                isOk = false;
                                // Fatal Error!
                                ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                                ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                            }

                        }
                    }

                    Monitor.Exit(_statsLockObj);

                    ExtendedLogger.Write(String.Format("{0} Cache maintenance complete.", DateTime.Now), EventLogEntryType.Information);

                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
              ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
              ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
            }
            finally
            {
                // Closes every client created in any slot; slots never used are still null and are
                // skipped.
                foreach (MyTcpServer myTcpServerClient in myTcpServerClientList)
                {
                    if (myTcpServerClient != null)
                    {
                        myTcpServerClient.Close();
                    }
                }
            }
        }
        

        /// <summary>
        /// Starts maxThreads threads in a MyWorkerThreadBunch that shares _dataAddedEvent, named
        /// "Consumer Worker Thread 0" up to maxThreads minus one. This thread then keeps only the
        /// heartbeat and origin-tag duties. It neither drains the queue nor takes _statsLockObj.
        /// </summary>
        public static void CacheMaintenanceWorkerThreads()
        {
            X509Certificate certificate = null;

            MyWorkerThreadBunch workerThreadBunch = null;

            try
            {
                string sendingIpAddress = ProxyServerCommon.Config.Settings.Instance.SendingIpAddress;
                int sendingPort = ProxyServerCommon.Config.Settings.Instance.SendingPort;
                bool sendingSecure = ProxyServerCommon.Config.Settings.Instance.SendingSecure;
                string processList = ProxyServerCommon.Config.Settings.Instance.ProcessList;
                string tokenSeparator = ProxyServerCommon.Config.Settings.Instance.TokenSeparator;
                string heartBeatTag = ProxyServerCommon.Config.Settings.Instance.HeartBeatTag;
                string certiticateSubjectDistinguishedName = ProxyServerCommon.Config.Settings.Instance.CertiticateSubjectDistinguishedName;
                StoreName storeName = ProxyServerCommon.Config.Settings.Instance.MyStoreName;
                StoreLocation storeLocation = ProxyServerCommon.Config.Settings.Instance.MyStoreLocation;
                int maxConnections = ProxyServerCommon.Config.Settings.Instance.MaxConnections;
                int maxThreads = ProxyServerCommon.Config.Settings.Instance.MaxThreads;
                
                
                ProxySettings proxySetting = ProxyConfigHelper.LoadProxyConfig();


                if (sendingSecure)
                {
                    certificate = CertificateHelper.GetCertificateFromStore(certiticateSubjectDistinguishedName, storeName, storeLocation);
                }

                ProcessManagement processManagement = null;

                if (!string.IsNullOrEmpty(processList))
                {
                    processManagement = new ProcessManagement(processList);
                }

                string sessionId = Guid.NewGuid().ToString();


                workerThreadBunch = new MyWorkerThreadBunch(sendingIpAddress, sendingPort, sendingSecure, certificate, proxySetting, maxConnections, maxThreads, _dataAddedEvent);

                int i;
                for (i=0; i<maxThreads; i++)
                {
                    workerThreadBunch.StartNewThread("Consumer Worker Thread " + i);
                }

                while (true)
                {
                    
                    // After 30 seconds without data a heartbeat is queued, which also sets the
                    // event the workers share.
                    if (!_dataAddedEvent.WaitOne(30000))
                    {
                        AddHeartBeat(processManagement, tokenSeparator, sessionId, heartBeatTag);
                    }

                    // Because this thread resets the shared event, a worker waiting on the same
                    // event may miss a signal; the workers wait at most a second.
                    _dataAddedEvent.Reset();

                    SendOriginTags();

                    

                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
              ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
              ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
            }
            finally
            {
                if (workerThreadBunch != null)
                {
                    workerThreadBunch.CloseAll();
                }

                // Setting the manual-reset event after CloseAll releases any thread still blocked
                // on it.
                _dataAddedEvent.Set();
            }
        }

  }
}
