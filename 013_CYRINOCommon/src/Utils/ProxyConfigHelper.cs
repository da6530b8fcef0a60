using System.Configuration;
using CYRINO.Common.Net;

namespace CYRINO.Common.Utils
{
    public static class ProxyConfigHelper
    {
        /// <summary>
        /// The proxy named by the ProxyAddress and ProxyPort appSettings, or null when ProxyAddress
        /// is absent or empty.
        /// </summary>
        public static ProxySettings LoadProxyConfig()
        {
            string address = ConfigurationManager.AppSettings["ProxyAddress"];
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            int port;
            int.TryParse(ConfigurationManager.AppSettings["ProxyPort"], out port);
            return new ProxySettings { Address = address, Port = port };
        }
    }
}
