// Stand-in for the maker's GenLib library (GenLib.Utils): written from its callers in src/.
using System;

namespace GenLib.Utils
{
    public static class DateTimeExtensions
    {
        /// <summary>UTC is converted to local time; a time of unspecified kind is taken as local.</summary>
        public static DateTime? EnsureLocalTime(this DateTime? value)
        {
            if (value == null)
                return null;

            var dateTime = value.Value;
            switch (dateTime.Kind)
            {
                case DateTimeKind.Utc:
                    return dateTime.ToLocalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                default:
                    return dateTime;
            }
        }
    }
}
