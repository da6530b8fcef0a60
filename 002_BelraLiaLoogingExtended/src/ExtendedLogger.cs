using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BelraLia.Looging.Extended
{
	/// <summary>
	/// Provides easy-to-use methods for logging events.
	/// </summary>
	public static class ExtendedLogger
    {
        static LogWriter ActiveLogWriter;
        public const string KeyDateTime = "DateTime";
        public const string KeyMethodName = "Method";
        public const string KeyClassName = "Class";
        public const string KeyModuleName = "Module";
        public const string KeyParametersName = "Parameters";
        public const string KeyResult = "Result";

        /// <summary>
        /// Static constructor - Default settings.
        /// </summary>
        static ExtendedLogger()
		{
            ActiveLogWriter = null;
        }

        public static void UseDefaultConfiguration()
        {
            // configuration...default location...
            try
            {
                // we use the existing .config file being default of the application...
                Logger.Write(string.Format("Configuration for logger is being loaded from the default location"));
                // The writer is captured only after Logger.Write succeeds, so a failing default
                // configuration leaves ActiveLogWriter null and the catch skips the normal write.
                ActiveLogWriter = Logger.Writer;
                
                // lets write to the log about having successfully loaded the file configuration...
                Write(string.Format("Configuration for logger loaded from the default location"));
                // On first use, UseDefaultConfiguration is reached from inside Write, and these
                // calls write ahead of the entry that triggered it.
                Write(LogEnvironmentInformation());
            }
            catch (Exception e)
            {
                string LogString = string.Format("Exception:[{0}] thrown while loading configuration for logger from default file", e.ToString());

                // emergency write...
                EmergencyWrite(LogString);
                // just write into the log
                if (ActiveLogWriter != null)
                    Write(LogString);
            }
        }

        public static void UseFileConfiguration(string LoadedConfigurationFileNameWithPath)
		{
			// configuration...
			try
			{
				IConfigurationSource configurationSource = new FileConfigurationSource(LoadedConfigurationFileNameWithPath);

				// ...build factories needed to create a LogWriterImpl instance (how to sink the writes to, how to format the entries...)
				// create the LogWriter from the configuration...
				ActiveLogWriter = new LogWriterFactory(configurationSource).Create();
				
				// lets write to the log about having successfully loaded the file configuration...
				Write(string.Format("Configuration for logger loaded from the file: [{0}]", LoadedConfigurationFileNameWithPath));
                Write(LogEnvironmentInformation());
            }
            catch (Exception e)
			{
                // The path is repeated in the message so the fallback file shows which
                // configuration failed to load.
                string LogString = string.Format("Exception:[{0}] thrown while loading configuration for logger from the file: [{1}]", e.ToString(), LoadedConfigurationFileNameWithPath);

                // emergency write...
                EmergencyWrite(LogString);
                // just write into the log
                Write(LogString);
            }
        }
        private static string LogEnvironmentInformation()
        {
            string LogString = string.Empty;

            // log the extended logger version
            Assembly assembly = Assembly.GetExecutingAssembly();
            if (assembly != null)
            {
                AssemblyName assemblyName = assembly.GetName();
                if(assemblyName != null)
                    LogString += string.Format("ExtendedLogger:[{0}], Version:[{1}]", assemblyName.FullName, assemblyName.Version);
            }

            // log the user (end target...) version
            assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                AssemblyName assemblyName = assembly.GetName();
                if (assemblyName != null)
                    LogString += string.Format("User-EntryAssembly:[{0}], Version:[{1}]", assemblyName.FullName, assemblyName.Version);
            }
            return LogString;
        }

        /// <summary>
        /// Files are split per hour of the 24-hour clock ("HH"), e.g. Emergency_2024011521.log. Every exception is swallowed, so this method never throws
        /// and can be called from any catch block.
        /// </summary>
        public static void EmergencyWrite(string LogString, string prefix = "Emergency", string logPath = @"C:\Temp__")
		{
			try
			{
				string LogFileName = String.Format(@"{0}\{1}_{2}.log", logPath, prefix, System.DateTime.Now.ToString("yyyyMMddHH"));
				using (StreamWriter LogStreamWriter = new StreamWriter(LogFileName, true))
				{
					// The line carries its own timestamp, since the hour-based file name does not
					// give minutes or seconds.
					LogStreamWriter.WriteLine(string.Concat(System.DateTime.Now.ToShortDateString(), " ", System.DateTime.Now.ToString("HH:mm:ss.fff"), " : ", LogString));
				}
			}
			catch (Exception)
			{
                // write gone wrong, but we drop it
            }
        }

		internal static string GetCallingMethodName(int CallerNestingIndex)
        {
			string CallingMethodName = String.Empty;
			try
			{
				CallingMethodName = GetCallingMethodBase(CallerNestingIndex).Name;
			}
			catch (Exception e)
			{
                EmergencyWrite(string.Format("GetCallingMethodName: [{0}]", e.ToString()));
			}

			return CallingMethodName;
		}

		internal static MethodBase GetCallingMethodBase(int CallerNestingIndex)
        {
			MethodBase CallingMethodBase = null;

			StackTrace ActualStackTrace = null;
			try
			{
				// get the calling method name (as required...)
				ActualStackTrace = new StackTrace();
				// GetFrame returns null when the index is past the stack depth; the resulting
				// exception is caught and the method returns null.
				CallingMethodBase = ActualStackTrace.GetFrame(CallerNestingIndex).GetMethod();
			}
			catch (Exception e)
			{
                EmergencyWrite(string.Format("GetCallingMethodBase Exception found:[{0}], CallerNestingIndex:[{1}], ActualStackTrace.FrameCount:[{2}].", e.ToString(), CallerNestingIndex, ActualStackTrace.FrameCount));

				// Every frame is dumped so a wrong nesting index can be traced from the fallback
				// file.
				if (ActualStackTrace != null)
				{
					foreach (StackFrame frame in ActualStackTrace.GetFrames())
						EmergencyWrite(string.Format("Method:[{0}], [{1}]", frame.GetMethod().Name, frame.ToString()));
				}
			}
			return CallingMethodBase;
		}

		public static void Write(string Message)
		{
			Write(Message, EventLogEntryType.Information, GetCallingMethodBase(2));
		}

		public static void Write(string Message, EventLogEntryType MessageEventLogEntryType)
		{
			// get the calling method name...
			Write(Message, MessageEventLogEntryType, GetCallingMethodBase(2));
        }

		public static void Write(String category, string Message, EventLogEntryType MessageEventLogEntryType)
		{
			LogEntry LogEntryToWrite = new LogEntry();
			LogEntryToWrite.Message = string.Format("[{0}] : [{1}]", MessageEventLogEntryType, Message);
			LogEntryToWrite.Categories.Add(category);
			LogEntryToWrite.Severity = MessageEventLogEntryType == EventLogEntryType.Error ? TraceEventType.Error : MessageEventLogEntryType == EventLogEntryType.Warning ? TraceEventType.Warning : TraceEventType.Information;

			Write(LogEntryToWrite, GetCallingMethodBase(2));
		}

		internal static void Write(string Message, EventLogEntryType MessageEventLogEntryType, MethodBase methodBase)
		{
			LogEntry LogEntryToWrite = new LogEntry();
			LogEntryToWrite.Message = string.Format("[{0}] : [{1}]", MessageEventLogEntryType, Message);
			// Error and Warning keep their level; every other entry type, including audits, is
			// logged as Information.
			if (MessageEventLogEntryType == EventLogEntryType.Error)
				LogEntryToWrite.Severity = TraceEventType.Error;
			else if (MessageEventLogEntryType == EventLogEntryType.Warning)
				LogEntryToWrite.Severity = TraceEventType.Warning;
			else
				LogEntryToWrite.Severity = TraceEventType.Information;

			Write(LogEntryToWrite, methodBase);
		}

		public static void Write(LogEntry LoggedLogEntry)
		{
			// get the calling method name...
			Write(LoggedLogEntry, GetCallingMethodBase(2));
        }

		internal static void Write(LogEntry LoggedLogEntry, MethodBase methodBase)
		{
			String CallingMethodName = "";
			String CallingClassName = "";
			String CallingModuleName = "";
			try
			{
				// get the calling method base litteral properties
				if (methodBase != null)
				{
					CallingMethodName = methodBase.Name;
					CallingModuleName = methodBase.Module.Name;
					CallingClassName = methodBase.ReflectedType.ToString();
				}

				// we now amend the extended properties supported in the required format...
				LoggedLogEntry.ExtendedProperties[KeyDateTime] = System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString();
				LoggedLogEntry.ExtendedProperties[KeyModuleName] = CallingModuleName;
				LoggedLogEntry.ExtendedProperties[KeyClassName] = CallingClassName;
				LoggedLogEntry.ExtendedProperties[KeyMethodName] = CallingMethodName;
				LoggedLogEntry.ExtendedProperties[KeyParametersName] = "None";
				LoggedLogEntry.ExtendedProperties[KeyResult] = string.Empty;

                // A writer is created on first use, so callers need not configure anything. If
                // UseDefaultConfiguration fails, ActiveLogWriter stays null and the next line
                // throws into the catch below, which routes the entry to the fallback file.
                if (ActiveLogWriter == null) UseDefaultConfiguration();

                // write the actual log entry...
				ActiveLogWriter.Write(LoggedLogEntry);
			}
			catch (Exception e)
			{
                // LogEntry is formatted through its ToString, so the whole entry, not just the
                // message text, reaches the fallback file.
                EmergencyWrite(string.Format("Writing of entry with message: [{0}] failed with exception: [{1}]", LoggedLogEntry, e.ToString()));
			}
		}
	}
}
