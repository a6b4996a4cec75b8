using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Pollination;

/// <summary>
/// Rates wind-pollinated plants for pollen coverage, using the dispersal kernel and the
/// bloom-period wind climate.
///
/// For every receiver, each compatible source in the design adds
///     contribution = releaseStrength x kernel(distance) x directional weight(bearing)
/// and the receiver's coverage index is that sum divided by the model's reference value.
/// The reference distance RMax is the library's maximum effective distance; species
/// without the library value use the distance where the kernel has fallen to 1/8 and say so.
/// </summary>
public static class PollinationAnalyzer
{
    /// <summary>κ default for the von Mises wind-direction spread: a steady wind puts about
    /// 80 % of the pollen downwind.</summary>
    public static readonly double DefaultKappa = BloomWind.KappaForDownwindShare(0.8);

    /// <summary>Pollen diameter assumed when the library lacks one (30 um).</summary>
    public const double DefaultGrainUm = 30.0;

    /// <summary>Release height as a fraction of plant height when the library lacks one.</summary>
    public const double DefaultReleaseFraction = 0.70;

    // -------------------------------------------------------------------------------------
    // Species lookup and the role rules:
    //   * compatible pollinizer pairs come from pollination.compatiblePollinizers;
    //   * otherwise a dioecious receiver takes pollen from a male source of the same binomial.
    // -------------------------------------------------------------------------------------

    public static string Binomial(PlantSpeciesData? s)
    {
        // Apostrophes become spaces so a quoted cultivar name splits off. "Genus species 'Cv'"
        // gives "genus species".
        var words = (s?.ScientificName ?? string.Empty).Replace("'", " ")
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // With fewer than two words the lower-cased Id is used, so such species only match others
        // with the same Id.
        return words.Length >= 2 ? $"{words[0]} {words[1]}".ToLowerInvariant() : (s?.Id ?? string.Empty).ToLowerInvariant();
    }

    /// <summary>What a species can be in the design. The problem text explains a
    /// Skipped result.</summary>
    public static (PollinationRole Role, string? Problem) RoleOf(PlantSpeciesData? s)
    {
        var p = s?.Pollination;
        // The vector is checked before the sex system, so a hand- or insect-pollinated entry is
        // skipped whatever its sex system.
        if (p == null || p.IsEmpty)
            return (PollinationRole.Skipped, "no pollination data in the library");
        var vector = (p.Vector ?? string.Empty).Trim().ToLowerInvariant();
        var sex = (p.SexSystem ?? string.Empty).Trim().ToLowerInvariant();
        if (vector == "hand")
            return (PollinationRole.Skipped, "hand-pollinated (e.g. date palm): pollinate by hand, wind coverage is not rated");
        if (vector == "insect")
            return (PollinationRole.Skipped, "insect-pollinated: not rated (wind only in v1)");
        if (vector.Length == 0)
            return (PollinationRole.Skipped, "pollination vector not set in the library");
        if (sex == "self-fertile" || sex == "parthenocarpic")
            return (PollinationRole.Skipped, $"{sex}: needs no pollinizer");
        if (sex == "dioecious")
        {
            var plantSex = (p.PlantSex ?? string.Empty).Trim().ToLowerInvariant();
            return plantSex == "male" ? (PollinationRole.Source, null)
                : plantSex == "female" ? (PollinationRole.Receiver, null)
                : (PollinationRole.Skipped, "dioecious but the entry is not set male or female");
        }
        // A self-incompatible species is both a receiver and a source in the design.
        if (sex == "self-incompatible")
            return (PollinationRole.Both, null);
        return (PollinationRole.Skipped, sex.Length == 0 ? "sex system not set in the library" : $"unknown sex system '{sex}'");
    }

    public static bool IsMaleTree(PlantSpeciesData? s) =>
        string.Equals((s?.Pollination?.SexSystem ?? string.Empty).Trim(), "dioecious", StringComparison.OrdinalIgnoreCase)
        && string.Equals((s?.Pollination?.PlantSex ?? string.Empty).Trim(), "male", StringComparison.OrdinalIgnoreCase);

    /// <summary>Who the options report calls the pollen source: "male" when the library
    /// entry is a male tree, "pollinizer" when the source is some other compatible species.</summary>
    public static string PollinizerNoun(PlantSpeciesData? s) => IsMaleTree(s) ? "male" : "pollinizer";

    /// <summary>Does <paramref name="source"/> give pollen to <paramref name="receiver"/>?</summary>
    public static bool Compatible(PlantSpeciesData source, PlantSpeciesData receiver)
    {
        // A species never pollinates itself, even if it names itself in its own compatible list,
        // because the id check comes first.
        if (source == null || receiver == null || string.Equals(source.Id, receiver.Id, StringComparison.OrdinalIgnoreCase))
            return false;
        var explicitList = receiver.Pollination?.CompatiblePollinizers;
        // An explicit listing is matched case-insensitively and ignores the source's role, so a
        // Skipped species can still be a pollinizer.
        if (explicitList != null && explicitList.Any(id => string.Equals(id, source.Id, StringComparison.OrdinalIgnoreCase)))
            return true;
        var (sourceRole, _) = RoleOf(source);
        var receiverSex = (receiver.Pollination?.SexSystem ?? string.Empty).ToLowerInvariant();
        // The fallback needs a dioecious receiver, a male dioecious source and the same binomial.
        return receiverSex == "dioecious" && sourceRole == PollinationRole.Source
               && Binomial(source) == Binomial(receiver);
    }

    // -------------------------------------------------------------------------------------
    // Bloom overlap: the share of the receiver's receptive months in which the source sheds
    // pollen. Empty shedding or receptive windows fall back to the flowering period. With no
    // bloom data at all the pair is taken to overlap fully.
    // -------------------------------------------------------------------------------------

    public static List<int> SheddingMonths(PlantSpeciesData? s, out bool fromFlowering)
    {
        fromFlowering = false;
        var own = s?.Pollination?.SheddingMonths;
        if (own != null && own.Count > 0)
            return own;
        fromFlowering = true;
        return MonthText.Parse(s?.FloweringPeriod);
    }

    public static List<int> ReceptiveMonths(PlantSpeciesData? s, out bool fromFlowering)
    {
        fromFlowering = false;
        var own = s?.Pollination?.ReceptiveMonths;
        if (own != null && own.Count > 0)
            return own;
        fromFlowering = true;
        return MonthText.Parse(s?.FloweringPeriod);
    }

    /// <summary>Fraction of the receiver's receptive months that the source sheds in
    /// (1.0 with HasData=false when either window cannot be read).</summary>
    public static (double Fraction, bool HasData) Overlap(PlantSpeciesData source, PlantSpeciesData receiver)
    {
        var shed = SheddingMonths(source, out _);
        var receptive = ReceptiveMonths(receiver, out _);
        // An empty window counts as full overlap, so missing data never removes a pollinizer.
        if (shed.Count == 0 || receptive.Count == 0)
            return (1.0, false);
        // Months are counted on the receptive side. Example: receptive 4,5,6 and shedding 5,6,7
        // give 2/3.
        var shared = receptive.Count(shed.Contains);
        return (shared / (double)receptive.Count, true);
    }

    /// <summary>The receiver's derived model: dispersal kernel, reference distance, bloom wind.
    /// RMax falls back to the kernel's 1/8 point, RMaxDefault says so.</summary>
    public static ReceiverModel BuildModel(PlantSpeciesData receiver, IEnumerable<PollinationPlant> receivers, WindClimate? climate, double? kappa = null)
    {
        var p = receiver.Pollination ?? new PollinationData();
        var model = new ReceiverModel { SpeciesId = receiver.Id, SpeciesName = receiver.CommonName ?? receiver.Id, QSpecies = p.RelativePollenOutput ?? 1.0, RatioMin = p.RatioMin, RatioMax = p.RatioMax };

        model.ReceptiveMonths = ReceptiveMonths(receiver, out _);
        if (climate != null)
        {
            var (frequency, calm, mean, hours) = climate.BloomRose(model.ReceptiveMonths);
            model.Wind = new BloomWind { Frequency = frequency, Calm = calm, MeanSpeed = mean, Hours = hours, Kappa = kappa ?? DefaultKappa };
        }
        else
            model.Wind = BloomWind.Uniform();

        // The power-law kernel is used only when both parameters are positive. Otherwise the Wald
        // kernel comes from release height and wind speed at that height.
        if (p.KernelA is > 0 && p.KernelB is > 0)
            model.Kernel = DispersalKernel.PowerLaw(p.KernelA.Value, p.KernelB.Value);
        else
        {
            // Release height: the mean height of the receivers in the design (4 m without
            // receivers) times the release fraction.
            var plants = receivers.ToList();
            // Example: receivers averaging 6 m with fraction 0.7 release at 4.2 m.
            var height = plants.Count > 0 ? plants.Average(r => r.HeightM) : 4.0;
            var release = height * (p.ReleaseHeightFraction ?? DefaultReleaseFraction);
            var roughness = climate?.TerrainRoughness ?? 0.03;
            var uHeight = model.Wind.MeanSpeed * WindClimate.ProfileRatio(release, roughness);
            // If the scaled wind speed is not positive, 3 m/s is used.
            model.Kernel = DispersalKernel.Wald(release, uHeight > 0 ? uHeight : 3.0, p.PollenDiameterUm ?? DefaultGrainUm);
        }

        if (p.MaxEffectiveDistanceM is > 0)
            model.RMax = p.MaxEffectiveDistanceM.Value;
        else
        {
            // RMax is never below 5 m.
            model.RMax = Math.Max(5.0, model.Kernel.DistanceWhereFallsTo(0.125, 5.0));
            model.RMaxDefault = true;
        }
        // Cut-off: beyond this distance the kernel has fallen below 1 %, so a plant plays no part.
        model.CutDistance = model.Kernel.DistanceWhereFallsTo(0.01, model.RMax);
        return model;
    }

    // -------------------------------------------------------------------------------------
    // Analysis
    // -------------------------------------------------------------------------------------

    public static PollinationRun Analyze(IReadOnlyList<PollinationPlant> plants, WindClimate? climate, double? kappa = null)
    {
        var run = new PollinationRun { Plants = plants.ToList() };
        // ToDictionary throws on duplicate keys, so plant ids must be unique.
        var roles = plants.ToDictionary(p => p.Id, p => RoleOf(p.Species));
        var receivers = plants.Where(p => roles[p.Id].Role is PollinationRole.Receiver or PollinationRole.Both).ToList();
        // This is the union of every receiver's list. Compatible still filters per receiver
        // species, so a listed plant only feeds the species that list it.
        var listed = new HashSet<string>(receivers.SelectMany(r => r.Species?.Pollination?.CompatiblePollinizers ?? new List<string>()),
            StringComparer.OrdinalIgnoreCase);
        // Pollen sources = trees set male (or both-type self-incompatible ones) plus the
        // species explicitly listed by some receiver.
        var sources = plants.Where(p => roles[p.Id].Role == PollinationRole.Source || roles[p.Id].Role == PollinationRole.Both
            || (p.Species != null && listed.Contains(p.Species.Id))).ToList();

        if (climate == null)
            run.Warnings.Add("No wind climate: pollen is spread evenly in every direction (Setup the wind climate for the bloom-period wind).");

        // Species ids that differ only in case share one model, built from the first plant's
        // species entry. A receiver's Species is never null here, because RoleOf returns Skipped
        // for null.
        foreach (var group in receivers.GroupBy(r => r.Species.Id, StringComparer.OrdinalIgnoreCase))
        {
            var species = group.First().Species;
            var model = BuildModel(species, group, climate, kappa);
            run.Models[species.Id] = model;

            var sourceIds = sources.Where(s => Compatible(s.Species, species)).ToList();
            var noun = species.CommonName ?? species.Id;
            if (sourceIds.Count == 0)
                run.Warnings.Add($"{noun}: no compatible pollinizer in the design.");
            if (model.ReceptiveMonths.Count == 0)
                run.Warnings.Add($"{noun}: no bloom months in the library - the whole year's wind is used.");
            if (model.RMaxDefault)
                run.Notes.Add($"{noun}: no maximum effective distance in the library - {model.RMax:0} m from the dispersal kernel (default).");
            run.Notes.Add($"{noun}: {model.Kernel.Describe()}; reference distance {model.RMax:0} m; bloom wind {model.Wind.MeanSpeed:0.#} m/s, mostly from {WindClimate.SectorName(model.Wind.DominantSector)}.");

            // Each source's pollen output for this receiver, from its crown area relative to
            // the mature crown (capped at 1.5) and the bloom overlap.
            var undatedShedding = new HashSet<string>();
            // These sets hold names, so there is one warning per source species and receiver pair
            // rather than one per plant.
            var noOverlap = new HashSet<string>();
            foreach (var source in sourceIds)
            {
                var (overlap, hasData) = Overlap(source.Species, species);
                // An undated source is not also reported as non-overlapping, because its overlap
                // is taken as 1.
                if (!hasData) undatedShedding.Add(source.Species.CommonName ?? source.Species.Id);
                else if (overlap <= 0) noOverlap.Add(source.Species.CommonName ?? source.Species.Id);
                var pollen = source.Species.Pollination ?? new PollinationData();
                // Without a mature crown area the current area is used, giving a ratio of 1. The
                // 1.5 cap applies to trees larger than their mature crown.
                var matureArea = source.MatureCrownAreaM2 > 0 ? source.MatureCrownAreaM2 : Math.Max(1e-6, source.CrownAreaM2);
                // Output is keyed by (plant id, receiver species id). A Both plant therefore has a
                // separate output for each receiver species it pollinates, and a plant without an
                // entry gives nothing to that species. Example: relative output 1.0, crown 12 m²
                // of a 20 m² mature crown, overlap 2/3 gives 1.0 x 0.6 x 0.667 = 0.4.
                run.SourceOutput[(source.Id, species.Id)] = (pollen.RelativePollenOutput ?? 1.0)
                    * Math.Min(1.5, source.CrownAreaM2 / matureArea) * overlap;
            }
            foreach (var name in undatedShedding)
                run.Warnings.Add($"{name} -> {noun}: bloom periods unknown, overlap taken as 1.");
            foreach (var name in noOverlap)
                run.Warnings.Add($"{name} -> {noun}: no bloom overlap - it gives no pollen.");

            // The index cell equals CutDistance, so the 3x3 search reaches every source that can
            // contribute.
            var sourceIndex = new SourceIndex(sourceIds, model.CutDistance);
            foreach (var receiverPlant in group)
                run.Rows.Add(RateReceiver(receiverPlant, model, sourceIndex, run, roles[receiverPlant.Id].Role));

            // Pollinizer:receiver ratio check.
            var males = sourceIds.Count;
            var females = group.Count();
            // Every compatible source counts as a pollinizer, not just males. The check needs both
            // bounds and at least one source. Example: 24 trees with 3 sources gives a ratio of 8.
            if (model.RatioMin is { } rMin && model.RatioMax is { } rMax && males > 0)
            {
                var ratio = females / (double)males;
                if (ratio > rMax || ratio < rMin)
                    run.Warnings.Add($"{noun}: 1 pollinizer per {ratio:0.#} trees, outside the recommended 1:{model.RatioMin:0.#} to 1:{model.RatioMax:0.#}.");
            }
        }

        bool ListedSkipped(PollinationPlant p) =>
            roles[p.Id].Role == PollinationRole.Skipped && p.Species != null && listed.Contains(p.Species.Id);

        // Both plants are left out here because they already have receiver rows.
        foreach (var p in plants.Where(p => roles[p.Id].Role == PollinationRole.Source || ListedSkipped(p)))
        {
            run.Rows.Add(new PollinationRow
            {
                Id = p.Id, Label = p.Label, SpeciesId = p.Species.Id, SpeciesName = p.Species.CommonName,
                X = p.X, Y = p.Y, Role = PollinationRole.Source, Class = CoverageClass.NotRated,
                Note = ListedSkipped(p) ? $"pollen source (listed pollinizer variety; {roles[p.Id].Problem})" : "pollen source",
            });
        }
        foreach (var p in plants.Where(p => roles[p.Id].Role == PollinationRole.Skipped && !ListedSkipped(p)))
        {
            run.Rows.Add(new PollinationRow
            {
                Id = p.Id, Label = p.Label, SpeciesId = p.Species?.Id, SpeciesName = p.Species?.CommonName,
                X = p.X, Y = p.Y, Role = PollinationRole.Skipped, Class = CoverageClass.NotRated, Note = roles[p.Id].Problem,
            });
        }
        // This warning depends on the problem text from RoleOf starting with "hand". If that
        // message is reworded, hand-pollinated species silently lose this warning.
        foreach (var name in plants.Where(p => roles[p.Id].Problem is { } problem && problem.StartsWith("hand", StringComparison.Ordinal))
                     .Select(p => p.Species.CommonName ?? p.Species.Id).Distinct())
            run.Warnings.Add($"{name}: hand-pollinated - plan hand pollination; wind coverage is not rated.");
        run.Notes.Add($"Wind direction spread: von Mises, kappa {kappa ?? (double)DefaultKappa:0.00} (a steady wind puts {BloomWind.DownwindShare(kappa ?? DefaultKappa) * 100:0} % of the pollen downwind). Bloom wind: daytime hours of the bloom months.");
        return run;
    }

    private static PollinationRow RateReceiver(PollinationPlant r, ReceiverModel model, SourceIndex index, PollinationRun run, PollinationRole role)
    {
        double total = 0;
        int? nearestId = null;
        double nearestDistance = 0, bestContribution = 0;
        int sourcesInRange = 0;
        foreach (var source in index.Near(r.X, r.Y))
        {
            // A Both plant is in the source index too and must not pollinate itself.
            if (source.Id == r.Id) continue;
            // Sources without a positive output for this receiver species are incompatible or have
            // no bloom overlap.
            if (!run.SourceOutput.TryGetValue((source.Id, model.SpeciesId), out var q) || q <= 0) continue;
            var contribution = Contribution(source, r.X, r.Y, q, model);
            if (contribution <= 0) continue;
            total += contribution;
            var d = Distance(source.X, source.Y, r.X, r.Y);
            // Only sources within RMax are counted here. Sources between RMax and CutDistance
            // still add to the total.
            if (d <= model.RMax) sourcesInRange++;
            // The NearestSource fields hold the source with the largest contribution, which need
            // not be the closest one. With wind weighting, a farther upwind source can beat a
            // nearer downwind one.
            if (contribution > bestContribution) { bestContribution = contribution; nearestId = source.Id; nearestDistance = d; }
        }
        // 1.0 means the receiver reaches the reference value. The floor avoids dividing by zero.
        var index1 = total / Math.Max(1e-12, model.ReferenceValue);
        return new PollinationRow
        {
            Id = r.Id, Label = r.Label, SpeciesId = r.Species.Id, SpeciesName = r.Species.CommonName,
            X = r.X, Y = r.Y, Role = role, CoverageIndex = index1,
            Class = CoverageClasses.Of(index1),
            NearestSourceId = nearestId, NearestSourceDistance = nearestId.HasValue ? nearestDistance : null,
            SourcesInRange = sourcesInRange,
        };
    }

    /// <summary>One source's contribution to one point: release strength x kernel value at
    /// the (at least crown radius) distance x wind-direction weight for the bearing.</summary>
    public static double Contribution(PollinationPlant source, double x, double y, double q, ReceiverModel model)
    {
        var dx = x - source.X;
        var dy = y - source.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        if (d > model.CutDistance) return 0;
        // Inside the crown the kernel is evaluated at the crown radius (at least 0.5 m).
        var kernel = model.Kernel.Value(Math.Max(d, Math.Max(0.5, source.CrownRadiusM)));
        // The bearing is measured clockwise from +Y, from the source toward the point. A point due
        // east (dx > 0, dy = 0) gives 90 degrees.
        var bearing = Math.Atan2(dx, dy) * 180.0 / Math.PI;
        // Coincident points have no defined bearing, so they take the full weight.
        var weight = d < 1e-6 ? 1.0 : model.Wind.Weight(bearing);
        return q * kernel * weight;
    }

    private static double Distance(double x0, double y0, double x1, double y1) => Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));

    /// <summary>Coverage index over a regular grid (row index along +Y). Used for the
    /// coverage map overlay.</summary>
    public static double[,] CoverageGrid(PollinationRun run, string receiverSpeciesId, double originX, double originY, int rows, int cols, double cell)
    {
        var grid = new double[rows, cols];
        if (!run.Models.TryGetValue(receiverSpeciesId, out var model))
            return grid;
        // Only plants with an output for this species are indexed.
        var sources = new SourceIndex(run.Plants.Where(p => run.SourceOutput.ContainsKey((p.Id, receiverSpeciesId))), model.CutDistance);
        for (int iy = 0; iy < rows; iy++)
            for (int ix = 0; ix < cols; ix++)
            {
                // Values are sampled at cell centres.
                var x = originX + (ix + 0.5) * cell;
                var y = originY + (iy + 0.5) * cell;
                double total = 0;
                foreach (var source in sources.Near(x, y))
                    total += Contribution(source, x, y, run.SourceOutput[(source.Id, receiverSpeciesId)], model);
                grid[iy, ix] = total / Math.Max(1e-12, model.ReferenceValue);
            }
        return grid;
    }

    /// <summary>Outline within which a source with release strength q still reaches the
    /// reference value - one vertex per 5 degrees for the plume polygon drawn on the model.</summary>
    public static List<PointXY> Plume(PollinationPlant source, double q, ReceiverModel model)
    {
        var outline = new List<PointXY>();
        // A non-positive strength gives an empty outline.
        if (q <= 0) return outline;
        for (int bearing = 0; bearing < 360; bearing += 5)
        {
            var weight = model.Wind.Weight(bearing);
            // Distance at which q * kernel(max(d, crown)) * weight = reference, solved by
            // bisection on [0.1, CutDistance]; the crown radius if even there it falls short.
            double lo = 0.1, hi = model.CutDistance;
            var atCrown = q * model.Kernel.Value(Math.Max(source.CrownRadiusM, 0.5)) * weight;
            // If the source falls short of the reference even at its crown radius, the vertex sits
            // on the crown radius (at least 0.5 m).
            if (atCrown < model.ReferenceValue)
                hi = Math.Max(0.5, source.CrownRadiusM);
            else
                for (int i = 0; i < 40; i++)
                {
                    var mid = (lo + hi) / 2;
                    var value = q * model.Kernel.Value(Math.Max(mid, Math.Max(source.CrownRadiusM, 0.5))) * weight;
                    if (value >= model.ReferenceValue) lo = mid; else hi = mid;
                }
            var radians = bearing * Math.PI / 180.0;
            // This is the inverse of the bearing convention in Contribution: sine goes to X and
            // cosine to Y.
            outline.Add(new PointXY(source.X + hi * Math.Sin(radians), source.Y + hi * Math.Cos(radians)));
        }
        return outline;
    }

    // -------------------------------------------------------------------------------------
    // Greedy male placement
    // -------------------------------------------------------------------------------------

    /// <summary>
    /// Which existing receivers of one species to convert into males so the lowest coverage
    /// index rises: optionally one male per lane on the upwind edge first, then repeatedly the
    /// conversion that adds the most pollen to the worst uncovered receiver, with the gain for
    /// still uncovered neighbours as tiebreak, and optionally a fill up to the recommended ratio.
    /// The result is phrased as conversions; no geometry is written here.
    /// </summary>
    public static PlacementResult ProposeMales(PollinationRun run, string receiverSpeciesId,
        PlantSpeciesData maleSpecies, double femalesPerMaleLimit, bool upwindRow = true, bool fillToRecommended = false)
    {
        var result = new PlacementResult();
        if (!run.Models.TryGetValue(receiverSpeciesId, out var model))
        {
            result.Notes.Add("This species has no receivers in the design.");
            return result;
        }
        result.RatioMin = model.RatioMin;
        result.RatioMax = model.RatioMax;

        var receivers = run.Plants.Where(p => string.Equals(p.Species?.Id, receiverSpeciesId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (receivers.Count == 0)
            return result;

        // Pollen output of a converted tree: the chosen male's strength and bloom overlap,
        // scaled by the tree's crown relative to its mature crown.
        var baseQ = (maleSpecies?.Pollination?.RelativePollenOutput ?? 1.0) * (maleSpecies != null ? Overlap(maleSpecies, receivers[0].Species).Fraction : 1.0);
        if (baseQ <= 0)
            result.Notes.Add("The chosen male's bloom does not overlap the receivers' - it gives no pollen.");
        double QOf(PollinationPlant p)
        {
            var matureArea = p.MatureCrownAreaM2 > 0 ? p.MatureCrownAreaM2 : Math.Max(1e-6, p.CrownAreaM2);
            return baseQ * Math.Min(1.5, p.CrownAreaM2 / matureArea);
        }
        // Only position, crown and height are copied. Label is not, and Species becomes the chosen
        // male.
        PollinationPlant AsMale(PollinationPlant p) => new()
        {
            Id = p.Id, X = p.X, Y = p.Y, CrownRadiusM = p.CrownRadiusM, HeightM = p.HeightM,
            MatureCrownAreaM2 = p.MatureCrownAreaM2, Species = maleSpecies!,
        };

        var sources = run.Plants.Where(p => run.SourceOutput.ContainsKey((p.Id, receiverSpeciesId))).Select(p => (p, q: run.SourceOutput[(p.Id, receiverSpeciesId)])).ToList();
        var active = receivers.ToDictionary(r => r.Id);
        var ci = receivers.ToDictionary(r => r.Id, r => Coverage(r.X, r.Y, sources, model));
        // On an empty set these report 0 instead of throwing.
        result.MinCiBefore = ci.Values.DefaultIfEmpty(0).Min();
        result.CoveredShareBefore = ci.Values.Count(v => v >= 1.0) / (double)Math.Max(1, ci.Count);

        var spacing = TypicalSpacing(receivers);
        // This caps total sources, and existing sources count toward it. A ratio limit of 1 or
        // less acts as 1. Example: 30 receivers with a limit of 8 gives floor(3.75) = 3, and at
        // least 1.
        var limit = (int)Math.Max(1, Math.Floor(receivers.Count / Math.Max(1.0, femalesPerMaleLimit)));
        // The cell is at least RMax and twice the spacing.
        var grid = new ReceiverGrid(receivers, Math.Max(model.RMax, spacing * 2));

        // The tree is removed from active and ci before the update, so the new male is never rated
        // against itself. Coverage of the remaining receivers is raised in place rather than
        // recomputed.
        void Convert(PollinationPlant tree, string reason)
        {
            active.Remove(tree.Id);
            ci.Remove(tree.Id);
            var male = AsMale(tree);
            var q = QOf(tree);
            sources.Add((male, q));
            result.Proposals.Add(new MaleProposal { ConvertInstanceId = tree.Id, X = tree.X, Y = tree.Y, Reason = reason });
            foreach (var r in active.Values)
                ci[r.Id] += Contribution(male, r.X, r.Y, q, model) / model.ReferenceValue;
        }

        // Upwind edge first: one male per lane across the wind, on the upwind side of the receivers.
        var sector = model.Wind.DominantSector;
        result.Sector = sector;
        // The upwind row is skipped when calm takes 90 % or more of the bloom hours, or when the
        // male gives no pollen.
        if (upwindRow && baseQ > 0 && model.Wind.Calm < 0.9)
        {
            var (ux, uy) = ShelterField.Upwind(sector);
            // ProjectX runs along the upwind vector and ProjectY across it.
            double ProjectX(PollinationPlant p) => p.X * ux + p.Y * uy;
            double ProjectY(PollinationPlant p) => p.X * uy - p.Y * ux;
            // Upwind position is rounded to steps of half the spacing (at least 0.5 m). Trees in
            // roughly the same row then tie, and the lane-centre distance decides.
            double UpwindStep(PollinationPlant p) => Math.Round(ProjectX(p) / Math.Max(0.5, spacing * 0.5));
            var left = receivers.Min(ProjectY);
            var right = receivers.Max(ProjectY);
            // Example: a 100 m span with RMax 20 gives ceil(2.5)+1 = 4 lanes with a half-width of
            // about 16.7 m, but never less than the spacing. A zero span gives one lane.
            var lanes = Math.Max(1, (int)Math.Ceiling((right - left) / (2 * model.RMax)) + 1);
            var halfLane = Math.Max(spacing, (right - left) / Math.Max(1, lanes - 1) / 2);
            // Lane centres spread evenly over the receivers' span across the wind.
            double LaneCenter(int i) => lanes == 1 ? (left + right) / 2 : left + (right - left) * i / (lanes - 1);
            for (int l = 0; l < lanes && sources.Count < limit; l++)
            {
                var center = LaneCenter(l);
                // in each lane the most upwind tree (in steps of half the spacing), nearest the
                // lane centre, is converted
                var inLane = active.Values.Where(p => Math.Abs(ProjectY(p) - center) <= halfLane)
                    .OrderByDescending(UpwindStep).ThenBy(p => Math.Abs(ProjectY(p) - center));
                // A lane can be empty or already fully converted.
                var best = inLane.FirstOrDefault();
                if (best != null)
                    Convert(best, $"upwind edge ({WindClimate.SectorName(sector)} bloom wind)");
            }
        }

        int guard = 0;
        // Each pass converts one tree or stops, so the receiver count bounds the loop.
        while (guard++ < receivers.Count && baseQ > 0)
        {
            // worst uncovered receiver
            PollinationPlant? worst = null;
            foreach (var r in active.Values)
                if (ci[r.Id] < 1.0 && (worst == null || ci[r.Id] < ci[worst.Id]))
                    worst = r;
            if (worst == null) break;
            // The limit is checked only after finding an uncovered receiver, so the note appears
            // only when coverage is still short.
            if (sources.Count >= limit)
            {
                result.Notes.Add($"Stopped at the ratio limit of 1 male per {femalesPerMaleLimit.ToString("0.#", CultureInfo.InvariantCulture)} trees.");
                break;
            }

            // candidate conversion sites: other receivers within reach of the worst receiver
            PollinationPlant? bestSite = null;
            double bestGain = 0, bestTie = 0;
            foreach (var site in grid.Within(worst.X, worst.Y, 2 * model.RMax))
            {
                if (site.Id == worst.Id || !active.ContainsKey(site.Id)) continue;
                var male = AsMale(site);
                var q = QOf(site);
                var ownContribution = Contribution(male, worst.X, worst.Y, q, model) / model.ReferenceValue;
                // Sites beyond CutDistance contribute zero and are not candidates.
                if (ownContribution <= 0) continue;
                // tiebreak: raises coverage of the neighbours who are still below 1
                double tie = 0;
                foreach (var n in grid.Within(site.X, site.Y, 3 * model.RMax))
                {
                    if (n.Id == site.Id || !ci.TryGetValue(n.Id, out var nci) || nci >= 1.0) continue;
                    // Each neighbour's gain is capped at reaching 1. Example: 0.8 plus 0.5 counts
                    // as 0.2.
                    tie += Math.Min(1.0, nci + Contribution(male, n.X, n.Y, q, model) / model.ReferenceValue) - nci;
                }
                // Within 1e-9 the gains are treated as equal and the tiebreak decides.
                if (ownContribution > bestGain + 1e-9 || (Math.Abs(ownContribution - bestGain) < 1e-9 && tie > bestTie))
                { bestGain = ownContribution; bestTie = tie; bestSite = site; }
            }
            if (bestSite == null) break;
            Convert(bestSite, $"raises the lowest coverage (#{worst.Id})");
        }

        // Recommended-ratio fill: males go to the existing trees standing farthest from any
        // male, until there is about one male per RatioMax trees.
        if (fillToRecommended && model.RatioMax is { } ratioMax && ratioMax > 0 && baseQ > 0)
        {
            // Each conversion removes a receiver, so the target uses receivers/(ratioMax+1).
            // Example: 44 trees at 1:10 gives ceil(4.0) = 4 males over 40 remaining receivers. The
            // result is also capped by the limit.
            var want = Math.Min(limit, (int)Math.Ceiling(receivers.Count / (ratioMax + 1.0)));
            // With no sources every distance is MaxValue, and the first active receiver is chosen.
            var nearest = active.Values.ToDictionary(r => r.Id, r => sources.Select(s => Distance(s.p.X, s.p.Y, r.X, r.Y)).DefaultIfEmpty(double.MaxValue).Min());
            int added = 0;
            while (sources.Count < want && active.Count > 0)
            {
                var site = active.Values.OrderByDescending(r => nearest[r.Id]).First();
                Convert(site, "spacing to the recommended 1:" + ratioMax.ToString("0.#", CultureInfo.InvariantCulture));
                nearest.Remove(site.Id);
                foreach (var r in active.Values)
                    nearest[r.Id] = Math.Min(nearest[r.Id], Distance(site.X, site.Y, r.X, r.Y));
                added++;
            }
            if (added > 0)
                result.Notes.Add($"{added} male(s) added to reach the recommended ratio, spread where the males were farthest apart.");
        }

        // Figures after placement cover only the trees still receiving, not the converted ones.
        result.MinCiAfter = active.Values.Select(r => ci[r.Id]).DefaultIfEmpty(0).Min();
        result.CoveredShareAfter = active.Values.Count(r => ci[r.Id] >= 1.0) / (double)Math.Max(1, active.Count);
        result.Receivers = active.Count;
        result.Sources = sources.Count;
        if (model.RatioMin is { } r2 && model.RatioMax is { } r3)
        {
            var ratio = result.FemalesPerMale;
            result.Notes.Add(ratio >= r2 && ratio <= r3
                ? $"Achieved 1 male per {ratio:0.#} trees - within the recommended 1:{model.RatioMin:0.#} to 1:{model.RatioMax:0.#}."
                : $"Achieved 1 male per {ratio:0.#} trees - outside the recommended 1:{model.RatioMin:0.#} to 1:{model.RatioMax:0.#}.");
        }
        if (result.CoveredShareAfter < 1.0 && sources.Count < limit)
            result.Notes.Add("Some trees stay below full coverage: no conversion near them adds enough pollen (young trees shed little - check the rating age).");
        return result;
    }

    private static double Coverage(double x, double y, List<(PollinationPlant p, double q)> sources, ReceiverModel model)
    {
        double total = 0;
        foreach (var (p, q) in sources)
            if (!(Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6))
                total += Contribution(p, x, y, q, model);
        return total / Math.Max(1e-12, model.ReferenceValue);
    }

    private static double TypicalSpacing(List<PollinationPlant> plants)
    {
        if (plants.Count < 2) return 5;
        // This is the median nearest-neighbour distance over at most the first 400 plants, never
        // below 1 m. Fewer than two plants give 5 m.
        var nearest = plants.Take(400).Select(p => plants.Where(q => q.Id != p.Id).Min(q => Distance(p.X, p.Y, q.X, q.Y))).OrderBy(d => d).ToList();
        return Math.Max(1.0, nearest[nearest.Count / 2]);
    }

    /// <summary>Uniform cell grid over the receivers.</summary>
    private sealed class ReceiverGrid
    {
        private readonly double _cell;
        private readonly Dictionary<(long, long), List<PollinationPlant>> _cells = new();

        public ReceiverGrid(IEnumerable<PollinationPlant> plants, double cell)
        {
            _cell = Math.Max(1.0, cell);
            foreach (var plant in plants)
            {
                var key = ((long)Math.Floor(plant.X / _cell), (long)Math.Floor(plant.Y / _cell));
                if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<PollinationPlant>();
                list.Add(plant);
            }
        }

        public IEnumerable<PollinationPlant> Within(double x, double y, double distance)
        {
            // Enough cells are scanned to enclose the circle. The exact distance test then filters
            // the results.
            long reach = (long)Math.Ceiling(distance / _cell);
            long cx = (long)Math.Floor(x / _cell), cy = (long)Math.Floor(y / _cell);
            for (long gx = cx - reach; gx <= cx + reach; gx++)
                for (long gy = cy - reach; gy <= cy + reach; gy++)
                    if (_cells.TryGetValue((gx, gy), out var list))
                        foreach (var p in list)
                            if ((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y) <= distance * distance)
                                yield return p;
        }
    }

    /// <summary>Sources binned with cell size = cut distance, 3x3 neighbourhood search.</summary>
    internal sealed class SourceIndex
    {
        private readonly double _cell;
        private readonly Dictionary<(long, long), List<PollinationPlant>> _cells = new();

        public SourceIndex(IEnumerable<PollinationPlant> sources, double cut)
        {
            // Cells are at least 1 m. Near can return sources beyond the cut, and Contribution
            // then gives them 0.
            _cell = Math.Max(1.0, cut);
            foreach (var plant in sources)
            {
                var key = ((long)Math.Floor(plant.X / _cell), (long)Math.Floor(plant.Y / _cell));
                if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<PollinationPlant>();
                list.Add(plant);
            }
        }

        public IEnumerable<PollinationPlant> Near(double x, double y)
        {
            long cx = (long)Math.Floor(x / _cell), cy = (long)Math.Floor(y / _cell);
            for (long gx = cx - 1; gx <= cx + 1; gx++)
                for (long gy = cy - 1; gy <= cy + 1; gy++)
                    if (_cells.TryGetValue((gx, gy), out var list))
                        foreach (var plant in list)
                            yield return plant;
        }
    }
}
