using System.Text;

namespace CYRINO.Common.Utils
{
    public static class EncodingHelper
    {
        /// <summary>
        /// The encoding of every message sent: UTF-8 without a byte-order mark.
        /// </summary>
        public static Encoding GetEncoding()
        {
            return new UTF8Encoding(false);
        }
    }
}
