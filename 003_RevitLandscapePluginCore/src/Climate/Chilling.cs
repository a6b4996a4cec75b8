namespace RevitLandscapePlugin.Core.Climate
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // Chill-hour and days-below-12 calculations from daily temperature ranges.
    // Hours below 7.2 °C follow a 24-hour diurnal cosine between the daily minimum and maximum.
    public static class Chilling
    {
        /// <summary>
        /// February is always 28 days; leap years are not distinguished.
        /// </summary>
        private static readonly int[] Days = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        public const double ChillHourThresholdC = 7.2;
        public const double DaysBelowThresholdC = 12.0;
        public const double DailyMeanSpreadC = 3.0;   // assumed ±3 °C around the mean

        /// <summary>
        /// Out-of-range months are clamped: 0 reads January and 13 reads December.
        /// </summary>
        public static int DaysIn(int month) => Days[Math.Max(1, Math.Min(12, month)) - 1];

        // Continuous (fractional) hours of one day with T ≤ threshold, from daily min/max °C.
        public static double HoursBelow(double tminC, double tmaxC, double thresholdC = ChillHourThresholdC)
        {
            // Swapped min and max are tolerated rather than rejected.
            if (tmaxC < tminC) { double t = tmaxC; tmaxC = tminC; tminC = t; }
            if (tmaxC <= thresholdC) return 24.0;          // whole day below
            if (tminC >= thresholdC) return 0.0;           // whole day above
            double mean = (tmaxC + tminC) / 2.0;
            double half = (tmaxC - tminC) / 2.0;
            // Here tmin < threshold < tmax, so half > 0. The clamp keeps Acos within its domain
            // under rounding.
            double arg = Math.Max(-1.0, Math.Min(1.0, (thresholdC - mean) / half));
            // For example, with min 2 and max 12 against 7.2: mean 7, half 5, arg 0.04, Acos ≈
            // 1.5308, giving 24·(1 − 0.4873) ≈ 12.3 h.
            return 24.0 * (1.0 - Math.Acos(arg) / Math.PI);
        }

        // A representative month from its mean daytime Tmin/Tmax, applied typically.
        public static double MonthHoursFromMeans(int month, double tminC, double tmaxC)
            => DaysIn(month) * HoursBelow(tminC, tmaxC);

        public static double MonthDaysBelow12FromMeans(int month, double tminC, double tmaxC)
        {
            double mean = (tminC + tmaxC) / 2.0;
            // Daily means are treated as normal around the monthly mean with a 3 °C spread. A mean
            // of exactly 12 gives z = 0, so half the month's days.
            return DaysIn(month) * NormalCdf((DaysBelowThresholdC - mean) / DailyMeanSpreadC);
        }

        // From a month's daily (year, tmin, tmax) sequence, keeping day-to-day variation:
        // chill hours summed per year and averaged over the years, and the average
        // number of days per year whose mean T is below 12 °C.
        public static (double chillHours, double daysBelow12) MonthFromDaily(
            IEnumerable<(int year, double tmin, double tmax)> days)
        {
            // Days of the same year are added together within their group before the groups
            // are averaged.
            var byYear = days.GroupBy(d => d.year).ToList();
            // Empty input returns zeros, because Average would throw on an empty sequence.
            if (byYear.Count == 0) return (0.0, 0.0);
            double chill = byYear.Average(g => g.Sum(d => HoursBelow(d.tmin, d.tmax)));
            double below = byYear.Average(g => g.Count(d => (d.tmin + d.tmax) / 2.0 < DaysBelowThresholdC));
            return (chill, below);
        }

        private static double NormalCdf(double z)
        {
            // This is a polynomial approximation of the standard normal CDF. It computes the tail
            // for |z| and mirrors it for positive z.
            double t = 1.0 / (1.0 + 0.2316419 * Math.Abs(z));
            double p = 0.3989423 * Math.Exp(-z * z / 2.0) * t
                     * (0.3193815 + t * (-0.3565638 + t * (1.781478 + t * (-1.821256 + t * 1.330274))));
            return z > 0 ? 1.0 - p : p;
        }
    }
}
