/*
 * Holds shared key names for log fields and a last-resort writer that appends a timestamped line
 * to a text file per hour, such as Emergency_2024010114.log for the 14:00 hour. Any failure is
 * swallowed so that logging can't break the caller.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Timers;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace MyLog
{
    public static class MyExtendedLogger
    {


        public const string KeyDateTime = "DateTime";
        public const string KeyMethodName = "Method";
        public const string KeyClassName = "Class";
        public const string KeyModuleName = "Module";
        public const string KeyParametersName = "Parameters";
        public const string KeyResult = "Result";


        // write emergency logs to a dedicated output when all else fails.
        public static void EmergencyWrite(string LogString, string prefix = "Emergency", string logPath = @"C:\Temp")
        {

            // One file per hour of the 24-hour clock.
            string logOutput = string.Format(@"{0}\{1}_{2}.log", logPath, prefix, DateTime.Now.ToString("yyyyMMddHH"));

            // Any exception from opening or writing the file, such as a missing folder or denied
            // access, is caught and dropped, so this method never throws.
            try
            {

                // Append mode creates the file if it is absent, and FileShare.ReadWrite lets other
                // processes read and write the same hourly file at once.
                using (System.IO.FileStream fs = new System.IO.FileStream(logOutput, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs))
                {
                    writer.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToString("HH:mm:ss.fff") + " : " + LogString);
                }
            }
            catch (Exception)
            {
            }

        }

    }
}
