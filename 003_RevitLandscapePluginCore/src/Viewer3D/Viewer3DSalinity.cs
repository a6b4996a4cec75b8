using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Viewer3D
{
    /// <summary>The salt side of the 3D annual report: each plant's growth, live status and problems taken from
    /// its own unit of a salinity run.</summary>
    public static class Viewer3DSalinity
    {
        /// <summary>Attach one run's outcome to a scene. <paramref name="runOffset"/> is the run's own planting
        /// offset at the t=0 the viewer draws.</summary>
        public static void Apply(Viewer3DScene scene, Salinity.SalinitySiteRun run,
                                 double runOffset, IList<double> steps, string lang)
        {
            // With no scene or no run the scene is left unchanged.
            if (scene == null || run == null) return;
            // The horizon is at least 1, so the age list always covers t = 0 and t = 1.
            var horizon = Math.Max(1, scene.HorizonYears);
            var any = false;
            foreach (var plant in scene.Plants)
            {
                var unit = run.UnitOf(plant.Id);
                // Plants the run does not cover keep their existing growth, death and issue data.
                if (unit == null) continue;
                any = true;
                plant.GrowthAges = GrowthAges(unit, plant.AgeNow, runOffset, horizon);
                plant.DeadFrom = DeadFrom(unit, plant.Id, runOffset);
                // With no steps given, only the run's own offset is checked.
                foreach (var step in steps ?? new List<double> { runOffset })
                {
                    var found = Issues(unit, step, runOffset, lang, plant.DeadFrom);
                    if (found.Count == 0) continue;
                    // Appends to any issues the plant already carries.
                    plant.Issues = plant.Issues ?? new List<Viewer3DIssue>();
                    plant.Issues.AddRange(found);
                }
                // Highest severity first. The sort is stable, so equal severities keep the order
                // they were added in.
                if (plant.Issues != null)
                    plant.Issues = plant.Issues.OrderByDescending(i => i.Severity).ToList();
            }
            // The salinity legend entry is added once, and only when at least one plant was
            // matched.
            if (any && !scene.IssueTypes.Any(t => t.Key == "salinity"))
                scene.IssueTypes.AddRange(Viewer3DIssues.For(lang).Where(t => t.Key == "salinity"));
        }

        /// <summary>Each scene year's age including the run's extra growth. Past the run's last year the median's
        /// last increment is continued. <c>null</c> when the run carries no physiological ages or the ages do not
        /// differ from the uniform clock.</summary>
        public static List<double> GrowthAges(Salinity.SalinityUnit unit, double ageNow, double runOffset, int horizon)
        {
            var phys = unit.Result?.PhysiologicalAge;
            // All medians at 0 or below are treated the same as no data.
            if (phys == null || phys.Count == 0 || phys.All(b => b.P50 <= 0)) return null;
            int n = phys.Count;
            // What the median books per scene year in 1..n, continued past n along its last increment.
            double Gain(int years)
            {
                if (years <= 0) return years;
                if (years <= n) return phys[years - 1].P50 - unit.MeanAge;
                // With a single year of data, the tail is that year's gain. The tail is clamped at
                // 0 so ages never fall past n.
                double tail = n >= 2 ? phys[n - 1].P50 - phys[n - 2].P50 : phys[0].P50 - unit.MeanAge;
                return phys[n - 1].P50 - unit.MeanAge + (years - n) * Math.Max(0, tail);
            }
            var ages = new List<double>();
            bool differs = false;
            for (int t = 0; t <= horizon; t++)
            {
                double y = t - runOffset;
                // Example: ageNow 5, runOffset 2, t = 4 gives y = 2, so the age is 7 + Gain(2).
                double age = y <= 0 ? ageNow + t : ageNow + runOffset + Gain((int)Math.Round(y));
                // Differences of 0.05 years or less count as the uniform clock.
                if (Math.Abs(age - (ageNow + t)) > 0.05) differs = true;
                ages.Add(Math.Round(age, 2));
            }
            return differs ? ages : null;   // an unchanged clock costs no payload
        }

        /// <summary>First scene year in which the plant is booked as dead: a per-plant threshold
        /// compared with the unit's cumulative mortality at that year. <c>null</c> while it survives.</summary>
        public static double? DeadFrom(Salinity.SalinityUnit unit, int plantId, double runOffset)
        {
            var band = unit.Result?.Survival;
            if (band == null) return null;
            // A Knuth-hashed threshold, uniform on [0,1).
            double threshold = unchecked((uint)(plantId * 2654435761L)) / 4294967296.0;
            for (int k = 0; k < band.Count; k++)
                if (1 - band[k].P50 > threshold) return runOffset + k + 1;
            return null;
        }

        /// <summary>The plant's own salinity hazards at one scene year: salt above or near the threshold,
        /// root-zone sodicity, and cumulative mortality.</summary>
        public static List<Viewer3DIssue> Issues(Salinity.SalinityUnit unit, double step, double runOffset,
                                                 string lang, double? deadFrom = null)
        {
            var issues = new List<Viewer3DIssue>();
            var years = unit.Result?.Median?.Years;
            if (years == null || years.Count == 0) return issues;
            // Clamped to 0..Count−1, so steps at or before the run start map to year 1. Example:
            // runOffset 2 and step 5 give index 2.
            int k = Math.Max(1, Math.Min(years.Count, (int)Math.Round(step - runOffset))) - 1;
            var yearData = years[k];
            void Add(int sev, string key, params object[] args) => issues.Add(new Viewer3DIssue
            {
                Key = "salinity", Severity = sev,
                Text = Viewer3DText.Issue(key, lang, args), Offset = step,
            });
            // From the death year on only the death is reported.
            if (deadFrom.HasValue && step >= deadFrom.Value - 1e-9) { Add(3, "salinity.dead"); return issues; }
            // Ece and Survival are indexed with the same k, so they must be at least as long as
            // Median.Years.
            var ece = unit.Result.Ece[k].P50;
            var threshold = unit.Response.EceThreshold;
            // Above the threshold, severity is 3 once relative yield drops below 75%.
            if (ece > threshold)
                Add(yearData.RelativeYieldSalt < 0.75 ? 3 : 2, "salinity.above",
                    Fmt(ece), Fmt(threshold), Fmt((1 - yearData.RelativeYieldSalt) * 100, "0"));
            else if (ece >= 0.8 * threshold)
                Add(1, "salinity.approaching", Fmt(ece), Fmt(threshold));
            // A tolerance of 15% ESP is used when the species gives none.
            if (yearData.EspRootZone > (unit.Response.EspTolerancePercent ?? 15))
                Add(2, "salinity.sodic", Fmt(yearData.EspRootZone, "0"));
            var dying = 1 - unit.Result.Survival[k].P50;
            // Mortality above 5% is reported; above 20% it gets severity 3.
            if (dying > 0.05) Add(dying > 0.2 ? 3 : 2, "salinity.dying", Fmt(dying * 100, "0"));
            return issues;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point as '.' whatever the machine culture is.
        /// </summary>
        internal static string Fmt(double v, string f = "0.#")
            => v.ToString(f, CultureInfo.InvariantCulture);
    }
}
