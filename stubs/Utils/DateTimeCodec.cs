// Replaces the maker's missing Utils library: EmulatorProviderSelectionType, the DateTime helpers
// of the SQLite stores and graphs (stored timestamp form, bucket start, text form, kind).
using System;
using System.Globalization;

namespace Utils
{
    public static class EmulatorProviderSelectionType
    {
        /// <summary>
        /// Stored form of a timestamp: UTC ticks. Local times are converted; unspecified ones are
        /// taken as UTC.
        /// </summary>
        public static long InsertToolbar(DateTime value)
        {
            return (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value).Ticks;
        }

        /// <summary>
        /// Reverses InsertToolbar; the result is UTC.
        /// </summary>
        public static DateTime SearchStore(long ticks)
        {
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        /// <summary>
        /// Start of the bucket of the given length (in ticks) that holds value. A length of zero
        /// or less leaves value as it is.
        /// </summary>
        public static DateTime IncreaseConnection(DateTime value, long bucketTicks)
        {
            if (bucketTicks <= 0)
                return value;
            return new DateTime(value.Ticks - value.Ticks % bucketTicks, value.Kind);
        }

        public static DateTime IncreaseConnection(DateTime value, TimeSpan bucket)
        {
            return IncreaseConnection(value, bucket.Ticks);
        }

        public static string ProcessResource(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives value the wanted kind: an unspecified value is only marked, a local or UTC value
        /// is converted.
        /// </summary>
        public static DateTime RegisterCommand(DateTime value, DateTimeKind kind)
        {
            if (value.Kind == kind || value.Kind == DateTimeKind.Unspecified || kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(value, kind);
            return kind == DateTimeKind.Utc ? value.ToUniversalTime() : value.ToLocalTime();
        }
    }
}
