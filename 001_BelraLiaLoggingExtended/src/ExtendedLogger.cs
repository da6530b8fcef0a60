using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace BelraLia.Logging.Extended
{
    // ReSharper disable once InconsistentNaming
	/// <summary>
	/// Support for extended logging events with structured information - time stamp, current method name, method parameters, class name within which event happened
	/// </summary>
	public static class ExtendedLogger
	{

		#region Private members

	    private static LogWriter ActiveLogWriter;

		#endregion
            #region Public constants

	    public const string KeyDateTime = "DateTime";

	    public const string KeyMethodName = "Method";

	    public const string KeyClassName = "Class";

	    public const string KeyModuleName = "Module";

        public const string KeyParametersName = "Parameters";

	    public const string KeyResult = "Result";

		#endregion
	    #region Initialization

	    /// <summary>
		/// Static initialization; the log writer is prepared on first use
		/// </summary>
	    static ExtendedLogger()
		{
		}

		/// <summary>
		/// Uses default configuration file, which is in the same folder as startup configuration file
		/// </summary>
		public static void UseDefaultConfiguration()
		{
			try
			{
				// Logger.Write makes the static Logger load the default configuration. If that
				// load throws, ActiveLogWriter keeps its previous value.
				Logger.Write(string.Format(CultureInfo.CurrentCulture, @"Configuration for logger is being loaded from the default location"));
				// Assign the writer before the Write calls below, because Write reloads the
				// default configuration whenever ActiveLogWriter is null and would otherwise
				// re-enter this method.
				ActiveLogWriter = Logger.Writer;
				Write(string.Format(CultureInfo.CurrentCulture, @"Configuration for logger loaded from the default location"));
				Write(LogEnvironmentInformation());
			}
			catch (Exception e)
			{
				var ExceptionString = string.Format(CultureInfo.CurrentCulture, @"Exception:[{0}] thrown while loading configuration for logger from default file", e);
				EmergencyWrite(ExceptionString);
				// Only forward to Write when a writer exists. With a null writer, Write would call
				// this method again.
				if (ActiveLogWriter != null)
					Write(ExceptionString);
			}
		}

		/// <summary>
		/// Uses the logging configuration from the given file
		/// </summary>
		/// <param name="LoadedConfigurationFileNameWithPath">configuration file name with its full path</param>
		public static void UseFileConfiguration(string LoadedConfigurationFileNameWithPath)
		{
			try
			{
				// Test if file can be loaded at all
				var source = new FileConfigurationSource(LoadedConfigurationFileNameWithPath);
                var factory = new LogWriterFactory(source);

				// If Create throws, this assignment never happens and any writer configured
				// earlier stays active.
				ActiveLogWriter = factory.Create();

                Write(string.Format(CultureInfo.CurrentCulture, @"Configuration for logger loaded from the file: [{0}]", LoadedConfigurationFileNameWithPath));
				Write(LogEnvironmentInformation());

			}
			catch (Exception e)
			{
				var ExceptionString = string.Format(CultureInfo.CurrentCulture, @"Exception:[{0}] thrown while loading configuration for logger from the file: [{1}]", e, LoadedConfigurationFileNameWithPath);
				EmergencyWrite(ExceptionString);
				// If no writer was ever set, this Write falls back to the default configuration
				// before logging the error.
				Write(ExceptionString);
			}
		}

		/// <summary>
		/// Formats current assembly information
		/// </summary>
		/// <returns></returns>
		private static string LogEnvironmentInformation()
		{
			// The string is empty when neither assembly name resolves. GetEntryAssembly returns
			// null when no managed entry point exists, for example under an unmanaged host.
			var retVal = string.Empty;
			var ownAssembly = Assembly.GetExecutingAssembly();
			if (ownAssembly != null)
			{
				var ownAssemblyName = ownAssembly.GetName();
				if (ownAssemblyName != null)
				{
					retVal = retVal + string.Format(CultureInfo.CurrentCulture, @"ExtendedLogger:[{0}], Version:[{1}]", ownAssemblyName.FullName, ownAssemblyName.Version);
				}
			}

			var entryAssembly = Assembly.GetEntryAssembly();
			if (entryAssembly != null)
			{
				var entryAssemblyName = entryAssembly.GetName();
				if (entryAssemblyName != null)
				{
					// The two parts are joined with no separator between them.
					retVal = retVal + string.Format(CultureInfo.CurrentCulture, @"User-EntryAssembly:[{0}], Version:[{1}]", entryAssemblyName.FullName, entryAssemblyName.Version);
				}
			}

			return retVal;
		}
		#endregion
		#region Support methods

		/// <summary>
		/// Method to use when Write not yet intialized or will not work
		/// </summary>
		/// <param name="LogString">String to place into Emergency log</param>
		/// <param name="prefix">Name of log to write into</param>
		/// <param name="logPath">Folder where to look into</param>
		public static void EmergencyWrite(string LogString, string prefix = "Emergency", string logPath = @"C:\Temp__")
		{
			// Every failure is swallowed so that the fallback path never throws back into the
			// logging code that called it.
			try
			{
				// One file per hour of the 24-hour clock, e.g. Emergency_<yyyyMMdd>14.log.
				string filename = string.Format(CultureInfo.CurrentCulture, @"{0}\{1}_{2}.log", logPath, prefix, DateTime.Now.ToString("yyyyMMddHH"));
				using (var writer = new StreamWriter(filename, true))
				{
					writer.WriteLine(DateTime.Now.ToShortDateString() + @" " + DateTime.Now.ToString("HH:mm:ss.fff") + @" : " + LogString);
				}
			}
			catch (Exception)
			{
				// do nothing                  
			}
			
		}

		/// <summary>
		/// Obtains name of calling method based on caller nesting index in stack
		/// </summary>
		/// <param name="CallerNestingIndex">1 - caller of this method, 2 -caller of this method caller, etc.</param>
		/// <returns>Caller method name</returns>
		internal static string GetCallingMethodName(int CallerNestingIndex)
		{
			var retVal = string.Empty;

			try
			{
				// Any failure, including a null method base, yields an empty name.
				retVal = GetCallingMethodBase(CallerNestingIndex).Name;
			}
			catch (Exception e)
			{
				EmergencyWrite(string.Format(CultureInfo.CurrentCulture, @"GetCallingMethodName: [{0}]", e), "Emergency", @"C:\Temp__");
			}
			return retVal;
		}

		/// <summary>
		/// Obtains Caller method base based on caller nesting index in stack
		/// </summary>
		/// <param name="CallerNestingIndex">1 - caller of this method, 2 -caller of this method caller, etc.</param>
		/// <returns>Caller method base</returns>
		internal static MethodBase GetCallingMethodBase(int CallerNestingIndex)
		{
			MethodBase retVal = null;

			StackTrace stackTrace = null;

			try
			{
				stackTrace = new StackTrace();
				// An index past the last frame makes GetFrame return null, so GetMethod throws and
				// the result stays null.
				retVal = stackTrace.GetFrame(CallerNestingIndex).GetMethod();
			}
			catch (Exception e)
			{
				EmergencyWrite(string.Format(CultureInfo.CurrentCulture, @"GetCallingMethodBase Exception found:[{0}], CallerNestingIndex:[{1}], ActualStackTrace.FrameCount:[{2}].", e, CallerNestingIndex, stackTrace.FrameCount), "Emergency", @"C:\Temp__");
				if (stackTrace != null)
				{
					StackFrame[] frames = stackTrace.GetFrames();

					if (frames != null)
					{
						foreach (var frame in frames)
						{
							EmergencyWrite(string.Format(CultureInfo.CurrentCulture, @"Method:[{0}], [{1}]", frame.GetMethod().Name, frame), "Emergency", @"C:\Temp__");
						}
					}
				}
			}
			return retVal;

		}

		#endregion

		#region File Logging methods

		/// <summary>
		/// Sends a message to the active logging sink(s) using Information severity and does not emit an event. This could be suppressed based on configuration.
		/// </summary>
		/// <param name="Message">The message to send to the logging system.</param>
		public static void Write(string Message)
		{
			Write(Message, EventLogEntryType.Information, GetCallingMethodBase(2));
		}

		/// <summary>
		/// Writes Event Log Message of certain type
		/// </summary>
		public static void Write(string Message, EventLogEntryType MessageEventLogEntryType)
		{
			// Frame 0 is GetCallingMethodBase, frame 1 is this overload, frame 2 is its caller.
			Write(Message, MessageEventLogEntryType, GetCallingMethodBase(2));
		}

        /// <summary>
        /// Sends a message to the active logging sink(s) using Information severity and does not emit an event. This could be suppressed based on configuration.
        /// </summary>
        /// <param name="category">Name of the category to write this log to</param>
        /// <param name="Message">The message to send to the logging system.</param>
        /// <param name="MessageEventLogEntryType">The message severity to send toe logging system.</param>
        public static void Write(string category, string Message, EventLogEntryType MessageEventLogEntryType)
        {
            var logEntry = new LogEntry { Message = string.Format(CultureInfo.CurrentCulture, @"[{0}] : [{1}]", MessageEventLogEntryType, Message ) };
            logEntry.Categories.Add(category);
            logEntry.Severity = MessageEventLogEntryType == EventLogEntryType.Error ? TraceEventType.Error : MessageEventLogEntryType == EventLogEntryType.Warning ? TraceEventType.Warning : TraceEventType.Information;
            Write(logEntry, GetCallingMethodBase(2));
        }

		/// <summary>
		/// Writes Event Log Message of certain type
		/// </summary>
		internal static void Write(string Message, EventLogEntryType MessageEventLogEntryType, MethodBase methodBase)
		{
		    var logEntry = new LogEntry { Message = string.Format(CultureInfo.CurrentCulture, @"[{0}] : [{1}]", MessageEventLogEntryType, Message) };
            // Only Error and Warning map to their own severities. Every other EventLogEntryType,
            // including the audit types, is logged as Information.
            if (MessageEventLogEntryType == EventLogEntryType.Error)
            {
                logEntry.Severity = TraceEventType.Error;
            }
            else if (MessageEventLogEntryType == EventLogEntryType.Warning)
            {
                logEntry.Severity = TraceEventType.Warning;
            }
            else
            {
                logEntry.Severity = TraceEventType.Information;
            }
            Write(logEntry, methodBase);
		}

		public static void Write(LogEntry LoggedLogEntry)
		{
			// Frame 0 is GetCallingMethodBase, frame 1 is this overload, frame 2 is its caller.
			Write(LoggedLogEntry, GetCallingMethodBase(2));
		}

		internal static void Write(LogEntry LoggedLogEntry, MethodBase methodBase)
		{
			var methodName = string.Empty;
			var className = string.Empty;
			var moduleName = string.Empty;
			try
			{
				if (methodBase != null)
				{
					methodName = methodBase.Name;
					moduleName = methodBase.Module.Name;
					// A null Module or ReflectedType throws here and is handled by the catch,
					// which sends the entry to the emergency file.
					className = methodBase.ReflectedType.ToString();
				}

				LoggedLogEntry.ExtendedProperties[KeyDateTime] = DateTime.Now.ToShortDateString() + @" " + DateTime.Now.ToShortTimeString();
				LoggedLogEntry.ExtendedProperties[KeyModuleName] = moduleName;
				LoggedLogEntry.ExtendedProperties[KeyClassName] = className;
				LoggedLogEntry.ExtendedProperties[KeyMethodName] = methodName;
				LoggedLogEntry.ExtendedProperties[KeyParametersName] = @"None";
				LoggedLogEntry.ExtendedProperties[KeyResult] = string.Empty; 

				// The writer is created lazily on the first write that finds no configuration.
				if (ActiveLogWriter == null)
					UseDefaultConfiguration();

				//	Logging is done by same reference that is set during initialization
				ActiveLogWriter.Write(LoggedLogEntry);
			}
			catch (Exception e)
			{
				EmergencyWrite(string.Format(CultureInfo.CurrentCulture, @"Writing of entry with message: [{0}] failed with exception: [{1}]", LoggedLogEntry, e), "Emergency", @"C:\Temp__");
			}

		}
		#endregion



	}
}
