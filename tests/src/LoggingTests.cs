using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BelraLia.Logging.Extended;
using CYRINO.Common.Config;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests of ExtendedLogger and SettingsCommon; each test points the logger at its own log file
    /// and reads the written entries back.
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// Entry splits the log text on this line, so a piece holds one entry only while entries
        /// are written with this line between them.
        /// </summary>
        private const string Separator = "----------------------------------------";

        /// <summary>
        /// Writes a config with no app settings whose log goes to a fresh folder, then switches the
        /// logger to it. Returns the log path so a test reads only its own entries.
        /// </summary>
        internal static string UseNewLogFile()
        {
            string folder = TestPaths.NewFolder();
            string log = Path.Combine(folder, "app.log");
            string config = Path.Combine(folder, "logging.config");
            File.WriteAllText(config, ConfigFile.Xml(new Dictionary<string, string>(), log));
            ExtendedLogger.UseFileConfiguration(config);
            return log;
        }

        private static string Entry(string log, string message)
        {
            // Single throws when no piece or more than one piece holds the bracketed message, so
            // each message must occur once per log. The brackets keep "[copy]" from matching
            // "[copy category]".
            return File.ReadAllText(log).Split(new[] { Separator }, StringSplitOptions.None).Single(e => e.Contains("[" + message + "]"));
        }

        [Fact]
        public void UseFileConfiguration_WritesEachOverloadWithItsCallerAndSeverity()
        {
            string log = UseNewLogFile();

            ExtendedLogger.Write("plain");
            ExtendedLogger.Write("typed", EventLogEntryType.Error);
            ExtendedLogger.Write("Debug", "categorized", EventLogEntryType.Warning);
            // The entry is looked up below as "entry", so its text must contain "[entry]"; the
            // message carries the brackets itself.
            ExtendedLogger.Write(new LogEntry { Message = "[entry]" });
            ExtendedLogger.Write("audit", EventLogEntryType.SuccessAudit);
            // A path that doesn't exist must not throw, and the asserts below show later writes
            // still reach the earlier log file.
            ExtendedLogger.UseFileConfiguration("/nonexistent/logging.config");
            ExtendedLogger.Write("after a missing configuration", EventLogEntryType.Warning);

            foreach (string message in new[] { "plain", "typed", "categorized", "entry", "audit", "after a missing configuration" })
            {
                string entry = Entry(log, message);
                Assert.Contains("Method - " + nameof(UseFileConfiguration_WritesEachOverloadWithItsCallerAndSeverity), entry);
                Assert.Contains("Class - Tests.LoggingTests", entry);
                // The module recorded is the test assembly, not the logging library.
                Assert.Contains("Module - Tests.exe", entry);
                Assert.Contains("DateTime - ", entry);
                Assert.Contains("Parameters - None", entry);
            }
            Assert.Contains("Severity: Information", Entry(log, "plain"));
            Assert.Contains("Severity: Error", Entry(log, "typed"));
            Assert.Contains("Category: Debug", Entry(log, "categorized"));
            Assert.Contains("Severity: Warning", Entry(log, "categorized"));
            // SuccessAudit is expected to be recorded as Information, not under its own name.
            Assert.Contains("Severity: Information", Entry(log, "audit"));
            Assert.Contains("Severity: Warning", Entry(log, "after a missing configuration"));
        }

        [Fact]
        public void EmergencyWrite_AppendsToTheFileOfTheHourOnTheTwentyFourHourClock()
        {
            string folder = TestPaths.NewFolder();
            DateTime before = DateTime.Now;
            ExtendedLogger.EmergencyWrite("first", "Unit", folder);
            ExtendedLogger.EmergencyWrite("second", "Unit", folder);
            MyLog.MyExtendedLogger.EmergencyWrite("third", "Unit", folder);
            DateTime after = DateTime.Now;

            // The file name carries the hour, so writes that straddle an hour change land in the
            // file of either time. For example, before at 09:59 and after at 10:00 gives the
            // candidate hours 09 and 10.
            string file = new[] { before, after }.Select(t => Path.Combine(folder, "Unit_" + t.ToString("yyyyMMddHH") + ".log")).First(File.Exists);
            string[] lines = File.ReadAllLines(file);
            // Three writes through both entry points go to the same file, one line each.
            Assert.Equal(3, lines.Length);
            // HH is the 24-hour clock, so 1 p.m. appears as 13. The time ends in milliseconds and
            // " : message".
            Assert.Matches(@" (" + before.ToString("HH") + "|" + after.ToString("HH") + @"):\d\d:\d\d\.\d{3} : first$", lines[0]);
            Assert.EndsWith(" : third", lines[2]);
            // A folder that can't be written must not throw; the test fails if this call does.
            ExtendedLogger.EmergencyWrite("never throws", "Unit", "/proc/none");
        }

        [Fact]
        public void LooggingCopy_RecordsTheCallerOfWrite()
        {
            string folder = TestPaths.NewFolder();
            string log = Path.Combine(folder, "app.log");
            File.WriteAllText(Path.Combine(folder, "logging.config"), ConfigFile.Xml(new Dictionary<string, string>(), log));
            // The same config as UseNewLogFile, applied to the Looging copy's own logger class.
            BelraLia.Looging.Extended.ExtendedLogger.UseFileConfiguration(Path.Combine(folder, "logging.config"));

            BelraLia.Looging.Extended.ExtendedLogger.Write("copy", EventLogEntryType.Warning);
            BelraLia.Looging.Extended.ExtendedLogger.Write("Debug", "copy category", EventLogEntryType.Error);

            Assert.Contains("Method - " + nameof(LooggingCopy_RecordsTheCallerOfWrite), Entry(log, "copy"));
            Assert.Contains("Severity: Warning", Entry(log, "copy"));
            Assert.Contains("Method - " + nameof(LooggingCopy_RecordsTheCallerOfWrite), Entry(log, "copy category"));
            Assert.Contains("Severity: Error", Entry(log, "copy category"));
        }

        [Fact]
        public void FirstWrite_UsesTheProgramsOwnConfiguration_AndNeverThrowsWithoutIt()
        {
            string log = Path.Combine(TestPaths.NewFolder(), "default.log");
            // Sandbox runs code with the given text as the program's own config, so the first
            // Write loads it without any Use call.
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string>(), log)))
            {
                sandbox.Run(() => ExtendedLogger.Write("first write"));
            }
            Assert.Contains("[first write]", File.ReadAllText(log));

            // A config with no log file: neither the write nor UseDefaultConfiguration may throw.
            using (var sandbox = new Sandbox(ConfigFile.Xml(new Dictionary<string, string>(), null)))
            {
                sandbox.Run(() =>
                {
                    ExtendedLogger.Write("nowhere to go");
                    ExtendedLogger.UseDefaultConfiguration();
                });
            }
        }

        [Fact]
        public void UseDefaultConfiguration_WritesToTheFileOfTheProgramsConfig()
        {
            ExtendedLogger.UseDefaultConfiguration();
            ExtendedLogger.Write("default " + nameof(UseDefaultConfiguration_WritesToTheFileOfTheProgramsConfig));
            // The default config logs to logs/Tests.log under Bin. That file keeps entries from
            // other runs, so the message carries the test name.
            Assert.Contains("[default " + nameof(UseDefaultConfiguration_WritesToTheFileOfTheProgramsConfig) + "]", File.ReadAllText(Path.Combine(TestPaths.Bin, "logs", "Tests.log")));
        }

        /// <summary>
        /// Opens the given file as the exe config so the test can call TryConvertTo.
        /// </summary>
        private class CommonSettings : SettingsCommon
        {
            public CommonSettings(string file)
            {
                Config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
                AppSettings = Config.AppSettings;
            }

            public T Get<T>(string key, T defaultValue)
            {
                return TryConvertTo(key, defaultValue);
            }
        }

        [Fact]
        public void SettingsCommon_TryConvertTo_ConvertsPresentKeysAndFallsBackToTheDefault()
        {
            // A fresh log, so the conversion error checked at the end is found in this test's own
            // entries.
            string log = UseNewLogFile();
            string file = Path.Combine(TestPaths.NewFolder(), "settings.config");
            File.WriteAllText(file, ConfigFile.Xml(new Dictionary<string, string> { { "Port", "514" }, { "Location", "LocalMachine" }, { "Id", "not a guid" }, { "Count", "many" } }, null));
            var settings = new CommonSettings(file);

            Assert.Equal(514, settings.Get("Port", 1));
            // "many" isn't an int, so the default 3 comes back.
            Assert.Equal(3, settings.Get("Count", 3));
            // Enum values convert from their names.
            Assert.Equal(StoreLocation.LocalMachine, settings.Get("Location", StoreLocation.CurrentUser));
            Assert.Equal("fallback", settings.Get("Missing", "fallback"));
            Guid fallback = Guid.NewGuid();
            // A value that doesn't convert returns the default and logs the key and the raw value.
            Assert.Equal(fallback, settings.Get("Id", fallback));
            Assert.Contains("Error: Parameter: Id Value: not a guid", File.ReadAllText(log));
        }
    }
}
