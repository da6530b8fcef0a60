/*
 * Installer found through RunInstaller that makes the installed service process run under the
 * LocalSystem account.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace ProxyServerContainer.Install
{
    [RunInstaller(true)]
    public sealed class MyServiceInstallerProcess : ServiceProcessInstaller
    {
        public MyServiceInstallerProcess()
        {
            Account = ServiceAccount.LocalSystem;
        }
    }
}
