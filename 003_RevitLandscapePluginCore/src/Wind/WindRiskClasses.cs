using System;
using System.Collections.Generic;
using System.Globalization;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// Display label and colour of each wind risk class. At the design wind some chance of damage is normal in an
    /// urban stand, so the classes grade risk rather than promise safety.
    /// </summary>
    public static class WindRiskClasses
    {
        public static string Label(WindRiskClass c)
        {
            // Any value not listed falls to the default, so Red or an unknown class reads as the
            // worst label. Keep the cases in step with Hex.
            switch (c)
            {
                case WindRiskClass.Orange: return "At risk";
                case WindRiskClass.Yellow: return "Watch";
                case WindRiskClass.Green: return "Safe";
                default: return "Likely damage";
            }
        }
        /// <summary>
        /// Every value not listed gets the red colour. The pairs must match Label so a colour never
        /// contradicts its text.
        /// </summary>
        public static string Hex(WindRiskClass c)
        {
            switch (c)
            {
                case WindRiskClass.Orange: return "#e8710a";
                case WindRiskClass.Yellow: return "#f2c94c";
                case WindRiskClass.Green: return "#2e9e44";
                default: return "#c5221f";
            }
        }
    }

    /// <summary>
    /// One tree as the wind model sees it. Crown depth is FOLIAGEHEIGHT and crown width is FOLIAGEWIDTH.
    /// </summary>
    public sealed class WindTree
    {
        public int Id { get; set; }          // Revit ElementId.IntegerValue
        public string Label { get; set; }
        public double X { get; set; }        // Revit internal feet
        public double Y { get; set; }
        public double AgeYears { get; set; }
        public PlantSpeciesData Species { get; set; }
        public GrowthState State { get; set; }
        public SoilProfile Soil { get; set; }

        /// <summary>True when BOTH FOLIAGEHEIGHT and FOLIAGEWIDTH come off the element; false means the modelled
        /// crown is used. Surfaced per row so a measured tree never looks like a modelled one.</summary>
        public bool Measured { get; set; }

        /// <summary>Trunk top height above ground (m).</summary>
        public double Height => Math.Max(State.TrunkHeightM, State.FoliageHeightM);
        /// <summary>Crown depth (m) = FOLIAGEHEIGHT.</summary>
        public double CrownDepth => Math.Max(0.1, Math.Min(State.FoliageHeightM, Height));
        /// <summary>Crown width (m) = FOLIAGEWIDTH.</summary>
        public double CrownWidth => Math.Max(0.1, State.FoliageWidthM);
        /// <summary>Centroid of the crown, m above ground = top - depth/2.</summary>
        public double CrownCentroidHeight => Math.Max(0.3, Height - CrownDepth / 2.0);

        /// <summary>
        /// Multiplier from the trunk's section-modulus profile: 1.0 for an unmeasured trunk (conservative).
        /// </summary>
        public double SectionFactor { get; set; } = 1.0;

        /// <summary>Any manual per-tree override applied, for the findings text (empty = decided automatically).</summary>
        public List<string> OverrideNotes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Coefficients and class thresholds of a run. Defaults are the central values.
    /// </summary>
    public sealed class WindRiskOptions
    {
        public double AirDensity { get; set; } = 1.2;          // kg/m3
        public double ReferenceSpeed { get; set; } = 10.0;     // m/s, "heights quoted are U10"
        public double KnotFactor { get; set; } = 0.85;         // kf
        public double StemFormFactor { get; set; } = 0.45;     // k
        /// <summary>
        /// 0.005 means a sector must blow at least half a percent of the time to be modelled.
        /// </summary>
        public double MinSectorFrequency { get; set; } = 0.005;// sectors blowing less often than this are not modelled
        public double RedHoursPerYear { get; set; } = 0.5;     // the "high risk" policy threshold, exposed hours per year
        public double GreenRatio { get; set; } = 1.3;
        public double YellowRatio { get; set; } = 1.1;
        public double OrangeRatio { get; set; } = 0.9;

        /// <summary>The optional graduated sheltering table.</summary>
        public ShelterTable Shelter { get; set; } = ShelterTable.Default;
    }

    /// <summary>Cd / Vogel Creg / rooting the run actually used, after the Species-then-mode resolution.</summary>
    public sealed class ResolvedWindData
    {
        /// <summary>
        /// Reason compares this text with "simple", so the spelling matters.
        /// </summary>
        public string Mode { get; set; }                  // species | detail | simple

        /// <summary>Resolved MOR in Pa, for the findings text.</summary>
        public double MorPa { get; set; }

        public double Density { get; set; }
        public double DragCoefficient { get; set; }
        public double Vogel { get; set; }
        public double Creg { get; set; }
        public string RootingType { get; set; }
        public double SimpleCrownCws { get; set; }        // tuned value if simple mode applied one
        public string SimpleBasis { get; set; }
        public double Porosity { get; set; }
        public double PorosityLeafOff { get; set; }
        /// <summary>
        /// Getter-only list, so the run adds entries to it and never replaces it.
        /// </summary>
        public List<string> Missing { get; } = new List<string>();
        /// <summary>
        /// January is 0, so a leaf-off set of {10, 11, 0, 1} covers November to February.
        /// </summary>
        public HashSet<int> LeafOffMonths { get; set; } = new HashSet<int>(); // 0-based
    }

    /// <summary>One tree's combined answer - the table row the screen renders.</summary>
    public sealed class WindRiskRow
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public string SpeciesId { get; set; }
        public string SpeciesName { get; set; }
        public double X { get; set; }                        // Revit feet, for the zone overlay
        public double Y { get; set; }
        public double AgeYears { get; set; }
        public double HeightM { get; set; }
        public double CrownCentroidM { get; set; }
        public string Mode { get; set; }                     // species | detail | simple
        public string ModeDetail { get; set; }
        public bool Measured { get; set; }                   // FOLIAGEHEIGHT+FOLIAGEWIDTH off the element
        public string FailureMode { get; set; }
        public double[] Cws10BySector { get; set; } = new double[WindClimate.SectorCount]; // sheltered open-terrain U10 (m/s); 0 = sector not modelled
        /// <summary>
        /// Fraction of the open wind reaching the tree in each sector. 1 means unsheltered. Indexed
        /// like Cws10BySector.
        /// </summary>
        public double[] ShelterBySector { get; set; } = new double[WindClimate.SectorCount];
        public double CrownCriticalSpeed { get; set; }       // m/s for the worst sector, crown centroid
        public double MinCws10 { get; set; }
        public int WorstSector { get; set; }
        public double HoursPerYear { get; set; }             // exposed hours a year in the worst sector
        public double Ratio { get; set; }                    // multiple of the design wind
        public WindRiskClass Class { get; set; }
        public List<string> Missing { get; set; } = new List<string>();
        public List<string> OverrideNotes { get; set; } = new List<string>();

        public string Reason()
        {
            // WorstSector must be 0..15, or this throws. Values of 0.999 and above count as open
            // wind so rounding noise is not reported as shelter. For example, 0.62 gives ",
            // sheltered to 62 % of the open wind".
            string sheltered = ShelterBySector[WorstSector] < 0.999
                ? string.Format(", sheltered to {0:0} % of the open wind", ShelterBySector[WorstSector] * 100.0) : "";
            // Recurrence below 0.05 h a year is left out. From 10 h up it is whole hours,
            // otherwise one decimal: 3.46 gives "3.5" and 12.4 gives "12".
            string recur = HoursPerYear >= 0.05
                ? "; about " + HoursPerYear.ToString(HoursPerYear >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture) +
                  " h a year above it" : "";
            // Simple mode names no separate failure mode, so the row just says "damage".
            string mode = Mode == "simple" ? "damage" : FailureMode;
            // The mode strings are compared literally, so "simple" must match the value stored in
            // Mode exactly.
            string src = (Measured ? "measured, " : "") +
                (Mode == "simple" ? "simple mode, " + ModeDetail : Mode);
            // Override notes go at the end so the automatic reason still reads first.
            string ov = OverrideNotes.Count > 0 ? "; " + string.Join("; ", OverrideNotes) : "";
            return string.Format(
                "{0} at {1:0.#} m/s open wind from {2}{3}; {4:0.00} x the design wind{5} ({6}){7}",
                mode, MinCws10, WindClimate.SectorName(WorstSector), sheltered, Ratio, recur, src, ov);
        }
    }

    /// <summary>A proposed windbreak: what adding it does to the count of trees at risk over the site.</summary>
    public sealed class WindbreakHint
    {
        public int Sector { get; set; }                        // the sector it shelters against
        public PointXY Start { get; set; }                     // plan position
        public PointXY End { get; set; }
        public double HedgeHeight { get; set; }
        public double HedgePorosity { get; set; }
        public string HedgeSpeciesName { get; set; }
        public int RedBefore { get; set; }
        public int RedAfter { get; set; }
        /// <summary>
        /// Straight distance between the ends, in the units of Start and End. For example, (0,0) to
        /// (30,40) gives 50.
        /// </summary>
        public double LengthM => Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));
        /// <summary>
        /// Sector names the upwind edge. The counts are shown as given, so RedAfter can equal
        /// RedBefore.
        /// </summary>
        public string Describe()
        {
            return string.Format(
                "A {0:0.#} m hedge{1} along the {2} (upwind) edge, ", HedgeHeight,
                string.IsNullOrEmpty(HedgeSpeciesName) ? "" : " of " + HedgeSpeciesName, WindClimate.SectorName(Sector)) +
                string.Format(
                "{0:0} m long, would bring the trees at risk of damage from {1} to {2}.", LengthM, RedBefore, RedAfter);
        }
    }

    /// <summary>Everything the screen needs from one run.</summary>
    public sealed class WindRiskRun
    {
        public List<WindRiskRow> Rows { get; set; } = new List<WindRiskRow>();
        public WindClimate Climate { get; set; }
        public double DesignMeanSpeed { get; set; }        // m/s at the reference height
        public WindbreakHint Windbreak { get; set; }       // null if none worth proposing
        public List<string> Notes { get; set; } = new List<string>();
    }
}
