using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// The tree wind-risk model, ENGINE.md docs/models/trees/wind-risk.md.
    ///
    /// For every tree × month × wind sector: the critical crown wind speed caw
    /// (overturning against the root plate, or trunk breakage), corrected for
    /// the shelter the site model delivers from every other tree, then converted
    /// to a 10-minute crown wind with the site terrain factor. Where that speed
    /// is reached by the long-term wind-speed distribution, for how many hours
    /// per year — together with the design-wind ratio and the hours figures —
    /// sets the class.
    /// </summary>
    public static class WindRiskAnalyzer
    {
        // Green-wood defaults when the library's wood mechanics lack a value.
        public const double DefaultMorMpa = 35;
        public const double DefaultDensity = 800;
        public const double DefaultDrag = 0.3;
        /// <summary>
        /// A negative Vogel exponent models a crown streamlining as the wind rises, so drag grows
        /// more slowly than u².
        /// </summary>
        public const double DefaultVogel = -0.2;

        /// <summary>Coefficient of overturning by root form.</summary>
        public static double DefaultCreg(string rootingType) =>
            (rootingType ?? "heart").ToLowerInvariant() switch { "tap" => 170, "plate" => 110, _ => 140 };

        /// <summary>Soil factor on Creg: waterlogging and a thin rootable zone are overturning-risky.</summary>
        public static (double Factor, string Basis) SoilFactor(SoilProfile soil)
        {
            // With no soil profile the factor is neutral and no basis text is given.
            if (soil == null) return (1.0, null);
            double factor = 1.0;
            var parts = new List<string>();
            switch (Roots.SoilDrainage.Normalize(soil.Drainage))
            {
                case "waterlogged": factor *= 0.6; parts.Add("waterlogged soil"); break;
                case "poor": factor *= 0.75; parts.Add("poorly drained soil"); break;
                case "moderate": factor *= 0.9; parts.Add("moderately drained soil"); break;
                case "good":
                    // The free-draining bonus applies only when the depth is unknown or at least
                    // 1.5 m.
                    if (!soil.UsableDepthM.HasValue || soil.UsableDepthM >= 1.5)
                    {
                        factor *= 1.10;
                        parts.Add("free-draining deep soil");
                    }
                    break;
            }

            // Shallow depth: a small usable zone holds the plate poorly.
            if (soil.UsableDepthM.HasValue)
            {
                // Depth factors multiply with the drainage factor above.
                if (soil.UsableDepthM < 0.5)
                {
                    factor *= 0.7;
                    parts.Add($"roots limited to {soil.UsableDepthM:0.##} m");
                }
                else if (soil.UsableDepthM < 1.0)
                {
                    factor *= 0.85;
                    parts.Add($"roots limited to {soil.UsableDepthM:0.##} m");
                }
            }

            return (factor, parts.Count == 0 ? null : string.Join(", ", parts));
        }

        public static ResolvedWindData Resolve(PlantSpeciesData species, GrowthState state)
        {
            var wd = species?.Wind ?? new WindData();
            var r = new ResolvedWindData();
            // A zero or negative foliage density is read as 0.5, which gives a leaf-on porosity of
            // 0.5.
            double foliage = state.FoliageDensity > 0 ? state.FoliageDensity : 0.5;

            // Porosity leaf on: the library value when given, else derived from
            // the grown foliage density, clamped so a tree never reads as a
            // wall (porosity ≥ 10%) or pure air (≤ 90%).
            r.Porosity = wd.PorosityLeafOnPercent.HasValue
                ? wd.PorosityLeafOnPercent.Value / 100.0
                : Clamp(1.0 - foliage, 0.1, 0.9);
            // Only a dormant factor strictly between 0 and 1 is accepted; anything else falls back
            // to 0.2.
            double dormantDensity = species != null && species.DormantFoliageFactor > 0 && species.DormantFoliageFactor < 1
                ? species.DormantFoliageFactor : 0.2;
            // When leaf-off porosity is derived, it is never lower than leaf-on porosity. For
            // example, foliage 0.6 with dormant factor 0.2 gives 1 - 0.12 = 0.88.
            r.PorosityLeafOff = wd.PorosityLeafOffPercent.HasValue
                ? wd.PorosityLeafOffPercent.Value / 100.0
                : Math.Max(r.Porosity, Clamp(1.0 - foliage * dormantDensity, 0.1, 0.95));
            var months = wd.LeafOffMonths is { Count: > 0 } ? wd.LeafOffMonths : species?.DormantMonths;
            // Months outside 1..12 are dropped, so they never match the 1-based month loop.
            r.LeafOffMonths = new HashSet<int>((months ?? new List<int>()).Where(m => m >= 1 && m <= 12));

            r.RootingType = string.IsNullOrWhiteSpace(wd.RootingType)
                ? RootingFromRootType(species?.Root?.Type)
                : wd.RootingType.Trim().ToLowerInvariant();

            if (wd.HasMechanics)
            {
                r.MorPa = (wd.GreenWoodMorMpa ?? DefaultMorMpa) * 1e6;
                r.Density = wd.GreenWoodDensity ?? DefaultDensity;
                r.DragCoefficient = wd.DragCoefficient ?? DefaultDrag;
                r.Vogel = wd.VogelExponent ?? DefaultVogel;
                r.Creg = wd.OverturningCoefficient ?? DefaultCreg(r.RootingType);
                if (wd.GreenWoodMorMpa == null) r.Missing.Add("green-wood strength (MOR)");
                if (wd.GreenWoodDensity == null) r.Missing.Add("green-wood density");
                if (wd.DragCoefficient == null) r.Missing.Add("drag coefficient");
                if (wd.VogelExponent == null) r.Missing.Add("Vogel exponent");
                if (wd.OverturningCoefficient == null) r.Missing.Add("overturning coefficient");
                // The mode is "full" only when all five mechanics values come from the library.
                r.Mode = r.Missing.Count == 0 ? "full" : "defaults";
            }
            else
            {
                r.Mode = "simple";
                if (wd.ToleranceClass is >= 1 and <= 5)
                {
                    r.SimpleCrownCws = ClassCws[wd.ToleranceClass.Value - 1];
                    r.SimpleBasis = $"wind tolerance class {wd.ToleranceClass.Value}";
                }
                else if (species is { MaxWindSpeedResistanceKmh: > 0 })
                {
                    // km/h to m/s; for example, 90 km/h is 25 m/s.
                    r.SimpleCrownCws = species.MaxWindSpeedResistanceKmh / 3.6;
                    r.SimpleBasis = $"library maximum wind resistance {species.MaxWindSpeedResistanceKmh:0} km/h";
                    r.Missing.Add("wind tolerance class");
                }
                else
                {
                    // Index 2 is class 3, which is 25 m/s.
                    r.SimpleCrownCws = ClassCws[2]; // class 3
                    r.SimpleBasis = "default class 3";
                    r.Missing.Add("wind tolerance class");
                }
            }

            return r;
        }

        private static string RootingFromRootType(string rootType) => Roots.RootTypes.Normalize(rootType) switch
        {
            "taproot" => "tap",
            "surface" or "fibrous" => "plate",
            _ => "heart"
        };

        /// <summary>
        /// Critical crown wind speed (m/s): first problem at the overturning limb
        /// or the breakage limb, whichever is reached first. Full wood mechanics
        /// combine trunk and root plate; the simple path is the tolerance class
        /// abated for trunk size alone.
        /// </summary>
        public static (double Cws, string Mode) CriticalCrownSpeed(
            WindTree tree, ResolvedWindData data, double gustFactor, WindRiskOptions options, bool leafOff = false)
        {
            if (data.Mode == "simple")
            {
                // Scales the class speed by SectionFactor^(5/9). For class 3 (25 m/s) and a factor
                // of 0.5 this gives 25 × 0.68 ≈ 17 m/s.
                double s = data.SimpleCrownCws * Math.Pow(Math.Max(0.01, tree.SectionFactor), 5.0 / 9.0);
                return (s, "tolerance class");
            }

            double d = Math.Max(0.01, tree.State.TrunkDiameterM);
            double H = tree.Height;
            double hc = tree.CrownCentroidHeight;
            double area = Math.PI / 4.0 * tree.CrownWidth * tree.CrownDepth;
            // Leaf-off frontal area is scaled by the ratio of solidities (1 - porosity). With
            // leaf-on 0.3 and leaf-off 0.8 porosity that is 0.2 / 0.7 ≈ 0.29 of the area. Both the
            // ratio and its divisor are floored at 0.05.
            if (leafOff && data.Porosity < 1.0)
                area *= Math.Max(0.05, (1.0 - data.PorosityLeafOff) / Math.Max(0.05, 1.0 - data.Porosity));

            double Solve(double moment)
            {
                // Solves M = G/2 · ρ · Cd · A · hc · u² · (u/Uref)^b for u, so the exponent is
                // 1/(2 + b). With the default b = -0.2 the exponent is 1/1.8, and doubling the
                // moment raises u by about 47%.
                return Math.Pow(2.0 * moment * Math.Pow(options.ReferenceSpeed, data.Vogel)
                    / (gustFactor * options.AirDensity * data.DragCoefficient * area * hc),
                    1.0 / (2.0 + data.Vogel));
            }

            // The breakage moment is MOR × (π d³ / 32), the bending capacity of a round stem,
            // scaled by the knot factor and SectionFactor. For d = 0.3 m at 35 MPa that is about
            // 93 kN·m before the factors.
            double breakage = Solve(Math.PI / 32.0 * options.KnotFactor * data.MorPa
                * d * d * d * tree.SectionFactor);
            // The uprooting moment is stem mass (density × form factor × basal area × height) ×
            // Creg × soil factor. A waterlogged soil (0.6) with a 0.4 m rootable depth (0.7) cuts
            // it to 0.42 of the base value.
            double uprooting = Solve((data.Density * options.StemFormFactor * Math.PI * d * d / 4.0 * H) * data.Creg
                * SoilFactor(tree.Soil).Factor);
            return breakage <= uprooting ? (breakage, "breakage") : (uprooting, "uprooting");
        }

        public static WindRiskRun Analyze(
            IReadOnlyList<WindTree> trees, IEnumerable<WindBarrier> otherBarriers,
            WindClimate climate, WindRiskOptions options = null)
        {
            options = options ?? new WindRiskOptions();
            var run = new WindRiskRun { Climate = climate, DesignMeanSpeed = climate.DesignMeanSpeed };

            // Tree ids must be unique; ToDictionary throws on a duplicate.
            var resolved = trees.ToDictionary(t => t.Id, t => Resolve(t.Species, t.State));
            // Every analysed tree is also a barrier, so the trees shelter one another.
            var barriers = trees
                .Select(t => WindBarrier.Tree(t.Id, t.X, t.Y, t.CrownWidth / 2.0, t.Height,
                    resolved[t.Id].Porosity, resolved[t.Id].PorosityLeafOff, resolved[t.Id].LeafOffMonths))
                .Concat(otherBarriers ?? Enumerable.Empty<WindBarrier>())
                .ToList();
            var field = new ShelterField(barriers, options.Shelter);
            var states = MonthStates(field);

            foreach (var tree in trees)
                run.Rows.Add(AnalyzeTree(tree, resolved[tree.Id], field, states, climate, options));

            if (climate.IsSimple)
                run.Notes.Add("Typed wind rose: hours above the critical wind are approximate (no hourly data).");
            if (!climate.GustFactorMeasured)
                run.Notes.Add($"No gusts in the wind data: gust factor {climate.GustFactor:0.##} assumed.");
            run.Notes.Add($"Design wind: {climate.DesignGust:0.#} m/s gust ({climate.DesignGustBasis}), " +
                          $"{climate.DesignMeanSpeed:0.#} m/s as a mean-hour speed (gust / {climate.GustFactor:0.##}).");
            int simple = run.Rows.Count(r => r.Mode == "simple");
            if (simple > 0)
                run.Notes.Add($"{simple} tree(s) in simple mode: no wood mechanics in the library, " +
                              "the critical wind comes from the tolerance class (approximate).");
            int defaults = run.Rows.Count(r => r.Mode == "defaults");
            if (defaults > 0)
                run.Notes.Add($"{defaults} tree(s) use default values for missing wood mechanics (approximate).");
            run.Notes.Add("Shelter curves are the v1 approximate table (flat ground). " +
                          "Estimates for planning, not structural certification.");
            return run;
        }

        private static WindRiskRow AnalyzeTree(
            WindTree tree,
            ResolvedWindData data,
            ShelterField field,
            List<(List<int> Months, int Rep)> states,
            WindClimate climate,
            WindRiskOptions options)
        {
            var row = new WindRiskRow
            {
                Id = tree.Id,
                Label = tree.Label,
                SpeciesId = tree.Species?.Id,
                SpeciesName = tree.Species?.CommonName ?? tree.Species?.Id,
                X = tree.X,
                Y = tree.Y,
                AgeYears = tree.AgeYears,
                HeightM = tree.Height,
                CrownCentroidM = tree.CrownCentroidHeight,
                Mode = data.Mode,
                Missing = data.Missing.ToList(),
                Measured = tree.Measured,
                OverrideNotes = tree.OverrideNotes.ToList()
            };

            // This converts the reference wind to the crown-centroid height for the site
            // roughness.
            double terrain = WindClimate.ProfileRatio(tree.CrownCentroidHeight, climate.TerrainRoughness, 0.0);
            var (cawFull, mode) = CriticalCrownSpeed(tree, data, climate.GustFactor, options);
            var (cawLeaf, _) = CriticalCrownSpeed(tree, data, climate.GustFactor, options, leafOff: true);
            row.CrownCriticalSpeed = cawFull;
            row.FailureMode = mode;
            // In simple mode no mechanical limb exists, so the failure mode is shown as "-" with
            // the class basis instead.
            if (data.Mode == "simple")
            {
                row.FailureMode = "-";
                row.ModeDetail = data.SimpleBasis;
            }

            double hours = 0.0;
            double worstCws = double.MaxValue;
            int worstSector = 0;

            // One shelter per sector characteristic (leaf season phases merge),
            // then every month applies its own leaf-on/off cawReq.
            for (int s = 0; s < WindClimate.SectorCount; s++) row.Cws10BySector[s] = double.MaxValue;
            foreach (var (months, rep) in states)
            {
                // The tree is itself one of the barriers, so its own leaf-off months split the
                // month groups. The representative month's leaf state therefore holds for every
                // month in the group. A tree with no leaf-off months always uses cawFull.
                double cawReq = data.LeafOffMonths.Contains(rep) ? cawLeaf : cawFull;
                for (int s = 0; s < WindClimate.SectorCount; s++)
                {
                    double rel = field.Ratio(tree.X, tree.Y, tree.Height, s, rep, tree.Id).Ratio;
                    // The floor keeps a near-total shelter from driving cws10 towards infinity.
                    // The tree is never treated as more than 20× sheltered.
                    rel = Math.Max(0.05, rel);
                    // Only the first month group's shelter is reported per sector; the other
                    // groups affect cws10 and hours only.
                    if (rep == states[0].Rep) row.ShelterBySector[s] = rel;
                    // Converts the required crown speed back to an open-site 10-minute speed. For
                    // example, caw 20 m/s with rel 0.5 and terrain 0.8 gives 50 m/s.
                    double cws10 = cawReq / (rel * terrain);
                    // Each sector keeps its lowest speed across the leaf seasons, so the season
                    // most likely to cause failure decides.
                    if (cws10 < row.Cws10BySector[s]) row.Cws10BySector[s] = cws10;

                    // hours this tree is in danger from this sector, summed
                    // over the months it applies in
                    foreach (int month in months)
                        hours += DaysIn(month) * 24.0 * climate.MonthlyFrequency[month - 1][s]
                                 * climate.Exceedance(s, cws10);
                }
            }

            // Worst feasible sector: below the frequency cut a sector's wind is too rare to matter.
            for (int s = 0; s < WindClimate.SectorCount; s++)
            {
                if (climate.SectorFrequency[s] < options.MinSectorFrequency) continue;
                if (row.Cws10BySector[s] < worstCws)
                {
                    worstCws = row.Cws10BySector[s];
                    worstSector = s;
                }
            }
            // When every sector is below MinSectorFrequency, the lowest-speed sector is still
            // reported rather than leaving MaxValue.
            if (worstCws == double.MaxValue)
            {
                worstSector = Enumerable.Range(0, WindClimate.SectorCount).OrderBy(s => row.Cws10BySector[s]).First();
                worstCws = row.Cws10BySector[worstSector];
            }

            row.MinCws10 = worstCws;
            row.WorstSector = worstSector;
            row.HoursPerYear = hours;
            // A non-positive design speed gives ratio 99, so only the hours rule can raise the
            // class.
            row.Ratio = climate.DesignMeanSpeed > 0 ? worstCws / climate.DesignMeanSpeed : 99.0;
            row.Class = Classify(row.Ratio, hours, options);
            return row;
        }

        /// <summary>Ratio and hours onto the four classes — hours is the long-term evidence, the ratio the headline.</summary>
        public static WindRiskClass Classify(double ratio, double hoursPerYear, WindRiskOptions options)
        {
            // Worst-first, so a tree that fails both measures shows the worse class.
            if (hoursPerYear >= options.RedHoursPerYear || ratio < options.OrangeRatio) return WindRiskClass.Red;
            // The ratio thresholds are tested as OrangeRatio < YellowRatio < GreenRatio. Hours
            // alone can force Red whatever the ratio.
            if (ratio < options.YellowRatio) return WindRiskClass.Orange;
            if (ratio < options.GreenRatio) return WindRiskClass.Yellow;
            return WindRiskClass.Green;
        }

        private static readonly int[] MonthDays = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>
        /// Uses a 365-day year; February always counts 28 days.
        /// </summary>
        private static int DaysIn(int month) => MonthDays[month - 1];

        /// <summary>
        /// Months whose leaf-on flag — and so whose barriers — is identical,
        /// with the representative month used for the shelter.
        /// </summary>
        private static List<(List<int> Months, int Rep)> MonthStates(ShelterField field)
        {
            // One key per distinct, non-empty leaf-off set. Barriers that never drop their leaves
            // cannot split the months.
            var distinct = field.Barriers
                .Select(b => string.Join(",", b.LeafOffMonths.OrderBy(x => x)))
                .Distinct().Where(k => k.Length > 0)
                .Select(k => new HashSet<int>(k.Split(',').Select(int.Parse)))
                .ToList();
            var groups = new Dictionary<string, List<int>>();
            for (int m = 1; m <= 12; m++)
            {
                // A month's key lists which leaf-off sets contain it, so months with the same key
                // see identical barriers.
                string key = string.Join(",", distinct.Select((set, i) => set.Contains(m) ? i : -1).Where(i => i >= 0));
                if (!groups.TryGetValue(key, out var months)) groups[key] = months = new List<int>();
                months.Add(m);
            }
            // The representative is the first, lowest month of each group.
            return groups.Values.Select(g => (g, g[0])).ToList();
        }

        /// <summary>
        /// Gridded view of the shelter: the frequency-weighted shelter ratio
        /// (percent, at 2 m) over the chosen sector (all sectors with wind when
        /// null) — the raster the document draws.
        /// </summary>
        public static double[,] ShelterGrid(
            ShelterField field, WindClimate climate,
            double originX, double originY, int rows, int cols, double cell,
            int? sector, out bool[,] mask)
        {
            var grid = new double[rows, cols];
            mask = new bool[rows, cols];
            var sectors = sector.HasValue
                ? new[] { sector.Value }
                : Enumerable.Range(0, WindClimate.SectorCount).Where(s => climate.SectorFrequency[s] > 0).ToArray();
            // A chosen sector gets weight 1; otherwise sectors are weighted by frequency and
            // divided by the total below, giving a weighted mean.
            var freq = sectors.Select(s => sector.HasValue ? 1.0 : climate.SectorFrequency[s]).ToArray();
            var total = Math.Max(1e-9, freq.Sum());
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // Samples cell centres.
                    double x = originX + (col + 0.5) * cell;
                    double y = originY + (row + 0.5) * cell;
                    double shelter = 0.0;
                    for (int i = 0; i < sectors.Length; i++)
                        shelter += freq[i] * field.Ratio(x, y, 2.0, sectors[i], 0, -1).Ratio;
                    grid[row, col] = shelter / total * 100.0;
                    mask[row, col] = true;
                }
            }
            return grid;
        }

        /// <summary>
        /// Windbreak assistant (ENGINE.md doc/U_*), v1: for each feasible sector
        /// a hedge row of porous barriers on the upwind side of the red trees,
        /// analyzed with the SAME sectors and hours machinery alongside the
        /// other barriers and trees; the run with the fewest red trees wins.
        /// Returns null when there is nothing to fix (no red trees, or no
        /// hedge height configured) or no hedge lowers the red count.
        ///
        /// Limits: sectors only (no travel direction), no phase timing,
        /// no overturning gates.
        /// </summary>
        public static WindbreakHint SuggestWindbreak(
            IReadOnlyList<WindTree> trees,
            IEnumerable<WindBarrier> otherBarriers,
            WindClimate climate, WindRiskRun run,
            double hedgeHeight, double hedgePorosity, string hedgeSpeciesName,
            WindRiskOptions options = null)
        {
            options = options ?? new WindRiskOptions();
            var red = new HashSet<int>(run.Rows.Where(r => r.Class == WindRiskClass.Red).Select(r => r.Id));
            if (red.Count == 0 || hedgeHeight <= 0) return null;
            var redTrees = trees.Where(t => red.Contains(t.Id)).ToList();
            var keepBarriers = (otherBarriers ?? Enumerable.Empty<WindBarrier>()).ToList();

            WindbreakHint best = null;
            foreach (int s in Enumerable.Range(0, WindClimate.SectorCount).Where(s => climate.SectorFrequency[s] >= options.MinSectorFrequency))
            {
                var (ux, uy) = ShelterField.Upwind(s);
                // Projects onto the upwind axis. The largest value is the most upwind red tree.
                var wind = redTrees.Select(t => t.X * ux + t.Y * uy).ToList();      // 'along the wind' per red tree
                var across = redTrees.Select(t => t.X * uy - t.Y * ux).ToList();
                // The hedge sits at least 2 m, or crown radius + 1 m, beyond the most upwind red
                // tree.
                double line = wind.Max() + Math.Max(2.0, redTrees.Max(t => t.CrownWidth / 2.0) + 1.0);
                // The hedge extends one hedge height past the outermost red trees on each side.
                double a0 = across.Min() - hedgeHeight, a1 = across.Max() + hedgeHeight;
                // Inverts the projection to map (along, across) back to x, y.
                var p0 = new PointXY(line * ux + a0 * uy, line * uy - a0 * ux);
                var p1 = new PointXY(line * ux + a1 * uy, line * uy - a1 * ux);
                var hedge = WindBarrier.Hedge(p0.X, p0.Y, p1.X, p1.Y, hedgeHeight, hedgePorosity);

                // Only the red trees are re-classified; the other trees enter as plain barriers
                // next to the hedge.
                var afterRun = Analyze(redTrees, keepBarriers
                        .Concat(new[] { hedge })
                        .Concat(trees.Where(t => !red.Contains(t.Id)).Select(t =>
                            { var rr = Resolve(t.Species, t.State); return WindBarrier.Tree(t.Id, t.X, t.Y, t.CrownWidth / 2.0, t.Height, rr.Porosity, rr.PorosityLeafOff, rr.LeafOffMonths); })),
                    climate, options);
                int after = afterRun.Rows.Count(r => r.Class == WindRiskClass.Red);

                // Ties in the red count go to the sector with more frequent wind.
                if (best == null || after < best.RedAfter
                    || (after == best.RedAfter && climate.SectorFrequency[s] > climate.SectorFrequency[best.Sector]))
                    best = new WindbreakHint
                    {
                        Sector = s, Start = p0, End = p1,
                        HedgeHeight = hedgeHeight, HedgePorosity = hedgePorosity,
                        HedgeSpeciesName = hedgeSpeciesName,
                        RedBefore = red.Count, RedAfter = after
                    };
            }
            // A hedge that removes no red tree is not suggested.
            return best != null && best.RedAfter < best.RedBefore ? best : null;
        }

        private static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));
        /// <summary>
        /// Indexed by class - 1.
        /// </summary>
        public static readonly double[] ClassCws = { 15, 20, 25, 30, 35 };  // m/s for classes 1..5
    }
}
