using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Reads each year against the plan.</summary>
    public static partial class YearReviews
    {
        // The difference from the plan, in percent, past which a measured size is flagged.
        public const double SizeWarnPct = 15;

        // The difference past which it is flagged as high.
        public const double SizeHighPct = 30;

        // Water and nitrogen given against the need, in percent, outside which a year is flagged.
        public const double LowPct = 70, VeryLowPct = 50, HighPct = 130;

        // A rise in salinity since last year, in percent and in dS/m, that is flagged.
        public const double SaltRisePct = 20, SaltRiseDsM = 0.50;

        /// <summary>
        /// Averages one size over the trees that already stood in the reviewed year. Offset is that
        /// year minus the current one, so a tree planted 3 years ago is 1 year old at offset -2.
        /// Trees of an unknown species or not yet planted are left out, and with none left the
        /// result is null rather than 0.
        /// </summary>
        public static double? PlanSize(IEnumerable<ProjectPlant> plants,
            Func<string, PlantSpeciesData> species, double offset, Func<GrowthState, double> size)
        {
            var sizes = plants
                .Select(x => (X: x, Sp: species(x.SpeciesId)))
                .Where(t => t.Sp != null && t.X.PlantedYearsAgo + offset >= 0)
                .Select(t => size(GrowthModel.Compute(t.Sp, t.X.PlantedYearsAgo + offset)))
                .ToList();
            return sizes.Count > 0 ? sizes.Average() : (double?)null;
        }

        public static List<PlanYearZone> PlanRows(WelroViaProject p, Func<string, PlantSpeciesData> species,
            int year, int thisYear, IDictionary<string, ZoneNeeds> needs)
        {
            // Zero for the current year, negative for a past one.
            int offset = year - thisYear;
            // Build filters the trees the same way, so the plan and the tree counts cover the same
            // trees.
            var trees = p.Plants.Where(x => x.Status != "remove" && x.AreaBoundary == null).ToList();
            var byZone = trees.ToLookup(x => MeasuredData.ZoneOf(x, p.Zones) ?? "");
            // Zones that appear only in the needs still get a row.
            var ids = p.Zones.Select(z => z.Id).Concat(needs?.Keys ?? Enumerable.Empty<string>()).Distinct();
            // The empty id stands for the whole farm and comes last. Distinct keeps a single farm
            // row when the needs already hold an empty key.
            return ids.Append("").Distinct().Select(id =>
            {
                // The farm row averages all the trees, zoned or not.
                var ts = id.Length == 0 ? trees : byZone[id].ToList();
                ZoneNeeds n = null;
                needs?.TryGetValue(id, out n);
                return new PlanYearZone
                {
                    Year = year,
                    ZoneId = id.Length == 0 ? null : id,
                    HeightM = PlanSize(ts, species, offset, MeasuredData.TreeHeightM),
                    CrownM = PlanSize(ts, species, offset, s => s.FoliageWidthM),
                    WaterM3 = id.Length == 0 ? Total(needs, x => x.WaterM3) : n?.WaterM3,
                    NKg = id.Length == 0 ? Total(needs, x => x.NKg) : n?.NKg,
                    YieldKg = id.Length == 0 ? Total(needs, x => x.YieldKg) : n?.YieldKg,
                };
            }).ToList();
        }

        /// <summary>
        /// Null when no entry has the figure, so a missing figure is not shown as 0.
        /// </summary>
        private static double? Total(IDictionary<string, ZoneNeeds> needs, Func<ZoneNeeds, double?> get)
        {
            var v = (needs?.Values ?? Enumerable.Empty<ZoneNeeds>()).Select(get).Where(x => x.HasValue).ToList();
            return v.Count > 0 ? v.Sum() : (double?)null;
        }

        /// <summary>
        /// The zone rows come first and the whole farm is added last. Flags takes the last row as
        /// the farm.
        /// </summary>
        public static YearReview Build(WelroViaProject p, Func<string, PlantSpeciesData> species,
            int year, DateTime today, IDictionary<string, ZoneNeeds> actual,
            IDictionary<string, ZoneNeeds> planNow, string appVersion)
        {
            var b = p.Management ?? new ManagementData();

            var fromBaseline = b.Baseline?.Rows.Where(r => r.Year == year).ToList();
            bool hasBaseline = fromBaseline != null && fromBaseline.Count > 0;
            // A saved plan for the year wins. Without one, the plan is computed from today's
            // project, and the review records which was used.
            var plan = hasBaseline ? fromBaseline : PlanRows(p, species, year, today.Year, planNow);

            var measured = MeasurementTrends.ByYear(MeasurementTrends.All(b)).Where(y => y.Year == year).ToList();

            // The zone each tree stands in.
            var trees = p.Plants.Where(x => x.Status != "remove" && x.AreaBoundary == null).ToList();
            // Plant ids must be unique here, or ToDictionary throws. A tree outside every zone
            // maps to null.
            var zoneOfPlant = trees.ToDictionary(x => x.Id, x => MeasuredData.ZoneOf(x, p.Zones));

            // The harvests of that year, weighed in kg. A harvest without a zone goes to the zone of its tree.
            var harvests = (p.Production?.Harvests ?? new List<Production.HarvestRecord>())
                .Where(h => ManagementDates.Parse(h.Date) is DateTime d && d.Year == year
                            && string.Equals(h.Unit ?? "kg", "kg", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A harvest whose tree is not in the list, because it is removed, an area planting or
            // unknown, gets no zone and counts only in the farm total. Harvests whose date does
            // not parse, or in a unit other than kg, were dropped above. A missing unit counts as
            // kg.
            string ZoneOf(Production.HarvestRecord h) => string.IsNullOrEmpty(h.ZoneId)
                ? (h.InstanceId.HasValue && zoneOfPlant.TryGetValue(h.InstanceId.Value, out var z) ? z : null)
                : h.ZoneId;

            // Null when no measured row of the year has the figure.
            double? Sum(Func<MeasureYear, double?> get)
            {
                var v = measured.Select(get).Where(x => x.HasValue).ToList();
                return v.Count > 0 ? v.Sum() : (double?)null;
            }

            var review = new YearReview
            {
                Year = year,
                SavedOn = ManagementDates.Of(today),
                AppVersion = appVersion,
                PlanFromBaseline = hasBaseline,
                BaselineVersion = hasBaseline ? b.Baseline.AppVersion : null,
            };

            foreach (var z in p.Zones)
            {
                var m = measured.FirstOrDefault(y => y.ZoneId == z.Id);
                var r = plan.FirstOrDefault(x => x.ZoneId == z.Id);
                ZoneNeeds n = null;
                actual?.TryGetValue(z.Id, out n);
                var hs = harvests.Where(h => ZoneOf(h) == z.Id).ToList();

                var zone = new ZoneReview
                {
                    ZoneId = z.Id,
                    Name = z.Name ?? z.Id,
                    Trees = trees.Count(x => zoneOfPlant[x.Id] == z.Id),
                    WaterNeedM3 = n?.WaterM3,
                    NNeedKg = n?.NKg,
                    ForecastYieldKg = n?.YieldKg,
                    HarvestKg = hs.Count > 0 ? (double?)hs.Sum(h => h.Quantity) : null,
                };
                // Fill must run before the factor, which reads the measured and planned crowns
                // that Fill sets.
                Fill(zone, m, r);

                // What those trees will give with the canopy they show. Without
                // a measured crown there is no factor, so the forecast stands.
                double factor = YearReviews.CanopyYieldFactor(zone.MeasuredCrownM, zone.PlanCrownM);
                // With a crown of 3 m against 4 m planned, 0.75² = 0.5625, so 1,000 kg becomes
                // 562.5 kg. A null forecast stays null.
                zone.ForecastYieldKg = zone.ForecastYieldKg * factor;
                review.Zones.Add(zone);
            }

            // The whole farm, under its own header.
            var farmMeasured = measured.FirstOrDefault(y => y.ZoneId == null);
            var farmPlan = plan.FirstOrDefault(r => r.ZoneId == null);
            // This runs before the farm row is added, so review.Zones holds only the zones here.
            // The farm forecast adds the zones' canopy-adjusted forecasts and the yield under the
            // empty key. It is null only when no zone has a forecast and there is no empty key.
            review.Zones.Add(Fill(new ZoneReview
            {
                Name = "Whole farm",
                Trees = trees.Count,
                WaterNeedM3 = Total(actual, x => x.WaterM3),
                NNeedKg = Total(actual, x => x.NKg),
                ForecastYieldKg = review.Zones.Any(z => z.ForecastYieldKg.HasValue)
                    || (actual != null && actual.ContainsKey(""))
                        ? review.Zones.Sum(z => z.ForecastYieldKg ?? 0)
                          + (actual != null && actual.TryGetValue("", out var all) ? all.YieldKg ?? 0 : 0)
                        : (double?)null,
                HarvestKg = harvests.Count > 0 ? (double?)harvests.Sum(h => h.Quantity) : null,
            }, farmMeasured, farmPlan));

            // The farm gets what all the measurements of the year recorded.
            var farm = review.Zones.Last();
            // This must come after Fill. It replaces the farm row's own measured figures with the
            // total over every measured row of the year.
            farm.WaterGivenM3 = Sum(y => y.WaterM3);
            farm.NGivenKg = Sum(y => y.NKg);

            // A product in the spray diary that is not counted as a nutrient is noted instead.
            foreach (var id in MeasurementTrends.Uncounted(b, year))
                review.Notes.Add(new ReviewMessage
                {
                    Severity = "info",
                    Template = "{0} is in the spray diary but is not counted as nutrients: give its N, P and K in the Inventory, and it must be sold in kg.",
                    Args = { id }
                });
            return review;
        }

        /// Adds the weather the year went through, and the typical rain of the
        /// same months. Without it the water need is the norm, and a note says so.
        public static void SetWeather(YearReview review, Climate.YearWeather weather,
            Climate.ClimateDataset typical)
        {
            // Only the note is added, and the rain fields stay unset.
            if (weather == null || weather.Months.Count == 0)
            {
                review.Notes.Add(new ReviewMessage
                {
                    Severity = "info",
                    Template = "The water need uses a typical year: the real weather was not available."
                });
                return;
            }

            review.RealWeatherMonths = weather.Months.Count;
            review.RainMm = weather.RainMm;

            // Typical rain is summed only over the months with real weather: with 7 real months,
            // the same 7 typical ones. Without a dataset it is null.
            var known = weather.Months.Select(m => m.Month).ToList();
            review.TypicalRainMm = typical == null ? (double?)null
                : typical.Monthly.Where(m => known.Contains(m.Month)).Sum(m => m.RainfallMm);

            review.Notes.Add(new ReviewMessage
            {
                Severity = "info",
                Template = "The water need uses the real weather of {0} for {1} of 12 months, and a typical year for the rest. Rain in those months: {2}, against {3} in a typical year.",
                Args = { review.Year.ToString(CultureInfo.InvariantCulture),
                         weather.Months.Count.ToString(CultureInfo.InvariantCulture),
                         U(review.RainMm, "mm"), U(review.TypicalRainMm, "mm") }
            });
        }

        /// How much of its yield a zone keeps once its trees carry the canopy
        /// that was measured: the square of the measured crown against the
        /// planned one, kept between 0.1 and 1.2.
        public static double CanopyYieldFactor(double? measuredCrownM, double? planCrownM)
        {
            // Without both crowns, or with a plan of zero or less, the yield is left as it is.
            if (measuredCrownM == null || planCrownM == null || planCrownM.Value <= 0) return 1.0;
            double ratio = measuredCrownM.Value / planCrownM.Value;
            // The square follows the crown area. A ratio of 0.5 gives 0.25, 1.5 gives 2.25 and is
            // cut to 1.2, and 0.2 gives 0.04 and is raised to 0.1.
            return Math.Max(0.1, Math.Min(1.2, ratio * ratio));
        }

        /// <summary>
        /// Returns the same row so it can be filled inline.
        /// </summary>
        private static ZoneReview Fill(ZoneReview r, MeasureYear m, PlanYearZone plan)
        {
            r.PlanHeightM = plan?.HeightM;
            r.PlanCrownM = plan?.CrownM;

            // Even with no measurement that year, the plan for the year stays.
            r.PlanYieldKg = plan?.YieldKg;

            // Without a measurement the measured and given fields keep what they held.
            if (m != null)
            {
                r.MeasuredHeightM = m.HeightM;
                r.MeasuredCrownM = m.CrownWidthM;
                r.TreesMeasured = m.TreesMeasured;
                r.WaterGivenM3 = m.WaterM3;
                r.NGivenKg = m.NKg;

                r.SoilEc = m.SoilEc;
                r.SoilPh = m.SoilPh;
                r.WaterEc = m.WaterEc;
                r.LeafN = m.LeafN;
            }
            return r;
        }

        // --- What to check ---

        private static ReviewMessage Msg(string severity, string zone, string template, params string[] args)
            => new ReviewMessage { Severity = severity, Zone = zone, Template = template, Args = args.ToList() };
        /// <summary>
        /// Whole percent: 64.6 shows as 65.
        /// </summary>
        private static string Pct(double v) => v.ToString("0", CultureInfo.InvariantCulture);
        private static string U(double? v, string unit) => Units.Text(v, unit, "#,0.#");
        /// <summary>
        /// A null shows as 0.
        /// </summary>
        private static string N(double? v) => (v ?? 0).ToString("#,0.#", CultureInfo.InvariantCulture);

        /// <summary>Where a year missed the plan. Nothing is a diagnosis: a gap
        /// is something to look at, which the note already says.</summary>
        public static List<ReviewMessage> Flags(YearReview current, YearReview previous)
        {
            // The sort at the end is stable, so flags of equal severity keep the order they were
            // added in.
            var flags = new List<ReviewMessage>();
            if (current == null) return flags;

            // With zones the farm line is their total; without, it is the only line.
            bool hasZones = current.Zones.Count > 1;
            // The farm is the row Build adds last. More than one row means there are zones.
            var farm = current.Zones.Last();

            // The farm line is checked for a figure only when no zone has it and the farm does.
            bool OnlyFarm(Func<ZoneReview, double?> given) => hasZones
                && current.Zones.Where(l => l.ZoneId != null).All(m => given(m) == null) && given(farm) != null;

            foreach (var z in current.Zones)
            {
                bool isFarm = z.ZoneId == null;

                // A zone is reported on its own figure. The farm is reported on one only when no
                // zone has it, or when there are no zones.
                if (!isFarm)
                {
                    Size(flags, z, "Height", z.MeasuredHeightM, z.PlanHeightM);
                    Size(flags, z, "Crown width", z.MeasuredCrownM, z.PlanCrownM);
                }
                if (!isFarm || OnlyFarm(x => x.WaterGivenM3) || !hasZones) Given(flags, z, "Water given is {0}% of the need: {1} given, {2} needed.", z.WaterGivenM3, z.WaterNeedM3, "m³");
                if (!isFarm || OnlyFarm(x => x.NGivenKg) || !hasZones) Given(flags, z, "Nitrogen given is {0}% of the need: {1} given, {2} needed.", z.NGivenKg, z.NNeedKg, "kg");

                // What was picked against what the zone was planned to give.
                // The farm does not repeat what its zones already say.
                if (!isFarm || !hasZones || OnlyFarm(x => x.HarvestKg))
                    if (z.HarvestKg is { } hv && z.PlanYieldKg is { } pl && pl > 0)
                    {
                        // 600 kg picked of 1,000 planned is 60%, a warning. Below 50%, as with 450
                        // kg, it is high. A harvest above the plan is not flagged.
                        double pct = hv / pl * 100;
                        if (pct < LowPct)
                            flags.Add(Msg(pct < VeryLowPct ? "high" : "warn", z.Name,
                                "Harvest is {0}% of the plan: {1} picked, {2} planned.", Pct(pct),
                                U(z.HarvestKg, "kg"), U(z.PlanYieldKg, "kg")));
                    }

                // Matched by zone id, so the farm row, with its null id, meets last year's farm
                // row.
                var was = previous?.Zones.FirstOrDefault(x => x.ZoneId == z.ZoneId);
                if (was != null)
                {
                    Salt(flags, z, "Soil salinity rose from {0} to {1} dS/m since last year.", was.SoilEc, z.SoilEc);
                    Salt(flags, z, "Irrigation water salinity rose from {0} to {1} dS/m since last year.", was.WaterEc, z.WaterEc);

                    // An unchanged height counts as no growth. The farm row is skipped.
                    if (!isFarm && z.MeasuredHeightM is { } hn && was.MeasuredHeightM is { } ho && hn <= ho)
                        flags.Add(Msg("warn", z.Name,
                            "The trees did not grow since last year: {0}, now {1}.",
                            U(was.MeasuredHeightM, "m"), U(z.MeasuredHeightM, "m")));
                }
            }

            // The high ones first.
            return flags.OrderBy(f => f.Severity == "high" ? 0 : 1).ToList();
        }

        private static void Size(List<ReviewMessage> flags, ZoneReview z, string what, double? measured, double? plan)
        {
            // Against a plan of 4.0 m, 3.4 m is −15% and a warning, since the limit itself counts.
            // 2.8 m is −30% and high.
            if (measured == null || plan == null || plan.Value <= 0) return;
            double pct = (measured.Value - plan.Value) / plan.Value * 100;
            if (Math.Abs(pct) < SizeWarnPct) return;
            flags.Add(Msg(Math.Abs(pct) >= SizeHighPct ? "high" : "warn", z.Name,
                what + (pct < 0 ? " is {0}% below the plan: {1} measured, {2} planned."
                                : " is {0}% above the plan: {1} measured, {2} planned."),
                Pct(Math.Abs(pct)), U(measured, "m"), U(plan, "m")));
        }

        private static void Given(List<ReviewMessage> flags, ZoneReview z, string template,
            double? given, double? need, string unit)
        {
            if (given == null || need == null || need.Value <= 0) return;
            // 65% of the need is a warning, 45% is high, and 140% is a warning. Giving too much is
            // never high.
            double pct = given.Value / need.Value * 100;
            if (pct < LowPct || pct > HighPct)
                flags.Add(Msg(pct < VeryLowPct ? "high" : "warn", z.Name, template,
                    Pct(pct), U(given, unit), U(need, unit)));
        }

        private static void Salt(List<ReviewMessage> flags, ZoneReview z, string template,
            double? before, double? now)
        {
            // Both rises must be reached. 2.0 to 2.6 dS/m (0.6, 30%) is flagged, while 4.0 to 4.6
            // (0.6, 15%) and 0.5 to 0.9 (0.4) are not. A fall is never flagged.
            if (before == null || now == null) return;
            if (now - before < SaltRiseDsM) return;
            // The floor of 0.01 keeps a reading of 0 from dividing by zero.
            if ((now - before) / Math.Max(before.Value, 0.01) * 100 < SaltRisePct) return;
            flags.Add(Msg("warn", z.Name, template, N(before), N(now)));
        }

        /// The rows a zone report lays out: only those with a plan or a measurement.
        public static List<(string Name, double? Plan, double? Actual, string Unit)> Lines(ZoneReview z)
            => new List<(string Name, double? Plan, double? Actual, string Unit)>
            {
                ("Height", z.PlanHeightM, z.MeasuredHeightM, "m"),
                ("Crown width", z.PlanCrownM, z.MeasuredCrownM, "m"),
                ("Water given", z.WaterNeedM3, z.WaterGivenM3, "m³"),
                ("Nitrogen (N)", z.NNeedKg, z.NGivenKg, "kg"),
                ("Harvest", z.PlanYieldKg, z.HarvestKg, "kg"),
                ("Forecast from the measured trees", z.ForecastYieldKg, null, "kg"),
                ("Salinity (EC) of the soil", null, z.SoilEc, "dS/m"),
                ("Soil pH", null, z.SoilPh, null),
                ("Salinity (EC) of the water", null, z.WaterEc, "dS/m"),
                ("Nitrogen in the leaves", null, z.LeafN, "%"),
            }
            .Where(l => l.Plan != null || l.Actual != null)
            .ToList();
    }
}
