/*
 * Starts, stops, restarts, queries and installs Windows services by name through
 * ServiceController. Start, stop and restart wait up to a caller-given timeout for the target
 * state and swallow every exception, so callers learn nothing of a failure or timeout.
 * GetServiceStatus instead signals failure by returning null. RestartService splits one timeout
 * budget between its stop and start phases.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using BelraLia.Logging.Extended;

namespace MagicConfigCore.Utils
{
    public class ServicesHelper
    {
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                var timeout = System.TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Starting a service that is already running throws, and that is swallowed just
                // like a timeout.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {

            }
        }

        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                var timeout = System.TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Stopping a service that is already stopped throws, and that is swallowed too.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {

            }
        }

        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);

            // TickCount, in milliseconds, measures how long the stop phase takes.
            int startTicks = System.Environment.TickCount;

            var timeout = System.TimeSpan.FromMilliseconds(timeoutMilliseconds);

            try
            {
                ExtendedLogger.Write(string.Format("Service: {0} Stopping...", serviceName), EventLogEntryType.Information);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                ExtendedLogger.Write(string.Format("Service: {0} Stopped", serviceName), EventLogEntryType.Information);
            }
            catch
            {
            }

            int endTicks = System.Environment.TickCount;

            // The start phase gets what is left of the budget: e.g. 30000 ms with a stop that took
            // 12000 ms leaves 18000 ms.
            timeout = System.TimeSpan.FromMilliseconds(timeoutMilliseconds - (endTicks - startTicks));

            // Start is attempted even when stopping failed or timed out.
            try
            {
                ExtendedLogger.Write(string.Format("Service: {0} Starting...", serviceName), EventLogEntryType.Information);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);

                ExtendedLogger.Write(string.Format("Service: {0} Started", serviceName), EventLogEntryType.Information);
            }
            catch
            {
            }

            service.Dispose();
        }

        public static string GetServiceStatus(string serviceName)
        {
            try
            {
                // Any failure reading Status, e.g. when no service has that name, is caught below
                // and yields null.
                using (ServiceController service = new ServiceController(serviceName))
                switch (service.Status)
                {
                    case ServiceControllerStatus.Running:
                        {
                            return "Running";
                        }
                    case ServiceControllerStatus.Stopped:
                        {
                            return "Stopped";
                        }
                    case ServiceControllerStatus.Paused:
                        {
                            return "Paused";
                        }
                    case ServiceControllerStatus.StopPending:
                        {
                            return "Stopping";
                        }
                    case ServiceControllerStatus.StartPending:
                        {
                            return "Starting";
                        }
                    // ContinuePending and PausePending land here.
                    default:
                        {
                            return "Status Changing";
                        }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        public static void InstallService(string serviceExe)
        {
            // Runs the executable with -i and does not wait for it; a missing file does nothing,
            // and the returned Process handle is disposed at once, or skipped when Start returns
            // null.
            if (File.Exists(serviceExe))
                Process.Start(new ProcessStartInfo
                {
                    FileName = serviceExe,
                    Arguments = "-i",
                })?.Dispose();
        }
    }
}
