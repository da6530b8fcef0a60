/*
 * Defines the command-line switches that CommandLine's Parser turns into boolean flags. Program
 * checks these flags to pick install, uninstall, quit, background or console mode. The nomutex
 * flag lets a process keep running even when another instance exists. GetUsage builds the help
 * text, headed by the program name and the executable's file version.
 */
using CommandLine;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace ProxyServerContainer
{
    class Options
    {
        [Option('i', "install", HelpText = "Install Service")]
        public bool install { get; set; }
        [Option('u', "uninstall", HelpText = "Uninstall Service")]
        public bool uninstall { get; set; }
        [Option('q', "quit", HelpText = "Quit")]
        public bool quit { get; set; }
        [Option('a', "apps", HelpText = "App mode")]
        public bool apps { get; set; }
        [Option('n', "nomutex", HelpText = "More than one instance")]
        public bool nomutex { get; set; }
        [Option('c', "console", HelpText = "Console Mode")]
        public bool console { get; set; }
        /// <summary>
        /// Marked HelpOption, so the parser produces this text when help is requested instead of
        /// running the program.
        /// </summary>
        [HelpOption]
        public string GetUsage()
        {
            // The version is read from the file version resource of the running executable and
            // appended directly after the name, with no separator.
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            var usage = new StringBuilder();
            usage.AppendLine("ProxyServerContainer" + version);
            usage.AppendLine("-i --install"+"       -> Install as a service");
            usage.AppendLine("-u --uninstall" + "     -> Uninstall service");
            usage.AppendLine("-c --console" + "       -> Runs as a console app");
            usage.AppendLine("-a --apps" + "          -> Runs as application mode in the background");
            usage.AppendLine("-q --quit" + "          -> close all instance of ProxyServerCointainer");
            usage.AppendLine("\n\n");
            return usage.ToString();
        }
    }
}
