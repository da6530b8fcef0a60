/*
 * Holds one connection to host and port. Connect opens it and sets IsOk, SendMessage writes
 * messages to the stream, and Close releases the stream and client and clears IsOk. IsOk is the
 * shared state: Connect does nothing while it is true, and a failed write or Close clears it, so
 * after an error a new Connect builds a fresh connection. Proxy and Certificate are read by
 * Connect and CompressType by each send, so they are set before those calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelraLia.Logging.Extended;
using CYRINO.Common.Utils;

namespace CYRINO.Common.Net
{
    /// <summary>
    /// TCP (or TLS) connection to a syslog collector that writes each message as one line.
    /// </summary>
    public class MyTcpServer
    {
        private readonly string _host;
        private readonly int _port;
        private TcpClient _client;
        private Stream _stream;

        public MyTcpServer(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public bool IsOk { get; private set; }

        public X509Certificate Certificate { get; set; }

        public ProxySettings Proxy { get; set; }

        public COMPRESS_TYPE CompressType { get; set; }

        /// <summary>
        /// Opens the connection, through the proxy when one is set and over TLS when secure.
        /// Failures are logged and leave IsOk false; nothing is done while already connected.
        /// </summary>
        public void Connect(bool secure)
        {
            if (IsOk)
            {
                return;
            }
            try
            {
                // Drops whatever an earlier failed attempt left behind before a new client is
                // made.
                Close();
                _client = new TcpClient();
                if (Proxy != null)
                {
                    _client.Connect(Proxy.Address, Proxy.Port);
                    // The tunnel is opened on the plain stream, so a TLS handshake that follows
                    // runs through the proxy to the collector itself.
                    OpenTunnel(_client.GetStream());
                }
                else
                {
                    _client.Connect(_host, _port);
                }
                _stream = _client.GetStream();
                if (secure)
                {
                    var ssl = new SslStream(_stream, false, (sender, certificate, chain, errors) => true);
                    var clientCertificates = new X509CertificateCollection();
                    if (Certificate != null)
                    {
                        clientCertificates.Add(Certificate);
                    }
                    // The collector's host name is used for TLS even through a proxy, and only TLS
                    // 1.2 is offered.
                    ssl.AuthenticateAsClient(_host, clientCertificates, SslProtocols.Tls12, false);
                    _stream = ssl;
                }
                IsOk = true;
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Error connecting to {0}:{1}: {2}", _host, _port, ex.Message), EventLogEntryType.Error);
                Close();
            }
        }

        private void OpenTunnel(NetworkStream stream)
        {
            byte[] request = Encoding.ASCII.GetBytes(string.Format("CONNECT {0}:{1} HTTP/1.1\r\nHost: {0}:{1}\r\n\r\n", _host, _port));
            stream.Write(request, 0, request.Length);
            var response = new StringBuilder();
            // Reads byte by byte so that nothing past the blank line ending the proxy's reply is
            // taken off the stream; those bytes belong to the tunnel.
            while (!response.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("The proxy closed the connection.");
                }
                response.Append((char)b);
            }
            // For example, "HTTP/1.1 200 Connection established" has 200 as its second word and
            // passes, while "HTTP/1.1 407 Proxy Authentication Required" throws.
            string status = response.ToString().Split('\r')[0];
            if (status.Split(' ').Length < 2 || status.Split(' ')[1] != "200")
            {
                throw new IOException("The proxy refused the tunnel: " + status);
            }
        }

        public void SendMessage(string message)
        {
            SendMessage(EncodingHelper.GetEncoding().GetBytes(message));
        }

        /// <summary>
        /// Writes the message as one line (a line feed is added when it does not end with one),
        /// each message compressed on its own when CompressType asks for it. A failed write
        /// clears IsOk and throws IOException.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            try
            {
                byte[] line = message;
                // For example, the 3 bytes of abc become 4 bytes ending in a line feed, and an
                // empty message becomes a lone line feed.
                if (line.Length == 0 || line[line.Length - 1] != (byte)'\n')
                {
                    line = new byte[message.Length + 1];
                    Buffer.BlockCopy(message, 0, line, 0, message.Length);
                    line[message.Length] = (byte)'\n';
                }
                if (CompressType != COMPRESS_TYPE.NONE)
                {
                    // The line feed is added before compressing, so it sits inside each message's
                    // own compressed block.
                    line = Compress(line);
                }
                _stream.Write(line, 0, line.Length);
                _stream.Flush();
            }
            catch (Exception ex)
            {
                IsOk = false;
                // Any failure reaches the caller as an IOException, including a send before a
                // successful Connect, when the stream is still null.
                throw ex as IOException ?? new IOException("Error sending message: " + ex.Message, ex);
            }
        }

        private byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // Disposing the compressor writes its final block; output stays open (leaveOpen is
                // true) and is read only after that.
                using (Stream compressor = CompressType == COMPRESS_TYPE.GZIP
                    ? (Stream)new GZipStream(output, CompressionMode.Compress, true)
                    : new DeflateStream(output, CompressionMode.Compress, true))
                {
                    compressor.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public void Close()
        {
            IsOk = false;
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }
    }
}
