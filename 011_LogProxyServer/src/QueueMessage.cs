/*
 * One log line, plus whether it may go to the file cache when sending fails.
 */
using System.Net.Sockets;

namespace LogProxyServer
{
    public class QueueMessage
    {
        public string Message;
        public bool IsPersistible;
    }
}
