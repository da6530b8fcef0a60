/*
 * Reads typed values from an app settings section held by a derived class, falling back to a
 * caller-supplied default when a key is absent or its text cannot be converted.
 */
using System;
using System.Configuration;
using BelraLia.Logging.Extended;

namespace CYRINO.Common.Config
{
    public abstract class SettingsCommon
    {
        private Configuration _config;
        private AppSettingsSection _appSettings;

        protected AppSettingsSection AppSettings
        {
            get { return _appSettings; }
            set { _appSettings = value; }
        }

        protected Configuration Config
        {
            get { return _config; }
            set { _config = value; }
        }

        /// <summary>
        /// A missing key returns defaultValue without logging. A value that cannot be converted is
        /// logged and gives defaultValue.
        /// </summary>
        protected T TryConvertTo<T>(string key, T defaultValue)
        {
            T returnValue;

            // AppSettings is dereferenced outside the try block, so a derived class must assign it
            // before this call; a missing key gives null here rather than throwing.
            KeyValueConfigurationElement setting = AppSettings.Settings[key];

            if (setting != null)
            {
                // Initialized so the catch can still log the parameter even if reading the value
                // fails.
                string value = String.Empty;
                try
                {
                    value = setting.Value;
                    if (typeof(T).IsEnum)
                    {
                        // Enum.Parse accepts a member name or a numeric string, so "2" also
                        // parses.
                        returnValue = (T)Enum.Parse(typeof(T), value);
                    }
                    else
                    {
                        // For example "42" with T as int returns 42, while "abc" throws and falls
                        // to the catch, which returns defaultValue.
                        returnValue = (T)Convert.ChangeType(value, typeof(T));
                    }
                }
                catch (Exception ex)
                {
                    ExtendedLogger.Write(String.Format("Error: Parameter: {0} Value: {1}", key, value),
                        System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(String.Format("Error: {0}", ex.Message),
                        System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace),
                        System.Diagnostics.EventLogEntryType.Error);
                    returnValue = defaultValue;
                }
            }
            else
            {
                returnValue = defaultValue;
            }

            return returnValue;
        }
    }
}
