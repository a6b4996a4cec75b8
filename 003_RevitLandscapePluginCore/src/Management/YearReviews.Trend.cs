using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    public static partial class YearReviews
    {
        /// <summary>
        /// Each measured number over the years kept, for the trend table.
        /// A row is kept when some year has the number.
        /// </summary>
        public static List<(string Name, string Unit, List<double?> Actual)> YearRows(
            IReadOnlyList<YearReview> years, string zoneId)
            => new List<(string, string, Func<ZoneReview, double?>)>
            {
                ("Height", "m", z => z.MeasuredHeightM),
                ("Crown width", "m", z => z.MeasuredCrownM),
                ("Water given", "m³", z => z.WaterGivenM3),
                ("Nitrogen (N)", "kg", z => z.NGivenKg),
                ("Harvest", "kg", z => z.HarvestKg),
                ("Salinity (EC) of the soil", "dS/m", z => z.SoilEc),
                ("Soil pH", null, z => z.SoilPh),
                ("Salinity (EC) of the water", "dS/m", z => z.WaterEc),
                ("Nitrogen in the leaves", "%", z => z.LeafN),
            }
            .Select(r => (r.Item1, r.Item2,
                actual: years.Select(y => y.Zones.FirstOrDefault(z => z.ZoneId == zoneId) is { } zone ? r.Item3(zone) : null).ToList()))
            .Where(r => r.actual.Any(v => v != null))
            .ToList();
    }
}
