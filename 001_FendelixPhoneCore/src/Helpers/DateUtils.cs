using System;

namespace Fendelix.Phone.Core.Helpers
{
    /// <summary>
    /// Converts between local DateTime values and Unix epoch milliseconds (UTC), the time format
    /// the server uses. For example, 0 is 1970-01-01 00:00:00 UTC, returned as local time.
    /// </summary>
    public static class DateUtils
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The result is local time, so it can be compared with DateTime.Now.
        /// </summary>
        public static DateTime FromUnixEpochMillis(long millis)
        {
            return UnixEpoch.AddMilliseconds(millis).ToLocalTime();
        }

        /// <summary>
        /// A local or unspecified time is converted to UTC first; a UTC time is taken as it is.
        /// </summary>
        public static long ToUnixEpochMillis(DateTime time)
        {
            return (long)(time.ToUniversalTime() - UnixEpoch).TotalMilliseconds;
        }
    }
}
