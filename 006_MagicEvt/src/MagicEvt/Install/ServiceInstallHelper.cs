/*
 * Installs or uninstalls the service by running the installer classes of the program's assembly
 * through AssemblyInstaller. Any failure is printed to standard error as a message and is not
 * passed to the caller.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace MagicEvt.Install
{
    public class ServiceInstallHelper
    {
        public static void Install(bool undo, string[] args)
        {
            try
            {
                Console.WriteLine(undo ? "Uninstalling..." : "Installing...");

                using (AssemblyInstaller inst = new AssemblyInstaller(typeof(Program).Assembly, args))
                {
                    IDictionary state = new Hashtable();
                    inst.UseNewContext = true;
                    try
                    {
                        if (undo)
                            inst.Uninstall(state);
                        else
                        {
                            inst.Install(state);
                            // Commit runs only after Install succeeds. Both calls share one state
                            // dictionary, so Rollback can undo whatever Install recorded.
                            inst.Commit(state);
                        }
                    }
                    catch
                    {
                        try
                        {
                            // A failing Rollback is ignored, so the error that gets rethrown and
                            // printed is the one from the original failure.
                            inst.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }
    }
}
