using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>Site conditions that bound one plant's yield.</summary>
    public sealed class PlantSiteFactors
    {
        /// <summary>
        /// Keyed by year. The nullable values below keep null for "not supplied", which differs
        /// from a real 0: a sun ratio of 0 is a reading, null is no reading.
        /// </summary>
        public Dictionary<int, double> SalinityYieldByYear { get; set; }
        public bool SalinityYieldIsProxy { get; set; }
        public double? RainfedSupplyRatio { get; set; }
        public double? PollinationCoverage { get; set; }
        public double? SunRatio { get; set; }
        public double? CompetitionOverlap { get; set; }
        public bool InGreenhouse { get; set; }
        public double? LocalDensityTreesHa { get; set; }
        public double? ChillWeeksBelow12C { get; set; }
        public double? ChillHours { get; set; }
        public double? SoilDepthM { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public Dictionary<string, string> Tolerance { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>The per-plant and per-field inputs the worker supplies.</summary>
    public sealed class ProductionPlantInput
    {
        public int InstanceId { get; set; }
        public string Label { get; set; }

        /// <summary>Species id in the library.</summary>
        public string SpeciesId { get; set; }

        /// <summary>Zone the plant stands in.</summary>
        public string ZoneId { get; set; }
        /// <summary>
        /// A double, so fractional ages are allowed.
        /// </summary>
        public double AgeAtStart { get; set; }

        /// <summary>Site conditions that bound this plant's yield.</summary>
        public PlantSiteFactors Site { get; set; } = new PlantSiteFactors();
    }

    /// <summary>One year's state of one factor, for the worker-facing audit.</summary>
    public sealed class ProductionFactor
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Detail { get; set; }
        public double? Value { get; set; }
        /// <summary>
        /// Yield multiplier this factor applies; 1 means nothing is removed.
        /// </summary>
        public double Factor { get; set; } = 1;
        /// <summary>
        /// How the factor's value was arrived at, for the report.
        /// </summary>
        public string Analysis { get; set; }
    }

    /// <summary>
    /// Kilograms one plant is forecast to produce, per year, with the factor
    /// table that produced them so a worker can see why a number is what it is.
    /// </summary>
    public sealed class PlantForecast
    {
        public int InstanceId { get; set; }
        public string Label { get; set; }
        public string SpeciesId { get; set; }
        public string ZoneId { get; set; }
        public string System { get; set; }
        public bool AgeEstimated { get; set; }

        /// <summary>Kilograms of marketable fruit or seed, by project year.</summary>
        public double[] Kg { get; set; }
        /// <summary>Before this plant's calibration scaling — the audit shows both.</summary>
        public double[] BaseKg { get; set; }
        /// <summary>
        /// The factor that removes most of this plant's supply —
        /// <see cref="ProductionForecast.LimitingSummary"/> rolls these up site-wide.
        /// </summary>
        public ProductionFactor Limiting { get; set; }
        public List<ProductionFactor> Factors { get; set; } = new List<ProductionFactor>();
        /// <summary>
        /// Defaults to 1, the same "nothing removed" value as ProductionFactor.Factor.
        /// </summary>
        public double CombinedFactor { get; set; } = 1;

        /// <summary>
        /// Like the milestones, these are null rather than 0 when no year applies.
        /// </summary>
        public int? FirstHarvestYear { get; set; }

        /// <summary>
        /// When a plant in formation reaches its own yield ceiling.
        /// </summary>
        public int? FullProductionYear { get; set; }
        public int? DeclineStartYear { get; set; }
        public int? EndOfLifeYear { get; set; }

        public double PeakKg { get; set; }
        /// <summary>
        /// The default of 1 applies no calibration scaling to BaseKg.
        /// </summary>
        public double Calibration { get; set; } = 1;

        /// <summary>Harvest hours per year, derived from product kg and method rates.</summary>
        public string HarvestMethod { get; set; }
        /// <summary>
        /// Null when the species data has no rate for the method. The hours are then shown as
        /// missing information rather than zero (see ProductionData.HarvestRates).
        /// </summary>
        public double? HarvestRateKgPerHour { get; set; }
        public double[] HarvestHours { get; set; }
        /// <summary>Before bearing alternation and scenario factors — the audit can show both.</summary>
        public double[] SmoothKg { get; set; }
        /// <summary>Per-year bearing amplitude applied to SmoothKg.</summary>
        public double[] BearingAmplitude { get; set; }
        /// <summary>
        /// Not nullable, unlike PlantProductionRecord.OnYear, so every forecast carries a year
        /// here.
        /// </summary>
        public int OnYear { get; set; }
        /// <summary>
        /// How this plant came to be — carried onto the forecast so the growth
        /// chart can separate a new planting from the rest.
        /// </summary>
        public string Propagation { get; set; }
        /// <summary>
        /// The calendar months the gathering happens in (plant override, else
        /// zone, else species). Empty when the species names none, so a report
        /// can say the month is unknown rather than invent one.
        /// </summary>
        public List<int> HarvestMonths { get; set; }
    }
}
