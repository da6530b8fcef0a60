/*
 * Looks up a certificate by the subject distinguished name in the
 * CertiticateSubjectDistinguishedName setting, using that key's spelling. It searches the local
 * machine's personal store and returns the first match, or null when there is none. The store is
 * closed in finally, even if opening or searching throws.
 */
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using BelraLia.Logging.Extended;

namespace MagicLogFrx.Utils
{
    public class CertificateHelpers
    {
        public static X509Certificate GetCertificate()
        {
            string certSubject = "";
            X509Certificate cert = null;


            if (ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"] != null)
                certSubject = ConfigurationManager.AppSettings["CertiticateSubjectDistinguishedName"];

            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                // OpenExistingOnly throws if the store does not exist instead of creating it.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly is false, so certificates are returned without a validity check.
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certSubject, false);

                if (collection.Count > 0)
                    cert = collection[0];
            }
            finally
            {
                store.Close();
            }

            return cert;
        }
    }
}
