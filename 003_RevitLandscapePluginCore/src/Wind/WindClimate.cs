using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// The climate a wind study is made for: a 16-sector wind rose, the distribution of
    /// wind speed in each sector (Weibull), the gust factor, the roughness of the ground
    /// it is measured / will be used over, and — where the source allowed — the same
    /// data split by month.
    ///
    /// Every direction is the direction the wind blows FROM, in degrees from north,
    /// clockwise; the 16 sectors run N (348.75-11.25) through NNE ... NNW (326.25-348.75).
    /// </summary>
    public sealed class WindClimate
    {
        public const int SectorCount = 16;
        public const double SectorWidthDeg = 360d / SectorCount;

        /// <summary>Wind below this speed, in m/s, is counted as calm.</summary>
        public const double CalmSpeed = 0.5;

        /// <summary>Daytime: used for "is this someone standing outdoors".</summary>
        public const int DayStartHour = 7;
        public const int DayEndHour = 18;

        /// <summary>Gust factor used when none was measured.</summary>
        public const double DefaultGustFactor = 1.5;

        /// <summary>Open-ground roughness length, in m, the usual reference for a wind study.</summary>
        public const double OpenGroundRoughness = 0.03;

        public string Name { get; set; }
        public string Source { get; set; }
        public string Period { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        /// <summary>Hours of data behind the rose (0 for a typed rose with no data behind it).</summary>
        public int Hours { get; set; }

        /// <summary>Years of data.</summary>
        public int Years { get; set; }

        /// <summary>
        /// True when the climate came straight from the user, with no hourly data behind
        /// it: then the distribution below is approximate, and the report says so.
        /// </summary>
        public bool IsSimple { get; set; }

        /// <summary>Fraction of hours wind was under 0.5 m/s (and had no direction).</summary>
        public double CalmFraction { get; set; }

        /// <summary>
        /// Gust factor — near-ground gust over the hourly mean.
        /// </summary>
        public double GustFactor { get; set; } = DefaultGustFactor;

        /// <summary>Roughness length of the terrain, in m.</summary>
        public double TerrainRoughness { get; set; } = OpenGroundRoughness;

        /// <summary>
        /// True when the gust factor was worked out from the data rather than left at
        /// the default.
        /// </summary>
        public bool GustFactorMeasured { get; set; }

        /// <summary>Highest gust on record, in m/s.</summary>
        public double MaxGust { get; set; }

        /// <summary>The 50-year gust speed from fitting the annual maxima to a Gumbel distribution, or null when there is none.</summary>
        public double? Gust50Year { get; set; }

        /// <summary>
        /// A sample year of hourly data, packed as base64 (month, day, hour, mean speed and
        /// wind direction - 6 bytes per hour). Null when the climate did not come from such data.
        /// </summary>
        public string SampleYear { get; set; }

        /// <summary>
        /// The sample wind year (<see cref="SampleYear"/>) decoded back into
        /// (month, day, hour, mean m/s, direction-from in degrees) rows, as WindClimateBuilder
        /// packs them; a calm hour has a NaN direction. Empty when there is no sample year.
        /// </summary>
        public List<(int Month, int Day, int Hour, double Speed, double Deg)> SampleHours()
        {
            // Callers always get a list, never null.
            var rows = new List<(int, int, int, double, double)>();
            if (string.IsNullOrEmpty(SampleYear)) return rows;

            byte[] bytes;
            // Malformed base64 gives an empty list instead of throwing.
            try { bytes = Convert.FromBase64String(SampleYear); }
            catch (FormatException) { return rows; }

            // Only whole 6-byte records are read, so any trailing partial record is ignored.
            for (int i = 0; i + 5 < bytes.Length; i += 6)
            {
                // This reads the two-byte mean back, low byte first, and divides by 10, so 0x01,
                // 0x01 gives 25.7 m/s.
                double mean = (bytes[i + 3] | (bytes[i + 4] << 8)) / 10.0;
                // Byte 255 is the calm (no direction) marker written by PackSample. Any other value
                // counts 2-degree steps.
                double deg = bytes[i + 5] == 255 ? double.NaN : bytes[i + 5] * 2.0;
                rows.Add((bytes[i], bytes[i + 1], bytes[i + 2], mean, deg));
            }
            return rows;
        }

        /// <summary>Packs hourly rows back into the 6-bytes-per-hour base64 form.</summary>
        public static string PackSample(IEnumerable<(int Month, int Day, int Hour, double Speed, double Deg)> hours)
        {
            var bytes = new List<byte>();
            foreach (var h in hours)
            {
                // The mean is stored in tenths of a m/s, clamped to 0..6553 so it fits in two
                // bytes. For example, 25.7 m/s becomes 257 and is written low byte first as 0x01,
                // 0x01.
                int mean = (int)Math.Round(Math.Max(0, Math.Min(6553, h.Speed * 10)));
                // Month, day and hour each lie in 0..255 and survive the trip, because the byte
                // cast keeps only the low 8 bits.
                bytes.Add((byte)h.Month);
                bytes.Add((byte)h.Day);
                bytes.Add((byte)h.Hour);
                bytes.Add((byte)(mean & 0xFF));
                bytes.Add((byte)(mean >> 8));
                // Directions are stored in 2-degree steps, and 255 marks a missing direction (NaN,
                // negative or over 360). For example, 24.6 degrees becomes byte 12 and unpacks as 24.
                bytes.Add(double.IsNaN(h.Deg) || h.Deg < 0 || h.Deg > 360 ? (byte)255 : (byte)(Math.Round(h.Deg / 2) % 180));
            }
            return Convert.ToBase64String(bytes.ToArray());
        }

        /// <summary>
        /// The fitted 50-year gust outranks the record maximum. For example, a 30 m/s design gust
        /// with gust factor 1.5 gives a 20 m/s design mean speed.
        /// </summary>
        public double DesignGust => Gust50Year.HasValue ? Gust50Year.Value : MaxGust;

        /// <summary>Stated honestly on the report: the fitted value outranks the simple maximum.</summary>
        public string DesignGustBasis => Gust50Year.HasValue ? "50-year gust (Gumbel fit of the annual maxima)" : "highest gust in the record";

        /// <summary>The mean-speed design wind - the design gust over the gust factor, the ratio a mean-speed value needs.</summary>
        public double DesignMeanSpeed => GustFactor > 0 ? DesignGust / GustFactor : DesignGust;

        /// <summary>Monthly sector frequencies, [month 0..11][sector 0..15].</summary>
        public double[][] MonthlyFrequency { get; set; } = NewMonthly();

        /// <summary>Monthly calm fractions, 0..11.</summary>
        public double[] MonthlyCalm { get; set; } = new double[12];

        // Day-condition (07:00-18:00 local time) twins of the arrays above, with the
        // mean speed per sector added.
        public double[][] MonthlyDayFrequency { get; set; } = NewMonthly();
        public double[] MonthlyDayCalm { get; set; } = new double[12];
        public double[][] MonthlyDayMeanSpeed { get; set; } = NewMonthly();

        /// <summary>Hours in the daytime per month (denominator of the day frequencies).</summary>
        public int[] MonthlyDayHours { get; set; } = new int[12];

        private static double[][] NewMonthly()
        {
            return Enumerable.Range(0, 12).Select(_ => new double[SectorCount]).ToArray();
        }

        /// <summary>Fraction of the wind that blows from each sector.</summary>
        public double[] SectorFrequency { get; set; } = new double[SectorCount];

        /// <summary>Mean wind speed, in m/s, in each sector.</summary>
        public double[] SectorMeanSpeed { get; set; } = new double[SectorCount];

        /// <summary>Weibull k — the shape of each sector's speed distribution. 2 is a Rayleigh distribution.</summary>
        public double[] WeibullK { get; set; } = new double[SectorCount];

        /// <summary>Weibull c — the scale (speed) of each sector's speed distribution, in m/s.</summary>
        public double[] WeibullC { get; set; } = new double[SectorCount];

        public static double SectorCenterDeg(int sector)
        {
            // Sector 0 is centred on north, so sector 4 (E) is at 90°.
            return sector * SectorWidthDeg;
        }

        /// <summary>
        /// For example, -5° wraps to 355°, shifts to 366.25 and lands in sector 0 (N). A direction
        /// exactly on a boundary, such as 11.25°, goes to the clockwise sector (NNE).
        /// </summary>
        public static int SectorOf(double directionDeg)
        {
            // Shift by half a sector and wrap, so a direction's sector is the sector it
            // sits in, rather than going half a sector off on the boundary.
            return (int)Math.Floor((((directionDeg % 360d) + 360d) % 360d + SectorWidthDeg / 2) / SectorWidthDeg)
                   % SectorCount;
        }

        public static string SectorName(int sector)
        {
            string[] names = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
                               "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
            // The double modulo wraps any index, so -1 gives NNW and 16 gives N.
            return names[((sector % SectorCount) + SectorCount) % SectorCount];
        }

        /// <summary>The sector with the most wind in it.</summary>
        public int DominantSector
        {
            // OrderByDescending is stable, so ties go to the lowest sector index, and an all-zero
            // rose reports N.
            get { return Enumerable.Range(0, SectorCount).OrderByDescending(s => SectorFrequency[s]).First(); }
        }

        /// <summary>
        /// Probability of the speed exceeding <paramref name="speed"/> in a sector, from
        /// its Weibull fit.
        /// </summary>
        public double Exceedance(int sector, double speed)
        {
            double k = WeibullK[sector], c = WeibullC[sector];
            // A sector with no Weibull fit (k or c not positive) reports no exceedance.
            if (c <= 0 || k <= 0) return 0;
            // For example, with k = 2 and c = 5 m/s, the chance of exceeding 5 m/s is e^-1 ≈ 0.37.
            return speed <= 0 ? 1 : Math.Exp(-Math.Pow(speed / c, k));
        }

        /// <summary>
        /// The wind speed at <paramref name="heightM"/> relative to the speed at 10 m, for
        /// a ground of roughness <paramref name="roughnessM"/>, from a logarithmic profile.
        /// </summary>
        public static double ProfileRatio(double heightM, double roughnessM = OpenGroundRoughness, double displacementM = 0)
        {
            // Roughness is floored at 1 mm so the logarithms stay finite.
            double z0 = Math.Max(0.001, roughnessM);
            // Height is floored at displacement plus max(1 m, z0·e) so the log argument stays at
            // least 1. For example, 1.5 m over z0 = 0.03 gives ln 50 / ln 333 ≈ 3.91 / 5.81 ≈
            // 0.67.
            double numerator = Math.Log((Math.Max(heightM, displacementM + Math.Max(1, z0 * Math.E)) - displacementM) / z0);
            double denominator = Math.Log((10 - displacementM) / z0);
            // When displacement leaves no positive log at 10 m, the ratio falls back to 1.
            return denominator > 0 ? numerator / denominator : 1;
        }

        /// <summary>
        /// The rose a spectator would add up over the given months, by summing each chosen
        /// month's daytime frequencies weighted by that month's daytime hours. An empty
        /// selection gives the whole year. Returns the combined sector frequencies, the
        /// calm fraction, the mean speed and the daytime hours.
        /// </summary>
        public (double[] Frequency, double Calm, double MeanSpeed, int Hours) BloomRose(IEnumerable<int> months)
        {
            // Null is treated as no selection. Months outside 1..12 and repeats are dropped.
            var chosen = (months ?? Enumerable.Empty<int>()).Where(m => m >= 1 && m <= 12).Distinct().ToList();
            if (chosen.Count == 0) chosen = Enumerable.Range(1, 12).ToList();

            var frequency = new double[SectorCount];
            double calm = 0, weight = 0, totalSpeed = 0, weightedSpeed = 0;
            int monthHours = 0;
            foreach (int m in chosen)
            {
                // A month with no daytime hours still weighs 1, so its frequencies are kept. The
                // hour total below counts only real hours.
                int hours = Math.Max(1, MonthlyDayHours[m - 1]);
                monthHours += MonthlyDayHours[m - 1];
                weight += hours;
                calm += MonthlyDayCalm[m - 1] * hours;
                for (int s = 0; s < SectorCount; s++)
                {
                    double f = MonthlyDayFrequency[m - 1][s] * hours;
                    frequency[s] += f;
                    // Mean speed is weighted by each sector's hour-weighted frequency, so calm
                    // hours do not pull it down.
                    weightedSpeed += MonthlyDayMeanSpeed[m - 1][s] * f;
                    totalSpeed += f;
                }
            }
            // The floor only guards the division, since weight is already at least the number of
            // chosen months.
            for (int s = 0; s < SectorCount; s++) frequency[s] /= Math.Max(1e-9, weight);
            return (frequency, calm / Math.Max(1e-9, weight), totalSpeed > 0 ? weightedSpeed / totalSpeed : 0, monthHours);
        }

        public List<string> Validate()
        {
            var c = new List<string>();
            // An empty list means the climate is usable.
            if (SectorFrequency == null || SectorFrequency.Length != SectorCount)
                c.Add("The rose needs 16 sectors.");
            else if (SectorFrequency.Sum() + CalmFraction < 0.5)
                c.Add("The rose is empty.");
            // This checks only the record maximum, even when a 50-year gust is present.
            if (MaxGust <= 0) c.Add("No design gust.");
            return c;
        }

        /// <summary>One line for the climate summary on the report.</summary>
        public string Describe()
        {
            if (!IsSimple)
                return $"{Name}: {Hours:N0} hours" +
                       (string.IsNullOrEmpty(Period) ? string.Empty : ", " + Period) +
                       $"; dominant {SectorName(DominantSector)} " +
                       $"({SectorFrequency[DominantSector] * 100:0} % of hours), " +
                       $"calm {CalmFraction * 100:0} %; gust factor " +
                       $"{GustFactor:0.##}{(GustFactorMeasured ? string.Empty : " (default)")}; design gust " +
                       $"{DesignGust:0.#} m/s ({DesignGustBasis}).";

            // A typed rose has no overall mean, so the highest sector mean is shown.
            return $"{Name}: typed rose - dominant {SectorName(DominantSector)}, " +
                   $"mean {SectorMeanSpeed.Max():0.#} m/s, max gust {MaxGust:0.#} m/s " +
                   "(no hourly data: approximate).";
        }
    }
}
