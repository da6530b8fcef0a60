using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace CYRINO.Common.Utils
{
    public static class CertificateHelper
    {
        /// <summary>
        /// Imports a PKCS#12 certificate into the LocalMachine personal store.
        /// </summary>
        public static void InstallCertificate(byte[] pkcs12, string password)
        {
            var certificate = new X509Certificate2(pkcs12, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// The first certificate of the store whose subject matches, or null.
        /// </summary>
        public static X509Certificate GetCertificateFromStore(string subjectDistinguishedName, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                var found = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectDistinguishedName, false);
                return found.Count > 0 ? found[0] : null;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Loads a PKCS#12 manifest resource of the entry assembly (with a null name, its first
        /// .pfx resource), or null when there is none.
        /// </summary>
        public static X509Certificate GetCertificateFromResource(string name, string password)
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                return null;
            }
            string resource = name ?? assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".pfx"));
            using (var stream = resource == null ? null : assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }
                var data = new MemoryStream();
                stream.CopyTo(data);
                return new X509Certificate2(data.ToArray(), password);
            }
        }
    }
}
