using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// One plant on the mass-planting plan, as input to the label layout.
    /// </summary>
    public sealed class PlanLabelPlant
    {
        public int Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }            // mm, plan projection
        public double CanopyRadius { get; set; } // mm, drawn dot
        public double DotRadius { get; set; }    // mm, minimum-size dot
        /// <summary>
        /// Label and the group strings have no default and stay null unless set.
        /// </summary>
        public string Label { get; set; }
        public string Group { get; set; }
        public string GroupName { get; set; }
        public bool Flagged { get; set; }
    }

    /// <summary>What a placed label names: one plant, or a block of plants of one group.</summary>
    public enum PlanLabelKind { Plant, Block }

    /// <summary>One placed label. Dimensions in millimeters; the optional
    /// leader point links the label box back to its anchor.</summary>
    public sealed class PlanLabel
    {
        public PlanLabelKind Kind { get; set; }
        /// <summary>
        /// Starts as an empty list so lines can be added without a null check.
        /// </summary>
        public List<string> Lines { get; set; } = new List<string>();
        public double FontPx { get; set; }
        public double X { get; set; }             // label box origin (mm)
        public double Y { get; set; }
        public double W { get; set; }             // mm
        public double H { get; set; }             // mm
        public double? LeaderX { get; set; }      // mm
        public double? LeaderY { get; set; }
        public int Count { get; set; }            // block: plant count
    }

    /// <summary>Scale, starting font sizes and optional bounds for the label layout.</summary>
    public sealed class PlanLabelOptions
    {
        public double K { get; set; } = 1.0;
        public double PlantFontPx { get; set; } = 15;
        /// <summary>
        /// By default block labels start 3 px larger than plant labels (18 vs 15).
        /// </summary>
        public double BlockFontPx { get; set; } = 18;
        public (double MinX, double MinY, double MaxX, double MaxY)? Bounds { get; set; }
        /// <summary>
        /// With the defaults, the smallest plant font is 0.85 × 15 = 12.75 px.
        /// </summary>
        public double MinFitShare { get; set; } = 0.85; // smallest font as a share of starting (plant)
        public int MinBlockSize { get; set; } = 3;
    }
}
