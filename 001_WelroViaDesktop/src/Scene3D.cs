/*
 * Turns the project held in AppState into a viewer scene: header and site data, point plants with
 * growth tables per species, area plantings and crop fields, zones, hedges, greenhouses and shade
 * structures, livestock pens and herds, climate, an embedded base map, and optionally salinity
 * steps. Build does not add the water, pollination, map or totals layers; AddStudyLayers adds
 * those to a scene that is already built. The static fields below are the caches those study
 * layers read and refill, and they are shared by every scene built in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Viewer3D;
using RevitLandscapePlugin.Services;
using TextBox = System.Windows.Controls.TextBox;

namespace WelroVia.Desktop
{
    /// <summary>Builds the native 3-D scene.</summary>
    public static partial class Scene3D
    {
        /// <summary>
        /// Key and last result of the water layer, reused while the key is unchanged.
        /// </summary>
        private static string _waterKey;
        private static Viewer3DPlantLayer _water;
        /// <summary>
        /// Key and last result of the pollination overlay; a stored key with a null result means
        /// that no overlay exists for that key.
        /// </summary>
        private static string _pollenKey;
        private static Viewer3DPollination _pollen;
        public static Viewer3DScene Build(AppState state, RevitLandscapePlugin.Core.Salinity.SalinitySiteRun salinity = null, int horizon = 30)
        {
            var p = state.Project;
            // The start offset is clamped to 0..horizon, so an analysis offset of 40 with horizon
            // 30 starts at 30.
            var scene = new Viewer3DScene { Title = p.Name, Subtitle = Viewer3DText.Subtitle(p.Plants.Count, DateTime.Today, UiSettingsService.GetLanguage()), SiteLatitude = p.Site.Latitude, SiteLongitude = p.Site.Longitude, TrueNorthRad = p.Site.TrueNorthRad, YearNow = DateTime.Today.Year, HorizonYears = horizon, StartOffsetYears = Math.Max(0, Math.Min(horizon, p.CurrentAnalysisYearOffset)), Lang = UiSettingsService.GetLanguage() };
            // Only point plants with a known species that are not marked "remove" take part in row
            // numbering.
            var plants = p.Plants.Where(x => x.AreaBoundary == null && x.Status != "remove" && state.Species(x.SpeciesId) != null).ToList();
            // Row codes are assigned only when there are at least 100 such plants; each prefix is
            // the zone name plus " - " when a zone matches, followed by the species' common name.
            var codes = plants.Count >= 100 ? RowNumbering.Assign(plants.Select(t => (t.Id, t.XMeters, t.YMeters, Prefix: (p.Zones.FirstOrDefault(z => z.Id == t.ZoneId)?.Name is string zone ? zone + " - " : string.Empty) + state.Species(t.SpeciesId).CommonName))).Item1 : new Dictionary<int, TreeCode>();
            // Starts at 1 so the growth tables always cover at least one year.
            var maxAge = 1.0;
            var measured = state.MeasuredNow();
            foreach (var plant in p.Plants.Where(x => x.Status != "remove"))
            {
                var species = state.Species(plant.SpeciesId);
                if (species == null) continue;
                // Plantings with an area boundary of three or more points become fields whose
                // height is the foliage height at the analysed age, never below age 0; a boundary
                // with fewer points is drawn as a single plant without a row code.
                if (plant.AreaBoundary != null && plant.AreaBoundary.Count >= 3)
                {
                    var h = GrowthModel.Compute(species, Math.Max(0, plant.PlantedYearsAgo + p.CurrentAnalysisYearOffset)).FoliageHeightM;
                    scene.Fields.Add(new Viewer3DField { Name = species.CommonName, Key = plant.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), Color = state.ColorOf(species.Id), Points = plant.AreaBoundary.Select(b => new[] { b[0], b[1] }).ToList(), Z = plant.ZMeters, Height = h });
                    continue;
                }
                // Age comes from the measured state when one exists, otherwise from the planted
                // years; the label appends the row code when one was assigned.
                scene.Plants.Add(new Viewer3DPlant { Id = plant.Id, SpeciesId = species.Id, X = Math.Round(plant.XMeters, 3), Y = Math.Round(plant.YMeters, 3), Z = Math.Round(plant.ZMeters, 3), AgeNow = Math.Round(measured?.Age(plant) ?? plant.PlantedYearsAgo, 2), Label = Tr.T(plant.Label ?? species.CommonName) + (codes.TryGetValue(plant.Id, out var treeCode) ? " · " + treeCode.Full : string.Empty), Zone = p.Zones.FirstOrDefault(z => z.Id == plant.ZoneId)?.Name });
                // Tracks the oldest age any point plant reaches by the end of the horizon.
                maxAge = Math.Max(maxAge, plant.PlantedYearsAgo + horizon);
                if (!scene.Species.ContainsKey(species.Id)) scene.Species[species.Id] = new Viewer3DSpecies { Name = Tr.T(species.CommonName), Scientific = species.ScientificName, Variety = species.Variety, Color = state.ColorOf(species.Id), Shape = Viewer3DExport.ShapeOf(species) };
            }
            // Growth tables run to the oldest age, at most 120 years: planted 12 years ago with
            // horizon 30 gives 42.
            var end = (int)Math.Ceiling(Math.Min(120, maxAge));
            // Done after the loop because the table length depends on every plant; only species
            // with point plants get a table.
            foreach (var item in scene.Species) item.Value.Growth = Viewer3DExport.GrowthTable(state.Species(item.Key), end);
            foreach (var zone in p.Zones.Where(z => z.Boundary != null && z.Boundary.Count >= 3)) scene.Zones.Add(new Viewer3DZone { Name = zone.Name, Points = zone.Boundary.Select(b => new[] { b[0], b[1] }).ToList() });
            foreach (var hedge in p.Hedges) scene.Hedges.Add(new Viewer3DHedge { X0 = hedge.X0Meters, Y0 = hedge.Y0Meters, X1 = hedge.X1Meters, Y1 = hedge.Y1Meters, Width = hedge.WidthMeters, Height = hedge.HeightMeters, Z = hedge.ZMeters });
            var cropDate = CropSeasons.AnalysisDate(p);
            foreach (var crop in p.Crops.Where(c => c.Boundary?.Count >= 3))
            {
                var profile = RevitLandscapePlugin.Core.Crops.CropCatalog.Get(crop.CropId);
                var season = profile == null ? null : CropSeasons.Of(p, crop, cropDate);
                // Height is 0 without a profile, the profile's full height without a season,
                // otherwise the modelled height on the analysis date, with the southern hemisphere
                // taken from a negative latitude.
                var height = profile == null ? 0 : season == null ? profile.MaxHeightM : RevitLandscapePlugin.Core.Crops.CropModel.HeightOn(profile, season.Sowing, cropDate, p.Site.Latitude < 0);
                var stage = profile == null || season == null ? null : RevitLandscapePlugin.Core.Crops.CropModel.StageOn(profile, season.Sowing, cropDate);
                // Colour follows the growth stage when one is known, else the profile colour, else
                // a default green; heights are kept at least 0.02 m.
                scene.Fields.Add(new Viewer3DField { Name = crop.Name, Key = "crop:" + crop.Id, Color = stage == null ? (profile?.Color ?? "#8bc34a") : MainWindow.StageColor(stage), Points = crop.Boundary.Select(b => new[] { b[0], b[1] }).ToList(), Height = Math.Max(0.02, height) });
            }
            foreach (var house in p.Greenhouses.Where(g => g.Footprint?.Count >= 3)) scene.Structures.Add(new Viewer3DStructure { Kind = "greenhouse", Name = house.Name, Points = house.Footprint.Select(b => new[] { b[0], b[1] }).ToList(), Z = house.ZMeters, Height = house.HeightMeters });
            foreach (var shade in p.ShadeStructures.Where(s => s.Footprint?.Count >= 3)) scene.Structures.Add(new Viewer3DStructure { Kind = "shade", Name = shade.Name, Points = shade.Footprint.Select(b => new[] { b[0], b[1] }).ToList(), Z = shade.ZMeters, Height = shade.HeightMeters, Shading = shade.ShadingPercent });
            AddAnimals(scene, p);
            scene.Climate = ClimateOf(p);
            // A null project path is passed as an empty string.
            var mapPath = p.BaseMapPath(state.Path ?? string.Empty);
            if (mapPath != null && File.Exists(mapPath))
            {
                // Only a .png extension is labelled PNG; every other image is labelled JPEG.
                var mime = Path.GetExtension(mapPath).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                // The whole image file is read and embedded as base64, so the scene carries the
                // map without a file path.
                scene.BaseMap = new Viewer3DImage { DataUri = "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(mapPath)), CenterX = p.BaseMap.CenterX, CenterY = p.BaseMap.CenterY, Width = p.BaseMap.WidthM, Height = p.BaseMap.HeightM, Rotation = p.BaseMap.Rotation };
                scene.Credit = p.BaseMap.Credit;
            }
            if (salinity != null)
            {
                // Salinity steps are the fixed years 0, 5, 10 and 20 plus the horizon, keeping
                // those within the horizon: horizon 30 gives 0, 5, 10, 20, 30 and horizon 10 gives
                // 0, 5, 10.
                var steps = new List<double> { 0, 5, 10, 20, horizon }.Where(s => s <= horizon).Distinct().ToList();
                scene.Steps = steps;
                // The offset is the salinity run's start year minus the current year.
                Viewer3DSalinity.Apply(scene, salinity, salinity.StartYear - DateTime.Today.Year, steps, UiSettingsService.GetLanguage());
            }
            return scene;
        }

        /// <summary>Adds the 3-D animals: fences, pens per housing, animals walking the paddocks.</summary>
        private static void AddAnimals(Viewer3DScene scene, WelroViaProject p)
        {
            var data = p.Livestock;
            if (data == null) return;
            // Fences with at least two points are added even when there are no housings.
            foreach (var f in (data.Fences ?? new List<RevitLandscapePlugin.Core.Livestock.LivestockFence>()).Where(x => x.Points?.Count >= 2))
                scene.Fences.Add(new Viewer3DFence { Kind = f.Kind, Name = f.Name, Points = f.Points.Select(b => new[] { b[0], b[1] }).ToList(), Height = f.Height });
            if (data.Housings.Count == 0) return;
            var lib = RevitLandscapePlugin.Core.Livestock.AnimalLibrary.Default;
            // Maps each drawable housing id to its pen's position in scene.Pens, so herds refer to
            // pens by index.
            var index = new Dictionary<string, int>();
            foreach (var h in data.Housings.Where(x => x.Boundary?.Count >= 3))
            {
                index[h.Id] = scene.Pens.Count;
                var roofed = RevitLandscapePlugin.Core.Livestock.HousingKinds.Roofed(h.Kind);
                // Without a set height a coop is 2.2 m, other roofed housings 3.5 m and open pens
                // 1.2 m.
                scene.Pens.Add(new Viewer3DPen { Kind = h.Kind, Name = h.Name, Points = h.Boundary.Select(b => new[] { b[0], b[1] }).ToList(), Height = h.HeightM ?? (h.Kind == "coop" ? 2.2 : roofed ? 3.5 : 1.2) });
            }
            // At most 3,000 animals are drawn over all herds, handed out in group order: groups of
            // 2,500 and 1,000 show 2,500 and 500.
            var budget = 3000;
            foreach (var g in data.Groups)
            {
                var (sp, breed) = lib.Breed(g.BreedId);
                if (sp == null) continue;
                // Herds are drawn only if at least one of their housings became a pen.
                var boxes = g.HousingIds.Where(index.ContainsKey).ToList();
                if (boxes.Count == 0) continue;
                var heads = RevitLandscapePlugin.Core.Livestock.LivestockHousingCheck.Heads(data, g, DateTime.Today);
                var count = heads.Values.Sum();
                var shown = Math.Min(budget, count);
                if (shown <= 0) continue;
                // Count keeps the full head count; only the drawn number is taken from the budget.
                budget -= shown;
                // Animals roam in open housings and open sheds and return home to roofed ones;
                // with no open housing they roam the roofed pens.
                var roam = boxes.Where(id => !RevitLandscapePlugin.Core.Livestock.HousingKinds.Roofed(data.Housing(id).Kind) || data.Housing(id).Kind == "open_shed").Select(id => index[id]).ToList();
                var night = boxes.Where(id => RevitLandscapePlugin.Core.Livestock.HousingKinds.Roofed(data.Housing(id).Kind)).Select(id => index[id]).ToList();
                if (roam.Count == 0) roam = new List<int>(night);
                // Young and male counts are scaled to the drawn number: 500 shown of 1,000 with
                // 200 young gives 100 young; the seed keeps herd placement the same across
                // rebuilds.
                scene.Herds.Add(new Viewer3DHerd { Id = g.Id, Species = sp.Id, Breed = g.BreedId, Name = g.Name, Count = count, Shown = shown, Roam = roam, Home = night, Young = count > 0 ? (int)Math.Round((double)(shown * heads["young"]) / count) : 0, Males = count > 0 ? (int)Math.Round((double)(shown * heads["male"]) / count) : 0, Follow = g.YoungWithMothers ?? true, Tags = data.CountsByTag(g) ? data.Animals.Where(a => a.GroupId == g.Id && a.Active && !string.IsNullOrEmpty(a.Tag)).Select(a => new Viewer3DTag { Tag = a.Tag, Name = a.Name, Sex = a.Sex, Dam = a.DamTag, Young = a.ClassOn(DateTime.Today, sp, breed) == "young" }).ToList() : new List<Viewer3DTag>(), Label = Tr.T(g.Name ?? sp.Name) + " · " + Tr.F("{0} head", count), Seed = StableSeed(g.Id ?? g.Name ?? "g") });
            }
        }
    }
}
