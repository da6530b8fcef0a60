/*
 * Runs a TCP listener on ListeningIPAddress and ListeningPort. StartListening starts it, arms one
 * asynchronous accept and blocks the calling thread until StopListening sets the stop event, then
 * stops the listener. Each accepted client is read line by line on its callback's thread, and
 * every line goes to ReadedContentDelegate. That delegate must be set before clients connect, and
 * it may be called from several threads at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CYRINO.Common.Utils;

namespace CYRINO.Common.Net.Async.Server
{
    /// <summary>
    /// Accepts clients asynchronously and hands each line they send to ReadedContentDelegate.
    /// </summary>
    public class AsynchronousSocketListener
    {
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private TcpListener _listener;

        public IPAddress ListeningIPAddress { get; set; }

        public int ListeningPort { get; set; }

        public Action<string> ReadedContentDelegate { get; set; }

        /// <summary>
        /// Blocks until StopListening is called.
        /// </summary>
        public void StartListening()
        {
            // Reset first so that, after a StopListening, the listener can be started again
            // instead of returning at once.
            _stopEvent.Reset();
            _listener = new TcpListener(ListeningIPAddress, ListeningPort);
            _listener.Start();
            try
            {
                _listener.BeginAcceptTcpClient(AcceptCallback, _listener);
                _stopEvent.WaitOne();
            }
            finally
            {
                _listener.Stop();
            }
        }

        public void StopListening()
        {
            _stopEvent.Set();
        }

        private void AcceptCallback(IAsyncResult result)
        {
            var listener = (TcpListener)result.AsyncState;
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(result);
                // The next accept is armed before this client is read, so a client that stays
                // connected does not keep others waiting.
                listener.BeginAcceptTcpClient(AcceptCallback, listener);
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }
            using (client)
            using (var reader = new StreamReader(client.GetStream(), EncodingHelper.GetEncoding()))
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        ReadedContentDelegate(line);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }
    }
}
