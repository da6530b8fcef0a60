/*
 * Runs a limited number of worker threads that drain the shared proxy queue and forward messages
 * through connection pools. Each worker owns a pool, keeps trying to open connections, and takes
 * messages until the queue returns null. A message whose send fails goes to the file store when it
 * is persistible and caching is enabled. Between rounds a worker waits up to a second on the event
 * passed to the constructor. CloseAll sets a static flag that every worker checks, so it stops the
 * workers of every bunch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using LogProxyServer.Connections;
using BelraLia.Logging.Extended;
using CYRINO.Common.Net;
using ProxyServerCommon.Config;

namespace LogProxyServer.Threads
{
    using Settings = ProxyServerCommon.Config.Settings;

    public class MyWorkerThreadBunch
    {
        private static int _serialThread = 0;
        private ManualResetEvent _event;
        private List<Thread> _myThreads = new List<Thread>();
        /// <summary>
        /// Static, so it is shared by all bunches: CloseAll on any bunch stops every worker, and
        /// constructing any bunch clears the flag.
        /// </summary>
        public static bool _exit;
        private int _maxConnections = 5;
        private int _maxThreads = 2;
        private bool _isCacheEnabled = Settings.Instance.EnableCache;

        public MyWorkerThreadBunch(string ipAddress, int port, bool isSecure,
                                               X509Certificate cert, ProxySettings proxySettings,
                                               int maxConnections, int maxThreads,
                                               ManualResetEvent dataAddedEvent)
        {
            // A new bunch runs again after CloseAll stopped an earlier one.
            _exit = false;
            _event = dataAddedEvent;
            _maxConnections = maxConnections;
            _maxThreads = maxThreads;
        }

        public void StartNewThread(string name)
        {
            // Threads are never removed from the list, so the limit counts every thread this bunch
            // has started, finished or not.
            if (_myThreads.Count < _maxThreads)
            {
                Thread thread = new Thread(() => Worker());
                _myThreads.Add(thread);
                thread.Name = name;
                thread.Start();
            }
            else
            {
                ExtendedLogger.Write(String.Format("Information: Thread Limit reached. Threads: {0}", _myThreads.Count), EventLogEntryType.Information);
            }
        }

        public void CloseAll()
        {
            _exit = true;
        }

        private void Worker()
        {
            Thread.Sleep(1);
            // Each worker has its own pool, which is disposed when the worker ends.
            using (ThreadClientConnectionPool connectionPool = new ThreadClientConnectionPool())
            {
                try
                {
                    string key = System.Guid.NewGuid().ToString();
                    QueueMessage queueMessage = null;
                    bool isOK = false;

                    while (!_exit)
                    {
                        connectionPool.CreateConnections();

                        // With no connection, the worker waits a second and retries without taking
                        // a message, so messages stay queued.
                        if (connectionPool.Count == 0)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        queueMessage = ProxyQueue.GetData();

                        while (queueMessage != null)
                        {
                            // Called before each message, so the pool grows toward its maximum
                            // while the queue is drained.
                            connectionPool.CreateConnections();
                            try
                            {
                                // Send appends the line break.
                                isOK = connectionPool.Send(queueMessage.Message);
                                // Example: a failed send of a persistible message with caching on
                                // is appended to the file store; in every other failure case the
                                // message is not kept.
                                if (!isOK && queueMessage.IsPersistible && _isCacheEnabled)
                                {
                                    DAL.FileStore.WriteData(queueMessage.Message);
                                }
                            }
                            catch (Exception ex)
                            {
                                isOK = false;
                                ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                            }
                            queueMessage = ProxyQueue.GetData();

                            // Checked after each message, so a worker can stop partway through
                            // draining the queue.
                            if (_exit)
                            {
                                break;
                            }
                        }
                        ExtendedLogger.Write(string.Format("{0} Cache maintenance complete.", DateTime.Now), EventLogEntryType.Information);
                        // Waits for the shared event after the queue is drained, at most a second:
                        // CacheMaintenanceWorkerThreads resets the same event, so a signal can be missed.
                        _event.WaitOne(1000);
                    }
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    // Any other exception is logged and ends this worker.
                    ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                }
                finally
                {
                    // Closes connections on every exit path; disposing the pool then closes them
                    // again.
                    connectionPool.FreeConnections();
                }
            }
        }
    }
}
