using System;

namespace Pelvera.SharePoint.SDK.Core
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The time with its fraction of a second dropped, kind kept; two readings of one time that
        /// differ only in precision then compare equal.
        /// </summary>
        public static DateTime TrimMilliseconds(this DateTime value)
        {
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
        }
    }

    public static class BooleanExtensions
    {
        /// <summary>
        /// "Yes" or "No", as SharePoint shows a yes/no field.
        /// </summary>
        public static string ToYesNoString(this bool value)
        {
            return value ? "Yes" : "No";
        }
    }
}
