using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>
    /// Growing-season months for a plant: not dormant AND monthly mean temperature at or above
    /// 10°C. Falls back to northern- or southern-hemisphere defaults when no temperature is known
    /// for a month.
    /// </summary>
    public static class LightSeason
    {
        public const double ThresholdC = 10.0;

        public static List<int> Months(PlantSpeciesData species, Func<int, double?> meanTempC, double latitudeDegrees)
        {
            // A null species, or null DormantMonths, means no month is dormant.
            var dormant = new HashSet<int>(species?.DormantMonths ?? new List<int>());
            var fallback = DefaultSeason(latitudeDegrees);
            return Enumerable.Range(1, 12)
                .Where(m => !dormant.Contains(m))
                .Where(m =>
                {
                    // A null delegate or a null result falls back to the hemisphere default for
                    // that month.
                    var t = meanTempC?.Invoke(m);
                    // A month at exactly 10 °C counts as growing.
                    return t.HasValue ? t.Value >= ThresholdC : fallback.Contains(m);
                })
                .ToList();
        }

        /// <summary>April–October north of the equator, October–April south.</summary>
        public static IReadOnlyCollection<int> DefaultSeason(double latitudeDegrees) =>
            latitudeDegrees >= 0.0
                ? (IReadOnlyCollection<int>)new[] { 4, 5, 6, 7, 8, 9, 10 }
                : new[] { 10, 11, 12, 1, 2, 3, 4 };
    }
}
