// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System;
using System.Globalization;

namespace GenLib.Utils
{
    public static class Shared
    {
        /// <summary>The innermost exception of a chain of InnerExceptions (e itself when it has none).</summary>
        public static Exception FindInnerMostException(Exception e)
        {
            if (e == null)
                return null;

            while (e.InnerException != null)
                e = e.InnerException;

            return e;
        }

        /// <summary>
        /// A date value from the server (ISO text such as "2026-12-11T04:05:06", maybe with Z or an
        /// offset, or a DateTime) as local time. Null for null, DBNull, empty or unparsable text,
        /// and DateTime.MinValue. Text without a zone is taken as local time.
        /// </summary>
        public static DateTime? GetSQLCompatibleDateTimeLocal(object value)
        {
            if (value == null || value is DBNull)
                return null;

            if (value is DateTime)
            {
                var dateTime = (DateTime)value;
                if (dateTime == DateTime.MinValue)
                    return null;
                return ((DateTime?)dateTime).EnsureLocalTime();
            }

            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).LocalDateTime;

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text))
                return null;

            DateTime parsed;
            if (!DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
                return null;

            if (parsed == DateTime.MinValue)
                return null;

            return ((DateTime?)parsed).EnsureLocalTime();
        }
    }
}
