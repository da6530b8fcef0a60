/*
 * Keeps a small list of outgoing TCP connections to one address and port from the shared settings,
 * and sends messages over them in round-robin order. The constructor loads proxy settings and,
 * when sending is secure, a certificate from the configured store; every connection created later
 * reuses both. CreateConnections adds at most one connection per call, and only while the list is
 * below the configured maximum, so callers grow the pool by calling it repeatedly. Send removes a
 * connection that is no longer OK or failed to send, and Dispose closes the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using CYRINO.Common.Net;
using CYRINO.Common.Utils;

using ProxyServerCommon.Config;

using BelraLia.Logging.Extended;

namespace LogProxyServer.Connections
{
    using Settings = ProxyServerCommon.Config.Settings;

    /// <summary>
    /// Manages a pool of connections for sending messages.
    /// </summary>
    internal class ThreadClientConnectionPool : IDisposable
    {
        /// <summary>
        /// Connections in the order they were added; Send walks this list using index.
        /// </summary>
        List<MyTcpServer> connections = new List<MyTcpServer>();

        /// <summary>
        /// Target and security values are copied from the settings singleton when the pool is
        /// constructed, so later changes to the settings do not reach an existing pool.
        /// </summary>
        string ipAddress = Settings.Instance.SendingIpAddress;
        int port = Settings.Instance.SendingPort;
        bool isSecure = Settings.Instance.SendingSecure;
        string certiticateSubjectDistinguishedName = Settings.Instance.CertiticateSubjectDistinguishedName;
        StoreName storeName = Settings.Instance.MyStoreName;
        StoreLocation storeLocation = Settings.Instance.MyStoreLocation;
        private int _maxConnections = Settings.Instance.MaxConnections;

        /// <summary>
        /// Position of the connection the next Send uses; it moves forward after every send attempt
        /// and wraps back to 0.
        /// </summary>
        private int index = 0;
        private ProxySettings proxySettings;
        private X509Certificate cert;

        private COMPRESS_TYPE _compressType = (COMPRESS_TYPE)Settings.Instance.CompressType;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadClientConnectionPool"/> class.
        /// </summary>
        public ThreadClientConnectionPool()
        {
            proxySettings = ProxyConfigHelper.LoadProxyConfig();

            // Without secure sending, cert stays null and each connection is given a null
            // certificate.
            if (isSecure)
            {
                cert = CertificateHelper.GetCertificateFromStore(certiticateSubjectDistinguishedName, storeName, storeLocation);
            }
        }

        public int Count
        {
            get { return connections.Count; }
        }

        /// <summary>
        /// Creates several connections.
        /// </summary>
        public void CreateConnections()
        {
            // Once the count reaches the maximum, the call does nothing.
            if (connections.Count < _maxConnections)
            {
                // Runs for i = 1 and i = 2, so at most two new objects are tried per call; the
                // first that ends up OK is added and the loop stops.
                for (int i = 1; i < 3; i++)
                {
                    bool created = false;
                    MyTcpServer server = null;
                    try
                    {
                        server = new MyTcpServer(ipAddress, port);
                        server.CompressType = _compressType;
                        if (server != null)
                        {
                            server.Proxy = proxySettings;
                            server.Certificate = cert;
                            // Up to two Connect calls on the same object; if the first leaves it
                            // OK, the second is skipped.
                            for (int j = 0; j < 2; j++)
                            {
                                if (!server.IsOk)
                                {
                                    server.Connect(isSecure);
                                }
                                else
                                    break;
                            }
                            created = server.IsOk;
                        }

                    }
                    catch (Exception ex)
                    {
                        // A throwing constructor or Connect is logged and counts as a failed
                        // attempt, so the loop moves on to the next try.
                        created = false;
                        ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                    }

                    if (created)
                    {
                        connections.Add(server);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Frees up and closes or expiring connections.
        /// </summary>
        public void FreeConnections()
        {
            if (connections != null)
            {
                // Closes each connection but leaves it in the list, so Count is unchanged
                // afterwards.
                foreach (MyTcpServer server in connections)
                {
                    if (server != null)
                    {
                        server.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sends a message over an available connection.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        public bool Send(string message)
        {
            // True only when SendMessage returned without throwing on a connection that reported
            // OK; a null or empty message returns false and leaves the pool and index untouched.
            bool sent = false;
            try
            {
                string messageToSend = "";
                if (!string.IsNullOrEmpty(message))
                {
                    try
                    {
                        if (connections[index] != null)
                        {
                            if (connections[index].IsOk)
                            {
                                // The pool appends the line break that ends each message.
                                messageToSend = message + Environment.NewLine;

                                // Two tries on the same connection: an IOException on the first
                                // try is swallowed and the send repeated, while one on the second
                                // try is rethrown to the handler below, which leaves sent false.
                                for (int i = 0; i < 2; i++)
                                {
                                    try
                                    {
                                        connections[index].SendMessage(messageToSend);
                                        break;
                                    }
                                    catch (IOException ex)
                                    {
                                        if (i > 0)
                                        {
                                            throw ex;
                                        }
                                    }
                                }
                                sent = true;
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        ExtendedLogger.Write(string.Format("Exception: {0}", ex.Message), EventLogEntryType.Error);
                        if (ex.InnerException != null)
                        {
                            ExtendedLogger.Write(string.Format("Inner exception: {0}", ex.InnerException.Message), EventLogEntryType.Error);
                        }
                        ExtendedLogger.Write(string.Format("Error Sendind from ThreadClientConnectionPool."), EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                    }
                    catch (Exception ex)
                    {
                        ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                        ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                        sent = false;
                    }
                    finally
                    {
                        // Runs after every attempt. Example: with [A, B, C] and index 1, a failure
                        // on B removes it, giving [A, C]; index becomes 2, which equals the count,
                        // so it wraps to 0 and the next call uses A.
                        if (!connections[index].IsOk || !sent)
                        {
                            connections[index].Close();
                            connections[index] = null;
                            connections.RemoveAt(index);
                        }
                        index++;
                        if (index >= connections.Count)
                        {
                            index = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything that escapes the inner handlers, such as an exception from the finally
                // block, is logged here and the current value of sent is returned.
                ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
            }
            return sent;
        }

        /// <summary>
        /// Closing is all that Dispose does; the worker's using block reaches this when a worker
        /// ends.
        /// </summary>
        public void Dispose()
        {
            FreeConnections();
        }
    }
}
