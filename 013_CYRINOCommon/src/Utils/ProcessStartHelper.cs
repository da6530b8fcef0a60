using System;
using System.Diagnostics;
using BelraLia.Logging.Extended;

namespace CYRINO.Common.Utils
{
    public static class ProcessStartHelper
    {
        /// <summary>
        /// Sets this process's priority from the StartOptions setting: B BelowNormal, N Normal,
        /// A AboveNormal, H High, I Idle, R RealTime; any other value leaves it as it is.
        /// </summary>
        public static void SetPriority(string startOptions)
        {
            ProcessPriorityClass priority;
            switch (startOptions)
            {
                case "B": priority = ProcessPriorityClass.BelowNormal; break;
                case "N": priority = ProcessPriorityClass.Normal; break;
                case "A": priority = ProcessPriorityClass.AboveNormal; break;
                case "H": priority = ProcessPriorityClass.High; break;
                case "I": priority = ProcessPriorityClass.Idle; break;
                case "R": priority = ProcessPriorityClass.RealTime; break;
                default: return;
            }
            try
            {
                Process.GetCurrentProcess().PriorityClass = priority;
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(string.Format("Error: priority {0} not set: {1}", priority, ex.Message), EventLogEntryType.Warning);
            }
        }
    }
}
