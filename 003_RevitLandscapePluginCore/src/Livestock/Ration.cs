using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>
    /// One stage's daily requirement.
    /// </summary>
    public sealed class StageNeed
    {
        public string Stage { get; set; }
        public double BodyKg { get; set; }
        public double MeMj { get; set; }
        public double CpG { get; set; }
        public double DmiMaxKg { get; set; }
        public double DmiMinKg { get; set; }
        public double MilkL { get; set; }
        public double FeedKg { get; set; }
        public double Kcal { get; set; }
        public double CpPct { get; set; }
        public double CaPct { get; set; }
        public double CreepKg { get; set; }
    }

    public sealed class RationLine
    {
        public string FeedId { get; set; }
        public string Name { get; set; }
        /// <summary>As-fed kg per head per day.</summary>
        public double KgAsFed { get; set; }
        public double KgDm { get; set; }
        /// <summary>One head, one day.</summary>
        public double Cost { get; set; }
        public bool FromFarm { get; set; }
    }

    /// <summary>
    /// A group's day ration in one stage.
    /// </summary>
    public sealed class Ration
    {
        public string Stage { get; set; }
        public StageNeed Need { get; set; }
        public double MeMj { get; set; }
        public double CpG { get; set; }
        public double DmKg { get; set; }
        public List<RationLine> Lines { get; } = new List<RationLine>();
        public double Kcal { get; set; }
        public double CpPct { get; set; }
        public double CaPct { get; set; }
        /// <summary>
        /// Summed from Lines on every read, so it is one head's cost for one day and 0 when there
        /// are no lines.
        /// </summary>
        public double Cost => Lines.Sum(l => l.Cost);
        /// <summary>Delivered energy/protein over need (1 = met).</summary>
        public double EnergyMet { get; set; } = 1.0;
        public double ProteinMet { get; set; } = 1.0;
        public bool Engineer { get; set; }
        /// <summary>
        /// A ration counts as short when either energy or protein falls below 95% of need. Exactly
        /// 0.95 is not short, so 0.95 energy with 1.10 protein passes.
        /// </summary>
        public bool Short => EnergyMet < 0.95 || ProteinMet < 0.95;
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>One month of one group's feeding: the head count, each stage's ration,
    /// and the kg per feed-catalogue row.</summary>
    public sealed class FeedMonth
    {
        /// <summary>The first day of the month.</summary>
        public DateTime Start { get; set; }
        /// <summary>Heads per stage id.</summary>
        public Dictionary<string, double> Heads { get; } = new Dictionary<string, double>();
        public Dictionary<string, Ration> Rations { get; } = new Dictionary<string, Ration>();
        public double CostPerDay { get; set; }
        public Dictionary<string, double> KgPerDay { get; } = new Dictionary<string, double>();
        /// <summary>
        /// Derived from Start's year and month, so a leap-year February gives 29 and April gives
        /// 30.
        /// </summary>
        public int Days => DateTime.DaysInMonth(Start.Year, Start.Month);
        public double MilkLPerDay { get; set; }
    }

    /// <summary>
    /// One group's feeding over the planning year: monthly detail and year totals.
    /// </summary>
    public sealed class GroupFeeding
    {
        public LivestockGroup Group { get; set; }
        public AnimalSpecies Species { get; set; }
        public AnimalBreed Breed { get; set; }
        public List<FeedMonth> Months { get; } = new List<FeedMonth>();
        /// <summary>kg as fed per feed-catalogue row, the year.</summary>
        public Dictionary<string, double> YearKg { get; } = new Dictionary<string, double>();
        public double YearCost { get; set; }
        public double AverageHeads { get; set; }
        /// <summary>YearCost divided by AverageHeads.</summary>
        public double CostPerHeadYear => AverageHeads > 0 ? YearCost / AverageHeads : 0;
        public double MilkLYear { get; set; }
        public double? CostPerLMilk { get; set; }
        public double ManureValue { get; set; }
        public NutrientKg Manure { get; set; } = new NutrientKg();
        public double ManureCollectedShare { get; set; }
    }

    /// <summary>A farm-owned feed's stock: what was offered and what the groups
    /// used from it, month by month.</summary>
    public sealed class FarmSupply
    {
        public string FeedId { get; set; }
        /// <summary>
        /// Twelve entries, one per month, in dry-matter kg like UsedKgDm.
        /// </summary>
        public double[] OfferKgDm { get; set; } = new double[12];
        public double[] UsedKgDm { get; set; } = new double[12];
    }

    public sealed class FarmFeeding
    {
        public List<GroupFeeding> Groups { get; } = new List<GroupFeeding>();
        /// <summary>
        /// Summed from MonthCost on every read, so assigning a new MonthCost array changes the year
        /// total.
        /// </summary>
        public double YearCost => MonthCost.Sum();
        public List<DateTime> MonthStarts { get; } = new List<DateTime>();
        /// <summary>Fed kg per farm month.</summary>
        public List<Dictionary<string, double>> MonthKg { get; } = new List<Dictionary<string, double>>();
        /// <summary>Fed cost per farm month.</summary>
        public double[] MonthCost { get; set; } = new double[12];
        public double ManureValue { get; set; }
        public List<FarmSupply> Supply { get; } = new List<FarmSupply>(); // farm-owned feed
        public NutrientKg Manure { get; } = new NutrientKg();
        public List<string> Warnings { get; } = new List<string>();
    }
}
