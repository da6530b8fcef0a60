/*
 * Reads certificate subject names from a Windows certificate store, and fetches a signed PKCS#12
 * certificate bundle over HTTP to hand to an installer. GetCertificates opens the named store
 * read-only and keeps only certificates whose issuer carries one of two organization (O=) values.
 * DownloadCertificate signs the key, password, timestamp and type with HMAC-SHA256 and posts them
 * as a form. It then reads the response body into memory and passes those bytes with the password
 * to CertificateHelper.InstallCertificate. The two methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelraLia.Logging.Extended;
using CYRINO.Common.Utils;

namespace MagicConfigCore.Utils
{
    public class CertificatesHelper
    {
        public static List<string> GetCertificates(string storeName, string storeLocation)
        {
            // Returns null, not an empty list, when either argument is null or empty or when the
            // store holds no certificates; a non-empty store with no matching issuer yields an
            // empty list.
            List<string> certificates = null;

            if (!string.IsNullOrEmpty(storeName) && !string.IsNullOrEmpty(storeLocation))
            {
                // Names are parsed case-insensitively, so "my" and "localmachine" work; an unknown
                // name makes Enum.Parse throw, and nothing here catches it.
                StoreName parsedStoreName = (StoreName)Enum.Parse(typeof(StoreName), storeName, true);
                StoreLocation parsedStoreLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), storeLocation, true);
                X509Store store = new X509Store(parsedStoreName, parsedStoreLocation);

                store.Open(OpenFlags.ReadOnly);

                if (store.Certificates.Count > 0)
                {
                    certificates = new List<string>();

                    string issuerName = string.Empty;

                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        // Lowercasing makes the O= checks ignore case, so an issuer written as
                        // "O=" in capitals still matches.
                        issuerName = certificate.IssuerName.Name.ToLower();

                        if (issuerName.Contains("o=belralia") || issuerName.Contains("o=dalvimex"))
                            certificates.Add(certificate.SubjectName.Name);
                    }
                }

                store.Close();
            }

            return certificates;
        }


        public static void DownloadCertificate(String apiKey, String apiSecret, String password)
        {
            try
            {
                string signature = string.Empty;

                // Milliseconds since 1970-01-01, e.g. 1.5 s past the epoch gives 1500; the same
                // value is both signed and sent in the form.
                long timestamp = (long)(DateTime.UtcNow - UtilsUnixEpoch.UnixEpoch).TotalMilliseconds;
                String url = "https://api.certificates.example/api/domain/certificate";

                // The CertificateUrl app setting, when present, replaces the built-in default
                // endpoint.
                if (ConfigurationManager.AppSettings["CertificateUrl"] != null)
                {
                    url = ConfigurationManager.AppSettings["CertificateUrl"];
                }

                ExtendedLogger.Write(String.Format("Information: Downloading certificates from: {0}", url), EventLogEntryType.Information);

                string type = "pkcs12";

                // Fields are joined with no separator in the order key, password, timestamp, type;
                // the receiver must rebuild this exact string to check the signature.
                string toSign = String.Format("{0}{1}{2}{3}", apiKey, password, timestamp, type);

                byte[] hash = null;

                using (HMACSHA256 hmacsha = new HMACSHA256(Encoding.UTF8.GetBytes(apiSecret)))
                {
                    hash = hmacsha.ComputeHash(Encoding.UTF8.GetBytes(toSign));
                }

                // Each of the 32 hash bytes becomes two lowercase hex digits, giving a
                // 64-character signature.
                signature = string.Join("", hash.Select(b => b.ToString("x2")).ToArray());

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

                UTF8Encoding encoding = new UTF8Encoding();

                // Key and password are percent-escaped, with null sent as empty; type, timestamp
                // and signature hold only form-safe characters and go as is.
                string data = String.Format("{0}={1}", "apiKey", Uri.EscapeDataString(apiKey ?? string.Empty));
                data += String.Format("&{0}={1}", "pwd", Uri.EscapeDataString(password ?? string.Empty));
                data += String.Format("&{0}={1}", "type", type);
                data += String.Format("&{0}={1}", "timestamp", timestamp.ToString());
                data += String.Format("&{0}={1}", "sign", signature);

                byte[] bytes = encoding.GetBytes(data);

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must be the encoded byte count, so it is taken from the byte array
                // rather than the string.
                request.ContentLength = bytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    // Send the data.
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                // Only a 200 response is installed; GetResponse throws for error statuses, which
                // the catch below handles.
                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    byte[] buffer = null;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        byte[] chunk = new byte[8192];

                        int byteCount;
                        // Copies the body in 8192-byte chunks until Read returns 0, so the length
                        // need not be known in advance.
                        while ((byteCount = httpResponse.GetResponseStream().Read(chunk, 0, chunk.Length)) > 0)
                        {
                            ms.Write(chunk, 0, byteCount);
                        }

                        buffer = ms.ToArray();
                    }

                    CertificateHelper.InstallCertificate(buffer, password);
                }
            }
            catch (Exception ex)
            {
                ExtendedLogger.Write(String.Format("Error: {0}", ex.Message), EventLogEntryType.Error);
                ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.StackTrace), EventLogEntryType.Error);
                ExtendedLogger.Write(String.Format("Source: {0}", ex.Source), EventLogEntryType.Error);

                if (ex.InnerException != null)
                {
                    ExtendedLogger.Write(String.Format("StackTrace: {0}", ex.InnerException.StackTrace), EventLogEntryType.Error);
                    ExtendedLogger.Write(String.Format("Source: {0}", ex.InnerException.Source), EventLogEntryType.Error);
                }

                // Any failure, from reading configuration to installation, is logged and then
                // replaced by an exception carrying only a fixed message.
                throw new Exception("Error installing certificate");
            }
        }
    }
}
