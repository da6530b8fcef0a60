/*
 * Windows service wrapper whose start and stop callbacks start and stop the shared proxy Server,
 * logging a line before and after each call.
 */
using static LogProxyServer.ProxyServer;
using System.ServiceProcess;
using BelraLia.Logging.Extended;

namespace ProxyServerContainer
{
    partial class ProxyServerService : ServiceBase
    {
  
        public ProxyServerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            ExtendedLogger.Write("Service Starting...");
            // If Start throws, the "Service Started" line is not written and the exception goes to
            // ServiceBase.
            Server.Start();
            ExtendedLogger.Write("Service Started...");
        }

        protected override void OnStop()
        {
            ExtendedLogger.Write("Service Stopping...");
            Server.Stop();
            ExtendedLogger.Write("Service Stopped...");
        }
    }
}
