using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Irrigation;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>Per crop year.</summary>
    public sealed class CropYear
    {
        public double RootDepthM { get; set; } = 1.0;
        public double CanopyCover { get; set; } = 0.5;
        public double Kcb { get; set; } = 0.6;
        public double DepletionFraction { get; set; } = 0.5;
    }

    public sealed class LeachingIrrigation
    {
        /// <summary>Fixed annual amount [mm]; null → target salinity.</summary>
        public double? DepthMm { get; set; }
        public double? TargetEce { get; set; }
        public int Month { get; set; } = 10;
        public int DayOfMonth { get; set; } = 1;
        public double? MaxPerDayMm { get; set; }
        public bool OnlyWhenAboveTarget { get; set; } = true;
        public IrrigationWater Water { get; set; }
    }

    public sealed class GypsumApplication
    {
        /// <summary>Applied amount [t/ha].</summary>
        public double TonsPerHa { get; set; }
        public int Year { get; set; } = 1;
        public int Month { get; set; } = 10;
    }

    public sealed class FoliarConditions
    {
        public double? RelativeHumidityPercent { get; set; }
        public bool NightIrrigation { get; set; }
    }

    public sealed class ProgramMonth
    {
        public double DepthMm { get; set; }
        public int? IntervalDays { get; set; }
    }

    /// <summary>When and how much is applied — the grower's program, not the season that happens.</summary>
    public sealed class IrrigationSchedule
    {
        public IrrigationMode Mode { get; set; } = IrrigationMode.RuleBased;
        /// <summary>Fixed application [mm].</summary>
        public double DepthMm { get; set; } = 20;
        /// <summary>Fixed interval [d].</summary>
        public int IntervalDays { get; set; } = 7;
        /// <summary>Extra water beyond what fills the field capacity [-].</summary>
        public double TargetLeachingFraction { get; set; } = 0.15;
        /// <summary>Application as a share of the crop demand.</summary>
        public double DeficitShare { get; set; } = 1.0;
        /// <summary>No application smaller than this share of the requirement.</summary>
        public double? MinimumShareOfNeed { get; set; }
        /// <summary>Wetted soil volume fraction for the program.</summary>
        public double? WettedFraction { get; set; }
        /// <summary>At least this many days between turns.</summary>
        public int? MinimumIntervalDays { get; set; }
        /// <summary>Months in which the grower irrigates at all; null = every month.</summary>
        public HashSet<int> Months { get; set; }
        /// <summary>The program the farm says it irrigates by — <see cref="IrrigationMode.DesignProgram"/> only.</summary>
        public ProgramMonth[] Program { get; set; }
        /// <summary>A separate leaching application, so it can be timed on its own.</summary>
        public LeachingIrrigation Leaching { get; set; }
        /// <summary>
        /// Shallow copy: Months and Program are the same objects as in the original, so changing
        /// either affects both schedules.
        /// </summary>
        public IrrigationSchedule CloneWithLeaching(LeachingIrrigation leaching)
        {
            var c = (IrrigationSchedule)MemberwiseClone();
            c.Leaching = leaching;
            return c;
        }
        /// <summary>
        /// A null or empty month set means irrigation in every month.
        /// </summary>
        public bool Active(int month) => Months == null || Months.Count == 0 || Months.Contains(month);

        /// <summary>A schedule that lets the soil's own depletion say when.</summary>
        public static IrrigationSchedule RuleBasedFor(double targetLeachingFraction, HashSet<int> months = null) =>
            new IrrigationSchedule { Mode = IrrigationMode.RuleBased, TargetLeachingFraction = targetLeachingFraction, Months = months };

        /// <summary>The program a farm already schedules as a month-by-month depth. A month the program does not name stays empty.</summary>
        public static IrrigationSchedule FromDesign(ZoneSchedule zone)
        {
            // Slot m − 1 holds month m. Months outside 1..12 are ignored, and a repeated month
            // keeps its last entry.
            var program = new ProgramMonth[12];
            if (zone?.Months != null)
                foreach (var m in zone.Months)
                    if (m.Month >= 1 && m.Month <= 12)
                        program[m.Month - 1] = new ProgramMonth { IntervalDays = m.IntervalDays, DepthMm = m.EventDepthMm };
            // A null zone gives twelve empty months and no wetted fraction.
            return new IrrigationSchedule { Mode = IrrigationMode.DesignProgram, Program = program, WettedFraction = zone?.WettedFraction };
        }
    }

    public sealed class SalinityRunInput
    {
        public SoilColumn Soil { get; set; }
        public List<CropYear> Crop { get; set; } = new List<CropYear> { new CropYear() };
        public IrrigationSchedule Irrigation { get; set; } = new IrrigationSchedule();
        public List<GypsumApplication> Gypsum { get; set; } = new List<GypsumApplication>();
        public IrrigationWater Water { get; set; }
        public DailyWeather Weather { get; set; }
        public SalinityResponse Response { get; set; }
        /// <summary>How far the irrigation water and the soil water mix in the root zone. Null = perfect mixing.</summary>
        public double? MixingEfficiency { get; set; }
        public string Method { get; set; }
        public int IonBuildUpYears { get; set; } = 3;
        /// <summary>Soil-test data to calibrate against; empty = uncalibrated physical prediction.</summary>
        public List<FieldMeasurement> Measurements { get; set; } = new List<FieldMeasurement>();
        /// <summary>Wetted soil volume fraction.</summary>
        public double? WettedFraction { get; set; }
        public bool GypsiferousSoil { get; set; }
        public SalinityYieldModel YieldModel { get; set; }
        public FoliarConditions Foliar { get; set; }
        public CropGrowth Growth { get; set; }
        /// <summary>Keep the layer-by-day series (for inspection, not for the batch).</summary>
        public bool RecordDaily { get; set; }
        /// <summary>
        /// Shallow copy: Soil, Crop, Gypsum, Measurements and Water are shared with the original.
        /// Daily recording is always switched off.
        /// </summary>
        public SalinityRunInput CopyWith(DailyWeather weather)
        {
            var c = (SalinityRunInput)MemberwiseClone();
            c.Weather = weather;
            c.RecordDaily = false;
            return c;
        }
        /// <summary>
        /// Whole 365-day years only: 800 days give 2 years, and no weather gives 0.
        /// </summary>
        public int Years => Weather == null ? 0 : Weather.Days / DailyWeather.MonthDays.Sum(d => d) ;
        /// <summary>
        /// Years past the end of the list reuse the last crop entry; Crop must hold at least one
        /// entry.
        /// </summary>
        public CropYear CropFor(int year) => Crop[Math.Min(year, Crop.Count - 1)];
    }

    /// <summary>Daily reference evapotranspiration and rain over the run.</summary>
    public sealed class DailyWeather
    {
        /// <summary>
        /// There is no leap day; every modelled year is 365 days.
        /// </summary>
        public static readonly int[] MonthDays = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        public double[] Et0 { get; set; }
        public double[] Rain { get; set; }
        public int Days => Et0?.Length ?? 0;
        public static int MonthOf(int dayOfYear)
        {
            // The day wraps every 365 days, so multi-year indices work: day 400 is day 35, which
            // falls in February.
            int d = dayOfYear % 365;
            for (int m = 0; m < 12; m++)
            {
                if (d < MonthDays[m]) return m + 1;
                d -= MonthDays[m];
            }
            return 12;
        }

        /// <summary>Monthly normals to a daily series per month and year.</summary>
        /// <param name="years">Repeated years (normals are climatology, not a trend).</param>
        /// <param name="mmPerEvent">Rain falls at the month’s frequency at this event size.</param>
        public static DailyWeather FromMonthlyNormals(IReadOnlyList<MonthlyClimate> months, int years, double mmPerEvent = 10)
        {
            var et0 = new double[365 * years];
            var rain = new double[365 * years];
            for (int y = 0; y < years; y++)
            {
                int doy = 0;
                for (int m = 1; m <= 12; m++)
                {
                    int n = MonthDays[m - 1];
                    // A month missing from the normals gets no ET0 and no rain.
                    var c = months.FirstOrDefault(x => x.Month == m);
                    double r = c?.RainfallMm ?? 0;
                    // The number of events is rain / event size, rounded; it is at least 1 when
                    // there is any rain and at most the days in the month. 45 mm at 10 mm gives 4
                    // events of 11.25 mm, and the monthly total is kept.
                    int events = r > 0 ? Math.Max(1, Math.Min(n, (int)Math.Round(r / Math.Max(1, mmPerEvent)))) : 0;
                    for (int i = 0; i < n; i++) et0[y * 365 + doy + i] = c?.Et0MmPerDay ?? 0;
                    for (int e = 0; e < events; e++)
                    {
                        // Events fall at the midpoints of equal slices: 4 events in 30 days land
                        // on days 3, 11, 18 and 26.
                        int i = (int)((e + 0.5) * n / events);
                        rain[y * 365 + doy + i] += r / events;
                    }
                    doy += n;
                }
            }
            return new DailyWeather { Et0 = et0, Rain = rain };
        }
        public static DailyWeather Constant(int years, double et0, double rain = 0) =>
            new DailyWeather { Et0 = Enumerable.Repeat(et0, 365 * years).ToArray(), Rain = Enumerable.Repeat(rain, 365 * years).ToArray() };
    }
}
