/*
 * Installer found through RunInstaller that registers the service under a name suffixed with the
 * configured listening port. For example, port 8080 gives ProxyServerService@8080, so installs on
 * different ports get distinct service names.
 */
using ProxyServerCommon.Config;
using System.ComponentModel;
using System.ServiceProcess;

namespace ProxyServerContainer.Install
{
    [RunInstaller(true)]
    public sealed class MyServiceInstaller : ServiceInstaller
    {
        public MyServiceInstaller()
        {
            var port = Settings.Instance.ListeningPort;
            Description = "Log Proxy Server";
            DisplayName = "ProxyServerService@" + port;
            ServiceName = "ProxyServerService@" + port;
            StartType = ServiceStartMode.Automatic;
        }
    }
}
