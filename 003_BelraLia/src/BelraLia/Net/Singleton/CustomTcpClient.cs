using System.Net.Sockets;

namespace BelraLia.Net.Singleton
{
    /// <summary>
    /// The process-wide TCP client of the syslog trace listener.
    /// </summary>
    public sealed class CustomTcpClient
    {
        private static readonly CustomTcpClient _instance = new CustomTcpClient();
        private readonly object _sync = new object();
        private TcpClient _client;

        private CustomTcpClient()
        {
        }

        public static CustomTcpClient Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Closes and drops the client held, if any.
        /// </summary>
        public void Free()
        {
            lock (_sync)
            {
                if (_client != null)
                {
                    _client.Close();
                    _client = null;
                }
            }
        }
    }
}
