/*
 * Holds a plant's resolved light limits, which Assess looks up by instance id and Verdict compares
 * with the season medians and worst months. SeasonMonths also decides which months AnalyzePoints
 * simulates for that receiver.
 */
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>Report-time light requirements resolved for a needy instance.</summary>
    public sealed class LightNeed
    {
        /// <summary>
        /// Stores the values as given, without checking that each minimum is at or below its
        /// maximum.
        /// </summary>
        public LightNeed(double minSunHoursPerDay, double maxSunHoursPerDay, double maxAfternoonSunHoursPerDay,
            double minDliMolPerM2Day, double maxDliMolPerM2Day, IReadOnlyList<int> seasonMonths)
        {
            MinSunHoursPerDay = minSunHoursPerDay;
            MaxSunHoursPerDay = maxSunHoursPerDay;
            MaxAfternoonSunHoursPerDay = maxAfternoonSunHoursPerDay;
            MinDliMolPerM2Day = minDliMolPerM2Day;
            MaxDliMolPerM2Day = maxDliMolPerM2Day;
            SeasonMonths = seasonMonths;
        }
        /// <summary>
        /// Compared with the median and worst-month sun hours of one typical day per month.
        /// </summary>
        public double MinSunHoursPerDay { get; }
        public double MaxSunHoursPerDay { get; }
        public double MaxAfternoonSunHoursPerDay { get; }
        public double MinDliMolPerM2Day { get; }
        public double MaxDliMolPerM2Day { get; }
        /// <summary>
        /// Months 1–12, used to index the leaf-cover and clearness tables.
        /// </summary>
        public IReadOnlyList<int> SeasonMonths { get; }
    }
}
