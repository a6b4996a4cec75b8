/*
 * Adds a second pass of layers to a scene that Build has already made: a per-plant daily
 * water-need layer, a pollination overlay, converted maps and a list of totals. The water and
 * pollination results are cached in static fields keyed on the current instances and the language,
 * so rebuilding an unchanged scene reuses them. Failures inside these layers are caught and turn
 * into a missing layer rather than a failed scene. Totals reads the same water layer the viewer
 * draws, so both show the same numbers. Also holds the climate summary and the herd seed that
 * Build uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Viewer3D;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using Tr = RevitLandscapePlugin.Services.Tr;

namespace WelroVia.Desktop
{
    /// <summary>Companion to Scene3D.Build (split for size). Second-pass layers.</summary>
    public static partial class Scene3D
    {
        /// <summary>Layers that need a built scene in their language (names, series).</summary>
        public static void AddStudyLayers(Viewer3DScene scene, AppState state)
        {
            // The water layer is computed before Totals because Totals sums its values.
            var p = state.Project;
            var water = WaterThisWeek();
            if (water != null) scene.PlantLayers.Add(water);
            scene.Pollination = PollinationOfFarm();
            // Map conversion failures are swallowed so the other study layers still reach the
            // scene.
            try { scene.Maps.AddRange(Viewer3DMapSink.ToViewerMaps(Viewer3DMapSink.All, scene.Lang)); }
            catch (System.Exception) { } // optional: never fail the scene
            scene.Totals.AddRange(Totals(p, water));
        }

        // ---- Water this week ---------------------------------------------

        /// <summary>Water need of the current week, cached per scene and language.</summary>
        private static Viewer3DPlantLayer WaterThisWeek()
        {
            try
            {
                // Uses the current scene-state instances rather than the project plants, so an
                // empty instance list yields no layer.
                var state = SceneState.Current;
                if (state == null || state.Instances.Count == 0) return null;
                // Week of year from day of year, clamped to 1..52: 1 January gives (0/7)+1 = 1,
                // day 15 gives (14/7)+1 = 3, and day 365 would give 53 but is clamped to 52.
                var week = Math.Max(1, Math.Min(52, (DateTime.Today.DayOfYear - 1) / 7 + 1));
                double sx = 0, sy = 0;
                foreach (var d in state.Instances) { sx += d.XMeters; sy += d.YMeters; }
                // The cache key changes when the week, the instance count, the rounded coordinate
                // sums or the language change; moves that keep both sums equal to one decimal
                // reuse the old layer.
                var key = week + "|" + state.Instances.Count + "|" + sx.ToString("0.0") + "|" + sy.ToString("0.0") + "|" + Tr.Language;
                // A hit returns the same layer object that was returned before.
                if (key == _waterKey) return _water;
                var weeks = WaterAnalysisService.AnalyzeWeek(0, week, 0.75);
                var layer = new Viewer3DPlantLayer { Title = Tr.T("Water need this week"), Units = Tr.T("L a day"),
                    Colors = new List<string> { "#e3effc", "#a9cdf6", "#5fa3ec", "#1e6fd9", "#0b4fa8" } };
                // Weekly applied water divided by 7 and rounded to 0.1 gives litres a day per
                // instance.
                foreach (var r in weeks) layer.Values[r.InstanceId] = Math.Round(r.AppliedWaterLiters / 7, 1);
                if (layer.Values.Count == 0) return null;
                var sorted = layer.Values.Values.OrderBy(v => v).ToList();
                // Low is the 2nd percentile of the sorted values: with 100 values it is sorted[2],
                // with 10 values sorted[0].
                layer.Low = sorted[(int)(sorted.Count * 0.02)];
                // High is the 98th percentile, capped at the last index and kept at least 0.1
                // above Low, so a single value gives Low = v and High = v + 0.1.
                layer.High = Math.Max(layer.Low + 0.1, sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.98))]);
                // Labels drop decimals once High reaches 100, otherwise keep one optional decimal.
                layer.MinLabel = layer.Low.ToString(layer.High >= 100 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
                layer.MaxLabel = layer.High.ToString(layer.High >= 100 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);
                _waterKey = key; _water = layer;
                return layer;
            }
            catch (System.Exception) { return null; }
        }

        // ---- Pollination (farm scene) ------------------------------------

        private static Viewer3DPollination PollinationOfFarm()
        {
            try
            {
                var state = SceneState.Current;
                if (state == null || state.Instances.Count == 0) return null;
                double sx = 0, sy = 0;
                foreach (var d in state.Instances) { sx += d.XMeters; sy += d.YMeters; }
                // The key adds the sorted distinct species list, so swapping a species at the same
                // positions still reruns the analysis.
                var key = state.Instances.Count + "|" + sx.ToString("0.0") + "|" + sy.ToString("0.0") + "|"
                        + string.Join(",", state.Instances.Select(x => x.SpeciesId).Distinct().OrderBy(x => x)) + "|" + Tr.Language;
                if (key == _pollenKey) return _pollen;
                // The key is stored before the run with a null result, so an empty run or an
                // exception leaves later calls with the same key returning null without rerunning.
                _pollenKey = key; _pollen = null;
                var run = PollinationService.Run(atMaturity: true);
                // Rows that receive pollen (Receiver or Both) and rows that give pollen (Source or
                // Both); a tree with role Both is in both lists.
                var row = run.Rows.Where(r => r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both).ToList();
                var res = run.Rows.Where(r => r.Role == PollinationRole.Source || r.Role == PollinationRole.Both).ToList();
                if (row.Count == 0 && res.Count == 0) return null;
                var main = PollinationService.MainReceiverSpecies(run);
                var v = new Viewer3DPollination
                {
                    Species = row.FirstOrDefault(r => r.SpeciesId == main)?.SpeciesName ?? main,
                    Note = string.Join(" ", run.Warnings.Select(Tr.T))
                };
                // Every row except Skipped is coloured, whatever its role.
                foreach (var r in run.Rows.Where(r => r.Role != PollinationRole.Skipped))
                    v.Trees.Add(new Viewer3DPollenTree { Id = r.Id, Color = PollinationService.HexOf(r) });
                // The pollinizer count takes only pure Source rows, not rows with role Both.
                v.Classes.Add(new Viewer3DPollenClass { Label = Tr.T("Pollen source (pollinizer)"), Color = "#1e6fd9", Count = run.Rows.Count(r => r.Role == PollinationRole.Source) });
                foreach (var c in new[] { CoverageClass.Green, CoverageClass.Yellow, CoverageClass.Orange, CoverageClass.Red })
                    v.Classes.Add(new Viewer3DPollenClass { Label = Tr.T(CoverageClasses.Label(c)), Color = CoverageClasses.Hex(c), Count = row.Count(r => r.Class == c) });
                var optimal = row.Count(r => r.Class == CoverageClass.Green);
                // Integer percent of receivers in the green class: 7 green of 9 gives 700 / 9 =
                // 77, shown as "77 %"; no receivers gives an empty chip.
                v.Chip = row.Count > 0 ? optimal * 100 / row.Count + " %" : string.Empty;
                // Plume of each pollen source.
                if (main != null && run.Models.TryGetValue(main, out var model))
                    foreach (var plant in run.Plants.Where(p => run.SourceOutput.ContainsKey((p.Id, main))))
                    {
                        // Each plume is computed for plants with output for the main receiver
                        // species, using that species' model, and its outline is rounded to
                        // centimetres.
                        var plume = PollinationAnalyzer.Plume(plant, run.SourceOutput[(plant.Id, main)], model);
                        v.Sources.Add(new Viewer3DPollenSource { X = plant.X, Y = plant.Y, Height = plant.HeightM,
                            Plume = plume.Select(q => new[] { Math.Round(q.X, 2), Math.Round(q.Y, 2) }).ToList() });
                    }
                // Writes a coverage map into a temp folder; failures there do not stop the
                // overlay.
                try { PollinationService.ExportCoverageMap(run, Path.Combine(Path.GetTempPath(), "WelroVia", "pollen-3d"), null); } catch (System.Exception) { }
                _pollen = v;
                return v;
            }
            catch (System.Exception) { return null; }
        }

        private static List<Viewer3DTotal> Totals(WelroViaProject p, Viewer3DPlantLayer water)
        {
            var list = new List<Viewer3DTotal>();
            void Add(string group, string label, string value) => list.Add(new Viewer3DTotal { Group = Text(group), Label = Text(label), Value = value });
            // Plants marked "remove" are left out of every plant total.
            var plants = p.Plants.Where(x => x.Status != "remove").ToList();
            if (plants.Count > 0)
            {
                Add("Plants", "Plants", Number(plants.Count));
                Add("Plants", "Species", Number(plants.Select(x => x.SpeciesId).Distinct().Count()));
            }
            var zoneArea = p.Zones.Sum(z => Area(z.Boundary));
            // Areas of 10,000 m² or more are shown in hectares: 25,000 m² becomes "2.50 ha", 9,500
            // m² stays "9,500 m²".
            if (zoneArea > 0) Add("Land", "Zones", zoneArea >= 10000 ? Number(zoneArea / 10000, "0.00") + " ha" : Number(zoneArea) + " m²");
            var mapped = p.Crops.Sum(c => Area(c.Boundary));
            if (mapped > 0) Add("Land", "Crop fields", mapped >= 10000 ? Number(mapped / 10000, "0.00") + " ha" : Number(mapped) + " m²");
            // Each hedge counts its straight length from start to end point.
            var hedges = p.Hedges.Sum(h => Math.Sqrt(Math.Pow(h.X1Meters - h.X0Meters, 2) + Math.Pow(h.Y1Meters - h.Y0Meters, 2)));
            if (hedges > 0) Add("Land", "Hedges", Number(hedges) + " m");
            // Water need this week: the drawn layer summed over the same region.
            if (water != null && water.Values.Count > 0)
            {
                // The layer values are litres a day per plant, so the sum is litres a day for the
                // whole layer.
                var liters = water.Values.Values.Sum();
                // 2,500 L a day is shown as "2.5 m³", 800 L as "800 L".
                Add("Water this week", "A day", liters >= 1000 ? Number(liters / 1000, "0.0") + " m³" : Number(liters, "#,##0") + " L");
                // Weekly total in cubic metres: 2,500 L a day gives 2,500 × 7 / 1000 = 17.5 m³.
                Add("Water this week", "A week", Number(liters * 7 / 1000, "0.0") + " m³");
            }
            var live = p.Livestock;
            if (live != null)
            {
                var lib = AnimalLibrary.Default;
                // Groups are gathered by the species of their breed, and groups whose breed
                // resolves to no species are dropped.
                foreach (var sp in live.Groups.GroupBy(g => lib.Breed(g.BreedId).Item1).Where(x => x.Key != null))
                {
                    // Head counts are taken as of today and summed over every class in each group.
                    var head = sp.Sum(g => LivestockHousingCheck.Heads(live, g, DateTime.Today).Values.Sum());
                    if (head > 0) Add("Animals", sp.Key.Name, Number(head));
                }
                // A null fence list counts as no fences.
                var fence = (live.Fences ?? new List<LivestockFence>()).Sum(f => f.LengthM());
                if (fence > 0) Add("Animals", "Fences", Number(fence) + " m");
                var roofed = live.Housings.Where(h => HousingKinds.Roofed(h.Kind)).Sum(h => LivestockHousingCheck.AreaM2(h));
                if (roofed > 0) Add("Animals", "Buildings", Number(roofed) + " m²");
            }
            return list;
        }

        // ---- Climate (own data only) -------------------------------------

        private static Viewer3DClimate ClimateOf(WelroViaProject p)
        {
            var climate = new Viewer3DClimate();
            var monthly = p.ClimateDataset?.Monthly;
            // Monthly values are used only when at least 12 entries exist; each month is looked up
            // by number, so a missing month yields null temperatures.
            if (monthly != null && monthly.Count >= 12)
                for (var m = 1; m <= 12; m++)
                {
                    var c = monthly.FirstOrDefault(q => q.Month == m);
                    // Non-positive reference evapotranspiration is stored as null.
                    climate.Months.Add(new Viewer3DClimateMonth { TminC = c?.TminC, TmaxC = c?.TmaxC, Et0 = c != null && c.Et0MmPerDay > 0 ? c.Et0MmPerDay : (double?)null });
                }
            var wind = p.WindClimate;
            // Wind is only added when the year-round rose has positive total frequency, which
            // makes it the final fallback for every month.
            if (wind != null && (wind.SectorFrequency?.Sum() ?? 0) > 0)
            {
                // Gust factors of 1 or less are replaced with 1.5.
                var w = new Viewer3DWind { Gust = wind.GustFactor > 1 ? wind.GustFactor : 1.5 };
                for (var m = 0; m < 12; m++)
                {
                    // Daytime rose of the month when present; falls back to the
                    // monthly rose, then to the year-round rose.
                    var freq = (DayFreq(wind.MonthlyDayFrequency, ref m) ?? DayFreq(wind.MonthlyFrequency, ref m) ?? wind.SectorFrequency);
                    // The month's dominant sector; on a tie the lower index wins because the
                    // descending sort keeps order.
                    var best = Enumerable.Range(0, freq.Length).OrderByDescending(s => freq[s]).First();
                    var deg = WindClimate.SectorCenterDeg(best);
                    // Daytime mean speed of that sector for the month when positive, else the
                    // year-round sector mean, else 0.
                    var speed = wind.MonthlyDayMeanSpeed != null && wind.MonthlyDayMeanSpeed.Length > m && wind.MonthlyDayMeanSpeed[m] != null && wind.MonthlyDayMeanSpeed[m][best] > 0
                        ? wind.MonthlyDayMeanSpeed[m][best] : wind.SectorMeanSpeed?[best] ?? 0d;
                    // Night speed is 60 % of the day speed; share is the sector's percent of the
                    // rose, e.g. frequencies [2, 5, 3] give sector 1 and 5 / 10 × 100 = 50.
                    w.Months.Add(new Viewer3DWindMonth { From = deg, Speed = Math.Round(speed, 1), NightSpeed = Math.Round(speed * 0.6, 1), Share = Math.Round(freq[best] / Math.Max(1e-9, freq.Sum()) * 100) });
                }
                climate.Wind = w;
            }
            // Null when neither monthly data nor wind was found, so the viewer gets no climate
            // block.
            return climate.Months.Count == 0 && climate.Wind == null ? null : climate;
        }

        /// <summary>
        /// Turns text into a repeatable seed: the same herd id always gives the same number across
        /// runs.
        /// </summary>
        private static int StableSeed(string text)
        {
            unchecked
            {
                var h = (int)2166136261;
                // Each character is xored into the hash, then multiplied, with overflow wrapping
                // in the unchecked block.
                foreach (var ch in text) h = (h ^ ch) * 16777619;
                // The remainder lies between -99,999 and 99,999, so the result is always between 7
                // and 100,006.
                return Math.Abs(h % 100000) + 7;
            }
        }
    }
}
