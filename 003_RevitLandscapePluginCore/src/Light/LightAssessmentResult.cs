using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>Annual light climate + verdict for a needy planting bed or tree.</summary>
    public sealed class LightAssessmentResult
    {
        public int InstanceId { get; set; }
        public double SunHoursMedian { get; set; }
        public double SunHoursWorst { get; set; }
        public double PossibleHoursMedian { get; set; }
        public double DappledHoursMedian { get; set; }
        public double SunHoursJune { get; set; }
        public double SunHoursDecember { get; set; }
        public double PctSunMedian { get; set; }
        public double AfternoonSunHoursMedian { get; set; }
        public double DliMedian { get; set; }
        public double DliWorst { get; set; }
        /// <summary>% of open sky at the worst-DLI point and at the worst-sun point (shade-vs-phenology discriminator for the verdict).</summary>
        public double PaclAtWorstDli { get; set; } = 100.0;
        /// <summary>
        /// Defaults of 100 read as fully open sky until Assess sets them.
        /// </summary>
        public double PaclAtWorstSun { get; set; } = 100.0;
        public double PaclMedian { get; set; }
        /// <summary>
        /// Distinct crown ids that shaded any sample point during a step not counted as sun.
        /// </summary>
        public List<int> ShadedByInstanceIds { get; set; } = new List<int>();
        public LightVerdict Verdict { get; set; }
        public string VerdictReason { get; set; }
    }
}
