// Stand-in for the CommandLineParser 1.9 API (only 2.x, a different API, is served): the
// attributes and Parser.Default.ParseArguments(args, options) that the Options classes use.
// Defaults are applied; --help or a bad option prints the [HelpOption] text and returns false.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; private set; }
        public string LongName { get; private set; }
        public string HelpText { get; set; }
        public object DefaultValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HelpOptionAttribute : Attribute
    {
    }

    public class Parser
    {
        private static readonly Parser _default = new Parser(Console.Error);
        private readonly TextWriter _helpWriter;

        public Parser(TextWriter helpWriter)
        {
            _helpWriter = helpWriter;
        }

        public static Parser Default
        {
            get { return _default; }
        }

        public bool ParseArguments(string[] args, object options)
        {
            var properties = options.GetType().GetProperties()
                .Select(p => new { Property = p, Option = p.GetCustomAttribute<OptionAttribute>() })
                .Where(p => p.Option != null).ToList();
            foreach (var p in properties.Where(p => p.Option.DefaultValue != null))
                p.Property.SetValue(options, Convert.ChangeType(p.Option.DefaultValue, p.Property.PropertyType));

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Only the exact forms -x and --name match here. CommandLineParser 1.9 also
                // accepts --name=value and -xvalue, which this stub treats as unknown, printing
                // the help and returning false.
                var match = properties.FirstOrDefault(p => arg == "-" + p.Option.ShortName || arg == "--" + p.Option.LongName);
                if (match == null)
                    return Help(options);
                if (match.Property.PropertyType == typeof(bool))
                {
                    match.Property.SetValue(options, true);
                    continue;
                }
                if (++i == args.Length)
                    return Help(options);
                try
                {
                    match.Property.SetValue(options, Convert.ChangeType(args[i], match.Property.PropertyType));
                }
                catch (Exception)
                {
                    return Help(options);
                }
            }
            return true;
        }

        private bool Help(object options)
        {
            var help = options.GetType().GetMethods().FirstOrDefault(m => m.GetCustomAttribute<HelpOptionAttribute>() != null);
            if (help != null)
                _helpWriter.Write(help.Invoke(options, null));
            return false;
        }
    }
}
