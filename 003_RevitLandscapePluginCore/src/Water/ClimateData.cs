/*
 * Builds a 52-week climate schedule from twelve monthly rows. Each week takes the row of the month
 * holding its fourth day, turns daily ET0 into a weekly total and spreads monthly rainfall evenly
 * over that month's weeks. LoadFromJson deserializes the JSON and hands the rows to FromMonthly,
 * which validates them and fills three parallel week arrays. The getters clamp any week index into
 * 1..52.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Water
{
    public sealed class MonthlyClimateData
    {
        [JsonPropertyName("month")] public int Month { get; set; }
        [JsonPropertyName("et0_mm_per_day")] public double Et0MmPerDay { get; set; }
        [JsonPropertyName("rainfall_mm")] public double RainfallMm { get; set; }
    }

    public sealed class RegionalClimateFile
    {
        [JsonPropertyName("monthly")] public List<MonthlyClimateData> Monthly { get; set; }
    }

    public sealed class RegionalClimateSchedule
    {
        private const int WeekCount = 52;

        private readonly double[] _weeklyEt0Mm = new double[WeekCount];
        private readonly double[] _weeklyRainfallMm = new double[WeekCount];
        private readonly int[] _weekMonth = new int[WeekCount];

        public string RegionName { get; private set; }

        public double GetWeeklyEt0Mm(int weekIndex) => _weeklyEt0Mm[ClampWeek(weekIndex) - 1];

        public double GetWeeklyRainfallMm(int weekIndex) => _weeklyRainfallMm[ClampWeek(weekIndex) - 1];

        /// <summary>Month used for the week's climate row (the month holding the week's 4th day).</summary>
        public int GetMonthForWeek(int weekIndex) => _weekMonth[ClampWeek(weekIndex) - 1];

        public static RegionalClimateSchedule LoadFromJson(string json, string regionName)
        {
            var file = JsonSerializer.Deserialize<RegionalClimateFile>(json);
            if (file?.Monthly == null || file.Monthly.Count != 12)
                throw new InvalidOperationException("Regional climate JSON must have exactly 12 monthly entries.");

            return FromMonthly(file.Monthly, regionName);
        }

        public static RegionalClimateSchedule FromMonthly(IEnumerable<MonthlyClimateData> monthly, string regionName)
        {
            var rows = monthly.ToList();
            // Requiring 12 distinct month values keeps ToDictionary from hitting a duplicate key.
            if (rows.Count != 12 || rows.Select(m => m.Month).Distinct().Count() != 12)
                throw new InvalidOperationException("Regional climate data must have exactly 12 distinct monthly entries.");

            var byMonth = rows.ToDictionary(m => m.Month, m => m);
            var schedule = new RegionalClimateSchedule { RegionName = regionName };
            // These are non-leap-year lengths. dayEnd holds the cumulative last day of each month,
            // so dayEnd[1]=31 and dayEnd[2]=59.
            int[] daysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
            int[] dayEnd = new int[13];
            for (int m = 1; m <= 12; m++) dayEnd[m] = dayEnd[m - 1] + daysInMonth[m - 1];

            for (int week = 1; week <= WeekCount; week++)
            {
                // Representative day of this week (4th day of the week).
                int dayOfYear = (week - 1) * 7 + 4;
                // Example: week 5 gives day (4*7)+4 = 32, which is past 31 but within 59, so it is
                // February. Week 52 gives day 361, which is December.
                int month = 12;
                for (int m = 1; m <= 12; m++)
                {
                    if (dayOfYear <= dayEnd[m]) { month = m; break; }
                }

                var data = byMonth[month];
                schedule._weekMonth[week - 1] = month;
                schedule._weeklyEt0Mm[week - 1] = data.Et0MmPerDay * 7.0;
                // Example: January rainfall of 62 mm divided by 31/7 ≈ 4.43 weeks gives 14 mm per
                // week.
                double weeksThisMonth = daysInMonth[month - 1] / 7.0;
                schedule._weeklyRainfallMm[week - 1] = data.RainfallMm / weeksThisMonth;
            }

            return schedule;
        }

        /// <summary>
        /// Example: an index of 0 reads week 1 and an index of 60 reads week 52. The getters then
        /// subtract 1 for the zero-based arrays.
        /// </summary>
        private static int ClampWeek(int weekIndex) => weekIndex < 1 ? 1 : weekIndex > WeekCount ? WeekCount : weekIndex;
    }
}
