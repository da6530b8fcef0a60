/*
 * Registers the executable as a Windows service. The process installer runs it under the
 * LocalSystem account, and the service installer names it and sets it to start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MagicEvt.Install
{
    /// <summary>
    /// RunInstaller(true) lets AssemblyInstaller find this class by reflection when the assembly is
    /// installed.
    /// </summary>
    [RunInstallerAttribute(true)]
    public sealed class MyServiceInstallerProcess : ServiceProcessInstaller
    {
        public MyServiceInstallerProcess()
        {
            this.Account = ServiceAccount.LocalSystem;
        }
    }

    [RunInstallerAttribute(true)]
    public sealed class MyServiceInstaller : ServiceInstaller
    {
        public MyServiceInstaller()
        {
            this.Description = "Process Remote Event Logs files";
            this.DisplayName = "MagicEventService";
            this.ServiceName = "MagicEventService";
            this.StartType = ServiceStartMode.Automatic;
        }
    }
}
