/*
 * Reports which processes from a configured list of names are currently running. The constructor
 * lower-cases a comma-separated list and splits it into tokens. GetActiveProcesses lower-cases
 * each running process name, compares it to those tokens by exact match, and joins the names that
 * match with commas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BelraLia.Logging.Extended;

namespace LogProxyServer
{
    /// <summary>
    /// Manages Process Instances
    /// </summary>
    public class ProcessManagement
    {
        private string _processList = null;
        private List<string> _processTokens = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessManagement"/> class.
        /// </summary>
        /// <param name="processList">The process list.</param>
        public ProcessManagement(string processList)
        {
            _processList = processList.ToLower();
            // Split keeps spaces and empty entries, so "a, b" gives the tokens "a" and " b", and
            // the second never matches a process name.
            string [] tokens = _processList.Split(new char[] { ',' });
            if(tokens.Length > 0)
            {
                _processTokens.AddRange(tokens);
            }
        }

        /// <summary>
        /// Gets the active processes.
        /// </summary>
        /// <returns></returns>
        public string GetActiveProcesses()
        {
            // One entry per running instance, in its original case, each followed by a comma: two
            // matching instances give "name,name,". The result is empty when nothing matches.
            StringBuilder sb = new StringBuilder();
            try
            {
                Process[] allProcesses = Process.GetProcesses();
                foreach (Process process in allProcesses)
                using (process)
                {
                    if (_processTokens.Contains(process.ProcessName.ToLower()))
                    {
                        sb.Append(process.ProcessName);
                        sb.Append(",");
                    }
                }
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);

                // On failure the error also goes to the emergency log, and the names collected
                // before the failure are still returned.
                ExtendedLogger.EmergencyWrite(@"Error: " + ex.Message, "Emergency", @"C:\Temp");
            }
            return sb.ToString();
        }
    }
}
