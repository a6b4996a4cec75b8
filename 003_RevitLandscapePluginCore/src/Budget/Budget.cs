/*
 * Holds the data behind the budget: a price list, shared settings, budget lines, establishment and
 * per-year quantities, and an expense journal kept with the project. A budget line's total is
 * either a fixed value or a quantity times a unit price, and it stays null while a needed price is
 * missing. PlantGroup builds its price key in the same "plant:species:size" form that PriceList
 * documents, so a purchase line can be matched to a price entry. The classes with JSON property
 * names map to stored settings, price list and project data; the line and quantity classes have no
 * such names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Budget
{
    // ---------------------------------------------------------------- price list

    /// <summary>
    /// Price list: user-entered prices keyed by item (case-insensitive keys), e.g.
    /// "plant:&lt;speciesId&gt;:&lt;size&gt;" for nursery stock.
    /// </summary>
    public sealed class PriceList
    {
        [JsonPropertyName("currency")]
        public string Currency { get; set; } = "TND";

        [JsonPropertyName("region")]
        public string Region { get; set; } = "";

        [JsonPropertyName("updated")]
        public string Updated { get; set; }

        [JsonPropertyName("prices")]
        public Dictionary<string, double> Prices
        {
            get => _prices;
            set
            {
                // A null map, or one that already compares keys case-insensitively, is kept as
                // given. Any other map is copied into a new OrdinalIgnoreCase dictionary, so maps
                // read from JSON or passed in by callers still find "Plant:A" under "plant:a".
                // During the copy, Add throws ArgumentException if the source holds two keys that
                // differ only in case.
                if (value == null || value.Comparer == StringComparer.OrdinalIgnoreCase) { _prices = value; return; }
                var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in value) d.Add(kv.Key, kv.Value);
                _prices = d;
            }
        }

        private Dictionary<string, double> _prices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a null key or a missing entry, so a missing price stays distinct from a
        /// price of zero.
        /// </summary>
        public double? Get(string key) => key != null && Prices.TryGetValue(key, out var v) ? v : (double?)null;

        public void Set(string key, double? value)
        {
            // A null key is ignored and leaves Updated untouched.
            if (key == null) return;
            // Passing a null value deletes the entry instead of storing a zero.
            if (value.HasValue) Prices[key] = value.Value; else Prices.Remove(key);
            // Both storing and removing a price stamp Updated with the current UTC date as
            // yyyy-MM-dd.
            Updated = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    // ---------------------------------------------------------------- settings and line model

    /// <summary>Assumptions the budget and the schedules share (settings JSON keys).</summary>
    public sealed class BudgetSettings
    {
        [JsonPropertyName("water_by_energy")] public bool WaterByEnergy { get; set; } = false;
        [JsonPropertyName("horizon_years")] public int HorizonYears { get; set; } = 15;
        [JsonPropertyName("discount_pct")] public double DiscountPercent { get; set; } = 8;
        [JsonPropertyName("establishment_contingency_pct")] public double EstablishmentContingencyPercent { get; set; } = 10;
        [JsonPropertyName("running_contingency_pct")] public double RunningContingencyPercent { get; set; } = 5;
        [JsonPropertyName("mortality_year1_pct")] public double MortalityYear1Percent { get; set; } = 5;
        [JsonPropertyName("mortality_later_pct")] public double MortalityLaterPercent { get; set; } = 1;
        [JsonPropertyName("hours_per_worker_day")] public double HoursPerWorkerDay { get; set; } = 8;
        [JsonPropertyName("working_days_per_month")] public double WorkingDaysPerMonth { get; set; } = 22;
        [JsonPropertyName("replanting_month")] public int ReplantingMonth { get; set; } = 11;
        /// <summary>Pump energy in kWh per cubic metre.</summary>
        [JsonPropertyName("pump_kwh_per_m3")] public double PumpKwhPerM3 { get; set; } = 0.5;
    }

    /// <summary>
    /// One budget line. With a price key the total is quantity * unit price;
    /// otherwise a fixed value is supplied directly.
    /// </summary>
    public sealed class BudgetLine
    {
        public string Category { get; set; }
        public string Item { get; set; }

        /// <summary>Null for lines that need no price.</summary>
        public string PriceKey { get; set; }

        /// <summary>Establishment quantity.</summary>
        public double? Qty { get; set; }

        public string Unit { get; set; }
        public double? UnitPrice { get; set; }
        public CostSource Source { get; set; }
        public string Notes { get; set; }

        /// <summary>Per-year quantity.</summary>
        public double[] QtyByYear { get; set; }

        /// <summary>Fixed value; overrides the price product.</summary>
        public double? FixedTotal { get; set; }
        public double[] FixedTotalByYear { get; set; }

        /// <summary>Optional within-year distribution of the value (12 weights).</summary>
        public double[] MonthWeights { get; set; }

        public string Years { get; set; } = "0";

        /// <summary>
        /// NeedsPrice is true only when a price key is set. Priced is true when no price is needed
        /// or a unit price has been filled in, and the report uses it to flag rows.
        /// </summary>
        public bool NeedsPrice => PriceKey != null;
        public bool Priced => !NeedsPrice || UnitPrice.HasValue;

        /// <summary>Establishment total for this line; null while the price is missing.</summary>
        public double? Total => FixedTotal ?? (Qty.HasValue && UnitPrice.HasValue ? (double?)(Qty.Value * UnitPrice.Value) : null);

        /// <summary>
        /// FixedTotalByYear takes precedence over QtyByYear times UnitPrice; for example,
        /// QtyByYear[2] = 3 with UnitPrice 100 gives 300 for year index 2. The index is zero-based
        /// and must fall inside whichever array is read, otherwise IndexOutOfRangeException is
        /// thrown.
        /// </summary>
        public double? TotalInYear(int yearIndex) => FixedTotalByYear != null
            ? (double?)FixedTotalByYear[yearIndex]
            : (QtyByYear != null && UnitPrice.HasValue ? (double?)(QtyByYear[yearIndex] * UnitPrice.Value) : null);

        /// <summary>
        /// Estimate and Auto get their own labels; every other CostSource value is shown as "TO
        /// FILL".
        /// </summary>
        public static string SourceLabel(CostSource s) => s == CostSource.Estimate ? "ESTIMATE" : (s == CostSource.Auto ? "AUTO" : "TO FILL");
    }

    // ---------------------------------------------------------------- quantities

    /// <summary>One plant purchase line.</summary>
    public sealed class PlantGroup
    {
        /// <summary>
        /// PriceKey joins the species id and size, turning a null Size into an empty string. For
        /// example, SpeciesId "s1" with no size gives "plant:s1:".
        /// </summary>
        public string SpeciesId { get; set; }
        public string Name { get; set; }
        public string Size { get; set; }
        public int Count { get; set; }
        public bool Tree { get; set; } = true;
        public bool Pollinizer { get; set; }
        public bool Hedge { get; set; }
        public double PlantingHours { get; set; }
        public bool PlantingHoursDefault { get; set; }
        public double Emitters { get; set; }
        public bool EmittersDefault { get; set; }
        public double? MortalityYear1Percent { get; set; }
        public double? MortalityLaterPercent { get; set; }

        /// <summary>Price key of the purchase line: plant:&lt;speciesId&gt;:&lt;size&gt;.</summary>
        public string PriceKey => "plant:" + SpeciesId + ":" + (Size ?? "");
    }

    /// <summary>Establishment quantities.</summary>
    public sealed class EstablishmentQuantities
    {
        public List<PlantGroup> Plants { get; set; } = new List<PlantGroup>();
        public int ExistingPlants { get; set; }

        public double SiteAreaM2 { get; set; }
        public bool SiteAreaEstimated { get; set; }
        public double PerimeterM { get; set; }
        public bool PerimeterEstimated { get; set; }
        public double RowLengthM { get; set; }

        public string AmendmentNote { get; set; }
        public double AmendmentKgPerHole { get; set; }
    }

    /// <summary>One model year's quantities.</summary>
    public sealed class YearQuantities
    {
        public int Year { get; set; }
        /// <summary>
        /// The task, fertilizer and crop maps compare keys case-insensitively. PlantsByGroupKey
        /// uses the default comparer, so keys differing only in case count as separate groups.
        /// </summary>
        public Dictionary<string, double> LaborHoursByTask { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each monthly array starts with 12 zeroed slots, one per month.
        /// </summary>
        public double[] LaborHoursByMonth { get; set; } = new double[12];
        public Dictionary<string, double[]> LaborHoursByTaskAndMonth { get; set; } = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        public double WaterM3 { get; set; }
        public double[] WaterM3ByMonth { get; set; } = new double[12];
        public Dictionary<string, double> FertilizerKg { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public List<int> FertilizerMonths { get; set; } = new List<int>();
        public int Treatments { get; set; }
        public List<int> TreatmentMonths { get; set; } = new List<int>();
        public double[] MachineHoursByMonth { get; set; } = new double[12];
        public double MachineHours { get; set; }
        public double YieldKg { get; set; }
        public int Trees { get; set; }
        /// <summary>Plants by group key.</summary>
        public Dictionary<string, int> PlantsByGroupKey { get; set; } = new Dictionary<string, int>();

        /// <summary>Crops by crop id: harvest in tons, seeded hectares and seed months.</summary>
        public Dictionary<string, double> CropHarvestT { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> CropSeedHa { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<int>> CropSeedMonths { get; set; } = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------- journal

    /// <summary>One expense journal entry.</summary>
    public sealed class Expense
    {
        /// <summary>
        /// Every new entry gets a fresh GUID as 32 hex digits without hyphens; an id present in the
        /// JSON replaces it on load.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>Date text, parsed with the invariant culture.</summary>
        [JsonPropertyName("date")] public string Date { get; set; }

        [JsonPropertyName("category")] public string Category { get; set; }
        [JsonPropertyName("amount")] public double Amount { get; set; }
        [JsonPropertyName("note")] public string Note { get; set; }
        [JsonPropertyName("receipt")] public string Receipt { get; set; }

        /// <summary>
        /// Null, empty or unparseable date text yields DateTime.MinValue, which orders before any
        /// real date.
        /// </summary>
        [JsonIgnore] public DateTime When => DateTime.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
    }

    // ---------------------------------------------------------------- project file

    /// <summary>Budget inputs stored with the project.</summary>
    public sealed class ProjectBudgetData
    {
        [JsonPropertyName("settings")] public BudgetSettings Settings { get; set; } = new BudgetSettings();
        /// <summary>
        /// Currency and Region repeat the PriceList defaults. StartYear defaults to the local
        /// calendar year at the moment the object is created, until a stored value replaces it.
        /// </summary>
        [JsonPropertyName("currency")] public string Currency { get; set; } = "TND";
        [JsonPropertyName("region")] public string Region { get; set; } = "";

        /// <summary>The year the operation starts.</summary>
        [JsonPropertyName("start_year")] public int StartYear { get; set; } = DateTime.Today.Year;

        [JsonPropertyName("expenses")] public List<Expense> Expenses { get; set; } = new List<Expense>();
    }
}
