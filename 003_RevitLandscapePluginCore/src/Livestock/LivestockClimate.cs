/*
 * Rates how well a site's monthly climate and water suit one breed. Assess looks up the species
 * and breed, then builds one LivestockMonth per calendar month from the project's climate dataset.
 * For each month it computes a heat index from mean temperature and humidity, spreads the days
 * along a normal curve to count days in each stress class, and adds rain, cold and insect reasons.
 * Water and BirthSeason run after all twelve months are filled, because the birth windows read
 * each month's Level. The overall rating is set last because water can override it. HeatText uses
 * Months and SeasonOrder to list the worst months.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>How favourable the site's climate is for one breed, and why: past climate data
    /// give the direction, the THI/RSI formulas measure the stress, month by month.</summary>
    public sealed class LivestockClimateResult
    {
        public AnimalSpecies Species { get; set; }
        public AnimalBreed Breed { get; set; }
        /// <summary>
        /// True only when at least one month had both Tmin and Tmax, since only those months get a
        /// heat index.
        /// </summary>
        public bool HasClimate => Months.Any(m => m.HeatIndex.HasValue);
        // 0 suitable, 1 suitable with care, 2 difficult with investment, 3 requires radical change
        public int Overall { get; set; }
        public string OverallText { get; set; }
        /// <summary>Worst water level by the breed's own limits, -1 when no water test exists.</summary>
        public int WaterLevel { get; set; } = -1;
        public double? WaterTdsGL { get; set; }
        public string WaterSource { get; set; }
        public string WaterText { get; set; }
        public List<LivestockMonth> Months { get; } = new List<LivestockMonth>();
        public List<int> BestBirthMonths { get; } = new List<int>();
        public List<int> BestMatingMonths { get; } = new List<int>();
        public string Confidence { get; set; }
        public List<string> Notes { get; } = new List<string>();

        /// <summary>The worst heat stress class reached on at least half a day in some month:
        /// 0 none, 1 mild, 2 moderate, 3 severe, 4 dangerous.</summary>
        public int HeatLevel => Months.Select(ClassOf).DefaultIfEmpty(0).Max();

        /// <summary>The worst heat stress and the months it comes in.</summary>
        public string HeatText
        {
            get
            {
                if (!HasClimate) return "No climate data yet";
                int level = HeatLevel;
                if (level == 0) return "No heat stress";
                string word = level == 4 ? "Dangerous" : level == 3 ? "Severe" : level == 2 ? "Moderate" : "Mild";
                // Lists only the months at the worst class, in SeasonOrder order, so a run across
                // the new year reads Nov, Dec, Jan.
                return word + " heat stress in " + LivestockClimate.Months(Months.Where(m => ClassOf(m) == level).Select(m => m.Month));
            }
        }

        /// <summary>
        /// Checks from the worst class down, so the first class with half a day wins. For example,
        /// 0.4 dangerous days and 2.1 severe days give class 3.
        /// </summary>
        static int ClassOf(LivestockMonth m) =>
            m.DaysDanger >= 0.5 ? 4 : m.DaysSevere >= 0.5 ? 3 : m.DaysModerate >= 0.5 ? 2 : m.DaysMild >= 0.5 ? 1 : 0;
    }

    public static class LivestockClimate
    {
        static readonly string[] MonthNames = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
        /// <summary>
        /// Maps 1..12 to indexes 0..11, with 0 wrapping to December and 13 to January.
        /// </summary>
        public static string MonthName(int m) => MonthNames[(m - 1 + 12) % 12];

        /// <summary>Month label used by Months; callers may replace it with their own names.</summary>
        public static Func<int, string> MonthWord = MonthName;
        public static string ListSeparator = ", ";

        /// <summary>
        /// Each normal-curve step is scaled by this, so ±3 steps cover ±7.5 °C around the monthly
        /// mean.
        /// </summary>
        const double DailySpreadC = 2.5;

        /// <summary>Heat index: THI = 1.8·T + 32 − (0.55 − 0.0055·RH)(1.8·T − 26);
        /// RSI = T − (0.31 − 0.31·RH/100)(T − 14.4).</summary>
        public static double Index(string kind, double tempC, double rhPercent)
            => kind == "marai"
                ? tempC - (0.31 - 0.31 * rhPercent / 100.0) * (tempC - 14.4)
                : 1.8 * tempC + 32 - (0.55 - 0.0055 * rhPercent) * (1.8 * tempC - 26);

        /// <summary>Weather stress class 0..4 for an index value.</summary>
        public static int StressClass(double index, double[] thresholds, double shift)
        {
            var c = 0;
            // Keeps the last threshold reached, so with ascending thresholds the result is how
            // many were crossed. A positive shift raises every threshold, making the breed more
            // tolerant. With more than four thresholds the result would exceed the five-slot array
            // in Assess.
            for (var i = 0; i < thresholds.Length; i++) if (index >= thresholds[i] + shift) c = i + 1;
            return c;
        }

        /// <summary>The breed's reaction to this site's climate, month by month from the
        /// monthly aggregates, plus water, the better birth months and the mating months
        /// before them.</summary>
        public static LivestockClimateResult Assess(WelroViaProject project, string breedId,
                                                    AnimalLibrary library = null)
        {
            library = library ?? AnimalLibrary.Default;
            var (species, breed) = library.Breed(breedId);
            var result = new LivestockClimateResult { Species = species, Breed = breed };
            // An unknown breed returns an empty Months list, so HasClimate is false and Overall
            // stays 0.
            if (species == null) return result;
            result.Confidence = species.Heat.Confidence;
            var climate = project?.ClimateDataset;
            var shift = breed?.HeatShift ?? 0;
            for (var month = 1; month <= 12; month++)
            {
                var m = new LivestockMonth { Month = month };
                // The month is added before the data checks, so Months always has twelve entries
                // once a species is found. BirthSeason indexes by month − 1 and relies on this.
                result.Months.Add(m);
                var data = climate?.MonthData(month);
                if (data == null) continue;
                m.RainMm = data.RainfallMm;
                m.TminC = data.TminC;
                // Months without both temperatures keep their rain and Tmin but get no heat index,
                // and their Level stays 0.
                if (!data.TminC.HasValue || !data.TmaxC.HasValue) continue;
                var tMean = (data.TminC.Value + data.TmaxC.Value) / 2d;
                // Falls back to 60 % when either humidity bound is missing.
                var rhMean = data.RhMinPercent.HasValue && data.RhMaxPercent.HasValue
                    ? (data.RhMinPercent.Value + data.RhMaxPercent.Value) / 2d : 60;
                m.HeatIndex = Math.Round(Index(species.Heat.Index, tMean, rhMean), 1);
                // the month's days spread around the mean temperature
                var days = DateTime.DaysInMonth(2025, month);
                var classes = new double[5];
                double weightSum = 0;
                // Twenty-five samples from −3 to +3 in steps of 0.25, and the 3.0001 bound keeps
                // 3.0 despite floating-point drift. Each weight is divided by weightSum, so the
                // class shares sum to one month.
                for (var offset = -3.0; offset <= 3.0001; offset += 0.25)
                {
                    var w = Math.Exp(-offset * offset / 2);   // day weights along a normal curve
                    var index = Index(species.Heat.Index, tMean + offset * DailySpreadC, rhMean);
                    classes[StressClass(index, species.Heat.Thresholds, shift)] += w;
                    weightSum += w;
                }
                // Example: in a 31-day month, a 0.3 weight share for class 1 gives 9.3 mild days.
                // Class 0 days are not stored.
                m.DaysMild = Math.Round(classes[1] / weightSum * days, 1);
                m.DaysModerate = Math.Round(classes[2] / weightSum * days, 1);
                m.DaysSevere = Math.Round(classes[3] / weightSum * days, 1);
                m.DaysDanger = Math.Round(classes[4] / weightSum * days, 1);
                var stress = m.DaysSevere + m.DaysDanger;
                // Example: 8 mild, 4 moderate and 1 severe day give stress 1, moderate plus stress
                // 5, and a total of 13, so level 1.
                var level = m.DaysDanger >= 3 || stress >= 15 ? 3
                          : stress >= 5 || m.DaysModerate + stress >= 15 ? 2
                          : m.DaysMild + m.DaysModerate + stress >= 10 ? 1 : 0;
                // Reasons are written only when the heat level is above 0, naming each class with
                // at least half a day, rounded to whole days.
                if (level > 0)
                {
                    foreach (var (days2, word) in new[] { (m.DaysMild, "mild"), (m.DaysModerate, "moderate"),
                        (m.DaysSevere, "severe"), (m.DaysDanger, "dangerous") })
                        if (days2 >= 0.5) m.Reasons.Add($"{Math.Round(days2):0} days of {word} heat stress");
                }
                // rain that softens the ground: floors, feet, flies and worms
                if (species.RainMudMm > 0 && data.RainfallMm > species.RainMudMm)
                {
                    // Rain only lifts the level to at least 1 and never lowers a heat level.
                    level = Math.Max(level, 1);
                    m.Reasons.Add(species.RainRoof
                        ? $"Rain {data.RainfallMm:0} mm: keep the animals under a roof, dry floor"
                        : $"Rain {data.RainfallMm:0} mm: mud, feet and worm risk");
                }
                // poultry in cold nights
                if (species.IsPoultry && data.TminC < 2)
                {
                    level = Math.Max(level, 1);
                    m.Reasons.Add(
                        $"Cold nights ({data.TminC:0.#} degC): closed house at night, no draughts");
                }
                // active season for the insects that spread livestock disease
                if (!species.IsPoultry && tMean >= 18
                    && (data.RainfallMm >= 10 || (climate.MonthData(month == 1 ? 12 : month - 1)?.RainfallMm ?? 0) >= 10))
                {
                    // Needs a mean of 18 °C or more and 10 mm of rain this month or the previous
                    // one, with January looking back to December. climate is non-null here because
                    // data came from it.
                    level = Math.Max(level, 1);
                    m.Reasons.Add(species.Id == "cattle"
                        ? "Ticks and midges active: tick-borne disease and bluetongue season, ask the vet about prevention"
                        : "Midges active: bluetongue season, ask the vet about vaccination");
                }
                // Stored after every raising step so that all of them count.
                m.Level = level;
            }
            Water(project, species, result);
            BirthSeason(species, result);
            var badMonths = result.Months.Count(m => m.Level == 3);
            var hardMonths = result.Months.Count(m => m.Level == 2);
            // Example: one level-3 month gives 2, three level-2 months give 2, and four level-1
            // months give 1.
            result.Overall = badMonths >= 3 ? 3
                : badMonths >= 1 || hardMonths >= 3 ? 2
                : hardMonths >= 1 || result.Months.Count(m => m.Level == 1) >= 4 ? 1 : 0;
            // Water level 3 forces 3 even with a good climate, and level 2 raises the rating to at
            // least 2. −1, 0 and 1 leave it unchanged.
            if (result.WaterLevel >= 3) result.Overall = 3; else if (result.WaterLevel == 2) result.Overall = Math.Max(result.Overall, 2);
            // HasClimate is checked first, so without climate data the text asks for a download
            // even when water has raised Overall.
            result.OverallText = !result.HasClimate ? "No climate data yet: download the site's climate first."
                : result.Overall == 0 ? "Well suited to this site."
                : result.Overall == 1 ? "Suited, with shade and care in the marked months."
                : result.Overall == 2 ? "Possible with good housing: shade, cooling or shelter in the marked months."
                : "Difficult here: the heat or the water are beyond what this breed bears well.";
            if (climate != null && climate.DesignMaxTempC >= 40)
                result.Notes.Add($"Heat waves reach {climate.DesignMaxTempC:0} degC: shade and plenty of cool water for every animal, work with the animals only early morning.");
            if (breed?.Note != null) result.Notes.Add(breed.Note);
            return result;
        }

        static void Water(WelroViaProject project, AnimalSpecies species, LivestockClimateResult r)
        {
            // The farm's own water: the salt the animals drink (drinking-water test);
            // without one, the saltiest irrigation water tested on the site.
            double? salt = project?.Livestock?.DrinkingWaterTdsGL;
            // A drinking-water test wins over any zone test.
            if (salt.HasValue) { r.WaterTdsGL = salt; r.WaterSource = "From the drinking water test"; }
            else
            {
                // Keeps zones with TDS or EC above 0. TDS in mg/L is divided by 1000, and
                // otherwise EC × 0.64 gives g/L, for example 3 dS/m gives 1.92 g/L.
                var tested = (project?.Zones ?? new List<ProjectZone>())
                    .Where(z => z.Water != null && (z.Water.ElectricalConductivityDsPerM > 0
                                                    || (z.Water.TdsMgPerL ?? 0) > 0))
                    .Select(z => (z, salt: (z.Water.TdsMgPerL ?? 0) > 0
                                          ? z.Water.TdsMgPerL.Value / 1000.0
                                          : z.Water.ElectricalConductivityDsPerM * 0.64))
                    .ToList();
                if (tested.Count == 0)
                {
                    r.WaterText = "No water test: enter the drinking water's salt (g/L) or a zone's water test.";
                    // Leaves WaterLevel at −1 and WaterTdsGL null.
                    return;
                }
                // The saltiest tested zone decides.
                var worst = tested.OrderByDescending(t => t.salt).First();
                r.WaterTdsGL = Math.Round(worst.salt, 2);
                r.WaterSource = $"From the irrigation water of {worst.z.Name ?? worst.z.Id}";
            }
            // Both paths that reach here have set WaterTdsGL.
            var salt2 = r.WaterTdsGL.Value;
            var w = species.WaterTds;
            // Example with Good 1, Ok 3 and Max 5: 4 g/L gives level 2, and 6 g/L gives 3.
            r.WaterLevel = salt2 <= w.Good ? 0 : salt2 <= w.Ok ? 1 : salt2 <= w.Max ? 2 : 3;
            var s = salt2.ToString("0.#", CultureInfo.InvariantCulture);
            r.WaterText = r.WaterLevel == 0 ? $"Water {s} g/L: good for these animals."
                : r.WaterLevel == 1 ? $"Water {s} g/L: usable; bring new animals to it slowly, milk or eggs may drop a little (good below {w.Good:0.#} g/L)."
                : r.WaterLevel == 2 ? $"Water {s} g/L: only for adult animals used to it; not for young, milking or pregnant animals (limit {w.Max:0.#} g/L). Mix with better water."
                : $"Water {s} g/L: too salty for these animals (limit {w.Max:0.#} g/L). Find another water source or treat it.";
        }

        static void BirthSeason(AnimalSpecies species, LivestockClimateResult r)
        {
            // Without climate data no birth or mating months are suggested.
            if (!r.HasClimate) return;
            // Wraps past December, so the windows for November and December look into January and
            // February.
            int Stress(int m) => r.Months[(m - 1 + 12) % 12].Level;
            (int month, double penalty) Window(int m)
            {
                var month = r.Months[m - 1];
                // Example: levels 2, 1 and 0 over the three months give 3 + 1 + 0 = 4, plus 2 for
                // a cold birth month and 1 for a wet one.
                var p = Stress(m) * 1.5 + Stress(m + 1) + Stress(m + 2) * 0.7;  // heat of the newborn's first months
                if (month.TminC.HasValue && month.TminC < species.ColdBirthTminC) p += 2;  // cold snap at birth
                if (species.RainMudMm > 0 && month.RainMm > species.RainMudMm) p += 1; // wet ground at birth
                return (m, p);
            }
            var all = Enumerable.Range(1, 12).Select(Window).ToList();
            var best = all.Min(x => x.Item2);
            // Keeps at most the three lowest penalties within 0.5 of the minimum, then lists them
            // by month number.
            foreach (var (m, _) in all.Where(x => x.Item2 <= best + 0.5).OrderBy(x => x.Item2).Take(3).OrderBy(x => x.month))
                r.BestBirthMonths.Add(m);
            var gestation = species.IsPoultry ? species.Reproduction.IncubationDays : species.Reproduction.GestationDays;
            // Example: 283 days / 30.4 ≈ 9.3, which rounds to 9, so a March birth gives ((2 − 9) %
            // 12 + 12) % 12 + 1 = June.
            var back = (int)Math.Round(gestation / 30.4);
            foreach (var m in r.BestBirthMonths) r.BestMatingMonths.Add(((m - 1 - back) % 12 + 12) % 12 + 1);
            // The cold months to avoid for births.
            var coldBirth = r.Months.Where(m => m.TminC.HasValue && m.TminC < species.ColdBirthTminC)
                .Select(m => MonthName(m.Month)).ToList();
            // Poultry get no note. This text uses MonthName and ", " directly, not MonthWord or
            // ListSeparator.
            if (coldBirth.Count > 0 && !species.IsPoultry)
                r.Notes.Add($"Births in {string.Join(", ", coldBirth)} need a closed, draught-free pen with dry bedding (nights below {species.ColdBirthTminC:0} degC).");
        }

        /// <summary>"Mar, Apr, Sep", or when the months close the year, "Nov, Dec, Jan"
        /// (the order given by SeasonOrder).</summary>
        public static string Months(IEnumerable<int> months)
            => string.Join(ListSeparator, SeasonOrder(months).Select(MonthWord));

        /// <summary>The distinct months in order, starting right after the widest gap
        /// of the year.</summary>
        public static List<int> SeasonOrder(IEnumerable<int> months)
        {
            var sorted = months.Distinct().OrderBy(m => m).ToList();
            // Zero or one month is returned as is.
            if (sorted.Count < 2) return sorted;
            var start = 0;
            var bestGap = -1;
            for (var i = 0; i < sorted.Count; i++)
            {
                // The gap from the last month wraps through December. Example {1, 11, 12}: gaps
                // are 10, 1 and 1, so the list starts after 1 and reads 11, 12, 1. The strict >
                // keeps the first of equal gaps.
                var gap = sorted[(i + 1) % sorted.Count] + (i + 1 == sorted.Count ? 12 : 0) - sorted[i];
                if (gap > bestGap) { bestGap = gap; start = (i + 1) % sorted.Count; }
            }
            return sorted.Skip(start).Concat(sorted.Take(start)).ToList();
        }
    }
}
