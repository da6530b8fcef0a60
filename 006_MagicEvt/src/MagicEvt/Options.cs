/*
 * Defines the command-line switches that the CommandLine library parses into an Options instance.
 * It supplies defaults for the parallelism, the machine list file, the destination address and
 * port, the wait time and the tag. Program reads these values to decide whether to install,
 * uninstall, encrypt a file or a string, or run in the console.
 */
using CommandLine;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace MagicEvt
{
    class Options
    {
        public Options()
        {
        }

        [Option('i', "install", HelpText = "Install Service")]
        public bool install { get; set; }

        [Option('u', "uninstall", HelpText = "Uninstall Service")]
        public bool uninstall { get; set; }

        [Option('c', "console", DefaultValue =null, HelpText = "Runs as a console app")]
        public bool console { get; set; }

        /// <summary>
        /// When -m is absent, the value defaults to 1.
        /// </summary>
        [Option('m', "max", DefaultValue = 1, HelpText = "Max Degree Of Parallelism")]
        public int MaxDegreeOfParallelism { get; set; }

        [Option('f', "file", DefaultValue = "Machines.txt", HelpText = "file with machines")]
        public string file { get; set; }

        [Option('p', "port", DefaultValue = 10010, HelpText = "Destination port")]
        public int port { get; set; }

        [Option('a', "address", DefaultValue = "127.0.0.1", HelpText = "Destination Ip Address")]
        public string address { get; set; }

        /// <summary>
        /// Holds a whole number of seconds as a long and defaults to 30 when -w is absent.
        /// </summary>
        [Option('w', "wait", DefaultValue = 30, HelpText = "Wait in seconds")]
        public long waitSeconds { get; set; }

        [Option('t', "tag", DefaultValue = "tag.value", HelpText = "tag")]
        public string tag { get; set; }

        /// <summary>
        /// Holds a file path rather than a flag. Program treats any non-empty value as the machine
        /// list file to encrypt and checks that the file exists first.
        /// </summary>
        [Option('e', "enc", DefaultValue = null, HelpText = "Encrypt config file")]
        public string encrypt { get; set; }

    /// <summary>
    /// Holds a plain string. Program encrypts a non-empty value and prints the result before any
    /// console run.
    /// </summary>
    [Option('s', "senc", DefaultValue = null, HelpText = "Encrypt string")]
    public string encryptString { get; set; }

        /// <summary>
        /// HelpOption makes the parser call this method to build the help text when help is
        /// requested.
        /// </summary>
        [HelpOption]
        public string GetUsage()
        {
            StringBuilder sb = new StringBuilder();
            // The version shown is the file version of the running assembly's file on disk.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            sb.AppendLine(string.Format("MagicEvent. {0}\r\n", versionInfo.FileVersion));
            sb.AppendLine("-i --install          -> Install as a service");
            sb.AppendLine("-u --uninstall        -> Uninstall as a service");
            sb.AppendLine("-m --max              -> Max Degree Of Parallelism");
            sb.AppendLine("-f --file <file>      -> File with computers to process");
            sb.AppendLine("-a --address          -> Destination Ip Address");
            sb.AppendLine("-p --port             -> Destination port");
            sb.AppendLine("-w --wait             -> Wait at end. In seconds");
            sb.AppendLine("-e --enc <file>       -> Encrypt password field for <file>");
            sb.AppendLine("-s --senc <string>    -> Encrypt string to use in file with computers to process");
            sb.AppendLine("\r\n");
            return sb.ToString();
        }
    }
}
