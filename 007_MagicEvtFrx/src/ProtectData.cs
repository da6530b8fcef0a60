/*
 * Encrypts strings with the Windows data protection API at machine scope and stores them as
 * uppercase hex text, and reverses this, so only the same machine can decrypt them.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace MagicEvtFrx
{
    public static class ProtectData
    {

        public static string EncryptString(string source)
        {
            // Null or empty input yields an empty string without calling the API.
            string result = "";
            if (!string.IsNullOrEmpty(source))
            {
                // ASCII encoding turns non-ASCII characters into '?', so such passwords do not
                // round-trip.
                byte[] plainBytes = Encoding.ASCII.GetBytes(source);
                byte[] encrypted = ProtectedData.Protect(plainBytes, null, DataProtectionScope.LocalMachine);
                // Each byte becomes two hex digits, e.g. 0x0A as "0A".
                result = string.Concat(encrypted.Select(b => b.ToString("X2")));
            }
            return result;
        }

        public static string DecryptString(string encryptedSource)
        {
            string result = "";
            if (!string.IsNullOrEmpty(encryptedSource))
            {
                // Parses each two-digit pair starting at an even index back into a byte; odd
                // length or non-hex characters throw.
                byte[] encryptedBytes = Enumerable.Range(0, encryptedSource.Length).
                                        Where(x => x % 2 == 0).
                                        Select(x => Convert.ToByte(encryptedSource.Substring(x, 2), 16)).
                                        ToArray();

                byte[] decrypted = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
                result = Encoding.ASCII.GetString(decrypted);
            }
            return result;
        }
    }
}
