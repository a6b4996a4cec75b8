/*
 * Converts dates to and from invariant-culture text: Of writes yyyy-MM-dd, and Parse reads text
 * back as a date with its time set to midnight.
 */
using System;

namespace RevitLandscapePlugin.Core.Management
{
    public static class ManagementDates
    {
        public static string Of(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        public static DateTime? Parse(string s)
        {
            // Returns null for null, empty or unparseable input instead of throwing.
            if (!DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
                return null;
            return d.Date;
        }
    }
}
