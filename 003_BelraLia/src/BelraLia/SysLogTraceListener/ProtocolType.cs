/*
 * Lists the three transport protocols, TCP, TCPS and UDP, that a caller can pick from.
 */
using System.Net.Sockets;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using MyLog;
using CYRINO.Common;
using System.Security.Permissions;

namespace BelraLia.SysLogTraceListener
{
    public enum ProtocolType
    {
        TCP,
        TCPS,
        UDP
    }
}
