using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>The farm's livestock: the batches, the animals in them, their housing,
    /// and the records kept about them. Stored in the project file as one section.</summary>
    public sealed class LivestockData
    {
        /// <summary>Salt of the water the animals drink, g/L, when tested.</summary>
        public double? DrinkingWaterTdsGL { get; set; }
        /// <summary>
        /// Has no initial list, unlike the lists below; it stays null until set.
        /// </summary>
        public List<FarmFeed> Feeds { get; set; }
        public List<LivestockGroup> Groups { get; set; } = new List<LivestockGroup>();
        public List<LivestockAnimal> Animals { get; set; } = new List<LivestockAnimal>();
        public List<LivestockHousing> Housings { get; set; } = new List<LivestockHousing>();
        /// <summary>Fence lines on the plan.</summary>
        public List<LivestockFence> Fences { get; set; } = new List<LivestockFence>();
        public List<LivestockEvent> Events { get; set; } = new List<LivestockEvent>();
        public List<LivestockNote> Notes { get; set; } = new List<LivestockNote>();
        /// <summary>The monthly feed plan per batch: what is fed and to how many, month by month.</summary>
        public List<FeedPlanEntry> FeedPlan { get; set; } = new List<FeedPlanEntry>();
        /// <summary>The plan's simulation scenarios.</summary>
        public List<HerdScenario> Scenarios { get; set; } = new List<HerdScenario>();
        /// <summary>Disease risks the farm has set: disease id to the farm's yearly chance (0..1).</summary>
        public Dictionary<string, double> DiseaseRisks { get; set; } = new Dictionary<string, double>();
        /// <summary>Animal and feed prices: key "animal:" + category or "feed:" + feed id,
        /// value per head or per kg.</summary>
        public Dictionary<string, double> Prices { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// Returns the first match by Id, or null when none matches.
        /// </summary>
        public LivestockGroup Group(string id) => Groups.FirstOrDefault(g => g.Id == id);
        public LivestockHousing Housing(string id) => Housings.FirstOrDefault(h => h.Id == id);
        /// <summary>
        /// Only Fences is null-checked, so a missing list gives null here, where Group and Housing
        /// would throw.
        /// </summary>
        public LivestockFence Fence(string id) => Fences?.FirstOrDefault(f => f.Id == id);
        /// <summary>Whether this batch is registered animal by animal (individual, with active animals).</summary>
        public bool CountsByTag(LivestockGroup g) => g.Individual && Animals.Any(a => a.GroupId == g.Id && a.Active);
        /// <summary>
        /// Matches the exact Id first, then the tag ignoring case. A null or empty argument never
        /// matches by tag.
        /// </summary>
        public LivestockAnimal Animal(string idOrTag)
            => Animals.FirstOrDefault(a => a.Id == idOrTag)
               ?? Animals.FirstOrDefault(a => !string.IsNullOrEmpty(idOrTag)
                                              && string.Equals(a.Tag, idOrTag, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Ten hex characters of a new Guid after the prefix, e.g. "grp-" plus 10. Uniqueness
        /// against existing ids is not checked.
        /// </summary>
        public static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
    }

    /// <summary>What the farm keeps the animals for.</summary>
    public static class LivestockPurposes
    {
        public static readonly string[] All = { "meat", "milk", "eggs", "mixed" };
        /// <summary>
        /// Anything unknown, null included, is labelled Meat.
        /// </summary>
        public static string Label(string p) => p == "milk" ? "Milk" : p == "eggs" ? "Eggs" : p == "mixed" ? "Mixed" : "Meat";
    }

    /// <summary>A batch of animals of one breed.</summary>
    public sealed class LivestockGroup
    {
        /// <summary>
        /// A new id is made on every construction; a deserialized group then gets its stored id
        /// when the setter runs.
        /// </summary>
        public string Id { get; set; } = LivestockData.NewId("grp");
        public string Name { get; set; }
        public string SpeciesId { get; set; }
        public string BreedId { get; set; }
        /// <summary>What this batch is kept for: meat, milk, eggs, or mixed.</summary>
        public string Purpose { get; set; }
        public int Females { get; set; }
        public int Males { get; set; }
        public int Young { get; set; }
        /// <summary>Young held back to replace adult females.</summary>
        public int Replacements { get; set; }
        /// <summary>Held animal by animal (each head has its own tag) instead of by batch.</summary>
        public bool Individual { get; set; }
        /// <summary>Young with their mothers through weaning.</summary>
        public bool? YoungWithMothers { get; set; }
        public double? InsideM2PerHead { get; set; }
        public double? YardM2PerHead { get; set; }
        public List<string> HousingIds { get; set; } = new List<string>();
        public BreedingPlan Plan { get; set; } = new BreedingPlan();
        /// <summary>Feed per class by feed id, kg a day per head.</summary>
        public Dictionary<string, Dictionary<string, double>> Rations { get; set; } = new Dictionary<string, Dictionary<string, double>>();
        public string Note { get; set; }
        /// <summary>Disease ids this group needs no prevention for.</summary>
        public List<string> NoPrevention { get; set; } = new List<string>();
    }

    /// <summary>One simulation scenario: run length, prevention, hygiene, herd size,
    /// whether the records are used, and the seed for reproducibility.</summary>
    public sealed class HerdScenario
    {
        public string Id { get; set; } = LivestockData.NewId("scn");
        public string Name { get; set; }
        /// <summary>Years to run the model over.</summary>
        public int Years { get; set; } = 5;
        /// <summary>Monte Carlo iterations.</summary>
        public int Runs { get; set; } = 200;
        /// <summary>plan = the management plan, none, full, poor.</summary>
        public string Prevention { get; set; } = "plan";
        /// <summary>Standard, average or diligent.</summary>
        public string Hygiene { get; set; } = "average";
        /// <summary>Multiplies the group's heads (1 today; a what-if for expanding the herd).</summary>
        public double HerdScale { get; set; } = 1;
        /// <summary>Read animal by animal from the records instead of the batch counts.</summary>
        public bool UseRecords { get; set; } = true;
        public int Seed { get; set; } = 1;
        public bool MoreShade { get; set; }
        /// <summary>What-if: the feed arrives short this share (0..1).</summary>
        public double FeedShortPct { get; set; }
        /// <summary>What-if: the group's mating month moves to this month (1..12).</summary>
        public int? MatingMonth { get; set; }
    }

    /// <summary>One feed the farm uses, with its price.</summary>
    public sealed class FarmFeed
    {
        public string FeedId { get; set; }
        public double Price { get; set; }
        /// <summary>The quantity bought per month, kg.</summary>
        public double? KgPerMonth { get; set; }
    }

    /// <summary>One month's feed plan for a batch, each line per head and as the batch's total.</summary>
    public sealed class FeedPlanEntry
    {
        public string GroupId { get; set; }
        /// <summary>2026-01 .. 2026-12.</summary>
        public string Month { get; set; }
        public string Note { get; set; }
        public List<FeedPlanLine> Lines { get; set; } = new List<FeedPlanLine>();
    }

    public sealed class FeedPlanLine
    {
        public string FeedId { get; set; }
        public string Feed { get; set; }
        /// <summary>Females, Males, Young, or Replacements.</summary>
        public string Who { get; set; }
        public int Heads { get; set; }
        public double KgPerHead { get; set; }
        public double KgTotal { get; set; }
    }

    /// <summary>When a group is bred.</summary>
    public sealed class BreedingPlan
    {
        /// <summary>natural or artificial.</summary>
        public string Method { get; set; } = "natural";
        public bool Yearly { get; set; } = true;
        public int Batches { get; set; } = 1;
        /// <summary>Spacing between batches within a year (ignored for a single batch).</summary>
        public int BatchEveryDays { get; set; } = 30;
        public string MatingStart { get; set; }   // 2026-01-15
        public int? MatingDays { get; set; }
        /// <summary>Poultry: eggs per female per batch.</summary>
        public int EggsPerBatch { get; set; }
    }

    /// <summary>One animal by tag, with its identification.</summary>
    public sealed class LivestockAnimal
    {
        public string Id { get; set; } = LivestockData.NewId("ani");
        /// <summary>The animal's tag.</summary>
        public string Tag { get; set; }
        public string Name { get; set; }
        public string GroupId { get; set; }
        /// <summary>m or f.</summary>
        public string Sex { get; set; } = "f";
        /// <summary>2025-02-18 when known.</summary>
        public string BirthDate { get; set; }
        /// <summary>The breed when it differs from the group's.</summary>
        public string BreedId { get; set; }
        /// <summary>Tag numbers of the dam and sire.</summary>
        public string DamTag { get; set; }
        public string SireTag { get; set; }
        public string Note { get; set; }
        /// <summary>active, or another status such as sold or dead.</summary>
        public string Status { get; set; } = "active";
        /// <summary>
        /// A null status counts as active.
        /// </summary>
        public bool Active => Status == null || Status == "active";
        /// <summary>The age class on the day: young until the breed's weaning age, then
        /// female or male by sex (replacement when a female hasn't reached breeding age yet).</summary>
        public string ClassOn(DateTime day, AnimalSpecies species, AnimalBreed breed)
        {
            // Without a parseable birth date only the sex decides, so the class is never young or
            // replacement.
            var birth = Management.ManagementDates.Parse(BirthDate);
            if (!birth.HasValue) return Sex == "m" ? "male" : "female";
            var days = (day - birth.Value).TotalDays;
            // Uses the breed's weaning age, then the species', else 90 days.
            var weaning = breed?.WeaningDays ?? species?.Reproduction.WeaningDays ?? 90;
            // Poultry stay young until they go outdoors, whatever the breed's weaning age.
            if (species?.IsPoultry == true) weaning = species.Reproduction.OutdoorFromDays;
            // A day before the birth gives negative days, so "young".
            if (days < weaning) return "young";
            // Males have no replacement class; any weaned male is "male".
            if (Sex == "m") return "male";
            // The cut-off is the laying start (weeks × 7) for poultry and the first mating age
            // (months × 30.4) for others; the 12-month default is 364.8 days.
            var firstBirth = species?.IsPoultry == true
                    ? (breed?.LayingStartWeeks ?? species.Reproduction.LayingStartWeeks) * 7d
                    : (species?.Reproduction.FirstMatingMonths ?? 12) * 30.4;
            return days < firstBirth ? "replacement" : "female";
        }
    }

    /// <summary>What the farm labels a housing on the plan.</summary>
    public static class HousingKinds
    {
        /// <summary>
        /// Kinds are compared as exact, case-sensitive strings.
        /// </summary>
        public const string Building = "building", OpenShed = "open_shed", Yard = "yard",
            Pasture = "pasture", Coop = "coop", Run = "run";
        public readonly static string[] All = { Building, OpenShed, Yard, Pasture, Coop, Run };
        /// <summary>
        /// Pasture, Yard and Run count as unroofed.
        /// </summary>
        public static bool Roofed(string k) => k == Building || k == OpenShed || k == Coop;
        /// <summary>Outdoor pens.</summary>
        public static bool Outdoor(string k) => k == Yard || k == Run;
        /// <summary>
        /// Unknown kinds show their raw value.
        /// </summary>
        public static string Label(string k) => k == Building ? "Closed building"
            : k == OpenShed ? "Open shed (roof, open sides)"
            : k == Yard ? "Yard (open-air pen)"
            : k == Pasture ? "Pasture or grazing area"
            : k == Coop ? "Poultry house"
            : k == Run ? "Poultry run (fenced, outdoor)" : k;
        /// <summary>Pin colour for the kind.</summary>
        public static string Color(string k) => k == Pasture ? "#9ccc65"
            : k == Yard || k == Run ? "#d7ccc8"
            : k == OpenShed ? "#bcaaa4"
            : "#8d6e63";
    }
}
