using System;

namespace Pelvevel.Utils
{
    public static class Helpers
    {
        /// <summary>
        /// Converts seconds since 1970-01-01 UTC to a UTC date.
        /// </summary>
        public static DateTime UnixTimeToDateTime(long unixTime)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime;
        }

        /// <summary>
        /// The earliest Unix time, 1970-01-01 UTC.
        /// </summary>
        public static DateTime MinimumUnixTime()
        {
            return DateTime.UnixEpoch;
        }
    }
}
