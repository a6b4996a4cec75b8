using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>One planted field's share of a project year: the multipliers' result.</summary>
    public sealed class CropFieldYear
    {
        public ProjectCrop Field { get; set; }

        public CropProfile Crop { get; set; }

        /// <summary>
        /// A blank field name falls back to the crop's name.
        /// </summary>
        public string Name => string.IsNullOrWhiteSpace(Field?.Name) ? Crop?.Name : Field.Name;

        public string ZoneId { get; set; }

        public double AreaM2 { get; set; }

        public string Irrigation { get; set; }

        public CropSeasonResult Season { get; set; }

        /// <summary>
        /// The monthly arrays are indexed month − 1, for the displayed calendar year only.
        /// </summary>
        public double[] GrossM3ByMonth { get; } = new double[12];

        public double[] EtcMmByMonth { get; } = new double[12];

        public double[] EffectiveRainMmByMonth { get; } = new double[12];

        public double[] NApplyKgByMonth { get; } = new double[12];

        public double GrossM3 => GrossM3ByMonth.Sum();

        public double YieldT { get; set; }

        public double NRemovedKg { get; set; }

        public double P2O5RemovedKg { get; set; }

        public double K2ORemovedKg { get; set; }

        /// <summary>Product bought in: the removed nutrient over the recovery fraction.</summary>
        public double NApplyKg { get; set; }

        public double P2O5ApplyKg { get; set; }

        public double K2OApplyKg { get; set; }

        /// <summary>Labour hours this field takes in each month of the year.</summary>
        public double[] LabourHoursByMonth { get; } = new double[12];

        public double[] MachineHoursByMonth { get; } = new double[12];

        public double LabourHours => LabourHoursByMonth.Sum();

        public double MachineHours => MachineHoursByMonth.Sum();

        /// <summary>Hectares sown in the displayed year.</summary>
        public double SownHa { get; set; }

        /// <summary>
        /// Stays 1 unless a season sown in the displayed year sets it.
        /// </summary>
        public int SownMonth { get; set; } = 1;

        public double RootZoneEce { get; set; }

        public double SaltFactor { get; set; } = 1;

        public double WaterFactor { get; set; } = 1;

        /// <summary>
        /// Follows the one season chosen for display, not every season that contributed water.
        /// </summary>
        public bool Irrigated => Season != null && Season.Efficiency > 0;

        public List<string> Notes { get; } = new List<string>();

        /// <summary>Litres this field pumps in a week of the year, from the monthly figures.</summary>
        public double LitersInWeek(int week, int year)
        {
            // Week 0 starts on 1 January. Days that spill into the next year are dropped, and
            // weeks 0 to 51 cover only the first 364 days.
            var start = new DateTime(year, 1, 1).AddDays(week * 7);
            double total = 0;
            for (int i = 0; i < 7; i++)
            {
                var d = start.AddDays(i);
                if (d.Year != year)
                {
                    break;
                }

                // Monthly m³ is spread evenly over the month's days: 31 m³ in a 31-day month is
                // 1000 litres a day.
                total += GrossM3ByMonth[d.Month - 1] * 1000 / DateTime.DaysInMonth(year, d.Month);
            }

            return total;
        }
    }

    /// <summary>
    /// Runs every crop field of a project year against its site — the bridge from the zones and
    /// the climate file to the management year. Nutrient removal is what the harvest carries off,
    /// divided by the fraction of the product that reaches the crop (N 0.6, P2O5 0.4, K2O 0.75)
    /// to get the nutrient to buy. Labour and machine hours are spread over the season's months.
    /// </summary>
    public static class CropSiteAnalysis
    {
        // Fraction of the applied nutrient that the crop recovers.
        public const double NRecovery = 0.6;

        /// <summary>
        /// Removed ÷ recovery gives the product to buy: 30 kg of N removed means 50 kg applied.
        /// </summary>
        public const double PRecovery = 0.4;

        public const double KRecovery = 0.75;

        /// <summary>
        /// Every field of a project, in the zone and year they are in. It runs with nothing but
        /// the field and its climate, and uses the zone's soil and water where they are known.
        /// </summary>
        public static List<CropFieldYear> ForYear(
            IEnumerable<ProjectCrop> fields,
            Func<string, SiteZone> zoneOf,
            IReadOnlyList<Climate.MonthlyClimate> climate,
            int year,
            bool southernHemisphere = false)
        {
            var result = new List<CropFieldYear>();
            // Null fields or fewer than twelve climate rows give an empty list, not an error.
            if (fields == null || climate == null || climate.Count < 12)
            {
                return result;
            }

            // A calendar month with no climate row reads zero ET0 and zero rain.
            var et0 = Enumerable.Range(1, 12)
                .Select(m => climate.FirstOrDefault(x => x.Month == m)?.Et0MmPerDay ?? 0).ToArray();
            var rain = Enumerable.Range(1, 12)
                .Select(m => climate.FirstOrDefault(x => x.Month == m)?.RainfallMm ?? 0).ToArray();

            foreach (var f in fields)
            {
                var crop = CropCatalog.Get(f?.CropId);
                // Fields with no catalogue crop or with fewer than three boundary points are
                // skipped without a note.
                if (crop == null || f.Boundary == null || f.Boundary.Count < 3)
                {
                    continue;
                }

                var zone = f.ZoneId == null ? null : zoneOf?.Invoke(f.ZoneId);
                // Each boundary entry gives x at index 0 and y at index 1, in metres, so the area
                // comes out in m².
                double area = PolygonGeometry.AbsoluteArea(
                    f.Boundary.Select(b => new PointXY(b[0], b[1])).ToList());

                var input = new CropInput
                {
                    Crop = crop,
                    AreaM2 = area,
                    SowingMonth = f.SowingMonth,
                    SowingDay = f.SowingDay,
                    RowSpacingM = f.RowSpacingM,
                    InRowSpacingM = f.InRowSpacingM,
                    Irrigation = f.Irrigation,
                    YieldTPerHa = f.YieldTPerHa,
                    SoilEce = zone?.Soil?.SalinityEceDsPerM,
                    WaterEc = zone?.Water?.ElectricalConductivityDsPerM > 0
                        ? (double?)zone.Water.ElectricalConductivityDsPerM : null,
                    SouthernHemisphere = southernHemisphere,
                };

                var k = new CropFieldYear { Field = f, Crop = crop, ZoneId = f.ZoneId, AreaM2 = area, Irrigation = f.Irrigation };

                // An annual's season may run into the next year, so a displayed year also
                // includes the tail of the season sown in the year before.
                var seasons = crop.Kind == CropKind.Perennial
                    ? new List<CropSeasonResult> { CropModel.Season(input, et0, rain, year) }
                    : new List<CropSeasonResult>
                    {
                        CropModel.Season(input, et0, rain, year - 1),
                        CropModel.Season(input, et0, rain, year),
                    };

                // Months shown are the displayed calendar year's, wherever the season began.
                foreach (var s in seasons)
                {
                    // Months outside the displayed year are dropped. Where two seasons share a
                    // month their water adds up.
                    foreach (var m in s.Months.Where(m => m.Year == year))
                    {
                        k.GrossM3ByMonth[m.Month - 1] += m.GrossM3;
                        k.EtcMmByMonth[m.Month - 1] += m.EtcMm;
                        k.EffectiveRainMmByMonth[m.Month - 1] += m.EffectiveRainMm;
                    }
                }

                // Harvest is counted in the season that ended in that year.
                var ended = seasons.Where(s => s.Harvest.Year == year).ToList();
                // Salt, water factor and notes come from the season harvested this year. If none
                // was harvested this year, they come from this year's sowing.
                k.Season = ended.LastOrDefault() ?? seasons.Last();
                // A season sown this year but harvested next year adds water and hours, but no
                // yield or nutrient removal.
                k.YieldT = ended.Sum(s => s.YieldT);
                k.NRemovedKg = ended.Sum(s => s.NitrogenKg);
                k.P2O5RemovedKg = ended.Sum(s => s.PhosphateKg);
                k.K2ORemovedKg = ended.Sum(s => s.PotashKg);
                k.NApplyKg = k.NRemovedKg / NRecovery;
                k.P2O5ApplyKg = k.P2O5RemovedKg / PRecovery;
                k.K2OApplyKg = k.K2ORemovedKg / KRecovery;
                k.RootZoneEce = k.Season.RootZoneEce;
                k.SaltFactor = k.Season.SaltFactor;
                k.WaterFactor = k.Season.WaterFactor;
                k.Notes.AddRange(k.Season.Notes);

                // Nitrogen is spread over the months the crop takes it up.
                foreach (var s in ended)
                {
                    // Only harvested seasons get nitrogen, and days before 1 January are dropped.
                    // The monthly total can therefore fall short of NApplyKg.
                    SplitNitrogen(crop, s, s.NitrogenKg / NRecovery, k.NApplyKgByMonth, year);
                }

                var p = CropEconomics.For(crop);
                double ha = area / 10000;
                foreach (var s in seasons)
                {
                    CropEconomics.Spread(crop, s, (f.LabourHoursPerHa ?? p.LabourHoursPerHa) * ha,
                        0.2, p.HarvestShare, k.LabourHoursByMonth, year);
                    CropEconomics.Spread(crop, s, p.MachineHoursPerHa * ha,
                        0.3, 0.3, k.MachineHoursByMonth, year);

                    // An annual counts as sown only in the year its season starts. When more than
                    // one qualifies, the last season wins.
                    if (crop.Kind != CropKind.Perennial && s.Sowing.Year != year)
                    {
                        continue;
                    }

                    // The field counts as sown in the year its season starts; a perennial every year.
                    k.SownHa = ha;
                    k.SownMonth = s.Sowing.Month;
                }

                result.Add(k);
            }

            return result;
        }

        /// <summary>
        /// The nitrogen the crop takes is spread over its season rather than paid up front:
        /// a quarter at sowing, 45 percent through development and 30 percent through
        /// mid-season. Perennials and crops without stage data are split by Kc × days of
        /// each month.
        /// </summary>
        private static void SplitNitrogen(
            CropProfile crop, CropSeasonResult s, double nKg, double[] byMonth, int year)
        {
            void Add(DateTime d, double kg)
            {
                if (d.Year == year)
                {
                    byMonth[d.Month - 1] += kg;
                }
            }

            if (nKg <= 0)
            {
                return;
            }

            // The fallback also covers stage arrays too short for the three stages used below.
            if (crop.Kind == CropKind.Perennial || crop.StageDays == null || crop.StageDays.Length < 3)
            {
                // Since Kc holds the month's average, Kc × Days is the month's summed daily Kc. A
                // zero sum adds nothing.
                double wSum = s.Months.Sum(m => m.Kc * m.Days);
                foreach (var m in s.Months)
                {
                    if (m.Year == year && wSum > 0)
                    {
                        byMonth[m.Month - 1] += nKg * m.Kc * m.Days / wSum;
                    }
                }

                return;
            }

            int[] st = crop.StageDays;
            // The shares 0.25, 0.45 and 0.30 add up to the whole nKg, before the year filter in
            // Add.
            Add(s.Sowing, nKg * 0.25);

            // mid is the first day after the initial stage. The 45 percent is spread evenly from
            // there over st[1] days: 100 kg over 30 days is 1.5 kg a day.
            var mid = s.Sowing.AddDays(st[0]);
            // A zero-length stage puts its whole share on one day instead of dividing by zero.
            int midDays = Math.Max(1, st[1]);
            for (int i = 0; i < midDays; i++)
            {
                Add(mid.AddDays(i), nKg * 0.45 / midDays);
            }

            // late starts where development ends, and the 30 percent covers st[2] days.
            var late = mid.AddDays(midDays);
            int lateDays = Math.Max(1, st[2]);
            for (int i = 0; i < lateDays; i++)
            {
                Add(late.AddDays(i), nKg * 0.30 / lateDays);
            }
        }

        /// <summary>
        /// Litres the selected fields pump in each week of the year.
        /// </summary>
        public static double[] WeeklyLiters(IEnumerable<CropFieldYear> fields, int year)
        {
            var l = new double[52];
            // Null fields give 52 zero weeks.
            foreach (var f in fields ?? Enumerable.Empty<CropFieldYear>())
            {
                for (int w = 0; w < 52; w++)
                {
                    l[w] += f.LitersInWeek(w, year);
                }
            }

            return l;
        }
    }
}
