using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    // The weather as the farm's sensors (1.5.6) measured it: days, hours, rain and
    // the trend of soil moisture.

    /// <summary>Weather measured at the farm for the window of a farming schedule. Water is
    /// counted in mm.</summary>
    public sealed class MeasuredWeather
    {
        /// <summary>The sensors the numbers came from.</summary>
        public string Source { get; set; }
        /// <summary>
        /// The lists start empty rather than null.
        /// </summary>
        public List<MeasuredDay> Days { get; set; } = new List<MeasuredDay>();
        public List<MeasuredHour> Hours { get; set; } = new List<MeasuredHour>();
        public List<MoistureTrend> Moisture { get; set; } = new List<MoistureTrend>();
        /// <summary>Measured rain over the seven days before the last of the window's days.</summary>
        public double? Rain7 { get; set; }
        /// <summary>Per zone: mm of water added over the recent past.</summary>
        public Dictionary<string, double> Water7 { get; set; } = new Dictionary<string, double>();
    }

    public sealed class MeasuredDay
    {
        /// <summary>
        /// The day is kept as text, not as a DateTime.
        /// </summary>
        public string Date { get; set; }
        /// <summary>
        /// The temperatures may be null while Rain cannot, so a day without temperatures still
        /// carries a rain figure.
        /// </summary>
        public double? Tmin { get; set; }
        public double? Tmax { get; set; }
        /// <summary>Mm fallen in the day.</summary>
        public double Rain { get; set; }
    }

    public sealed class MeasuredHour
    {
        /// <summary>"HH:mm".</summary>
        public string Time { get; set; }
        public double? Temp { get; set; }
        public double? Rh { get; set; }
        /// <summary>Mm fallen in the hour.</summary>
        public double Rain { get; set; }
    }

    public sealed class MoistureTrend
    {
        public string ZoneId { get; set; }
        public double? DepthCm { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Now is always set while WeekAgo may be null, so any change between them must check
        /// WeekAgo first.
        /// </summary>
        public double Now { get; set; }
        public double? WeekAgo { get; set; }
    }

}
