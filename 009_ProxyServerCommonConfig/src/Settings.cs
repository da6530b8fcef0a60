using System;
using System.Configuration;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace ProxyServerCommon.Config
{
    /// <summary>
    /// Descreve as propriedades contidas no arquivo de configuração
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Caminho do assembly do servidor proxy
        /// </summary>
        public static string Path = Assembly.GetEntryAssembly().Location;

        private static Settings _instance = null;

        /// <summary>
        /// Obtém as configurações do arquivo de configuração do executável
        /// </summary>
        public static Settings Instance
        {
            get
            {
                // The instance is created on the first read of Instance and reused after that.
                // Calling LoadSettings again refreshes the shared object in place.
                if (_instance == null)
                {
                    _instance = new Settings(Path);
                }

                return _instance;
            }
        }

        #region DATA MEMBERS

        /// <summary>
        /// Save needs this object; it holds the opened file that LoadSettings read from.
        /// </summary>
        private Configuration _config;
        private AppSettingsSection _appSettings;

        // Opções de inicialização
        private string _StartOptions;

        // Configuração da porta de escuta
        private int _ListeningPort;

        // Configuração da porta de escuta UDP
        private int _UdpListeningPort;

        // Configuração do encoding UDP
        private string _UdpEncoding;

        // Configuração para adição de tag
        private bool _AddTag;

        // Configuração para tag do Proxy-Sender
        private string _SenderTag;

        // IP do IIS
        private string _SendingIpAddress;

        // Porta do IIS
        private int _SendingPort;

        // HTTP/HTTPS
        private bool _SendingSecure;

        // Número máximo de conexões entre o Sender e o IIS default 5
        // Pool de conexões do HttpWebRequest é setado com esse valor
        private int _MaxConnections;

        // Define o número de threads no pool
        private int _MaxThreads;

        // Buffer limite de mensagens
        private int _BufferLimit;

        // Intervalo em milisegundos para processamento
        private int _DelayLimit;

        // Tipo de compressão
        private int _CompressType;

        // Nome para resolver o certificado
        private string _CertiticateSubjectDistinguishedName;

        // Propriedade do certificado
        private StoreName _MyStoreName;

        // Propriedade do certificado
        private StoreLocation _MyStoreLocation;

        // Habilita o armazenamento privado do certificado (OUTSIDE PROCESS)
        private bool _EnableCache;

        // Certificados armazenados
        private string _PrivateFolder;

        // Número de dias para expirar antes de recuperar
        private int _DaysRemain;

        // Identificador para heartbeat
        private string _HeartBeatTag;

        // Separador de tokens
        private string _TokenSeparator;

        // Id de processo no windows
        private string _ProcessList;

        // tag origem
        private string _OriginTag;

        // tag origem para um numero indefinido de tags
        private string _OriginTagTagList;

        #endregion

        private Settings(string path)
        {
            // The constructor is private, so the only way to get an instance is through Instance.
            LoadSettings(path);
        }

        /// <summary>
        /// Recupera os dados de configuracao
        /// </summary>
        public void LoadSettings(string path)
        {
            // OpenExeConfiguration(path) opens the file at path plus ".config", next to the entry
            // assembly. Values written by Save go to that same file.
            _config = ConfigurationManager.OpenExeConfiguration(path);

            // If no configuration was opened, every field keeps its type default (0, false, null).
            // Save also skips writing because it tests the same field.
            if (_config != null)
            {
                // All reads below go through this section, so TryConvertTo must only run after it
                // is set.
                _appSettings = _config.GetSection("appSettings") as AppSettingsSection;

                // The default "B" is used only when the key is absent. An empty entry gives an
                // empty string.
                _StartOptions = TryConvertTo<string>("StartOptions", "B");

                _ListeningPort = TryConvertTo<int>("ListeningPort", 0);

                _UdpListeningPort = TryConvertTo<int>("UdpListeningPort", 0);

                // This default is an encoding name and is stored as text only. It is not checked
                // here.
                _UdpEncoding = TryConvertTo<string>("UdpEncoding", "WINDOWS-1252");

                _AddTag = TryConvertTo<bool>("AddTag", false);

                _SenderTag = TryConvertTo<string>("SenderTag", "");

                _SendingIpAddress = TryConvertTo<string>("SendingIpAddress", "");

                _SendingPort = TryConvertTo<int>("SendingPort", 0);

                _SendingSecure = TryConvertTo<bool>("SendingSecure", false);

                // This default of 5 is the connection count described on the field.
                _MaxConnections = TryConvertTo<int>("MaxConnections", 5);

                _MaxThreads = TryConvertTo<int>("MaxThreads", 1);

                _BufferLimit = TryConvertTo<int>("BufferLimit", 100000);

                // The value is in milliseconds, so the default 5000 is 5 seconds.
                _DelayLimit = TryConvertTo<int>("DelayLimit", 5000);

                _CompressType = TryConvertTo<int>("CompressType", 0);

                _CertiticateSubjectDistinguishedName = TryConvertTo<string>("CertiticateSubjectDistinguishedName", "");

                // My is the default store when the StoreName entry is empty.
                _MyStoreName = StoreName.My;

                // An empty or blank StoreName keeps StoreName.My. A filled value goes through
                // Enum.Parse, which accepts a member name such as "Root" (matched with case) or a
                // numeric string.
                if (!string.IsNullOrEmpty(TryConvertTo<string>("StoreName", "")))
                {
                    _MyStoreName = (StoreName)Enum.Parse(typeof(StoreName), TryConvertTo<string>("StoreName", ""));
                }

                _MyStoreLocation = StoreLocation.CurrentUser;

                // An empty StoreLocation keeps CurrentUser. Otherwise the value is parsed the same
                // way as StoreName, so "LocalMachine" selects the machine store.
                if (!string.IsNullOrEmpty(TryConvertTo<string>("StoreLocation", "")))
                {
                    _MyStoreLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), TryConvertTo<string>("StoreLocation", ""));
                }

                _EnableCache = TryConvertTo<bool>("EnableCache", false);

                _PrivateFolder = TryConvertTo<string>("PrivateFolder", @".\");

                // This is a count of days, so the default 7 means one week before expiry.
                _DaysRemain = TryConvertTo<int>("DaysRemain", 7);

                _HeartBeatTag = TryConvertTo<string>("HeartBeatTag", "box.stat.win.heartbeat");

                _TokenSeparator = TryConvertTo<string>("TokenSeparator", "|");

                _ProcessList = TryConvertTo<string>("ProcessList", "");

                _OriginTag = TryConvertTo<string>("OriginTag", "");

                _OriginTagTagList = TryConvertTo<string>("OriginTagTagList", "");
            }
        }

        /// <summary>
        /// Persistência das propriedade do Settings
        /// </summary>
        public void Save()
        {
            if (_config != null)
            {
                // Each value is written under the same key LoadSettings reads, so saving and then
                // reloading gives the same settings.
                _appSettings.Settings["StartOptions"].Value = StartOptions.ToString();

                _appSettings.Settings["ListeningPort"].Value = ListeningPort.ToString();

                _appSettings.Settings["UdpListeningPort"].Value = UdpListeningPort.ToString();

                _appSettings.Settings["UdpEncoding"].Value = UdpEncoding;

                // Converting a bool to a string gives "True" or "False", which TryConvertTo<bool>
                // reads back unchanged on the next load.
                _appSettings.Settings["AddTag"].Value = AddTag.ToString();

                _appSettings.Settings["SenderTag"].Value = SenderTag;

                _appSettings.Settings["SendingIpAddress"].Value = SendingIpAddress;

                _appSettings.Settings["SendingPort"].Value = SendingPort.ToString();

                _appSettings.Settings["SendingSecure"].Value = SendingSecure.ToString();

                _appSettings.Settings["MaxConnections"].Value = MaxConnections.ToString();

                _appSettings.Settings["MaxThreads"].Value = MaxThreads.ToString();

                _appSettings.Settings["BufferLimit"].Value = BufferLimit.ToString();

                _appSettings.Settings["DelayLimit"].Value = DelayLimit.ToString();

                _appSettings.Settings["CompressType"].Value = CompressType.ToString();

                _appSettings.Settings["CertiticateSubjectDistinguishedName"].Value = CertiticateSubjectDistinguishedName;

                // Enums are written by name, e.g. "My" or "CurrentUser", and Enum.Parse in
                // LoadSettings accepts that form.
                _appSettings.Settings["StoreName"].Value = MyStoreName.ToString();

                _appSettings.Settings["StoreLocation"].Value = MyStoreLocation.ToString();

                // EnableCache has no setter, so this always writes back the value that was loaded.
                _appSettings.Settings["EnableCache"].Value = EnableCache.ToString();

                _appSettings.Settings["PrivateFolder"].Value = PrivateFolder;

                _appSettings.Settings["DaysRemain"].Value = DaysRemain.ToString();

                _appSettings.Settings["HeartBeatTag"].Value = HeartBeatTag;

                _appSettings.Settings["TokenSeparator"].Value = TokenSeparator;

                _appSettings.Settings["ProcessList"].Value = ProcessList;

                _appSettings.Settings["OriginTag"].Value = OriginTag;

                _appSettings.Settings["OriginTagTagList"].Value = OriginTagTagList;

                // Modified mode writes only the entries whose values changed since the file was
                // opened.
                _config.Save(ConfigurationSaveMode.Modified);

                // The log line is written only after the file save returns without throwing.
                BelraLia.Logging.Extended.ExtendedLogger.Write("ProxyServerContainer: Config settings saved", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Opções de inicialização do servidor proxy
        /// </summary>
        public string StartOptions
        {
            get { return _StartOptions; }
            set { _StartOptions = value; }
        }

        /// <summary>
        /// Porta que o servidor proxy escuta
        /// </summary>
        public int ListeningPort
        {
            get { return _ListeningPort; }
            set { _ListeningPort = value; }
        }
        
        /// <summary>
        /// Porta UDP que o servidor proxy escuta
        /// </summary>
        public int UdpListeningPort
        {
            get { return _UdpListeningPort; }
            set { _UdpListeningPort = value; }
        }
        
        /// <summary>
        /// Codificação do UDP
        /// </summary>
        public string UdpEncoding
        {
            get { return _UdpEncoding; }
            set { _UdpEncoding = value; }
        }
        
        /// <summary>
        /// Propriedade para identificar se a mensagem deve adicionar a identificação da origem (Firewall, antivirus, etc)
        /// </summary>
        public bool AddTag
        {
            get { return _AddTag; }
            set { _AddTag = value; }
        }

        /// <summary>
        /// Propriedade para inserir a tag de origem
        /// </summary>
        public string SenderTag
        {
            get { return _SenderTag; }
            set { _SenderTag = value; }
        }

        /// <summary>
        /// Endereço do IIS
        /// </summary>
        public string SendingIpAddress
        {
            get { return _SendingIpAddress; }
            set { _SendingIpAddress = value; }
        }

        /// <summary>
        /// Porta do IIS
        /// </summary>
        public int SendingPort
        {
            get { return _SendingPort; }
            set { _SendingPort = value; }
        }

        /// <summary>
        /// HTTP/HTTPS
        /// </summary>
        public bool SendingSecure
        {
            get { return _SendingSecure; }
            set { _SendingSecure = value; }
        }

        /// <summary>
        /// Número máximo de conexões com o IIS
        /// </summary>
        public int MaxConnections
        {
            get { return _MaxConnections; }
            set { _MaxConnections = value; }
        }

        /// <summary>
        /// Número máximo de threads em execução
        /// </summary>
        public int MaxThreads
        {
            get { return _MaxThreads; }
            set { _MaxThreads = value; }
        }

        /// <summary>
        /// Buffer limite de mensagens
        /// </summary>
        public int BufferLimit
        {
            get { return _BufferLimit; }
            set { _BufferLimit = value; }
        }

        /// <summary>
        /// Intervalo em milisegundos para processamento
        /// </summary>
        public int DelayLimit
        {
            get { return _DelayLimit; }
            set { _DelayLimit = value; }
        }

        /// <summary>
        /// Tipo de compressão das mensagens
        /// </summary>
        public int CompressType
        {
            get { return _CompressType; }
            set { _CompressType = value; }
        }

        /// <summary>
        /// Propriedade do Certificado PKCS#12
        /// </summary>
        public string CertiticateSubjectDistinguishedName
        {
            get { return _CertiticateSubjectDistinguishedName; }
            set { _CertiticateSubjectDistinguishedName = value; }
        }

        /// <summary>
        /// Propriedade do Certificado PKCS#12
        /// </summary>
        public StoreName MyStoreName
        {
            get { return _MyStoreName; }
            set { _MyStoreName = value; }
        }

        /// <summary>
        /// Propriedade do Certificado PKCS#12
        /// </summary>
        public StoreLocation MyStoreLocation
        {
            get { return _MyStoreLocation; }
            set { _MyStoreLocation = value; }
        }

        /// <summary>
        /// Propriedade para armazenamento do certificado fora do processo
        /// </summary>
        public bool EnableCache
        {
            // This property is read-only. It changes only through LoadSettings.
            get { return _EnableCache; }
        }

        /// <summary>
        /// Propriedade para armazenamento do certificado PFX
        /// </summary>
        public string PrivateFolder
        {
            get { return _PrivateFolder; }
            set { _PrivateFolder = value; }
        }

        /// <summary>
        /// Número de dias para expirar antes de recuperar
        /// </summary>
        public int DaysRemain
        {
            get { return _DaysRemain; }
            set { _DaysRemain = value; }
        }

        /// <summary>
        /// Identificador para o heartbeat
        /// </summary>
        public string HeartBeatTag
        {
            get { return _HeartBeatTag; }
            set { _HeartBeatTag = value; }
        }

        /// <summary>
        /// Separador de tokens do heartbeat
        /// </summary>
        public string TokenSeparator
        {
            get { return _TokenSeparator; }
            set { _TokenSeparator = value; }
        }

        /// <summary>
        /// ID do processo para desabilitar o monitoramento
        /// </summary>
        public string ProcessList
        {
            get { return _ProcessList; }
            set { _ProcessList = value; }
        }

        /// <summary>
        /// Origem do evento
        /// </summary>
        public string OriginTag
        {
            get { return _OriginTag; }
            set { _OriginTag = value; }
        }

        /// <summary>
        /// Origem do evento para um número indefinido de OriginTag
        /// </summary>
        public string OriginTagTagList
        {
            get { return _OriginTagTagList; }
            set { _OriginTagTagList = value; }
        }

        /// <summary>
        /// Tenta converter o valor de uma propriedade para T (Genericos)
        /// </summary>
        private T TryConvertTo<T>(string key, T defaultValue)
        {
            // Every branch below assigns returnValue, so this initial value is never returned.
            T returnValue = default(T);

            // The caller's default is used only when the key is absent or the conversion throws.
            if (_appSettings.Settings[key] != null)
            {
                string value = string.Empty;

                try
                {
                    value = _appSettings.Settings[key].Value;

                    // Convert.ChangeType parses with the current culture. For example, "8080"
                    // becomes 8080 for an int, and "true" or "False" (case ignored) becomes a
                    // bool. For a string it returns the text as it is, so an entry that is present
                    // but empty gives "" rather than the default.
                    returnValue = (T)Convert.ChangeType(value, typeof(T));
                }
                catch (Exception ex)
                {
                    BelraLia.Logging.Extended.ExtendedLogger.Write(string.Format("Error: Parameter: {0} Value: {1}", key, value), EventLogEntryType.Error);

                    BelraLia.Logging.Extended.ExtendedLogger.Write(string.Format("Error: {0}", ex.Message), EventLogEntryType.Error);

                    BelraLia.Logging.Extended.ExtendedLogger.Write(string.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);

                    // A failed conversion sends the key back to its default. The key, the raw value
                    // and the exception are logged first so the bad entry can be found in the event
                    // log.
                    returnValue = defaultValue;
                }
            }
            else
            {
                // A missing key quietly returns the default and logs nothing; the key is added
                // with it, so Save can write it.
                returnValue = defaultValue;
                _appSettings.Settings.Add(key, Convert.ToString(defaultValue));
            }

            return returnValue;
        }
    }
}
