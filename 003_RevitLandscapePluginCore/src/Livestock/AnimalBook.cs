/*
 * Defines the records read from the animal library's JSON (heat limits, reproduction, breeds, herd
 * figures, nutrition) and the model behind the animal report. AnimalReportData.Build takes a
 * project and a date. It runs the housing check once, then looks up each livestock group's species
 * and breed in AnimalLibrary.Default. For each group it counts heads at that date and assesses
 * climate risk. It then plans the farm ration, simulates up to four scenarios and appends the
 * project's notes. A failure in housing, feeding or any one simulation is caught and becomes a
 * warning, so the rest of the report is still built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>
    /// When the JSON omits a key, these defaults apply: index "nrc", basis "mean" and the four
    /// thresholds 68, 72, 80 and 90, which rise in order.
    /// </summary>
    public sealed class HeatLimits
    {
        [JsonPropertyName("index")] public string Index { get; set; } = "nrc";
        [JsonPropertyName("basis")] public string Basis { get; set; } = "mean";
        /// <summary>
        /// A thresholds array given in JSON replaces this default as a whole; its values are not
        /// merged with the default ones.
        /// </summary>
        [JsonPropertyName("thresholds")] public double[] Thresholds { get; set; } = { 68, 72, 80, 90 };
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }

    /// <summary>
    /// Plain reproduction figures; any key absent from the JSON reads as 0, false or null. Units
    /// follow the suffix of each key: days, weeks or months.
    /// </summary>
    public sealed class Reproduction
    {
        [JsonPropertyName("gestation_days")] public int GestationDays { get; set; }
        [JsonPropertyName("cycle_days")] public int CycleDays { get; set; }
        [JsonPropertyName("first_mating_months")] public int FirstMatingMonths { get; set; }
        [JsonPropertyName("pregnancy_check_days")] public int PregnancyCheckDays { get; set; }
        [JsonPropertyName("weaning_days")] public int WeaningDays { get; set; }
        [JsonPropertyName("wait_after_birth_days")] public int WaitAfterBirthDays { get; set; }
        [JsonPropertyName("flushing_days")] public int FlushingDays { get; set; }
        [JsonPropertyName("late_pregnancy_days")] public int LatePregnancyDays { get; set; }
        [JsonPropertyName("dry_off_days")] public int DryOffDays { get; set; }
        [JsonPropertyName("males_per_100_females")] public double MalesPer100Females { get; set; }
        [JsonPropertyName("mating_days")] public int MatingDays { get; set; }
        [JsonPropertyName("young_per_birth")] public double YoungPerBirth { get; set; }
        [JsonPropertyName("seasonal")] public bool Seasonal { get; set; }
        [JsonPropertyName("incubation_days")] public int IncubationDays { get; set; }
        [JsonPropertyName("brooding_days")] public int BroodingDays { get; set; }
        [JsonPropertyName("outdoor_from_days")] public int OutdoorFromDays { get; set; }
        [JsonPropertyName("laying_start_weeks")] public int LayingStartWeeks { get; set; }
        [JsonPropertyName("laying_weeks")] public int LayingWeeks { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }

    /// <summary>
    /// The nullable figures stay null when the JSON leaves them out, so a missing value can be told
    /// apart from a real zero. SaleKg, FatteningMonths, PriceKgLive and HeatShift are not nullable
    /// and read as 0 when absent.
    /// </summary>
    public sealed class AnimalBreed
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("purpose")] public string Purpose { get; set; }
        [JsonPropertyName("heat_shift")] public double HeatShift { get; set; }
        [JsonPropertyName("young_per_birth")] public double? YoungPerBirth { get; set; }
        [JsonPropertyName("weaning_days")] public int? WeaningDays { get; set; }
        [JsonPropertyName("dry_off_days")] public int? DryOffDays { get; set; }
        [JsonPropertyName("note")] public string Note { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }

        // Space and water needs scale the livestock standard.
        [JsonPropertyName("space_scale")] public double? SpaceScale { get; set; }
        [JsonPropertyName("water_scale")] public double? WaterScale { get; set; }
        [JsonPropertyName("laying_start_weeks")] public int? LayingStartWeeks { get; set; }
        [JsonPropertyName("eggs_per_year")] public double? EggsPerYear { get; set; }
        [JsonPropertyName("sale_days")] public int? SaleDays { get; set; }
        [JsonPropertyName("milk_l_day")] public double? MilkLDay { get; set; }
        [JsonPropertyName("lactation_days")] public int? LactationDays { get; set; }
        [JsonPropertyName("feed_g_day")] public double? FeedGDay { get; set; }
        [JsonPropertyName("sale_kg")] public double SaleKg { get; set; }
        [JsonPropertyName("fattening_months")] public int FatteningMonths { get; set; }
        [JsonPropertyName("price_kg_live")] public double PriceKgLive { get; set; }
        [JsonPropertyName("egg_price")] public double? EggPrice { get; set; }

        // Mature body weight by stage (kg).
        [JsonPropertyName("adult_kg")] public Dictionary<string, double> AdultKg { get; set; } = new Dictionary<string, double>();
        /// <summary>Country the breed comes from, ISO 3166 code (<see cref="LivestockCatalog.GetOrigin"/> names it).</summary>
        [JsonPropertyName("origin")] public string Origin { get; set; }
        /// <summary>The breeding plan the breed is usually kept on.</summary>
        [JsonPropertyName("scenario")] public BreedScenario Scenario { get; set; } = new BreedScenario();
    }

    /// <summary>A breed's usual breeding plan: its name, births per female a year and drinking water.</summary>
    public sealed class BreedScenario
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("birth_rate_per_female_year")] public double BirthRatePerFemaleYear { get; set; }
        [JsonPropertyName("drink_l_head_day")] public double DrinkLitersPerHeadDay { get; set; }
    }

    /// <summary>
    /// Herd-level rates, costs and prices; every numeric key absent from the JSON reads as 0.
    /// </summary>
    public sealed class HerdFigures
    {
        [JsonPropertyName("culling")] public double Culling { get; set; }
        [JsonPropertyName("adult_mortality")] public double AdultMortality { get; set; }
        [JsonPropertyName("young_mortality")] public double YoungMortality { get; set; }
        [JsonPropertyName("fertility")] public double Fertility { get; set; }
        [JsonPropertyName("heat_fertility_loss")] public double HeatFertilityLoss { get; set; }
        [JsonPropertyName("heat_milk_loss")] public double HeatMilkLoss { get; set; }
        [JsonPropertyName("heat_egg_loss")] public double HeatEggLoss { get; set; }
        [JsonPropertyName("heat_growth_loss")] public double HeatGrowthLoss { get; set; }
        // Hatching eggs into chicks.
        [JsonPropertyName("hatch_rate")] public double HatchRate { get; set; }
        [JsonPropertyName("labour_h")] public double LabourH { get; set; }
        [JsonPropertyName("vet_tnd")] public double VetTnd { get; set; }
        [JsonPropertyName("other_tnd")] public double OtherTnd { get; set; }
        [JsonPropertyName("cull_price_kg")] public double CullPriceKg { get; set; }
        [JsonPropertyName("milk_price_l")] public double MilkPriceL { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }

    public sealed class AnimalNutrition
    {
        /// <summary>
        /// The dictionaries here are keyed by stage and start empty when omitted. Read them through
        /// Get so that a missing stage yields a fallback rather than an exception.
        /// </summary>
        [JsonPropertyName("dmi_pct")] public Dictionary<string, double> DmiPct { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("maint_me")] public double MaintMe { get; set; }
        [JsonPropertyName("me_per_l_milk")] public double MePerLMilk { get; set; }
        [JsonPropertyName("me_per_kg_gain")] public double MePerKgGain { get; set; }
        [JsonPropertyName("replacement_gain_g")] public double ReplacementGainG { get; set; }
        [JsonPropertyName("cp_pct")] public Dictionary<string, double> CpPct { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("me_factor")] public Dictionary<string, double> MeFactor { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("forage_min")] public double ForageMin { get; set; }
        [JsonPropertyName("feed_g_day")] public Dictionary<string, double> FeedGDay { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("kcal")] public Dictionary<string, double> Kcal { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("ca_pct")] public Dictionary<string, double> CaPct { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("creep_kg")] public double CreepKg { get; set; }
        [JsonPropertyName("forage_share")] public double ForageShare { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }

        /// <summary>
        /// Returns the fallback when the dictionary is null, the key is null or the key is missing.
        /// The null checks come first because TryGetValue throws on a null key. Example: Get(new
        /// Dictionary&lt;string, double&gt;(), "dry", 3) returns 3, while a dictionary holding
        /// "dry" = 2.5 returns 2.5.
        /// </summary>
        public static double Get(Dictionary<string, double> d, string key, double fallback = 0)
        {
            double value;
            return d != null && key != null && d.TryGetValue(key, out value) ? value : fallback;
        }
    }

    // One group as the animal report shows it.
    public sealed class AnimalReportGroup
    {
        public LivestockGroup Group { get; set; }
        public AnimalSpecies Species { get; set; }
        public AnimalBreed Breed { get; set; }
        /// <summary>
        /// Total head count of the group on the report date, summed over all values of the
        /// dictionary that LivestockHousingCheck.Heads returns.
        /// </summary>
        public int Heads { get; set; }
        public LivestockClimateResult Climate { get; set; }
        /// <summary>
        /// Null when the housing check threw, or when none of its results refers to this exact
        /// group instance.
        /// </summary>
        public GroupHousing Housing { get; set; }
    }

    public sealed class AnimalReportData
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Build overwrites this with the project's currency setting, falling back to "TND" when
        /// the settings or the currency are missing.
        /// </summary>
        public string Currency { get; set; } = "TND";
        public List<AnimalReportGroup> Groups { get; } = new List<AnimalReportGroup>();
        public FarmFeeding Feeding { get; set; }
        public List<HerdSimResult> Simulations { get; } = new List<HerdSimResult>();
        public List<LivestockNote> Notes { get; } = new List<LivestockNote>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// False when the project has no livestock groups, and also when every group was skipped
        /// because its breed id matched no species.
        /// </summary>
        public bool HasAnimals => Groups.Count > 0;

        // Up to four saved scenarios; without any, the planned scenario and
        // a twin without prevention.
        public static List<HerdScenario> ReportScenarios(LivestockData data)
        {
            // Saved scenarios win and are capped at four in saved order; for example, six saved
            // scenarios report only the first four. A null or empty list falls through to the two
            // built-in scenarios.
            if (data?.Scenarios != null && data.Scenarios.Count > 0)
                return data.Scenarios.Take(4).ToList();
            return new List<HerdScenario>
            {
                LivestockSimulation.DefaultScenario("As planned"),
                new HerdScenario { Name = "Without prevention", Prevention = "none" }
            };
        }

        // Everything the animal report shows, computed in one pass: the herd
        // climate risk, the housing, the ration, the simulation scenarios and
        // the notes.
        public static AnimalReportData Build(Project.WelroViaProject project, DateTime date)
        {
            // The date and currency are set before any livestock check, so even an empty report
            // carries them.
            var data = new AnimalReportData
            {
                Date = date,
                Currency = project.Management?.Settings?.Currency ?? "TND"
            };
            var livestock = project.Livestock;
            // With no livestock, or with zero groups, the report returns empty: no housing check,
            // feeding plan, simulations or notes are run or copied.
            if (livestock == null || livestock.Groups.Count == 0) return data;
            var library = AnimalLibrary.Default;
            List<GroupHousing> housing = null;
            // The housing check runs once for all groups before the loop. If it throws, housing
            // stays null and every group's Housing ends up null.
            try { housing = LivestockHousingCheck.Check(project, date, library); }
            catch (Exception ex) { data.Warnings.Add("Housing check not run: " + ex.Message); }
            foreach (var group in livestock.Groups)
            {
                // A breed id the library does not know gives a null species, and that group is
                // left out of Groups. Feeding and the simulations below still receive the whole
                // project.
                var (species, breed) = library.Breed(group.BreedId);
                if (species == null) continue;
                data.Groups.Add(new AnimalReportGroup
                {
                    Group = group,
                    Species = species,
                    Breed = breed,
                    Heads = LivestockHousingCheck.Heads(livestock, group, date, library).Values.Sum(),
                    Climate = LivestockClimate.Assess(project, group.BreedId, library),
                    Housing = housing?.FirstOrDefault(h => ReferenceEquals(h.Group, group))
                });
            }
            // Null library-override arguments are passed here and to Run below. A throwing plan
            // leaves Feeding null and adds a warning.
            try { data.Feeding = LivestockFeeding.Plan(project, date, library, null); }
            catch (Exception ex) { data.Warnings.Add("Feeding plan not made: " + ex.Message); }
            // Each scenario has its own try, so one failing simulation is skipped with a warning
            // naming it while the others still run.
            foreach (var sc in ReportScenarios(livestock))
            {
                try { data.Simulations.Add(LivestockSimulation.Run(project, sc, date, library, null, null)); }
                catch (Exception ex) { data.Warnings.Add("Simulation " + sc.Name + " not run: " + ex.Message); }
            }
            // Notes are added newest first, ordered by their Date.
            data.Notes.AddRange(livestock.Notes.OrderByDescending(n => n.Date));
            return data;
        }
    }
}
