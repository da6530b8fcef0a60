/*
 * Entry point that chooses the run mode from the arguments. With no arguments it hands the process
 * to the service control manager through ServiceBase.Run. Otherwise it checks the parsed options
 * in order: install, uninstall, then encrypt a machine file. Only the first of these that matches
 * runs. If none matches, string encryption and console mode are each handled, and both can run in
 * one call.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using CommandLine;
using MagicEvt.Install;
using BelraLia.Logging.Extended;
using System.Diagnostics;
using System.IO;
using MagicEvtFrx;
using MagicEvent;

namespace MagicEvt
{
    class Program
    {
        static void Main(string[] args)
        {
            Options options = new Options();

            // An empty argument list is treated as a start by the service host.
            if (args.Length > 0)
            {
                // If parsing fails, no branch runs and Main returns.
                if (CommandLine.Parser.Default.ParseArguments(args, options))
                {
                    if (options.install)
                    {
                        // The full argument array is passed on, so AssemblyInstaller receives the
                        // same switches.
                        ServiceInstallHelper.Install(undo: false, args: args);
                        // This entry is written even when Install failed, because the helper
                        // catches and prints its own exceptions.
                        ExtendedLogger.Write("Service Installed", EventLogEntryType.Information);
                    }
                    else if (options.uninstall)
                    {
                        ServiceInstallHelper.Install(undo: true, args: args);
                        ExtendedLogger.Write("Service Uninstalled", EventLogEntryType.Information);
                    }
                    else if (!string.IsNullOrEmpty(options.encrypt))
                    {
                        if (File.Exists(options.encrypt))
                        {
                            MachinesFileManager machinesFile = new MachinesFileManager(options.encrypt, false);
                            if (machinesFile.EncryptMachines())
                            {
                                Console.WriteLine("MagicEvents\r\n");
                                // The message names the output as the input path with .enc
                                // appended, for example Machines.txt.enc.
                                Console.WriteLine("File {0}.enc created ok\r\n", options.encrypt);
                            }
                            else
                                Console.WriteLine("File {0} could not be read", options.encrypt);
                        }
                        else
                            Console.WriteLine("File {0} doesn't exist", options.encrypt);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(options.encryptString))
                        {
                            // The printed result is meant to be pasted into the password field of
                            // the machine list file.
                            string encrypted = ProtectData.EncryptString(options.encryptString);
                            Console.WriteLine("This string can be used to configure password field in machine list file.\r\n");
                            Console.WriteLine("String result: \r\n{0}", encrypted);
                            Console.WriteLine("\r\n\r\n");
                        }
                        if (options.console)
                        {
                            Console.WriteLine("MagicEvents");
                            Console.WriteLine("Running....");
                            // Console mode starts the ControllerX singleton in this process
                            // without the service host.
                            ControllerX.Instance.Start();
                        }
                    }
                }
            }
            else
            {
                //It Must run as service
                ServiceBase.Run(new MagicEventService());
            }
        }
    }
}
