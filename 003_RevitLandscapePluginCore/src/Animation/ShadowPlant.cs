using System.Collections.Generic;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Light;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>A plant as the animation sees it: where it stands, how wide and tall it gets, and the
    /// minimum sun it asks for.</summary>
    public sealed class ShadowPlant
    {
        /// <summary>
        /// Must be unique: Day keys a dictionary by it and throws on a repeat.
        /// </summary>
        public int Id { get; set; }
        public string Label { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double CrownRadius { get; set; }
        /// <summary>
        /// The crown test point sits at 90% of this, never below 0.3.
        /// </summary>
        public double Height { get; set; }
        /// <summary>Minimum direct-sun hours per day. 0 = none asked for.</summary>
        public double MinSunHours { get; set; }
    }

    /// <summary>The model an animation steps through: the plan grid, the plants to watch, the crowns
    /// and slabs that cast shade, the site's sun settings, and the buildings and site outlines drawn on the plan.</summary>
    public sealed class ShadowAnimationInput
    {
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double Cell { get; set; }
        public int Rows { get; set; }
        /// <summary>
        /// Rows * Cols must equal the count of Points, read at row * Cols + col.
        /// </summary>
        public int Cols { get; set; }

        /// <summary>The plan points the grid ran over: (X, Y, height above ground, point id), in the
        /// grid's row-by-row order.</summary>
        public IReadOnlyList<(double X, double Y, double Z, int PointId)> Points { get; set; }

        public List<ShadowPlant> Plants { get; set; } = new List<ShadowPlant>();
        public List<List<PointXY>> Buildings { get; set; } = new List<List<PointXY>>();
        public List<List<PointXY>> SiteOutlines { get; set; } = new List<List<PointXY>>();

        public IReadOnlyList<Crown> Crowns { get; set; }
        /// <summary>
        /// Slabs cut sun hours in proportion to their transmittance.
        /// </summary>
        public IReadOnlyList<ShadeSlab> Slabs { get; set; }
        public LightSite Site { get; set; }

        /// <summary>The year the month-by-month frames are stamped with.</summary>
        public int Year { get; set; } = 2026;

        /// <summary>The top of the sun-hours colour scale.</summary>
        public double MaxHours { get; set; } = 15;
    }

    /// <summary>The file format an animation is written in.</summary>
    public enum AnimationFormat { Gif, Mp4, WebP }

    /// <summary>What the frames show: the plan with its sun hours, or a 3-D view stepped through the
    /// same stops.</summary>
    public enum AnimationView { Plan2D, Revit3D }

    /// <summary>The unit of time an animation steps through.</summary>
    public enum TimeAxis { Hours, Days, Months, Years }
}
