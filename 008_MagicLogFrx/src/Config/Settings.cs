/*
 * Loads a few application settings from the entry assembly's exe configuration into one lazily
 * created instance and writes them back on Save. LoadSettings opens the configuration and reads
 * each key through TryConvertTo. TryConvertTo returns a fallback value when a key is missing or
 * cannot be converted, and adds missing keys to the in-memory appSettings section. Save copies the
 * current property values into those entries and persists them. FolderSection reads its section
 * from the same opened configuration each time it is used.
 */
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using BelraLia.Logging.Extended;
namespace MagicLogFrx.Config
{
    public class Settings
    {
        /// <summary>
        /// OpenExeConfiguration takes this executable path and opens the matching .config file;
        /// setting Path only has an effect before Instance is first read.
        /// </summary>
        public static string Path = Assembly.GetEntryAssembly().Location;
        private static Settings _instance = null;
        private System.Configuration.Configuration _config;
        private AppSettingsSection _appSettings;
        private string _StartOptions;
        private bool _EnableFolders;
        private int _PollingInterval;
        private int _MaxDegreeOfParallelism;
        private string _CertiticateSubjectDistinguishedName;
        private Settings(string path)
        {
            LoadSettings(path);
        }
        public static Settings Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The instance is built once, from Path; later changes to Path do not reload
                    // it, though LoadSettings can be called again directly with another path.
                    _instance = new Settings(Path);
                }
                return _instance;
            }
        }
        public void LoadSettings(string path)
        {
            _config = ConfigurationManager.OpenExeConfiguration(path);
            // When _config is null, the fields keep their type defaults (null, false, 0) instead
            // of the fallbacks below, and Save does nothing.
            if (_config != null)
            {
                // _appSettings must be assigned before the TryConvertTo calls, because they both
                // read keys from it and add keys to it.
                _appSettings = (AppSettingsSection)_config.GetSection("appSettings");
                _StartOptions = TryConvertTo<string>("StartOptions", "B");
                _EnableFolders = TryConvertTo<bool>("EnableFolders", true);
                // Example: with no PollingInterval key, 100 is returned and "100" is added to
                // appSettings.
                _PollingInterval = TryConvertTo<int>("PollingInterval", 100);
                _MaxDegreeOfParallelism = TryConvertTo<int>("MaxDegreeOfParallelism", 1);
                _CertiticateSubjectDistinguishedName =  TryConvertTo<string>("CertiticateSubjectDistinguishedName", "");
            }
        }
        /// <summary>
        /// Each key exists in appSettings, since loading adds every missing one.
        /// </summary>
        public void Save()
        {
            if (_config != null)
            {
                // Values are written with ToString, so the bool is stored as "True" or "False",
                // which Convert.ChangeType parses again on the next load.
                _appSettings.Settings["StartOptions"].Value = StartOptions.ToString();
                _appSettings.Settings["PollingInterval"].Value = PollingInterval.ToString();
                _appSettings.Settings["MaxDegreeOfParallelism"].Value = MaxDegreeOfParallelism.ToString();
                _appSettings.Settings["EnableFolders"].Value = EnableFolders.ToString();
                _appSettings.Settings["CertiticateSubjectDistinguishedName"].Value = CertiticateSubjectDistinguishedName;


                // Modified mode writes only the properties that changed since the file was opened.
                _config.Save(ConfigurationSaveMode.Modified);
                ExtendedLogger.Write("MagicLog: Config settings saved", EventLogEntryType.Information);
            }
        }
        public string StartOptions
        {
            get { return _StartOptions; }
            set { _StartOptions = value; }
        }
        public bool EnableFolders
        {
            get { return _EnableFolders; }
            set { _EnableFolders = value; }
        }
        public int PollingInterval
        {
            get { return _PollingInterval; }
            set { _PollingInterval = value; }
        }
        public int MaxDegreeOfParallelism
        {
            get { return _MaxDegreeOfParallelism; }
            set { _MaxDegreeOfParallelism = value; }
        }
        public string CertiticateSubjectDistinguishedName
        {
            get { return _CertiticateSubjectDistinguishedName; }
            set { _CertiticateSubjectDistinguishedName = value; }
        }
        public MagicLogFrx.Configuration.FolderSection FolderSection
        {
            get
            {
                // This reads from the configuration opened in LoadSettings, unlike ConfigHelper,
                // which goes through ConfigurationManager.
                return (MagicLogFrx.Configuration.FolderSection)_config.GetSection("folderSection");
            }
        }

        /// <summary>
        /// A value that cannot be converted, such as "abc" for an int, gives the default.
        /// </summary>
        private T TryConvertTo<T>(string key, T defaultValue)
        {
            T ret;
            // A key that is present but holds bad text goes through the catch; only an absent key
            // is added.
            if (_appSettings.Settings[key] != null)
            {
                string value = string.Empty;
                try
                {
                    value = _appSettings.Settings[key].Value;
                    // For T = string, the text comes back unchanged; for bool and int, it is
                    // parsed, for example "true" gives true and "25" gives 25.
                    ret = (T)System.Convert.ChangeType(value, typeof(T));
                }
                catch (System.Exception exc)
                {
                    // The logged value is still empty if reading the entry itself threw.
                    ExtendedLogger.Write(string.Format("Error: Parameter: {0} Value: {1}", key, value), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("Error: {0}",  exc.Message), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("StackTrace: {0}",  exc.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                    // using default value
                    ret = defaultValue;
                }
            }
            else
            {
                // using default value; the key is added so Save can write it
                ret = defaultValue;
                // Convert.ToString turns true into "True" and 1 into "1", matching what Save later
                // writes.
                _appSettings.Settings.Add(key, System.Convert.ToString(defaultValue));
            }

            return ret;
        }
    }
}
