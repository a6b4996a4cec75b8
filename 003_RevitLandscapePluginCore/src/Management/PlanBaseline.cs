using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One message of the end-of-year review, kept as a message code plus parameters rather
    /// than as finished text: <see cref="Text"/> is re-resolved in the caller's language every
    /// time it is read, so a stored report follows a later language switch.
    /// Parameters are pre-formatted invariant strings, so no reader ever re-parses prose.
    /// </summary>
    public sealed class ReviewMessage
    {
        /// <summary>«warn» or «good».</summary>
        public string Severity { get; set; } = "warn";
        /// <summary>Tree name or management area — the caller resolves it, the core stays UI-free.</summary>
        public string Zone { get; set; }
        /// <summary>Localiser key with {0}..{n} placeholders.</summary>
        public string Template { get; set; }
        /// <summary>
        /// Each entry fills the placeholder of the same position, so the list order must match the
        /// template.
        /// </summary>
        public List<string> Args { get; set; } = new List<string>();

        /// <summary>
        /// Formats invariantly, so numbers and dates in the template never follow the reader's
        /// culture. A placeholder beyond the number of Args makes string.Format throw.
        /// </summary>
        public string Text(Func<string, string> translate = null)
        {
            // Without a translator the key itself serves as the format string.
            var template = translate != null ? translate(Template) : Template;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 template, Args.Cast<object>().ToArray());
        }
    }

    /// <summary>
    /// What the model needs, per zone. A <c>null</c> axis is unknown, never zero.
    /// </summary>
    public sealed class ZoneNeeds
    {
        /// <summary>
        /// Each axis is independent, so a known water need can sit beside an unknown nitrogen need.
        /// </summary>
        public double? WaterM3 { get; set; }
        public double? NKg { get; set; }
        public double? YieldKg { get; set; }
    }

    /// <summary>
    /// What the model expected each tree to be, by the year it stands for. Comparing reality
    /// with this is only meaningful against the numbers that were *given*, not numbers
    /// re-derived next year.
    /// </summary>
    public sealed class PlanYearZone
    {
        /// <summary>
        /// Rows are matched to measured data by Year and ZoneId together.
        /// </summary>
        public int Year { get; set; }
        public string ZoneId { get; set; }
        public double? HeightM { get; set; }
        public double? CrownM { get; set; }
        // null when the model states no need — a null never reads as zero
        public double? WaterM3 { get; set; }
        public double? NKg { get; set; }
        public double? YieldKg { get; set; }
    }

    /// <summary>An immutable copy of the plan as it was last committed — the base the report builds on.</summary>
    public sealed class PlanBaseline
    {
        /// <summary>
        /// Kept as stored strings and never parsed here.
        /// </summary>
        public string SavedOn { get; set; }
        public string AppVersion { get; set; }
        public List<PlanYearZone> Rows { get; set; } = new List<PlanYearZone>();
        /// <summary>
        /// The model's own findings, captured at the same commit — so the
        /// «as it was planned» view can show them instead of re-deriving them.
        /// </summary>
        public List<ReviewMessage> Notes { get; set; } = new List<ReviewMessage>();
    }

    /// <summary>
    /// What the year actually showed in one zone. Everything measured is <c>Measured…</c>;
    /// a column without a recording is <c>null</c> and reads as «not recorded», never as zero.
    /// </summary>
    public sealed class ZoneReview
    {
        public string ZoneId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Trees counts the zone's trees, while TreesMeasured counts only those that were actually
        /// measured.
        /// </summary>
        public int Trees { get; set; }
        public double? PlanHeightM { get; set; }
        public double? PlanCrownM { get; set; }
        public double? MeasuredHeightM { get; set; }
        public double? MeasuredCrownM { get; set; }
        public int TreesMeasured { get; set; }
        public double? WaterNeedM3 { get; set; }
        public double? WaterGivenM3 { get; set; }
        public double? NNeedKg { get; set; }
        public double? NGivenKg { get; set; }
        /// <summary>Yield per tree the plan expected, when a productive crop carries one.</summary>
        public double? PlanYieldKg { get; set; }
        /// <summary>This year's forecast yield per tree.</summary>
        public double? ForecastYieldKg { get; set; }
        public double? HarvestKg { get; set; }
        public double? SoilEc { get; set; }
        public double? SoilPh { get; set; }
        public double? WaterEc { get; set; }
        public double? LeafN { get; set; }
    }

    /// <summary>
    /// The whole year's comparison of plan and measurement, with per-zone rows and year-level
    /// messages.
    /// </summary>
    public sealed class YearReview
    {
        public int Year { get; set; }
        public string SavedOn { get; set; }
        public string AppVersion { get; set; }
        /// <summary>True when <c>Baseline</c> is the plan as committed; false = re-derived from the model.</summary>
        public bool PlanFromBaseline { get; set; }
        public string BaselineVersion { get; set; }
        public int RealWeatherMonths { get; set; }
        public double? RainMm { get; set; }
        public double? TypicalRainMm { get; set; }
        public List<ZoneReview> Zones { get; set; } = new List<ZoneReview>();
        public List<ReviewMessage> Notes { get; set; } = new List<ReviewMessage>();
    }

    /// <summary>
    /// Recorded field work folded into a year's evaluation — tree ages, soil and water.
    ///
    /// • Age: a shift added to a plant's stored <c>PlantedYearsAgo</c>.
    /// • Soil: a soil_test recorded for a zone REPLACES that zone's soil profile.
    /// • Water: a water_test recorded for a zone replaces that zone's irrigation water profile.
    /// </summary>
    public sealed class MeasuredOverlay
    {
        /// <summary>Plant id → ages to ADD to that plant's stored <c>PlantedYearsAgo</c>.</summary>
        public Dictionary<int, double> AgeShifts { get; } = new Dictionary<int, double>();
        /// <summary>Zone id → the reading that replaces that zone's soil profile.</summary>
        public Dictionary<string, Site.SoilProfile> Soils { get; } =
            new Dictionary<string, Site.SoilProfile>(StringComparer.Ordinal);
        /// <summary>Zone id → the reading whose water figure is charged to the zone's trees.</summary>
        public Dictionary<string, Site.IrrigationWaterProfile> Waters { get; } =
            new Dictionary<string, Site.IrrigationWaterProfile>(StringComparer.Ordinal);
        /// <summary>
        /// Messages about what folded in — rendered by the caller in the language it is
        /// displaying, never pre-resolved.
        /// </summary>
        public List<ReviewMessage> Notes { get; } = new List<ReviewMessage>();
        /// <summary>
        /// Notes alone do not count as applied, because only an actual override changes the
        /// evaluation.
        /// </summary>
        public bool Applied => AgeShifts.Count > 0 || Soils.Count > 0 || Waters.Count > 0;

        /// <summary>
        /// A plant without a recorded shift keeps its stored age.
        /// </summary>
        public double ShiftOf(int plantId) => AgeShifts.TryGetValue(plantId, out var s) ? s : 0;

        /// <summary>
        /// A plant's recorded age this year — an unknown (negative) age stays as it is.
        /// </summary>
        public double Age(Project.ProjectPlant p) =>
            !(p.PlantedYearsAgo >= 0) ? p.PlantedYearsAgo : Math.Max(0, p.PlantedYearsAgo + ShiftOf(p.Id));

        /// <summary>
        /// Changes the zone passed in. Zones without a reading keep their own profiles.
        /// </summary>
        public void Apply(Site.SiteZone zone)
        {
            // The zone's Id must not be null, because dictionary lookup rejects a null key.
            if (Soils.TryGetValue(zone.Id, out var soil)) zone.Soil = soil;
            if (Waters.TryGetValue(zone.Id, out var water)) zone.Water = water;
        }
    }
}
