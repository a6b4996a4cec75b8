using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// Irrigation-water quality hazard (catalog §5.3) — the classes an irrigation-water
    /// analysis is reported in.
    /// These are interpretation bands about risk; they never change the simulation.
    ///
    /// The bands are configuration
    /// (<see cref="SalinityDefaults.WaterQualityClasses"/> / <see cref="SalinityDefaults.Infiltration"/>),
    /// usually a regional standard (§5.4).
    /// </summary>
    public sealed class WaterQualityAssessment
    {
        public double EcwDsPerM { get; set; }
        public double? Sar { get; set; }
        /// <summary>Salinity hazard to the crop.</summary>
        public Restriction Salinity { get; set; }
        /// <summary>Infiltration hazard — EC low together with SAR, not either alone (§5.3 #1).</summary>
        public Restriction? Infiltration { get; set; }
        public Restriction? SodiumSurface { get; set; }
        public Restriction? SodiumSprinkler { get; set; }
        public Restriction? ChlorideSurface { get; set; }
        public Restriction? ChlorideSprinkler { get; set; }
        public Restriction? Boron { get; set; }
        public Restriction? BicarbonateSprinkler { get; set; }
        /// <summary>Where the bands came from (the guideline configured).</summary>
        public string Source { get; set; }

        /// <summary>The worst hazard among the ion classes present.</summary>
        public Restriction Worst
        {
            // Relies on Restriction ordering by severity, so a larger value means worse. Absent
            // classes are ignored and Salinity always takes part.
            get
            {
                var worst = Salinity;
                foreach (var v in new Restriction?[] { Infiltration, SodiumSurface, SodiumSprinkler,
                    ChlorideSurface, ChlorideSprinkler, Boron, BicarbonateSprinkler })
                    if (v.HasValue && v.Value > worst) worst = v.Value;
                return worst;
            }
        }

        public static WaterQualityAssessment Assess(IrrigationWater water,
            SalinityDefaults d = null)
        {
            if (water == null) return null;
            d = d ?? SalinityDefaults.Default;
            var cls = d.WaterClasses;
            double? sar = water.Sar;

            var result = new WaterQualityAssessment
            {
                EcwDsPerM = water.EcwDsPerM,
                Sar = sar,
                Salinity = Class(water.EcwDsPerM, cls.Salinity).Value,
                SodiumSurface = sar.HasValue ? Class(sar.Value, cls.SarSurface) : (Restriction?)null,
                SodiumSprinkler = Class(water.NaMeqPerL, cls.NaSprinkler),
                ChlorideSurface = Class(water.ClMeqPerL, cls.ClSurface),
                ChlorideSprinkler = Class(water.ClMeqPerL, cls.ClSprinkler),
                Boron = Class(water.BoronMgPerL, cls.Boron),
                BicarbonateSprinkler = Class(water.Hco3MeqPerL, cls.Hco3Sprinkler),
                Source = cls.Source
            };
            // EC and SAR together (Ayers & Westcot 1985): judged as a pair.
            if (sar.HasValue)
            {
                // The band is chosen by SAR, then EC decides. At the same SAR, saltier water is
                // rated less of an infiltration hazard. EC at or above EcNoneAbove gives None, at
                // or below EcSevereBelow gives Severe, and anything between gives Slight.
                var band = d.Infiltration.BandFor(sar.Value);
                result.Infiltration = water.EcwDsPerM >= band.EcNoneAbove ? Restriction.None
                    : water.EcwDsPerM <= band.EcSevereBelow ? Restriction.Severe : Restriction.SlightToModerate;
            }
            return result;
        }

        /// <summary>None / Slight / Severe — below None, between, above Severe.</summary>
        public static Restriction? Class(double? value, SalinityDefaults.ClassLimits limits)
        {
            if (value == null || limits == null) return null;
            // Both limits fall into Slight. With NoneBelow 3 and SevereAbove 9, a value of 3 is
            // Slight, 9 is Slight, and 9.1 is Severe.
            if (value < limits.NoneBelow) return Restriction.None;
            return value > limits.SevereAbove ? Restriction.Severe : Restriction.SlightToModerate;
        }
    }

    /// <summary>
    /// Foliar (sprinkler) salt-injury risk (catalog §5.5.3) — waterdrop uptake through
    /// the leaves, driven by the irrigation method, conditions and frequency.
    /// </summary>
    public sealed class FoliarRisk
    {
        public FoliarLevel Level { get; set; }
        public double DoseMeqPerL { get; set; }
        public double LimitMeqPerL { get; set; }
        /// <summary>
        /// A limit of zero or less gives ratio 0, which lands in the lowest level.
        /// </summary>
        public double Ratio => LimitMeqPerL > 0 ? DoseMeqPerL / LimitMeqPerL : 0;
        public string FoliarClass { get; set; }
        public List<string> Notes { get; } = new List<string>();

        public static FoliarRisk Assess(IrrigationWater water, SalinityDefaults.IrrigationMethod method,
            SalinityResponse response, FoliarConditions conditions,
            int? intervalDays, SalinityDefaults d = null)
        {
            d = d ?? SalinityDefaults.Default;
            var f = d.Foliar;
            // Configured thresholds override per key. A missing key falls back to 2.0 / 1.0 / 0.5.
            double R(string key, double fallback) =>
                f.RiskRatios != null && f.RiskRatios.TryGetValue(key, out var v) ? v : fallback;

            string cls = string.IsNullOrWhiteSpace(response?.FoliarClass)
                ? f.DefaultClass : response.FoliarClass.Trim().ToLowerInvariant();
            var r = new FoliarRisk { FoliarClass = cls, LimitMeqPerL = f.LimitFor(cls) };

            // In the early returns, Level stays at its default value and the dose stays at 0.
            if (method == null || !method.FoliarUptake || method.FoliarFactor <= 0)
            {
                r.Notes.Add(method == null
                    ? "No irrigation method: leaves are not wetted."
                    : $"'{method.Key}' does not wet the leaves.");
                return r;
            }

            // The dose of the leaf-entering ion in the water (Na or Cl, whichever is measured).
            if (water?.NaMeqPerL == null && water?.ClMeqPerL == null)
            {
                r.Notes.Add("No Na / Cl analysis of the water: foliar risk not assessed.");
                return r;
            }
            // The larger of Na and Cl is used, and an unmeasured ion counts as 0. Example: Na 4,
            // Cl 6 and factor 0.5 give 3 meq/L.
            double dose = Math.Max(water.NaMeqPerL ?? 0, water.ClMeqPerL ?? 0) * method.FoliarFactor;
            if (method.FoliarFactor < 1)
                r.Notes.Add($"'{method.Key}' wets the lower canopy only (x{method.FoliarFactor:0.##}).");

            // The condition factors below multiply together, so night, dry air and frequent
            // watering compound.
            if (conditions != null && conditions.NightIrrigation)
            {
                dose *= f.NightFactor;
                r.Notes.Add($"Night irrigation (x{f.NightFactor:0.##}).");
            }
            if (conditions?.RelativeHumidityPercent is double rh)
            {
                // Dry air → fast drying → salt concentrates on the leaf (§5.5 #6).
                if (rh < f.DryAirRhBelow)
                {
                    dose *= f.DryAirFactor;
                    r.Notes.Add($"Dry air, RH {rh:0} % (x{f.DryAirFactor:0.##}).");
                }
                else if (rh > f.HumidAirRhAbove)
                {
                    dose *= f.HumidAirFactor;   // slow drying → salt remains on the leaf
                    r.Notes.Add($"Humid air, RH {rh:0} % (x{f.HumidAirFactor:0.##}).");
                }
            }
            // A null interval uses the method default. Zero or negative days never trigger the
            // frequency factor.
            int days = intervalDays ?? method.DefaultIntervalDays;
            if (days > 0 && days < f.FrequentIntervalDays)
            {
                // Frequent small applications → little washing → accumulation (§5.5 #6).
                dose *= f.FrequentFactor;
                r.Notes.Add($"Small frequent applications, every {days} d (x{f.FrequentFactor:0.##}).");
            }

            r.DoseMeqPerL = dose;
            double ratio = r.Ratio;
            // Example: dose 6 with limit 5 gives ratio 1.2, which is High under the default
            // thresholds.
            r.Level = ratio >= R("severe", 2.0) ? FoliarLevel.Critical
                : ratio >= R("moderate", 1.0) ? FoliarLevel.High
                : ratio >= R("slight", 0.5) ? FoliarLevel.Moderate
                : FoliarLevel.Low;
            return r;
        }
    }
}
