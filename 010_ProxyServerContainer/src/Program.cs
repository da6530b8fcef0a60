/*
 * Entry point that decides from the command line how the proxy runs. It can install or uninstall
 * the service, signal running instances to quit, run in the background until signalled, show the
 * console window, or host the proxy as a Windows service. A named event shared across processes
 * both detects an existing instance and carries the quit signal between them.
 */
using CommandLine;
using ProxyServerContainer.Install;
using static LogProxyServer.ProxyServer;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using BelraLia.Logging.Extended;

namespace ProxyServerContainer
{
    static class Program
    {
        static void Main(string[] args)
        {
            bool runApp = true;
            bool createNew = true;
            // createNew is false when the named event already exists in another process. The event
            // is manual-reset, so a single Set releases every instance waiting on it.
            EventWaitHandle exitApp = new EventWaitHandle(false, EventResetMode.ManualReset, "ProxyServerContainerAppExit", out createNew);
            var options = new Options();
            // Arguments that fail to parse leave every option false, so execution falls through to
            // service mode.
            if (args != null && args.Length > 0 && Parser.Default.ParseArguments(args, options))
            {
                
                if (options.install)
                {
                    ServiceInstallHelper.Install(false,args);
                    return;
                }
                if (options.uninstall)
                {
                    ServiceInstallHelper.Install(true,args);
                    return;
                }
                if (options.quit)
                {
                    // Quit only signals the event and exits; instances in apps mode are blocked on
                    // it and then stop their server.
                    exitApp.Set();    
                    return;
                }
                if (options.apps)
                {
                    // Background mode suppresses the duplicate-instance message box.
                    runApp = false;    
                }
            }

            
            // Without nomutex a second instance exits here; with nomutex it continues and shares
            // the same event.
            if (!createNew)
            {
                if (runApp)
                {
                    MessageBox.Show("Another instance is already running.");
                }
                if (!options.nomutex)
                {
                    return;
                }
            }
            try
            {
                ExtendedLogger.UseDefaultConfiguration();
                if (args != null && args.Length > 0)
                {
                    if (options.console)
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new Form1());
                        return;
                    }
                    else if (options.apps)
                    {
                        Server.Start();
                        // Blocks until another process runs with the quit option and sets the
                        // event.
                        exitApp.WaitOne();
                        Server.Stop();
                    }

                    else
                    {
                        var servicesToRun = new ServiceBase[]
                        {
                        new ProxyServerService()
                        };
                        ServiceBase.Run(servicesToRun);
                    }
                }
                else
                {
                    // With no arguments the process runs as a Windows service, which
                    // ServiceBase.Run expects to be started by the service control manager.
                    var servicesToRun = new ServiceBase[]
                    {
                    new ProxyServerService()
                    };
                    ServiceBase.Run(servicesToRun);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, including one level of inner exception, and the process
                // then ends without rethrowing.
                ExtendedLogger.Write($"Error: {ex.Message}");
                if (ex.InnerException != null)
                {
                    ExtendedLogger.Write($"Error: {ex.InnerException.Message}");
                }

            }
        }

    }
}
