/*
 * Installs or uninstalls the services described by this assembly's RunInstaller classes through
 * AssemblyInstaller, and reports progress and errors on the console. On install, it first writes
 * the executable's location to a file named after the listening port under the common application
 * data path, then installs and commits. Any failure triggers a rollback before the error is
 * rethrown and printed.
 */
using LogProxyServer.Utils.Paths;
using ProxyServerCommon.Config;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace ProxyServerContainer.Install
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
                    // Gives this run a new install context instead of reusing an existing one.
                    inst.UseNewContext = true;
                    try
                    {
                        if (undo)
                        {
                            inst.Uninstall(state);
                        }
                        else
                        {
                            if (!Directory.Exists(PathsHelper.GetCommonApplicationDataPath()))
                            {
                                Directory.CreateDirectory(PathsHelper.GetCommonApplicationDataPath());
                            }
                            var path = PathsHelper.GetCommonApplicationDataPath();
                            var port = Settings.Instance.ListeningPort;
                            // The file name is the data path with the port number appended, for
                            // example the path followed by 8080.
                            using (var streamWriter = new StreamWriter(path+ port.ToString()))
                            {
                                streamWriter.WriteLine(Assembly.GetExecutingAssembly().Location);

                            }
                            inst.Install(state);
                            inst.Commit(state);
                        }
                    }
                    catch
                    {
                        // Errors from the rollback are swallowed so that the original failure is
                        // the one rethrown.
                        try
                        {
                            inst.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures end up only as a message on standard error, and the method does not
                // throw to its caller.
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
