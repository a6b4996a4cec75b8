using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>One verdict per summer month.</summary>
    public sealed class LivestockMonth
    {
        public int Month { get; set; }
        public double? HeatIndex { get; set; }
        public double DaysMild { get; set; }
        public double DaysModerate { get; set; }
        public double DaysSevere { get; set; }
        public double DaysDanger { get; set; }
        public double? TminC { get; set; }
        public double RainMm { get; set; }
        /// <summary>0 fine, 1 watch (plan / individual decision), 2 act (change the operation).</summary>
        public int Level { get; set; }
        /// <summary>
        /// The list is created with the object and has no setter; callers add to it.
        /// </summary>
        public List<string> Reasons { get; } = new();
    }
}
