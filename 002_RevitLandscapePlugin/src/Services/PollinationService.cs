using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// Pollination analysis for the current design (design.md part 16.2-16.4). Every number
    /// comes from the plugin's plants and growth model — the mature canopy (trunk + crown),
    /// real flowering age and maturity curve from the species JSON — through the pure
    /// analyzer; the measured per-species wind roses supply the weights and the main
    /// bloom-window wind. The geometry and the coverage index follow the validated simulator.
    /// </summary>
    public static class PollinationService
    {
        internal const string Marker = "Pollination: ";

        // The map caption. The {stats} token is filled with the grid's actual range in the drawing
        // context, so the number shown always matches the colour it describes.
        public const string CoverageCaption = "What it shows: the pollen coverage index a receiving tree of the main species would have at each spot, from all the pollinizers in the design and the bloom-period wind. 1 = as much pollen as a tree at the species' maximum effective distance from one male. Pennants: blue = male / pollinizer, yellow / orange / red = trees below full coverage; dashed outlines are each pollinizer's CI = 1 plume. Range on this map: {stats}.";

        /// <summary>The scene's plants as pollination plants, measured utility-free (design.md
        /// part 16.4). Height and crown need the tree's age; with tree-form data the pools they
        /// work in are the vertical band and canopy projection of trunk and crown (16.5), and
        /// both dimensions come from growth — the mature crown is formed at the maturity age and
        /// treated as static (16.4). The source plant's label is cleaned (utility details out).
        /// <para>Age follows the Timeline ("Year 3 — now in 3 years" = everything at three), per
        /// plant from its own start year. <paramref name="atMaturity"/> (default) overrides the
        /// year and sizes every tree at the species' own maturity age — the omitted-year design
        /// assumption for an orchard, where sources are bearing adults whatever the sim year.</para>
        /// Real-size bushes and tree objects are excluded (16.2).</summary>
        public static List<PollinationPlant> BuildPlants(bool atMaturity = true)
        {
            var scene = SceneState.Current;
            var y = scene.CurrentAnalysisYearOffset;
            var plants = new List<PollinationPlant>();
            foreach (var i in scene.Instances)
            {
                var age = scene.RealAgeAt(i, y);
                // A negative age means the plant is planted after the analysed year.
                if (age < 0) continue;                                    // planned after the timeline year
                if (scene.AreaBoundariesByInstanceId.ContainsKey(i.Id)) continue;   // real-size bushes, greenhouse plants: 16.2
                // Plants whose species is missing from the library are skipped without a row.
                if (!scene.Library.Contains(i.SpeciesId)) continue;
                var sp = scene.Library.Get(i.SpeciesId);
                // Sizing at the larger of real age and maturity age keeps a tree already past
                // maturity at its real size, never shrinking it. For example, age 3 with maturity
                // 8 sizes at 8, and age 12 sizes at 12. The mature crown area below always uses
                // this size, even when the Timeline year is rated.
                var mature = GrowthModel.Compute(sp, Math.Max(age, sp.MaturityYears));
                var g = atMaturity ? mature : GrowthModel.Compute(sp, age);
                // Height is the taller of trunk and foliage. For example, a 6 m mature foliage
                // width gives a mature crown area of π·36/4 ≈ 28.3 m².
                plants.Add(new PollinationPlant { Id = i.Id, Label = WindAnalysisService.CleanLabel(i.Label), X = i.XMeters, Y = i.YMeters,
                    Species = sp, HeightM = Math.Max(g.TrunkHeightM, g.FoliageHeightM), CrownRadiusM = g.FoliageWidthM / 2.0,
                    MatureCrownAreaM2 = Math.PI * mature.FoliageWidthM * mature.FoliageWidthM / 4.0 });
            }
            return plants;
        }

        /// <summary>Runs the pollination analysis over the scene's plants.</summary>
        public static PollinationRun Run(bool atMaturity = true)
        {
            var plants = BuildPlants(atMaturity);
            // Greenhouse plants are left out of this list, so the outdoor analysis neither rates
            // them nor counts them as sources.
            var run = PollinationAnalyzer.Analyze(plants.Where(pl => !InGreenhouse(pl)).ToList(), WindAnalysisService.Current);
            // Inside a closed greenhouse wind pollen never arrives (model-permitting type): the
            // greenhouse's own pollination DECIDES those plants here — per 16.4, nothing in here
            // is a design — so bees/hand = covered, none = not covered. Receivers only:
            // as sources a greenhouse's plants still pollinate outside (the note says so).
            var inside = plants.Where(InGreenhouse).ToList();
            if (inside.Count > 0)
            {
                // Pollinizer and not-rated rows from this run are added unchanged; only receivers
                // are overridden.
                foreach (var r in PollinationAnalyzer.Analyze(inside, WindAnalysisService.Current).Rows)
                {
                    // Every row here comes from a plant that passed InGreenhouse, which is what
                    // the null-forgiving operator relies on.
                    var gh = WindAnalysisService.GreenhouseAt(r.X, r.Y)!;
                    if (r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both)
                    {
                        // Only "bees" and "hand" count as pollinated; any other mode gives 0.
                        // "vents" never reaches this point because InGreenhouse leaves those
                        // plants outdoors.
                        bool pollinated = gh.PollinationMode == "bees" || gh.PollinationMode == "hand";
                        r.CoverageIndex = pollinated ? 1.0 : 0.0;
                        r.Class = pollinated ? CoverageClass.Green : CoverageClass.Red;
                        r.Note = $"Inside {gh.Name}: {Core.Site.GreenhousePollination.Label(gh.PollinationMode).ToLowerInvariant()}";
                    }
                    run.Rows.Add(r);
                }
                run.Notes.Add($"{inside.Count} plant(s) inside closed greenhouses: wind pollen does not cross the walls; they are rated by the greenhouse's pollination (bees or hand = covered, none = not covered).");
            }
            // Inserting at index 0 puts this note ahead of the analyzer's notes and the greenhouse
            // note.
            run.Notes.Insert(0, atMaturity
                ? "Rated with every tree at maturity (orchard design: pollen comes from bearing trees). Untick 'Rate at maturity' to rate the Timeline year."
                : "Rated at the Timeline year: young trees shed little pollen, so a young orchard shows low coverage even with enough males.");
            return run;
        }

        /// <summary>Flag colour for a row — the validated four plus the pollinizer's own colour.</summary>
        public static string HexOf(PollinationRow row) => row.Role == PollinationRole.Source ? "#1e6fd9" : CoverageClasses.Hex(row.Class);

        /// <summary>One-line service-point description — "Full - CI ..., main source #12 at 6.4 m".</summary>
        public static string Describe(PollinationRow r)
        {
            if (r.Role == PollinationRole.Source) return "pollen source";
            if (r.Role == PollinationRole.Skipped) return $"not rated - {r.Note}";
            string src = r.NearestSourceId != null ? $", main source #{r.NearestSourceId} at {r.NearestSourceDistance:0.#} m" : ", no source in reach";
            return $"{CoverageClasses.Label(r.Class)} - coverage {r.CoverageIndex:0.00}{src}";
        }

        /// <summary>The orchard's own species — the one most rated plants belong to — the default
        /// map target and the row the visit schedule scores sources for.</summary>
        public static string? MainReceiverSpecies(PollinationRun run) =>
            run.Rows.Where(r => r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both)
                .GroupBy(r => r.SpeciesId).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        /// <summary>Renders the per-plant pollen coverage of the main species over the site and
        /// marks every spot with its flag (pollinizers and trees below full coverage), returning
        /// the PNG path. One map per species: <paramref name="speciesId"/> default = the
        /// orchard's own species.</summary>
        public static string? ExportCoverageMap(PollinationRun run, string outputDirectory, string? speciesId = null)
        {
            speciesId ??= MainReceiverSpecies(run);
            // Returns null when nothing is rated or the analyzer built no model for the species.
            if (speciesId == null || !run.Models.TryGetValue(speciesId, out var model)) return null;
            Directory.CreateDirectory(outputDirectory);
            var (xmin, ymin, nx, ny, s) = WindAnalysisService.SiteGrid(run.Plants.Select(p => (p.X, p.Y, p.CrownRadiusM)), Math.Min(40, model.RMax));
            var grid = PollinationAnalyzer.CoverageGrid(run, speciesId, xmin, ymin, nx, ny, s);
            var cells = new double[nx, ny]; var mask = new bool[nx, ny];
            // Values are clamped at 2.0 to match the 2.0 scale maximum passed to both renderers,
            // so anything above saturates at the top colour. The mask is all true, so every cell
            // is drawn.
            for (int ix = 0; ix < nx; ix++) for (int iy = 0; iy < ny; iy++) { cells[ix, iy] = Math.Min(2.0, grid[ix, iy]); mask[ix, iy] = true; }
            // Every pollinizer's own effective range (CI >= 1 — the 1.000 contour), drawn on the map
            // and keyed, so "how far does one nut pollinize?" is a picture: north of the blue trees
            // the coverage stays at 1 all the way along their dashed outline.
            var dashed = run.Plants.Where(p => run.SourceOutput.ContainsKey((p.Id, speciesId)))
                .Select(p => PollinationAnalyzer.Plume(p, run.SourceOutput[(p.Id, speciesId)], model))
                .Where(o => o.Count >= 3).ToList();
            // Not-rated rows and fully covered receivers get no flag.
            var flags = run.Rows.Where(r => r.Role == PollinationRole.Source || ((r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both) && r.Class != CoverageClass.Green))
                .Select(r => { var h = HexOf(r).TrimStart('#'); return new SpatialHeatMapRenderer.PlantFlag(r.X, r.Y, Convert.ToByte(h[..2], 16), Convert.ToByte(h[2..4], 16), Convert.ToByte(h[4..6], 16)); }).ToList();
            var o2 = SpatialHeatMapRenderer.SceneOptions(CoverageCaption, flags, "pollen_coverage");
            // Every pollinizer's own CI = 1 plume, outlined — so the dashed plumes on the map are
            // traceable to their source trees.
            o2.DashedOutlines = (o2.DashedOutlines ?? new List<IReadOnlyList<RevitLandscapePlugin.Core.Geometry.PointXY>>()).Concat(dashed).ToList();
            // Coverage numbers at least every 6 m, so empty stand along the paths is checkable by eye.
            o2.ValueLabelStepMeters = Math.Max(6, s * 5);
            var overlay = run.Plants.Select(p => new SpatialHeatMapRenderer.Overlay(p.X, p.Y, p.CrownRadiusM, 0)).ToList();
            var title = "Pollen coverage index - " + model.SpeciesName;
            var png = Path.Combine(outputDirectory, "pollen_coverage.png");
            SpatialHeatMapRenderer.RenderGrid(nx, ny, mask, s, xmin, ymin, cells, title, "CI", MapPalette.WaterScale, overlay, png, 2.0, options: o2);
            // The SVG takes the same inputs and the PNG's name with a .svg extension, so both
            // files show the same map.
            SpatialHeatMapRenderer.RenderGridSvg(nx, ny, mask, s, xmin, ymin, cells, title, "CI", MapPalette.WaterScale, overlay, Path.ChangeExtension(png, ".svg"), 2.0, options: o2);
            return png;
        }

        /// <summary>Writes the per-plant results table (minimal CSV, Excel-safe UTF-8) and
        /// returns its path.</summary>
        public static string ExportCsv(PollinationRun run, string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            var path = Path.Combine(outputDirectory, "pollination.csv");
            var rows = new System.Text.StringBuilder();
            rows.AppendLine("Plant,Species,Role,Coverage index,Class,Main source,Distance to main source (m),Sources within r_max,Note,X (m),Y (m)");
            // False sorts before true, so rated and uncovered rows come first, ordered by
            // ascending coverage with the worst first. Pollinizers follow, and not-rated rows come
            // last.
            foreach (var r in run.Rows.OrderBy(r => r.Role == PollinationRole.Skipped).ThenBy(r => r.Role == PollinationRole.Source).ThenBy(r => r.CoverageIndex))
            {
                // Coverage and source count stay blank for pollinizers and not-rated rows.
                bool isRated = r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both;
                rows.Append(WindAnalysisService.Csv(r.Label)).Append(',').Append(WindAnalysisService.Csv(r.SpeciesName)).Append(',')
                    .Append(r.Role).Append(',')
                    .Append(isRated ? WindAnalysisService.F(r.CoverageIndex, "0.00") : string.Empty).Append(',')
                    .Append(WindAnalysisService.Csv(CoverageClasses.Label(r.Class))).Append(',')
                    .Append(r.NearestSourceId != null ? "#" + r.NearestSourceId : string.Empty).Append(',')
                    .Append(r.NearestSourceDistance != null ? WindAnalysisService.F(r.NearestSourceDistance.Value, "0.#") : string.Empty).Append(',')
                    .Append(isRated ? r.SourcesInRange.ToString() : string.Empty).Append(',')
                    .Append(WindAnalysisService.Csv(r.Note)).Append(',')
                    .Append(WindAnalysisService.F(r.X, "0.##")).Append(',').AppendLine(WindAnalysisService.F(r.Y, "0.##"));
            }
            // The true argument writes a byte-order mark so Excel opens the file as UTF-8.
            File.WriteAllText(path, rows.ToString(), new System.Text.UTF8Encoding(true));
            return path;
        }

        /// <summary>Species whose pollens the given species' flowers accept (16.6): the same
        /// pollination group and flowering window. Alone in the group: its own species (self)
        /// or wind-only lines. Ordered by common name.</summary>
        public static List<RevitLandscapePlugin.Core.Models.PlantSpeciesData> CompatibleSourceSpecies(string receiverSpeciesId)
        {
            var lib = SceneState.Current.Library;
            // An unknown species id gives an empty list rather than an exception.
            if (!lib.Contains(receiverSpeciesId)) return new List<RevitLandscapePlugin.Core.Models.PlantSpeciesData>();
            var receiver = lib.Get(receiverSpeciesId);
            return lib.Species.Values.Where(s => PollinationAnalyzer.Compatible(s, receiver))
                .OrderBy(s => s.CommonName).ToList();
        }

        // Plants under a closed greenhouse: wind pollen never arrives (model-permitting type), so
        // they are handled by the greenhouse branch in Run, not by the outdoor model.
        internal static bool InGreenhouse(PollinationPlant pl)
        {
            var gh = WindAnalysisService.GreenhouseAt(pl.X, pl.Y);
            // A greenhouse in "vents" mode is rated by the outdoor wind model, as is any spot with
            // no greenhouse.
            return gh != null && gh.PollinationMode != "vents";
        }
    }
}
