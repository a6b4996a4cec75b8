using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>
    /// Everything the exporter needs: the analysis type to evaluate frame by frame, the
    /// time range (inclusive), the clock step, the output size and format, and the view.
    /// </summary>
    public sealed class AnimationJob
    {
        /// <summary>Frame count above which a warning is due.</summary>
        public const int WarnFrames = 300;

        /// <summary>GIF width above which a warning is due.</summary>
        public const int MaxGifWidth = 1920;

        /// <summary>Byte estimate at which a warning is due.</summary>
        public const long WarnBytes = 52428800; // 50 MB

        /// <summary>The analysis type evaluated frame by frame.</summary>
        public string AnalysisType { get; set; }
        /// <summary>The animation's title.</summary>
        public string Title { get; set; }
        public TimeAxis Axis { get; set; }

        /// <summary>Inclusive time range: [start, end].</summary>
        public double Start { get; set; }
        public double End { get; set; }
        public double Step { get; set; } = 1;

        public int WidthPx { get; set; } = 1200;
        public AnimationView View { get; set; }

        public int Fps { get; set; } = 8;
        public bool Loop { get; set; } = true;

        public bool ShowMark { get; set; } = true;

        /// <summary>Extra seconds the last frame is held on screen.</summary>
        public double HoldLastSeconds { get; set; } = 1;

        public AnimationFormat Format { get; set; }
        public string FfmpegPath { get; set; }

        /// <summary>The time sequence: [Start, End] inclusive at the step. A step that is
        /// not positive yields the start alone.</summary>
        public List<double> Times()
        {
            var t = new List<double>();
            // This guard stops a zero or negative step from looping forever.
            if (Step <= 0) return new List<double> { Start };
            // The tolerance keeps End when the repeated sums land just past it. Start 0, End 10,
            // step 2 gives six times; End below Start gives none.
            for (double h = Start; h <= End + Step * 1e-6; h += Step) t.Add(h);
            return t;
        }

        /// <summary>Pixel widths the dialog offers; other values are accepted by the job.</summary>
        public static readonly int[] Widths = { 1200, 1920, 2560, 3840 };
    }
}
