/*
 * Holds the settings for one animation request, with defaults, next to a Core job object. It also
 * offers two static lookups: a UI label for each animation kind, and whether that kind can be
 * shown in 3D.
 */
using System;
using System.Windows;
using RevitLandscapePlugin.Core.Animation;

namespace RevitLandscapePlugin.Services
{
    /// <summary>Animation request: kind and settings, plus the human labels for the UI.</summary>
    public sealed class AnimationRequest
    {
        public AnimationKind Kind { get; set; }
        /// <summary>
        /// Defaults to 21 June of the current year.
        /// </summary>
        public DateTime Date { get; set; } = new(DateTime.Today.Year, 6, 21);
        public double StepMinutes { get; set; } = 30;
        /// <summary>
        /// Year range defaults to 0 to 20 in steps of 1.
        /// </summary>
        public double YearFrom { get; set; } = 0;
        public double YearTo { get; set; } = 20;
        public double YearStep { get; set; } = 1;
        public int PollinationStepHours { get; set; }

        // The Core job (kind + settings); this class keeps only the UI human labels.
        public AnimationJob Job { get; set; } = new();

        /// <summary>
        /// The discard arm catches every kind not listed, so any other value gets the maintenance
        /// label.
        /// </summary>
        public static string Label(AnimationKind kind) => kind switch
        {
            AnimationKind.ShadowDay => "Shadows over one day",
            AnimationKind.ShadowYear => "Shadows over the year (21st of each month)",
            AnimationKind.ShadowCompare => "Shadows: solstices and equinoxes (2 x 2)",
            AnimationKind.Pollination => "Pollen spread during bloom",
            AnimationKind.Growth => "Growth over the years",
            AnimationKind.Collisions => "Collisions over the years",
            AnimationKind.WindRiskAges => "Wind risk as the trees grow",
            AnimationKind.WaterMonths => "Water need by month",
            _ => "Maintenance calendar by month"
        };

        /// <summary>
        /// Only ShadowDay and Growth return true.
        /// </summary>
        public static bool Supports3D(AnimationKind kind)
            => kind == AnimationKind.ShadowDay || kind == AnimationKind.Growth;
    }
}
