using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>What the exporter produced and what it cost — the dialog's completion line.</summary>
    public sealed class AnimationResult
    {
        public string Path { get; set; }
        public int Frames { get; set; }
        public long Bytes { get; set; }
        public TimeSpan ComputeTime { get; set; }
        public TimeSpan EncodeTime { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();

        public string Describe()
        {
            // MB here is 1,048,576 bytes, so 5,242,880 bytes prints as "5.0 MB". Invariant culture
            // keeps the decimal point regardless of locale.
            return string.Format(CultureInfo.InvariantCulture,
                "{0} frames {1} x {2}, {3:0.0} MB; computed in {4:0.0} s, encoded in {5:0.0} s",
                Frames, Width, Height, Bytes / 1_048_576.0, ComputeTime.TotalSeconds, EncodeTime.TotalSeconds);
        }
    }

    /// <summary>A progress tick: the stage and how much of the total is done.</summary>
    public readonly struct AnimationProgress
    {
        public AnimationProgress(string stage, int done, int total) { Stage = stage; Done = done; Total = total; }
        public string Stage { get; }
        public int Done { get; }
        public int Total { get; }
    }
}
