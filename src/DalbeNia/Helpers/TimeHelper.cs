using System;

namespace DalbeNia.Helpers
{
    internal static class TimeHelper
    {
        /// <summary>
        /// Converts seconds since 1970-01-01 UTC to local time; null gives null.
        /// </summary>
        internal static DateTime? UnixTimeStampToDateTime(long? unixTimeStamp)
            => unixTimeStamp.HasValue ? DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp.Value).LocalDateTime : null;
    }
}
