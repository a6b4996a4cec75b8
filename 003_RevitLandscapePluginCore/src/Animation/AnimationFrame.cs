using System;
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>One rendered frame: the time and whatever the layout wants printed on
    /// it.</summary>
    public sealed class AnimationFrame
    {
        /// <summary>The time this frame represents.</summary>
        public double Time { get; set; }

        /// <summary>The stamp string the mark prints for this frame.</summary>
        public string Stamp { get; set; }

        /// <summary>The scene the main panel is composed from.</summary>
        public PlanScene Scene { get; set; }

        /// <summary>Additional small-multiple panels with their captions.</summary>
        public List<ValueTuple<PlanScene, string>> Panels { get; set; }

        /// <summary>Optional picture rendered behind the composed frame.</summary>
        public RgbImage Picture { get; set; }

        /// <summary>How long this frame should stay on screen.</summary>
        public double HoldSeconds { get; set; }
    }
}
