// Stand-in for Enterprise Library Logging 5 (Microsoft.Practices.EnterpriseLibrary.Logging and
// .Common.Configuration), which no package registry serves. Only the members this toolset calls:
// each LogEntry is written as text, all its properties included, to the flat file named by the
// fileName of a listener in the configuration's loggingConfiguration section. A missing section or
// file throws, as the real library does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>A source of logging configuration: the configuration file it reads.</summary>
    public interface IConfigurationSource
    {
        string ConfigurationFile { get; }
    }

    /// <summary>Configuration read from the given file; the file must exist.</summary>
    public class FileConfigurationSource : IConfigurationSource
    {
        public FileConfigurationSource(string configurationFilepath)
        {
            if (!File.Exists(configurationFilepath))
                throw new FileNotFoundException("The configuration file was not found.", configurationFilepath);
            ConfigurationFile = Path.GetFullPath(configurationFilepath);
        }

        public string ConfigurationFile { get; private set; }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public LogEntry()
        {
            Categories = new List<string>();
            ExtendedProperties = new Dictionary<string, object>();
            Severity = TraceEventType.Information;
            TimeStamp = DateTime.UtcNow;
        }

        public string Message { get; set; }
        public ICollection<string> Categories { get; set; }
        public TraceEventType Severity { get; set; }
        public IDictionary<string, object> ExtendedProperties { get; set; }
        public DateTime TimeStamp { get; set; }

        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendFormat(CultureInfo.InvariantCulture, "Timestamp: {0:O}", TimeStamp).AppendLine();
            text.Append("Message: ").AppendLine(Message);
            text.Append("Category: ").AppendLine(string.Join(", ", Categories));
            text.Append("Severity: ").AppendLine(Severity.ToString());
            text.AppendLine("Extended Properties:");
            foreach (var property in ExtendedProperties)
                text.AppendFormat("{0} - {1}", property.Key, property.Value).AppendLine();
            return text.ToString();
        }
    }

    /// <summary>Writes entries to the flat file named in a loggingConfiguration section.</summary>
    public class LogWriter
    {
        private readonly string _fileName;
        private static readonly object _sync = new object();

        internal LogWriter(string configurationFile)
        {
            var section = File.Exists(configurationFile)
                ? XDocument.Load(configurationFile).Root.Element("loggingConfiguration")
                : null;
            if (section == null)
                throw new InvalidOperationException(string.Format("The loggingConfiguration section is missing from {0}.", configurationFile));
            var fileName = section.Descendants("add").Select(a => (string)a.Attribute("fileName")).FirstOrDefault(f => f != null);
            if (fileName == null)
                throw new InvalidOperationException("No listener in loggingConfiguration names a fileName.");
            _fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.ExpandEnvironmentVariables(fileName));
        }

        public void Write(LogEntry log)
        {
            lock (_sync)
            {
                var folder = Path.GetDirectoryName(_fileName);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.AppendAllText(_fileName, log + "----------------------------------------" + Environment.NewLine);
            }
        }
    }

    public class LogWriterFactory
    {
        private readonly IConfigurationSource _source;

        public LogWriterFactory(IConfigurationSource configurationSource)
        {
            _source = configurationSource;
        }

        public LogWriter Create()
        {
            return new LogWriter(_source.ConfigurationFile);
        }
    }

    /// <summary>Static facade over the writer configured in the application's own config file.</summary>
    public static class Logger
    {
        private static LogWriter _writer;

        public static LogWriter Writer
        {
            get
            {
                if (_writer == null)
                    _writer = new LogWriter(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                return _writer;
            }
        }

        public static void Write(object message)
        {
            Writer.Write(new LogEntry { Message = Convert.ToString(message, CultureInfo.InvariantCulture) });
        }
    }
}
