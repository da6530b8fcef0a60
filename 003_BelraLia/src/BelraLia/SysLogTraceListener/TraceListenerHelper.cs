using MyLog;
using BelraLia.Net.Singleton;
namespace BelraLia.SysLogTraceListener
{
    /// <summary>
    /// TraceListenerHelper instructs CustomTcpClient to close and release its TCP client when it is done
    /// with its log entries.
    /// </summary>
    public static class TraceListenerHelper
    {
        /// <summary>
        /// Releases the shared TCP client.
        /// </summary>
        public static void Free()
        {
            // This acts on the process-wide singleton, so every user of CustomTcpClient.Instance
            // loses the connection.
            CustomTcpClient.Instance.Free();
        }

    }
}
