using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One row per year and zone. A null figure means nothing of that sort was recorded that year.
    /// </summary>
    public sealed class MeasureYear
    {
        public int Year { get; set; }
        public string ZoneId { get; set; }
        public double? HeightM { get; set; }
        public double? CrownWidthM { get; set; }
        public double? TrunkCm { get; set; }
        public int TreesMeasured { get; set; }
        public double? WaterM3 { get; set; }
        public double? NKg { get; set; }
        public double? PKg { get; set; }
        public double? KKg { get; set; }
        public double? SoilPh { get; set; }
        public double? SoilEc { get; set; }
        public double? WaterEc { get; set; }
        public double? LeafN { get; set; }
    }

    /// <summary>
    /// Turns seasonal measurements into time series — one row per (year, zone), tree sizes
    /// averaged by the trees measured.
    /// </summary>
    public static class MeasurementTrends
    {
        /// <summary>
        /// Every fertiliser from the diary — but only when it can mean something: an amount in
        /// kg and at least one nutrient share. A by-volume input («6 L of wetting») does not
        /// belong to a nutrient total.
        /// </summary>
        public static IEnumerable<FarmMeasurement> FromDiary(ManagementData data)
        {
            // Null data or a null treatment list yields nothing.
            foreach (var t in data?.Treatments ?? new List<Treatment>())
                foreach (var usage in t.Products)
                {
                    var item = data.Item(usage.ItemId);
                    // Products with an unknown item, a zero or negative quantity, or a unit other
                    // than kg are skipped.
                    if (item == null || usage.Quantity <= 0 || !IsKg(item)) continue;
                    if (item.NPct == null && item.PPct == null && item.KPct == null) continue;
                    // Every product of one treatment shares the treatment's Id. A treatment
                    // covering several zones, or none, gets a null zone, so its totals land in the
                    // zone-less row instead of being split.
                    var m = new FarmMeasurement
                    {
                        Id = t.Id, Date = t.Date, Kind = MeasurementKinds.Nutrients,
                        ZoneId = t.ZoneIds.Count == 1 ? t.ZoneIds[0] : null,
                        Text = item.Name, Note = t.Note,
                    };
                    // Stored in the same shape as an entered fertiliser record, so the yearly sums
                    // treat both alike.
                    m.Values["quantity_kg"] = usage.Quantity;
                    // An absent share is left unset rather than stored as zero, so that nutrient
                    // skips this product.
                    if (item.NPct != null) m.Values["n_pct"] = (double)item.NPct;
                    if (item.PPct != null) m.Values["p_pct"] = (double)item.PPct;
                    if (item.KPct != null) m.Values["k_pct"] = (double)item.KPct;
                    yield return m;
                }
        }

        /// <summary>Only kilograms mean anything to a nutrient total — «6 L of wetting» does not.</summary>
        private static bool IsKg(InventoryItem item) =>
            string.Equals((item.Unit ?? string.Empty).Trim(), "kg", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Seasonal measurements, plus fertiliser read from the diary.
        /// </summary>
        public static List<FarmMeasurement> All(ManagementData data) =>
            (data?.Measurements ?? new List<FarmMeasurement>()).Concat(FromDiary(data)).ToList();

        /// <summary>
        /// Fertilisers of the given year entered without nutrient shares or not by kilogram —
        /// and so excluded from the nutrient sums.
        /// </summary>
        public static List<string> Uncounted(ManagementData data, int year) =>
            (data?.Treatments ?? new List<Treatment>())
                .Where(t => { var d = ManagementDates.Parse(t.Date); return d != null && d.Value.Year == year; })
                .SelectMany(t => t.Products).Where(p => p.Quantity > 0).Select(p => data.Item(p.ItemId))
                .Where(i => i != null && i.Category == "fertiliser" && (!IsKg(i) || (i.NPct == null && i.PPct == null && i.KPct == null)))
                .Select(i => i.Name).Distinct().ToList();

        /// <summary>
        /// Entries whose date cannot be parsed are dropped. A null zone forms its own group per
        /// year.
        /// </summary>
        public static List<MeasureYear> ByYear(IEnumerable<FarmMeasurement> measurements)
        {
            // Sorting by date keeps each group in time order, which the Last readings below depend
            // on.
            var dated = (measurements ?? Enumerable.Empty<FarmMeasurement>())
                .Select(m => (m, d: ManagementDates.Parse(m.Date)))
                .Where(x => x.d != null)
                .OrderBy(x => x.d.Value);
            var result = new List<MeasureYear>();
            foreach (var g in dated.GroupBy(x => (x.d.Value.Year, x.m.ZoneId)))
            {
                var y = new MeasureYear { Year = g.Key.Year, ZoneId = g.Key.ZoneId };
                var trees = g.Where(x => x.m.Kind == MeasurementKinds.TreeSize).Select(x => x.m).ToList();
                y.HeightM = Average(trees, "height_m");
                y.CrownWidthM = Average(trees, "crown_width_m");
                y.TrunkCm = Average(trees, "trunk_cm");
                // An entry without a tree count, or with a count below 1, counts as one tree. The
                // sum is truncated to whole trees, so 2.5 + 1 gives 3.
                y.TreesMeasured = (int)trees.Sum(Weight);

                var water = g.Where(x => x.m.Kind == MeasurementKinds.Irrigation)
                    .Select(x => MeasurementKinds.Water(x.m)).Where(v => v != null).ToList();
                // Sessions without a water figure are skipped. The year reads null only when no
                // session had one.
                y.WaterM3 = water.Count > 0 ? water.Sum() : (double?)null;

                var fert = g.Where(x => x.m.Kind == MeasurementKinds.Nutrients).Select(x => x.m).ToList();
                y.NKg = Nutrient(fert, "n_pct");
                y.PKg = Nutrient(fert, "p_pct");
                y.KKg = Nutrient(fert, "k_pct");

                // When a zone was tested several times in one year, only the latest reading
                // counts.
                y.SoilPh = Last(g.Select(x => x.m), MeasurementKinds.SoilTest, "ph");
                y.SoilEc = Last(g.Select(x => x.m), MeasurementKinds.SoilTest, "ec_ds_m");
                y.WaterEc = Last(g.Select(x => x.m), MeasurementKinds.WaterTest, "ec_ds_m");
                y.LeafN = Last(g.Select(x => x.m), MeasurementKinds.LeafTest, "n_pct");
                result.Add(y);
            }
            // Newest year first. Within a year the zone-less row sorts before named zones.
            return result.OrderByDescending(y => y.Year).ThenBy(y => y.ZoneId).ToList();
        }

        /// <summary>Measuring more trees than one must count for more.</summary>
        private static double Weight(FarmMeasurement m) =>
            Math.Max(1, m.Value("trees_measured") ?? 1);

        /// <summary>A tree-size value averaged over its entries, weighted by the trees each measured.</summary>
        private static double? Average(List<FarmMeasurement> trees, string key)
        {
            var rows = trees.Where(m => m.Value(key) != null).ToList();
            if (rows.Count == 0) return null;
            // Only entries carrying this key are weighed. For example, 2 m over 10 trees plus 3 m
            // over 1 tree gives 23 / 11 ≈ 2.09 m.
            return rows.Sum(m => m.Value(key) * Weight(m)) / rows.Sum(Weight);
        }

        private static double? Nutrient(List<FarmMeasurement> fert, string key)
        {
            // Entries lacking either the quantity or this nutrient's share add nothing.
            var rows = fert.Where(m => m.Value(key) != null && m.Value("quantity_kg") != null).ToList();
            if (rows.Count == 0) return null;
            // Shares are percentages, so 50 kg at 20 % N gives 10 kg of N.
            return rows.Sum(m => m.Value("quantity_kg") * m.Value(key) / 100.0);
        }

        /// <summary>
        /// Null when the group holds no such reading.
        /// </summary>
        private static double? Last(IEnumerable<FarmMeasurement> list, string kind, string key) =>
            list.Where(m => m.Kind == kind && m.Value(key) != null).Select(m => m.Value(key)).LastOrDefault();
    }
}
