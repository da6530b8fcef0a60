using System;
using System.Globalization;
using CYRINO.Common.Utils;

namespace CYRINO.Common.Formatter
{
    /// <summary>
    /// Syslog severities (RFC 3164).
    /// </summary>
    public enum SyslogMessageSeverity
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Information = 6,
        Debug = 7
    }

    /// <summary>
    /// Builds one syslog line: &lt;PRI&gt;MMM dd HH:mm:ss HOST TAG: MESSAGE, with PRI = facility * 8 + 6.
    /// </summary>
    public static class BelraLiaLogMessageFormater
    {
        private static readonly CultureInfo _english = new CultureInfo("en-US");

        public static byte[] PrepareSyslogMessage(int facility, string message, DateTime time, string tag)
        {
            return PrepareSyslogMessage(facility, message, time, tag, Environment.MachineName);
        }

        /// <summary>
        /// An empty host name (the local machine) is sent as this machine's name. An empty message
        /// gives an empty array: there is nothing to send.
        /// </summary>
        public static byte[] PrepareSyslogMessage(int facility, string message, DateTime time, string tag, string hostName)
        {
            if (string.IsNullOrEmpty(message))
            {
                return new byte[0];
            }
            int priority = facility * 8 + (int)SyslogMessageSeverity.Information;
            string host = string.IsNullOrEmpty(hostName) ? Environment.MachineName : hostName;
            string line = string.Format(CultureInfo.InvariantCulture, "<{0}>{1} {2} {3}: {4}",
                priority, time.ToString("MMM dd HH:mm:ss", _english), host, tag, message);
            return EncodingHelper.GetEncoding().GetBytes(line);
        }
    }
}
