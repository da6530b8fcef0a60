using System;
using System.Configuration;
using System.Reflection;
using BelraLia.Logging.Extended;
using System.Xml.Serialization;

namespace MagicEvtFrx.Config
{

    /// <summary>
    /// Represents a server to gather events from.
    /// </summary>
    public class MachineItem
    {
        /// <summary>
        /// Defaults to true, so a machine entry that omits the Encrypted element has its stored
        /// password treated as ciphertext.
        /// </summary>
        private Boolean _encrypted = true;

        private string _serverName;
        private string _domain;
        private string _userName;
        private string _password;
        private Boolean _isLocalMachine;

        /// <summary>
        /// FQDN or domain machine name.
        /// </summary>
        [XmlElement(Order=0)]
        public string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        /// <summary>
        /// Associated domain for the pair <see cref="UserName" /> and <see cref="Password" />.
        /// </summary>
        [XmlElement(Order=1)]
        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        /// <summary>
        /// Username to access the machine.
        /// </summary>
        [XmlElement(Order=2)]
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// Stores if the Password is encrypted and it must be decrypted at runtime.
        /// </summary>
        [XmlElement(Order=3)]
        public Boolean Encrypted
        {
            get { return _encrypted; }
            set { _encrypted = value; }
        }

        /// <summary>
        /// Password to connect to the machine if necessary. It's decrypted automatically when <see cref="Encrypted" /> is set.
        /// </summary>
        [XmlIgnore]
        public string Password
        {
            // Reads through ProtectData on every access; the field itself always holds the stored
            // form, encrypted or not depending on Encrypted.
            get
            {
                if (_encrypted)
                {
                    // An empty stored password is returned as is rather than passed to
                    // DecryptString.
                    if (_password == "")
                    {
                        return "";
                    }
                    else {
                        return ProtectData.DecryptString(this._password);
                    }
                }
                else
                {
                    return _password;
                }
            }
            // Encrypted must already hold its final value before this setter runs, because it
            // decides whether the value is stored encrypted or plain.
            set
            {
                if (_encrypted)
                {
                    // An empty password is stored empty rather than encrypted, matching the
                    // getter's empty check.
                    if(value == "") {
                        _password = ""; 
                    }
                    else {
                        _password = ProtectData.EncryptString(value);
                    }
                }
                else
                {
                    _password = value;
                }
            }
        }

        /// <summary>
        /// Store Password property as is without encryption.
        /// </summary>
        [XmlElement("Password", Order=4)]
        public string PasswordRaw
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Comma separated paths to Event Logs to track (i.e. Security,Application).
        /// </summary>
        [XmlElement(Order=5)]
        public string EventPaths;

        [XmlElement(Order=6)]
        public Boolean IsLocalMachine
        {
            get { return _isLocalMachine; }
            set { _isLocalMachine = value; }
        }

        /// <summary>
        /// The Password property is decrypted here, so the result holds the plain password when
        /// Encrypted is set.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3}#{4}", ServerName, Domain, UserName, Password, EventPaths);
        }
    }


    /// <summary>
    /// Application settings controller.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Evaluated once, when the type is first used; GetEntryAssembly is the host executable, so
        /// its .config file is the one opened.
        /// </summary>
        static public string Path = Assembly.GetEntryAssembly().Location;
        private static Settings _instance = null;
        private System.Configuration.Configuration _config;
        private AppSettingsSection _appSettings;

        private Settings(string path)
        {
            LoadSettings(path);
        }

        /// <summary>
        /// Singleton settings
        /// </summary>
        public static Settings Instance
        {
            // The lazy creation has no lock, so two threads reaching it together can each build
            // and load a separate instance.
            get
            {
                if (_instance == null)
                {
                    //All the settings are readed here
                    _instance = new Settings(Path);
                }
                return _instance;
            }
        }

        /// <summary>
        /// Loading the settings from the configuration of the given executable
        /// </summary>
        /// <param name="path">Executable file path</param>
        public void LoadSettings(string path)
        {
            // Defaults below apply when a key is absent or its text cannot be cast;
            // PollingInterval and MaxDegreeOfParallelism feed the same keys ControllerX reads on
            // its own.
            _config = ConfigurationManager.OpenExeConfiguration(path);
            if (_config != null)
            {
                _appSettings = (AppSettingsSection)(_config.GetSection("appSettings"));
                _StartOptions = TryConvertTo<string>("StartOptions", "B");
                _PollingInterval = TryConvertTo<int>("PollingInterval", 100);
                _MaxDegreeOfParallelism = TryConvertTo<int>("MaxDegreeOfParallelism", 1);
                _MachinesListFile = TryConvertTo<string>("MachinesListFile", "");

                _Port = TryConvertTo<int>("Port", 10010);
                _BelraLiaServer = TryConvertTo<string>("BelraLiaServer", "127.0.0.1");
                _SenderTag = TryConvertTo<string>("SenderTag", "box.win");
                _MachinesListFileEncrypted = TryConvertTo<Boolean>("MachinesListFileEncrypted", true);
            }
        }

        /// <summary>
        /// Saving settings from Path at the specific file
        /// </summary>
        public void Save()
        {
            // Every key exists in appSettings, since loading adds each missing one.
            if (_config != null)
            {
                _appSettings.Settings["StartOptions"].Value = StartOptions.ToString();
                _appSettings.Settings["PollingInterval"].Value = PollingInterval.ToString();
                _appSettings.Settings["MaxDegreeOfParallelism"].Value = MaxDegreeOfParallelism.ToString();
                _appSettings.Settings["MachinesListFile"].Value = MachinesListFile;
                _appSettings.Settings["Port"].Value = Port.ToString();
                _appSettings.Settings["BelraLiaServer"].Value = BelraLiaServer;
                _appSettings.Settings["SenderTag"].Value = SenderTag;
                _appSettings.Settings["MachinesListFileEncrypted"].Value = MachinesListFileEncrypted.ToString();

                // Modified mode writes only the changed settings back to the executable's config
                // file.
                _config.Save(ConfigurationSaveMode.Modified);
                ExtendedLogger.Write("MagicEvent: Config settings saved", System.Diagnostics.EventLogEntryType.Information);
            }
        }


        /// <summary>
        /// Tries to read and convert a value from the appSettings
        /// </summary>
        /// <param name="key">Key string</param>
        /// <param name="defaultValue">Default value to use if it doesn't have a match</param>
        private T TryConvertTo<T>(string key, T defaultValue)
        {
            T value;

            if ((_appSettings.Settings[key] != null))
            {
                string valueString = string.Empty;
                try
                {
                    valueString = _appSettings.Settings[key].Value;
                    // Convert.ChangeType uses the current culture, so "10" becomes int 10 and
                    // "True" or "true" becomes Boolean true.
                    value = (T)Convert.ChangeType(valueString, typeof(T));
                }
                catch (Exception ex)
                {
                    ExtendedLogger.Write(string.Format("Error: Parameter: {0} Value: {1}", key, valueString), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), System.Diagnostics.EventLogEntryType.Error);
                    ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);

                    value = defaultValue;
                }
            }
            else
            {
                // The missing key is added with its default, so Save can write it.
                value = defaultValue;
                _appSettings.Settings.Add(key, Convert.ToString(defaultValue));
            }

            return value;
        }

        #region Getters and Setters

        private string _StartOptions;
        public string StartOptions
        {
            set { _StartOptions = value; }
            get { return _StartOptions; }
        }

        private int _PollingInterval;
        public int PollingInterval
        {
            set { _PollingInterval = value; }
            get { return _PollingInterval; }
        }

        private int _MaxDegreeOfParallelism;
        public int MaxDegreeOfParallelism
        {
            set { _MaxDegreeOfParallelism = value; }
            get { return _MaxDegreeOfParallelism; }
        }

        private string _MachinesListFile;
        public string MachinesListFile
        {
            set { _MachinesListFile = value; }
            get { return _MachinesListFile; }
        }

        private int _Port;
        public int Port
        {
            set { _Port = value; }
            get { return _Port; }
        }

        private string _BelraLiaServer;
        public string BelraLiaServer
        {
            set { _BelraLiaServer = value; }
            get { return _BelraLiaServer; }
        }

        /// <summary>
        /// Tag to set on Syslog messages
        /// </summary>
        private string _SenderTag;
        public string SenderTag
        {
            set { _SenderTag = value; }
            get { return _SenderTag; }
        }

        /// <summary>
        /// Indicate if list of machines is encrypted
        /// </summary>
        private Boolean _MachinesListFileEncrypted;
        public Boolean MachinesListFileEncrypted
        {
            set { _MachinesListFileEncrypted = value; }
            get { return _MachinesListFileEncrypted; }
        }


        #endregion
    }

}
