using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One area that is watered as one - a zone, or a feature the gardener set up on their own.
    /// Per month (index 0-11): irrigated m2 per plant, effective root m2, delivery as the share
    /// of every litre that reached the plants the zone would run with.
    /// </summary>
    public sealed class AdviceZone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Plants { get; set; }
        /// <summary>
        /// Each row holds three values for its month: zone litres per mm of ET0, the root m² that
        /// rain can reach, and gross litres per net litre. NeedM3 reads them in that order.
        /// </summary>
        public List<double[]> Months { get; set; } = new List<double[]>();

        /// <summary>The area itself, m2 (x, y), so the map can show where the water reaches.</summary>
        public List<double[]> Ring { get; set; }
    }

    /// <summary>
    /// An area that has had product in it and is still inside a withholding period - the
    /// farmer's name for leaving it alone. Nothing else is reduced for it.
    /// </summary>
    public sealed class SprayWait
    {
        public string Date { get; set; }
        public string Product { get; set; }
        public string Until { get; set; }
        public List<string> Zones { get; set; } = new List<string>();
    }

    /// <summary>
    /// What the engine thinks about the farm - built from the project (and, when it has been
    /// pulled, a cloud), saved as one file, and the only thing the plan and the app read.
    /// </summary>
    public sealed class FarmAdvice
    {
        public string ComputedOn { get; set; }
        public double? FrostC { get; set; }
        public double? HeatC { get; set; }

        /// <summary>
        /// The year the month averages are built from - set the day a look-alike site is pulled
        /// in, because rain and heat are read from that place that year.
        /// </summary>
        public int? ReviewYear { get; set; }

        public List<string> Crops { get; set; } = new List<string>();

        public Dictionary<string, bool> Uses { get; set; }
        public List<SprayWait> SprayWaits { get; set; } = new List<SprayWait>();

        /// <summary>kg per crop, so the fertiliser comparison knows what the rows are measured per.</summary>
        public Dictionary<string, double> HarvestKg { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// What the place has shown this year itself (<see cref="MeasuredWeather"/>), so the plan can
        /// say where it stands on those same days. Null until a cloud has watched.
        /// </summary>
        public MeasuredWeather Measured { get; set; }
        public List<ReviewMessage> ReviewFlags { get; set; } = new List<ReviewMessage>();
        public List<AdviceZone> Zones { get; set; } = new List<AdviceZone>();
    }

    public static class FarmAdviceBuilder
    {
        /// <summary>
        /// Fraction of the rainfall that actually becomes available to the crop - what runs off a
        /// bare, hot surface or is lost where the water is not held does not count.
        /// </summary>
        public const double RainFraction = 0.8;

        /// <summary>
        /// The 52 weeks the model prints, folded into twelve calendar months and then into one
        /// plant's requirement with the zone's recorded picture for that month. A week belongs to
        /// the month <paramref name="monthOfWeek"/> says; each week counts once, at the zone it
        /// falls in.
        /// </summary>
        public static List<AdviceZone> Zones(
            IReadOnlyList<WeeklyWaterNeedResult> year,
            Func<int, int> monthOfWeek,
            Func<int, string> zoneOf,
            ISet<int> rainCovered)
        {
            var zones = new Dictionary<string, AdviceZone>(StringComparer.Ordinal);
            // sum per zone, per month
            var sums = new Dictionary<string, double[][]>(StringComparer.Ordinal);
            var weeksPerMonth = new int[12];
            foreach (WeeklyWaterNeedResult week in year)
            {
                // monthOfWeek must return 1-12. The index is taken before the ET0 check, and any
                // other value fails on the array.
                int m = monthOfWeek(week.WeekIndex) - 1;
                if (week.Et0Mm <= 0) continue;   // frost / no growth that week says nothing
                weeksPerMonth[m]++;
                foreach (WaterNeedResult plant in week.PerInstance)
                {
                    // Plants with no zone are all gathered under the empty id.
                    string zone = zoneOf(plant.InstanceId) ?? string.Empty;
                    if (!sums.TryGetValue(zone, out double[][] acc))
                    {
                        acc = Enumerable.Range(0, 12).Select(_ => new double[4]).ToArray();
                        sums[zone] = acc;
                        zones[zone] = new AdviceZone { Id = zone };
                    }
                    double share = WaterNeedAnalyzer.DeliveryShare(plant.EfficiencyUsed, plant.LeachingRequirementFraction);
                    // Dividing by the week's ET0 makes weeks of different weather comparable. For
                    // example, 40 L in a 20 mm week is 2 L per mm, and NeedM3 multiplies it back
                    // by the month's ET0.
                    acc[m][0] += plant.GrossEtcLiters / week.Et0Mm;
                    // Plants in a rain-covered set get no root area, so rain earns them nothing in
                    // NeedM3.
                    if (rainCovered == null || !rainCovered.Contains(plant.InstanceId))
                        acc[m][1] += plant.EffectiveRootAreaM2;
                    acc[m][2] += plant.GrossEtcLiters / share;           // delivery: net litres needed per litre that reached the plants
                    acc[m][3] += plant.GrossEtcLiters;
                }
            }

            foreach (var kv in sums)
            {
                AdviceZone z = zones[kv.Key];
                // Plants are counted from the first week's list only.
                z.Plants = year.Count > 0 ? year[0].PerInstance.Count(p => (zoneOf(p.InstanceId) ?? string.Empty) == kv.Key) : 0;
                for (int m = 0; m < 12; m++)
                {
                    double[] acc = kv.Value[m];
                    // Months with no growing week divide by one, so their row comes out as zeros
                    // rather than NaN.
                    int weeks = Math.Max(1, weeksPerMonth[m]);
                    z.Months.Add(new[]
                    {
                        Math.Round(acc[0] / weeks, 2),
                        Math.Round(acc[1] / weeks, 1),
                        acc[3] > 0 ? Math.Round(acc[2] / acc[3], 4) : 1.0,
                    });
                }
            }
            // Zones come out in the order their first plant was met.
            return zones.Values.ToList();
        }

        /// <summary>
        /// Days still to wait per area, from the treatments we kept - nothing withdrawn, or a
        /// withdrawal already over, is not a rule.
        /// </summary>
        public static List<SprayWait> Waits(ManagementData data, DateTime today)
        {
            var waits = new List<SprayWait>();
            foreach (Treatment t in data.Treatments)
            {
                DateTime? day = ManagementDates.Parse(t.Date);
                if (day == null) continue;
                foreach (TreatmentProduct p in t.Products)
                {
                    InventoryItem item = data.Item(p.ItemId);
                    // Products without a positive withholding period set no wait.
                    if (item == null || item.PhiDays == null || item.PhiDays <= 0) continue;
                    DateTime clears = day.Value.AddDays(item.PhiDays.Value);
                    // A period ending today or earlier is over.
                    if (clears <= today) continue;
                    // There is one wait per product, so a treatment with two products gives two
                    // entries. The zone ids are copied.
                    waits.Add(new SprayWait { Date = t.Date, Product = item.Name, Until = ManagementDates.Of(clears), Zones = t.ZoneIds.ToList() });
                }
            }
            return waits;
        }

        /// <summary>
        /// Net m3 one area needs this month, straight from the row.
        /// </summary>
        public static double NeedM3(AdviceZone zone, int month, double et0Mm, double rainMm)
        {
            // The month is 1-12 and indexes a row built by Zones.
            double[] row = zone.Months[month - 1];
            // Example: a row of 5 L/mm, 10 m² and 1.25, with 100 mm ET0 and 25 mm rain, gives 500
            // − 0.8·10·25 = 300 L, then 375 L, which is 0.375 m³. A rain surplus counts as zero
            // and is not carried over.
            double leftover = Math.Max(0, row[0] * et0Mm - RainFraction * row[1] * rainMm);
            return leftover * row[2] / 1000.0;
        }
    }
}
