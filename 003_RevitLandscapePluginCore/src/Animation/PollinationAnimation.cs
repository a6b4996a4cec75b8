/*
 * Builds the frames of an animation of one receiver species' pollen coverage over the bloom.
 * Frames gets the dawn-period hours from BloomHours, which uses measured hours or samples them
 * from the wind rose. It groups them into blocks and reduces each block to an averaged wind
 * through WindOf and FromDeg. It then adds every source's contribution at each receiver and draws
 * plumes and coloured crowns into a PlanScene. A per-receiver running total carries coverage from
 * block to block, so blocks are processed in order, and a closing frame shows the run's own
 * coverage indices under the record's wind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>
    /// Animation of pollen reaching the female crowns over the bloom. Every block of bloom hours is a
    /// frame: its wind comes from the climate's hourly record or a deterministic sample of the wind
    /// rose, the plumes advance from all pollen sources, and every female's coverage index (that block
    /// against the record's reference output) is accumulated. A closing frame shows the coverage of
    /// the whole bloom.
    /// </summary>
    public static class PollinationAnimation
    {
        /// <summary>
        /// Settings for Frames; a null argument falls back to a new instance, so per-day frames
        /// capped at 120.
        /// </summary>
        public sealed class Options
        {
            /// <summary>0 = one frame per bloom day (capped at MaxFrames); N = one frame per N hours.</summary>
            public int StepHours { get; set; }
            /// <summary>Frame cap for hourly detail - hourly frames of every bloom day can be many.</summary>
            public int MaxFrames { get; set; } = 120;
            /// <summary>
            /// Passed as HoldSeconds of the closing frame only; block frames leave it unset.
            /// </summary>
            public double FinalHoldSeconds { get; set; } = 2.0;
        }

        /// <summary>Frames for one receiver species. StepHours = 0 → one frame per bloom day;
        /// N → one frame per N hours. Each frame's wind is the average of the hours it groups.</summary>
        public static List<AnimationFrame> Frames(PollinationRun run, string receiverSpeciesId, WindClimate climate,
            Options? options = null, IProgress<AnimationProgress>? progress = null,
            System.Threading.CancellationToken cancel = default)
        {
            options ??= new Options();
            var frames = new List<AnimationFrame>();
            // An unknown species yields an empty list, not even a closing frame.
            if (!run.Models.TryGetValue(receiverSpeciesId, out var model)) return frames;
            // An empty receptive-month list is treated as all twelve months.
            var months = model.ReceptiveMonths.Count > 0 ? model.ReceptiveMonths : Enumerable.Range(1, 12).ToList();

            // Hours of the dawn period (07–18), grouped per day or per StepHours block. Climates without
            // hourly data get hours sampled from the wind rose.
            var hours = BloomHours(climate, months, model);
            bool syntheticWind = hours.fromNormals;
            // No hours at all also returns an empty list without the closing frame.
            if (hours.hours.Count == 0) return frames;
            // Hour offset from 07 divided by StepHours numbers the block within a day; with
            // StepHours 3, hours 07-09, 10-12, 13-15 and 16-18 form four blocks. GroupBy keeps
            // first-occurrence order, so blocks follow the hours' order.
            var blocks = options.StepHours > 0
                ? hours.hours.GroupBy(h => (h.month, day: h.day, block: (h.hour - 7) / options.StepHours)).Select(g => g.ToList()).ToList()
                : hours.hours.GroupBy(h => (h.month, h.day)).Select(g => g.ToList()).ToList();
            if (blocks.Count > options.MaxFrames)              // too many blocks: merge neighbours
            {
                // Merges runs of per consecutive blocks; 150 daily blocks with MaxFrames 120 gives
                // per = 2 and 75 frames. A merged block can span two days.
                int per = (int)Math.Ceiling(blocks.Count / (double)options.MaxFrames);
                blocks = blocks.Select((g, i) => (g, i)).GroupBy(x => x.i / per).Select(x => x.SelectMany(y => y.g).ToList()).ToList();
            }

            // Only plants whose row role is Receiver or Both are rated.
            var rated = new HashSet<int>(run.Rows.Where(r => r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both).Select(r => r.Id));
            // The species id comparison ignores case, unlike the SourceOutput key lookups below.
            var receivers = run.Plants.Where(p => string.Equals(p.Species?.Id, receiverSpeciesId, StringComparison.OrdinalIgnoreCase) && rated.Contains(p.Id)).ToList();
            // A source is any plant with positive output toward this species, so a plant can be
            // both receiver and source.
            var sources = run.Plants.Where(p => run.SourceOutput.TryGetValue((p.Id, receiverSpeciesId), out double c) && c > 0).ToList();
            var sourceIndex = new PollinationAnalyzer.SourceIndex(sources, model.CutDistance);
            var usedIds = new HashSet<int>(receivers.Concat(sources).Select(p => p.Id));
            // Plants that are neither receiver nor source are drawn greyed as not rated.
            var others = run.Plants.Where(p => !usedIds.Contains(p.Id)).ToList();

            // Each block adds its share block.Count / total, and the shares sum to one, so the
            // final running value is the hour-weighted mean of the per-block index.
            int total = hours.hours.Count;                                    // coverage normalisation: hours of the bloom
            var cumulative = receivers.ToDictionary(r => r.Id, _ => 0.0);
            var scene = new PlanScene();
            // Bounds are fitted once over all plants, with a crown radius of at least 1 and a
            // margin of 5. Every frame copies them, so all frames share one extent.
            scene.FitBounds(run.Plants.Select(p => (p.X, p.Y, Math.Max(p.CrownRadiusM, 1))), 5);

            // lastDay detects when a block starts on a new calendar day, which advances dayIndex
            // for the stamp.
            int hoursSoFar = 0, dayIndex = 0;
            (int month, int day)? lastDay = null;
            foreach (var block in blocks)
            {
                // Checked before each block; cancelling throws and discards the frames built so
                // far.
                cancel.ThrowIfCancellationRequested();
                var wind = WindOf(block);
                var blockModel = new ReceiverModel
                {
                    SpeciesId = model.SpeciesId, SpeciesName = model.SpeciesName, Kernel = model.Kernel, Wind = wind,
                    RMax = model.RMax, QSpecies = model.QSpecies, CutDistance = model.CutDistance,
                    ReceptiveMonths = model.ReceptiveMonths, RatioMin = model.RatioMin, RatioMax = model.RatioMax
                };
                // This block's hours carry the fraction of the bloom they cover.
                foreach (var recv in receivers)
                {
                    double contribution = 0;
                    // Only sources the index returns near the receiver are summed, and a plant
                    // never pollinates itself.
                    foreach (var src in sourceIndex.Near(recv.X, recv.Y))
                        if (src.Id != recv.Id)
                            contribution += PollinationAnalyzer.Contribution(src, recv.X, recv.Y,
                                run.SourceOutput[(src.Id, receiverSpeciesId)], blockModel);
                    // Example: contribution 2, ReferenceValue 4, a 12-hour block of 360 total
                    // gives 0.5 × 12 / 360 ≈ 0.0167 added. The 1e-12 floor avoids dividing by
                    // zero.
                    cumulative[recv.Id] += contribution / Math.Max(1e-12, model.ReferenceValue) * block.Count / total;
                }
                hoursSoFar += block.Count;
                // A merged block spanning two days still advances dayIndex only once.
                if (lastDay == null || lastDay != (block[0].month, block[0].day)) dayIndex++;
                lastDay = (block[0].month, block[0].day);

                var frameScene = new PlanScene();
                frameScene.CopyBounds(scene);
                foreach (var src in sources)        // every source's plume under this block's wind
                {
                    var plume = PollinationAnalyzer.Plume(src, run.SourceOutput[(src.Id, receiverSpeciesId)], blockModel);
                    // Plume outlines with fewer than three points cannot form a polygon and are
                    // skipped.
                    if (plume.Count >= 3)
                        frameScene.ShapesUnderCrowns.Add(new SceneShape { Points = plume,
                            Fill = new Rgb(169, 205, 246), FillAlpha = 0.35, Stroke = new Rgb(30, 111, 217), StrokeWidth = 1, Dashed = true });
                }
                // Receivers are coloured by their running coverage, not the run's final index.
                AddCrowns(frameScene, receivers, sources, others, id => CoverageClasses.Of(cumulative[id]));
                // No direction arrow when the block is at least 99.9% calm.
                frameScene.WindFromDeg = wind.Calm < 0.999 ? FromDeg(block) : (double?)null;
                frameScene.WindSpeed = wind.MeanSpeed;
                frameScene.WindRose = wind.Frequency;
                frameScene.LegendTitle = "Pollen coverage so far";
                Legend(frameScene);
                // A female counts as covered once her running index reaches 1.
                int covered = receivers.Count(r => cumulative[r.Id] >= 1);
                frameScene.Note = $"{covered} of {receivers.Count} females covered so far ({hoursSoFar} of {total} bloom hours){(syntheticWind ? " - hours drawn from the wind rose" : string.Empty)}";

                // Year 2001 is a non-leap placeholder, and the day is clamped to the month's
                // length, so sampled day 30 of February stamps as 28 Feb.
                var stampStart = new DateTime(2001, block[0].month, Math.Min(block[0].day, DateTime.DaysInMonth(2001, block[0].month)));
                // The range ends one hour after the last hour; a 07-09 block reads "07-10h".
                string stamp = $"Bloom day {dayIndex} - {stampStart.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)}" +
                    (options.StepHours > 0 ? $" {block[0].hour:00}-{block[block.Count - 1].hour + 1:00}h" : string.Empty);
                frames.Add(new AnimationFrame { Time = frames.Count, Stamp = stamp, Scene = frameScene });
                // The total counts the closing frame as well, hence blocks.Count + 1.
                progress?.Report(new AnimationProgress("Computing", frames.Count, blocks.Count + 1));
            }

            // Closing frame: each female's coverage index from the analysis, with plumes of the record's wind.
            var end = new PlanScene();
            end.CopyBounds(scene);
            // Row ids must be unique for the species, since ToDictionary throws on a repeated key.
            var own = run.Rows.Where(r => r.SpeciesId == receiverSpeciesId).ToDictionary(r => r.Id, r => r.CoverageIndex);
            foreach (var src in sources)
            {
                // Uses the record's wind from the unmodified model, not any block's wind.
                var plume = PollinationAnalyzer.Plume(src, run.SourceOutput[(src.Id, receiverSpeciesId)], model);
                if (plume.Count >= 3)
                    end.ShapesUnderCrowns.Add(new SceneShape { Points = plume,
                        Fill = new Rgb(169, 205, 246), FillAlpha = 0.25, Stroke = new Rgb(30, 111, 217), StrokeWidth = 1, Dashed = true });
            }
            // Females without a row are coloured as coverage 0.
            AddCrowns(end, receivers, sources, others, id => CoverageClasses.Of(own.TryGetValue(id, out double c) ? c : 0));
            end.WindFromDeg = model.Wind.Calm < 0.999 ? RevitLandscapePlugin.Core.Wind.WindClimate.SectorCenterDeg(model.Wind.DominantSector) : (double?)null;
            end.WindSpeed = model.Wind.MeanSpeed;
            end.WindRose = model.Wind.Frequency;
            end.LegendTitle = "Final pollen coverage";
            Legend(end);
            // Example: 6 females and 2 males give ratio 3, shown as "1:3"; with no sources the
            // note shows "-".
            double ratio = sources.Count > 0 ? (double)receivers.Count / sources.Count : double.PositiveInfinity;
            int finalCovered = receivers.Count(r => own.TryGetValue(r.Id, out double c) && c >= 1);
            end.Note = $"Male : female 1:{(double.IsInfinity(ratio) ? "-" : ratio.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))} - {finalCovered} of {receivers.Count} females covered (all bloom hours of the record)";
            // Time equals blocks.Count, one past the last block frame's index.
            frames.Add(new AnimationFrame { Time = blocks.Count, Stamp = "End of bloom", Scene = end, HoldSeconds = options.FinalHoldSeconds });
            progress?.Report(new AnimationProgress("Computing", blocks.Count + 1, blocks.Count + 1));
            return frames;
        }

        /// <summary>
        /// Adds crowns in a fixed order (others, receivers, then sources), each with a radius of at
        /// least 0.5. Receivers take the colour classOf gives for their id, so one method serves
        /// both running and final coverage.
        /// </summary>
        private static void AddCrowns(PlanScene scene, List<PollinationPlant> receivers, List<PollinationPlant> sources, List<PollinationPlant> others, Func<int, CoverageClass> classOf)
        {
            foreach (var p in others)
                scene.Crowns.Add(new SceneCrown { X = p.X, Y = p.Y, Radius = Math.Max(0.5, p.CrownRadiusM),
                    Fill = Rgb.Hex(CoverageClasses.Hex(CoverageClass.NotRated)), FillAlpha = 0.5 });
            foreach (var r in receivers)
                scene.Crowns.Add(new SceneCrown { X = r.X, Y = r.Y, Radius = Math.Max(0.5, r.CrownRadiusM),
                    Fill = Rgb.Hex(CoverageClasses.Hex(classOf(r.Id))), FillAlpha = 0.9 });
            foreach (var s in sources)
                scene.Crowns.Add(new SceneCrown { X = s.X, Y = s.Y, Radius = Math.Max(0.5, s.CrownRadiusM),
                    Fill = Rgb.Hex("#1e6fd9"), FillAlpha = 1, OutlineWidth = 2 });
        }

        /// <summary>
        /// Appends the four coverage classes from Green to Red, then the source and plume swatches,
        /// matching the colours used in the frames.
        /// </summary>
        private static void Legend(PlanScene scene)
        {
            foreach (var c in new[] { CoverageClass.Green, CoverageClass.Yellow, CoverageClass.Orange, CoverageClass.Red })
                scene.Legend.Add(new SceneLegendItem(Rgb.Hex(CoverageClasses.Hex(c)), CoverageClasses.Label(c)));
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#1e6fd9"), "Male / pollinizer"));
            scene.Legend.Add(new SceneLegendItem(new Rgb(169, 205, 246), "Pollen plume (CI 1)"));
        }

        /// <summary>One wind per calendar hour of the dawn period (month, day, hour, speed, from-direction):
        /// the climate's own hours where present, otherwise a deterministic sample of the wind rose.
        /// The flag says whether the hours are sampled rather than measured.</summary>
        public static (List<(int month, int day, int hour, double speed, double deg)> hours, bool fromNormals) BloomHours(WindClimate climate, IReadOnlyCollection<int> months, ReceiverModel model)
        {
            // A null climate gives an empty list and so falls through to sampling. Only receptive
            // months and hours 07 to 18 inclusive are kept.
            var measured = (climate?.SampleHours() ?? new List<(int, int, int, double, double)>())
                .Where(h => months.Contains(h.Item1) && h.Item3 >= 7 && h.Item3 <= 18).ToList();
            if (measured.Count > 0) return (measured, false);

            var wind = model.Wind;
            var sectorCuts = new List<(double cut, int sector)>();
            // Cumulative cut points start after the calm share; calm 0.1 and sector 0 at 0.2 put
            // sector 0's cut at 0.3.
            double acc = wind.Calm;
            for (int s = 0; s < 16; s++) { acc += wind.Frequency[s]; sectorCuts.Add((acc, s)); }
            var hours = new List<(int month, int day, int hour, double speed, double deg)>();
            // Days 1 to 30 are generated for every month, whatever its real length.
            int k = 0;
            foreach (int month in months.OrderBy(m => m))
                for (int day = 1; day <= 30; day++)
                    for (int hour = 7; hour <= 18; hour++)
                    {
                        // Multiples of a fixed step taken modulo 1, scaled to acc, spread u evenly
                        // and repeatably over the cumulative range. The same inputs always produce
                        // the same hours.
                        double u = k++ * 0.6180339887 % 1 * Math.Max(1e-9, acc);
                        // u below the calm share marks a calm hour with a NaN direction; otherwise
                        // the first sector whose cut reaches u is used.
                        double deg = u < wind.Calm ? double.NaN
                            : RevitLandscapePlugin.Core.Wind.WindClimate.SectorCenterDeg(sectorCuts.First(c => c.cut >= u).sector);
                        // Non-calm hours get at least 0.5 m/s so WindOf does not reclassify them
                        // as calm.
                        hours.Add((month, day, hour, double.IsNaN(deg) ? 0 : Math.Max(0.5, wind.MeanSpeed), deg));
                    }
            return (hours, true);                              // sampled from the modelled rose, not measured
        }

        /// <summary>Average wind of a block of bloom hours as a dispersal PDF and a sector frequency.</summary>
        private static BloomWind WindOf(List<(int month, int day, int hour, double speed, double deg)> hours)
        {
            // Calm plus the 16 sector shares sum to one over the block's hours.
            var wind = new BloomWind { Frequency = new double[16], Calm = 0, Hours = hours.Count };
            var speeds = new List<double>();
            foreach (var h in hours)
            {
                // An hour is calm if it has no direction or blows under 0.5.
                if (double.IsNaN(h.deg) || h.speed < 0.5) { wind.Calm += 1.0 / hours.Count; continue; }
                wind.Frequency[WindClimate.SectorOf(h.deg)] += 1.0 / hours.Count;
                speeds.Add(h.speed);
            }
            // Mean speed counts only non-calm hours, and is 0 when every hour is calm.
            wind.MeanSpeed = speeds.Count > 0 ? speeds.Average() : 0;
            return wind;
        }

        /// <summary>Vector mean of the hours' from-directions, as the compass bearing the wind blows from.</summary>
        private static double FromDeg(List<(int month, int day, int hour, double speed, double deg)> hours)
        {
            // Sums unit vectors, so every non-calm hour weighs the same regardless of speed.
            double x = 0, y = 0;
            foreach (var h in hours)
            {
                if (double.IsNaN(h.deg) || h.speed < 0.5) continue;
                x += Math.Sin(h.deg * Math.PI / 180);
                y += Math.Cos(h.deg * Math.PI / 180);
            }
            // Atan2(x, y) measures clockwise from north; adding 360 and taking the remainder gives
            // a value in [0, 360). Hours at 350° and 10° average to 0°, not 180°.
            return ((Math.Atan2(x, y) * 180 / Math.PI) + 360) % 360;
        }
    }

    /// <summary>
    /// Immutable 8-bit colour used for scene fills, strokes and legend swatches; equality compares
    /// all three channels.
    /// </summary>
    public readonly struct Rgb : IEquatable<Rgb>
    {
        public Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public static Rgb Hex(string hex)
        {
            // A null argument yields black, and the leading '#' is optional, but six hex digits
            // must follow.
            string s = (hex ?? "000000").TrimStart('#');
            return new Rgb(Convert.ToByte(s.Substring(0, 2), 16), Convert.ToByte(s.Substring(2, 2), 16), Convert.ToByte(s.Substring(4, 2), 16));
        }
        /// <summary>
        /// Linear blend per channel: t = 0 keeps this colour, t = 1 gives other, and white to black
        /// at 0.5 gives 128.
        /// </summary>
        public Rgb Mix(Rgb other, double t) => new Rgb(
            (byte)Math.Round(R + (other.R - R) * t), (byte)Math.Round(G + (other.G - G) * t), (byte)Math.Round(B + (other.B - B) * t));
        public static readonly Rgb White = new Rgb(255, 255, 255);
        public static readonly Rgb Black = new Rgb(0, 0, 0);
        public bool Equals(Rgb other) => R == other.R && G == other.G && B == other.B;
        public override bool Equals(object? obj) => obj is Rgb o && Equals(o);
        /// <summary>
        /// Packs the three channels into 24 bits, so distinct colours get distinct hashes.
        /// </summary>
        public override int GetHashCode() => (R << 16) | (G << 8) | B;
        /// <summary>
        /// Writes lowercase hex, such as "#1e6fd9", which Hex reads back.
        /// </summary>
        public override string ToString() => $"#{R:x2}{G:x2}{B:x2}";
    }
}
