using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Budget;

namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>Labour and machine hours a crop needs per hectare, and the share spent at harvest.</summary>
    public sealed class CropWork
    {
        /// <summary>
        /// Labour hours per hectare of the field's area, for the whole year.
        /// </summary>
        public double LabourHoursPerHa { get; set; }
        public double MachineHoursPerHa { get; set; }
        /// <summary>
        /// Fraction of labour that falls at harvest. It is 0 for lawns.
        /// </summary>
        public double HarvestShare { get; set; }
    }

    /// <summary>
    /// Which labour and machinery the crop needs in a year, as hours per hectare of the crop's
    /// area shown per month. The split follows the agronomic share the crop uses: some is spent
    /// when the crop is sown or planted, some when it is harvested, and the rest while it is
    /// standing. Perennial crops (lawn, alfalfa) have no sowing split — their work just follows
    /// their water use.
    /// </summary>
    public static class CropEconomics
    {
        /// <summary>Share of an annual crop's labour spent at sowing or planting.</summary>
        public const double SowingShare = 0.20;

        /// <summary>Share of machinery spent at sowing or planting.</summary>
        public const double MachineSowingShare = 0.30;

        /// <summary>Share of machinery spent at harvest.</summary>
        public const double MachineHarvestShare = 0.30;

        /// <summary>
        /// These strings are the keys of YearQuantities.FertilizerKg. Nutrients are totalled per
        /// product across all crops, so changing the text starts a new key.
        /// </summary>
        public const string NitrogenProduct = "Nitrogen as N (choose the product)";
        public const string PhosphateProduct = "Phosphate as P₂O₅ (choose the product)";
        public const string PotashProduct = "Potash as K₂O (choose the product)";

        // ---- per-crop work rates: hours of labour and hours of machine use per ha ----
        private static CropWork W(double labour, double machine, double harvest) =>
            new CropWork { LabourHoursPerHa = labour, MachineHoursPerHa = machine, HarvestShare = harvest };

        /// <summary>
        /// Looked up by crop id, ignoring case. An id that is not listed falls back to Default.
        /// </summary>
        private static readonly Dictionary<string, CropWork> Table =
            new Dictionary<string, CropWork>(StringComparer.OrdinalIgnoreCase)
            {
                ["wheat"] = W(8, 8, 0.20),
                ["barley"] = W(8, 8, 0.20),
                ["maize"] = W(20, 12, 0.20),
                ["sorghum"] = W(15, 10, 0.20),
                ["alfalfa"] = W(60, 25, 0.30),
                ["berseem"] = W(40, 15, 0.30),
                ["turf_warm"] = W(350, 60, 0.0),
                ["turf_cool"] = W(400, 60, 0.0),
                ["tomato"] = W(900, 30, 0.50),
                ["pepper"] = W(1000, 30, 0.50),
                ["potato"] = W(250, 35, 0.40),
                ["garlic"] = W(800, 25, 0.40),
                ["onion"] = W(500, 30, 0.40),
                ["watermelon"] = W(250, 20, 0.40),
                ["melon"] = W(300, 20, 0.40),
                ["cucumber"] = W(700, 20, 0.55),
                ["zucchini"] = W(600, 20, 0.55),
                ["cabbage"] = W(350, 25, 0.40),
                ["lettuce"] = W(350, 20, 0.40),
                ["carrot"] = W(350, 30, 0.40),
                ["strawberry"] = W(3000, 25, 0.60),
                ["faba_bean"] = W(80, 12, 0.40),
                ["chickpea"] = W(50, 12, 0.25),
                ["green_bean"] = W(700, 15, 0.60),
            };

        /// <summary>
        /// Used for a null crop and for any crop missing from Table.
        /// </summary>
        private static readonly CropWork Default = W(300, 20, 0.40);

        public static CropWork For(CropProfile crop) =>
            crop != null && Table.TryGetValue(crop.Id, out var w) ? w : Default;

        /// <summary>Price key of the seed or seedlings a crop needs (its plant cost).</summary>
        public static string SeedPriceKey(string cropId) => "crop.seed." + cropId;

        /// <summary>Price key of a crop's sale.</summary>
        public static string SalePriceKey(string cropId) => "sale.crop." + cropId;

        /// <summary>
        /// Adds a crop's labour and machine hours to a year's per-month totals. The season's
        /// sowing and harvest months get their agronomic share; every month the crop stands on
        /// field gets the rest, in proportion to its days on the field. Perennials
        /// (no sowing) spread all their hours by the crop's water use (Kc × days).
        /// </summary>
        public static void Spread(CropProfile crop, CropSeasonResult s, double hours,
                                  double sowingShare, double harvestShare,
                                  double[] byMonth, int year)
        {
            // Zero or negative hours, or a season with no months, adds nothing. crop and s must
            // not be null.
            if (hours <= 0 || s.Months.Count == 0) return;

            // Perennials spread by Kc × days. For two months at Kc 0.5 × 30 and 1.0 × 31, the
            // weights total 46, so the first month gets 15/46 of the hours.
            if (crop.Kind == CropKind.Perennial)
            {
                double total = s.Months.Sum(m => m.Kc * m.Days);
                // Only months of the requested year add to byMonth. Their share of other years is
                // booked when Spread is called for those years.
                foreach (var m in s.Months)
                    if (m.Year == year && total > 0)
                        byMonth[m.Month - 1] += hours * m.Kc * m.Days / total;
                return;
            }

            // Each share is booked to its month only when that month falls in the requested year.
            // With 100 h, sowingShare 0.2 and harvestShare 0.4, the sowing month gets 20 h and the
            // harvest month gets 40 h.
            if (s.Sowing.Year == year) byMonth[s.Sowing.Month - 1] += hours * sowingShare;
            if (s.Harvest.Year == year) byMonth[s.Harvest.Month - 1] += hours * harvestShare;

            // the rest of the work is spread over the months the crop stands in the field
            int days = s.Months.Sum(m => m.Days);
            // The remainder, 1 − sowingShare − harvestShare, is weighted by days on the field. In
            // the example above, the 40 h left over is split by days across all months, including
            // the sowing and harvest months.
            foreach (var m in s.Months)
                if (m.Year == year && days > 0)
                    byMonth[m.Month - 1] += hours * (1 - sowingShare - harvestShare) * m.Days / days;
        }

        /// <summary>
        /// Adds the fields' labour, machine hours, fertiliser, harvest and seed to a year's
        /// budget quantities, together with the months they fall in.
        /// Perennial crops bill their seed once, in the first year, when the plants are bought.
        /// </summary>
        public static void AddToBudgetYear(YearQuantities y, IEnumerable<CropFieldYear> fields, bool firstYear)
        {
            // A null field list is treated as empty.
            foreach (var f in fields ?? Enumerable.Empty<CropFieldYear>())
            {
                // The task key is built from the crop Name, so two crops with the same Name share
                // one labour task.
                string workTask = FieldWorkTask(f.Crop);
                y.LaborHoursByTask.TryGetValue(workTask, out double prevTask);
                y.LaborHoursByTask[workTask] = prevTask + f.LabourHours;
                // Created with 12 slots on first use. Each field's monthly arrays must also have
                // 12 entries.
                if (!y.LaborHoursByTaskAndMonth.TryGetValue(workTask, out var tm))
                    y.LaborHoursByTaskAndMonth[workTask] = tm = new double[12];
                for (int i = 0; i < 12; ++i)
                {
                    tm[i] += f.LabourHoursByMonth[i];
                    y.LaborHoursByMonth[i] += f.LabourHoursByMonth[i];
                    y.MachineHoursByMonth[i] += f.MachineHoursByMonth[i];
                    // FertilizerMonths holds months 1..12, each only once. A month is listed if
                    // any field applies nitrogen in it.
                    if (f.NApplyKgByMonth[i] > 0 && !y.FertilizerMonths.Contains(i + 1))
                        y.FertilizerMonths.Add(i + 1);
                }
                y.MachineHours += f.MachineHours;

                AddTo(y.FertilizerKg, NitrogenProduct, f.NApplyKg);
                AddTo(y.FertilizerKg, PhosphateProduct, f.P2O5ApplyKg);
                AddTo(y.FertilizerKg, PotashProduct, f.K2OApplyKg);

                // Only crops with a yield figure report a harvest. The lawns have 0 yield, so they
                // report none.
                if (f.Crop.YieldTPerHa > 0) AddTo(y.CropHarvestT, f.Crop.Id, f.YieldT);
                // Annual crops bill seed every year. Perennials bill it only in the first year.
                if (f.SownHa > 0 && (firstYear || f.Crop.Kind != CropKind.Perennial))
                {
                    AddTo(y.CropSeedHa, f.Crop.Id, f.SownHa);
                    if (!y.CropSeedMonths.TryGetValue(f.Crop.Id, out var seedMonths))
                        y.CropSeedMonths[f.Crop.Id] = seedMonths = new List<int>();
                    if (!seedMonths.Contains(f.SownMonth)) seedMonths.Add(f.SownMonth);
                }
            }
        }

        private static void AddTo(System.Collections.Generic.Dictionary<string, double> totals, string key, double value)
        {
            // Zero and negative values are skipped, so no key is added just to hold 0.
            if (value <= 0) return;
            totals.TryGetValue(key, out double prev);
            totals[key] = prev + value;
        }

        /// <summary>The labour task key for a crop's field work.</summary>
        public static string FieldWorkTask(CropProfile crop) => crop.Name + " · field work";

        /// <summary>The expense item key for a crop's seed or seedlings.</summary>
        public static string SeedItem(CropProfile crop) => crop.Name + " · seed or young plants";
    }
}
