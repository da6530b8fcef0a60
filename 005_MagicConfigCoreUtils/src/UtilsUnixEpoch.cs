/*
 * Holds the Unix epoch and the time elapsed since it, measured from UtcNow.
 */
using System;

namespace MagicConfigCore.Utils
{
    internal static class UtilsUnixEpoch
    {
        public static DateTime UnixEpoch = new DateTime(1970, 1, 1);
        public static TimeSpan UnixEpochUtcNow { get { return DateTime.UtcNow - UnixEpoch; } }
    }
}
