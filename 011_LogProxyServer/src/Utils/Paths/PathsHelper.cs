using System;

using System.IO;

namespace LogProxyServer.Utils.Paths
{
  public class PathsHelper
  {
    
        /// <summary>
    /// Retorna el directorio comun para los datos de la aplicacion.
    /// </summary>
    /// <returns>Path to program data in the common application folder.</returns>
    public static String GetCommonApplicationDataPath()
    {
      string commonPath = null;

      string companyName = "belralia";
      string applicationName = "ProxyServerContainer";
      string strCommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

      // Ends with a trailing backslash, so callers can append a file name directly. The directory
      // is not created here.
      commonPath = string.Format("{0}\\{1}\\{2}\\", strCommonPath, companyName, applicationName);

      return commonPath;
    }
  }
}
