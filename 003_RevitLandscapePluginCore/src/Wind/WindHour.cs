/*
 * Holds one hourly wind observation as an immutable value, set once by the constructor.
 */
namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>One trustworthy hourly observation.</summary>
    public readonly struct WindHour
    {
        public WindHour(int year, int month, int hour, double speed, double directionDeg, double? gust = null)
        {
            Year = year; Month = month; Hour = hour;
            Speed = speed; DirectionDeg = directionDeg; Gust = gust;
        }
        public int Year { get; }
        public int Month { get; }
        public int Hour { get; }
        public double Speed { get; }
        public double DirectionDeg { get; }
        /// <summary>
        /// Null when the caller leaves out the gust argument, which defaults to null.
        /// </summary>
        public double? Gust { get; }
    }
}
