using System;
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>
    /// The colour ramps the plan images and animations paint values with, low end first, and the
    /// grey of ground outside a field.
    /// </summary>
    public static class ColorScales
    {
        /// <summary>Pale yellow through orange to dark red: little to a lot.</summary>
        public static readonly IReadOnlyList<Rgb> Heat = new[]
        {
            Rgb.Hex("#ffffcc"), Rgb.Hex("#ffeda0"), Rgb.Hex("#feb24c"),
            Rgb.Hex("#fd8d3c"), Rgb.Hex("#f03b20"), Rgb.Hex("#bd0026"),
        };

        /// <summary>Near white through to deep blue: dry to wet.</summary>
        public static readonly IReadOnlyList<Rgb> Water = new[]
        {
            Rgb.Hex("#f7fbff"), Rgb.Hex("#c6dbef"), Rgb.Hex("#6baed6"),
            Rgb.Hex("#2171b5"), Rgb.Hex("#08519c"), Rgb.Hex("#08306b"),
        };

        /// <summary>Deep shade blue through to full-sun yellow: few to many sun hours.</summary>
        public static readonly IReadOnlyList<Rgb> Sun = new[]
        {
            Rgb.Hex("#253494"), Rgb.Hex("#2c7fb8"), Rgb.Hex("#7fcdbb"),
            Rgb.Hex("#edf8b1"), Rgb.Hex("#fed976"), Rgb.Hex("#fd8d3c"),
        };

        /// <summary>Grid cells outside the field.</summary>
        public static readonly Rgb OutsideField = new Rgb(236, 238, 240);

        /// <summary>
        /// The colour at position t of the ramp, 0 the first stop and 1 the last, blended linearly
        /// between neighbouring stops. t is clamped to 0..1 and NaN reads as 0.
        /// </summary>
        public static Rgb Interpolate(IReadOnlyList<Rgb> scale, double t)
        {
            if (scale == null || scale.Count == 0) return Rgb.Black;
            if (scale.Count == 1 || double.IsNaN(t) || t <= 0) return scale[0];
            if (t >= 1) return scale[scale.Count - 1];
            double at = t * (scale.Count - 1);
            int i = (int)Math.Floor(at);
            return scale[i].Mix(scale[i + 1], at - i);
        }
    }
}
