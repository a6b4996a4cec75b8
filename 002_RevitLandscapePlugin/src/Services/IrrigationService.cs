using System.Globalization;
using System.IO;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Roots;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Remembers, not recomputes. One run keeps the design, the year-long water
/// table and the plantings the design was built on; the report, the
/// controller export and the plan view all read that single run.
/// </summary>
public static class IrrigationService
{
    /// <summary>
    /// Replaced only when Run completes, and dropped by Clear when a project is opened or created.
    /// A Run that throws leaves the previous run in place.
    /// </summary>
    public static IrrigationRun? LastRun { get; private set; }

    /// <summary>
    /// The system being designed. One per scene, created with defaults the
    /// first time it is asked for.
    /// </summary>
    public static IrrigationSettings Settings
        => SceneState.Current.Irrigation ??= IrrigationSettings.CreateDefault();

    /// <summary>Efficiency of each planting's hydrozone, by instance id.</summary>
    public static Dictionary<int, double> EfficiencyByInstance { get; private set; } = new();

    /// <summary>Leaching requirement of each planting's hydrozone, by instance id.</summary>
    public static Dictionary<int, double> LeachingByInstance { get; private set; } = new();

    static readonly string[] ZoneColors =
    {
        "#1e6fd9", "#2e9e44", "#e8710a", "#8e44ad", "#c5221f", "#0097a7",
        "#795548", "#d4a017", "#5c6bc0", "#7cb342", "#ec407a", "#455a64",
    };

    /// <summary>
    /// Colours repeat after twelve zones. Index 13 gives 13 % 12 = 1, which is the second colour.
    /// </summary>
    public static string ColorOfZone(int index) => ZoneColors[index % ZoneColors.Length];

    // --- Plantings ---

    /// <summary>
    /// Every placed plant, with what irrigation needs to know about it.
    /// A planting drawn as an area (lawn, meadow, ground cover) is priced by
    /// its area; a point plant inside such an area is linked to it
    /// (InAreaFillId).
    /// </summary>
    public static List<IrrigationPlant> BuildPlants(List<string>? notes,
        IReadOnlyDictionary<int, double>? lightPercent = null)
    {
        var runtime = SceneState.Current;
        var library = runtime.Library;
        double yearOffset = runtime.CurrentAnalysisYearOffset;
        var inputs = ToleranceAnalysisService.BuildContext();
        IrrigationDefaults.LoadDefault();

        // Light at the plants: how much each one sits in the sun.
        var light = lightPercent != null
            ? new Dictionary<int, double>(lightPercent.ToDictionary(kv => kv.Key, kv => kv.Value))
            : new Dictionary<int, double>();
        // The shadow analysis runs only when the caller passes no light. A passed map is copied as
        // it is, without clamping.
        if (lightPercent == null)
        {
            try
            {
                // The 21st of the analysis month in the current calendar year. PACL is clamped to
                // 0..100.
                var noon = new DateTime(DateTime.Now.Year, runtime.CurrentAnalysisMonth, 21);
                foreach (var result in ShadowAnalysisService.Analyze(yearOffset, noon, out _, out _,
                             includeStructures: true))
                    light[result.InstanceId] = Math.Max(0, Math.Min(100, result.PaclPercent));
            }
            catch (Exception ex)
            {
                // The light map stays empty here, so every plant's LightPercent ends up null.
                notes?.Add($"Light at the plants could not be computed ({ex.Message}); "
                    + "every plant is treated as in the sun.");
            }
        }

        // The plantings drawn as areas, with a usable boundary.
        var lawnAreas = runtime.Instances
            .Where(i => runtime.TryGetAreaBoundary(i.Id, out var b) && b != null && b.Count >= 3)
            .ToList();

        var irrigationPlants = new List<IrrigationPlant>();
        foreach (var instance in runtime.Instances)
        {
            // A planting is dated against the analysis year, not the current year.
            double age = instance.AgeAt(yearOffset);
            // Not planted yet (a future planting): not in this year.
            if (age < 0) continue;
            // A species missing from the library drops the planting without a note.
            if (!library.Contains(instance.SpeciesId)) continue;

            var species = library.Get(instance.SpeciesId);
            var state = GrowthModel.Compute(species, age);
            // Is this planting a SPREADING one (an area of it), or a point
            // plant?
            bool hasArea = runtime.TryGetAreaBoundary(instance.Id, out var boundaryPoints)
                && boundaryPoints != null && boundaryPoints.Count >= 3;
            var kind = PlantingKinds.From(species.Type, hasArea);
            double x = instance.XMeters, y = instance.YMeters;
            string? zoneId = instance.ZoneId;
            var inputsNow = inputs;
            var conditions = ToleranceSiteResolver.Resolve(x, y, zoneId, inputsNow);
            var zone = ToleranceSiteResolver.ZoneAt(instance.XMeters, instance.YMeters,
                instance.ZoneId, inputs);
            var roots = PlantGeometry.ResolveRoots(instance, state);
            var effective = ToleranceBootstrap.Effective(species, null);
            // An area planting gets root radius 0 because it is priced by its area, not by a root
            // circle.
            var entry = new IrrigationPlant
            {
                Id = instance.Id,
                Label = instance.Label.Replace(" (placed)", string.Empty),
                SpeciesId = species.Id,
                SpeciesName = species.CommonName,
                Kind = kind,
                X = instance.XMeters,
                Y = instance.YMeters,
                Kc = state.CropCoefficient,
                LightPercent = light.TryGetValue(instance.Id, out var paclShare) ? paclShare : null,
                SoilZoneId = zone?.Id,
                SoilZoneName = zone?.Name,
                SoilTexture = conditions.SoilType ?? zone?.Soil?.SoilClass,
                AwcMmPerM = zone?.Soil?.AwcMmPerM,
                InfiltrationMmPerH = zone?.Soil?.InfiltrationMmPerH,
                Covered = conditions.IsCovered,
                RootRadiusM = hasArea ? 0 : roots.RadiusM,
                RootDepthM = roots.DepthM,
                CanopyRadiusM = state.FoliageWidthM / 2.0,
                // The species' own EC(e) threshold first, then its
                // tolerance block's.
                EcwDsM = conditions.WaterSalinityEcw,
                EceThresholdDsM = SpeciesEceThreshold(species) ?? SalinityThreshold(effective.SoilSalinity),
                SaltSpraySensitive = SprayClass(effective.SaltSpray),
            };
            if (hasArea)
            {
                // A planting spreading over an area (lawn, meadow, ground
                // cover): price the AREA, not one circle.
                entry.Boundary = new List<PointXY>(boundaryPoints!);
                // The absolute area makes the boundary's winding direction irrelevant. For
                // example, 0.02 kg/m² per year over 100 m² is 2 kg per year, about 0.038 kg per
                // week.
                entry.AreaM2 = PolygonGeometry.AbsoluteArea(boundaryPoints!);
                // Nitrogen at the species' rate per square metre over the
                // whole area.
                entry.NitrogenKgPerWeek = NutrientNeedAnalyzer.AnnualNitrogenRateKgPerSqMPerYear(species, age)
                    * entry.AreaM2 / 52.0;
            }
            else
            {
                // A point plant: nitrogen over a circle the size of its crown.
                double foliageArea = Math.PI * entry.CanopyRadiusM * entry.CanopyRadiusM;
                // The crown circle for canopy radius 1.5 m is π·1.5² ≈ 7.07 m².
                entry.NitrogenKgPerWeek = NutrientNeedAnalyzer.AnnualNitrogenDemandKgPerYear(
                    species, age, foliageArea) / 52.0;
                // A point plant inside a drawn area is linked to that area.
                var areaFill = lawnAreas.FirstOrDefault(a =>
                    PolygonGeometry.Contains(runtime.AreaBoundariesByInstanceId[a.Id],
                        instance.XMeters, instance.YMeters));
                // The first drawn area containing the point wins. The link stays null when none
                // contains it.
                entry.InAreaFillId = areaFill?.Id;

                // Growth stages: planting year, a young year and maturity.
                double youngAge = species.MaturityYears > 5
                    ? 5
                    : Math.Max(0.5, species.MaturityYears / 2.0);
                // Maturity is never earlier than the young stage: MaturityYears 0.4 gives young
                // 0.5 and maturity 0.5. The invariant culture keeps the label as "Year 2.5" in any
                // locale.
                foreach (var (stageName, stageAge) in new[]
                {
                    ("Planting year", 0.0),
                    ("Year " + youngAge.ToString("0.#", CultureInfo.InvariantCulture), youngAge),
                    ("Maturity", Math.Max(youngAge, species.MaturityYears)),
                })
                {
                    var stageState = GrowthModel.Compute(species, stageAge);
                    var stageRoots = PlantGeometry.ResolveRoots(instance, stageState);
                    entry.Stages.Add(new PlantStage
                    {
                        Name = stageName,
                        AgeYears = stageAge,
                        RootRadiusM = stageRoots.RadiusM,
                        RootDepthM = stageRoots.DepthM,
                        CanopyRadiusM = stageState.FoliageWidthM / 2.0,
                        Kc = stageState.CropCoefficient,
                    });
                }
            }
            irrigationPlants.Add(entry);
        }
        return irrigationPlants;
    }

    static readonly Dictionary<string,
        (PlantSpeciesData Species, double? Threshold)> _eceThresholds = new();

    /// <summary>
    /// The species' own EC(e) threshold (dS/m) from its salinity response,
    /// cached per species. Null when the species carries none.
    /// </summary>
    public static double? SpeciesEceThreshold(PlantSpeciesData species)
    {
        // A species without an id gets null and is never cached.
        if (species?.Id == null) return null;
        // The cache is static, so calls from different threads share it under this lock.
        lock (_eceThresholds)
        {
            // A reloaded library is a new object per species; only the one
            // in hand counts.
            if (_eceThresholds.TryGetValue(species.Id, out var cached) && ReferenceEquals(cached.Species, species))
                return cached.Threshold;
            var response = SalinityChecks.ResponseFor(species); // neutral: analysis defaults
            double? eceThreshold = response?.EceThreshold;
            _eceThresholds[species.Id] = (species, eceThreshold);
            return eceThreshold;
        }
    }

    /// <summary>
    /// The tolerance block's EC(e) threshold: a Maas-Hoffman block's
    /// Threshold when it has one, otherwise its OptMax. Null without a block.
    /// </summary>
    public static double? SalinityThreshold(NumericTolerance? block)
    {
        // A Maas-Hoffman block without a Threshold falls back to its OptMax, like any other block.
        if (block != null && block.IsMaasHoffman && block.Threshold is { } verified) return verified;
        return block?.OptMax;
    }

    /// <summary>
    /// Salt spray sensitivity: yes, no, or unknown.
    /// </summary>
    public static bool? SprayClass(string? saltSpray)
    {
        // The text is normalised first, so "Moderately Tolerant" becomes "moderately_tolerant".
        // Any unlisted value yields null, not false.
        var key = (saltSpray ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_');
        if (key.Length == 0) return null;
        // "Moderate" and moderately tolerant both count as sensitive.
        if (key == "sensitive" || key == "moderately_tolerant" || key == "moderate") return true;
        if (key == "tolerant" || key == "highly_tolerant") return false;
        return null;
    }

    // --- Assignments ---

    /// <summary>
    /// Groups the plantings into the scene's hydrozones and stores each
    /// planting's zone efficiency and leaching requirement.
    /// </summary>
    public static List<Hydrozone> RefreshAssignments(List<IrrigationPlant>? plants = null)
    {
        // Called without plants, this rebuilds them with no notes and with freshly computed light.
        plants ??= BuildPlants(null);
        var zones = Hydrozoning.Build(plants, Settings);
        StoreAssignments(zones);
        return zones;
    }

    /// <summary>
    /// New maps are built and then swapped in whole, so readers see either the old or the new
    /// assignment. A plant listed in two zones keeps the last zone's values. Unzoned plants are
    /// absent.
    /// </summary>
    static void StoreAssignments(List<Hydrozone> zones)
    {
        var efficiencies = new Dictionary<int, double>();
        var leaching = new Dictionary<int, double>();
        foreach (var zone in zones)
            foreach (int id in zone.PlantIds)
            {
                efficiencies[id] = zone.Efficiency;
                leaching[id] = zone.LeachingRequirement;
            }
        EfficiencyByInstance = efficiencies;
        LeachingByInstance = leaching;
    }

    /// <summary>
    /// A project opened or created starts as the program does: no design run and no hydrozone
    /// assignments, so the water check takes the efficiency chosen in its dialog.
    /// </summary>
    public static void Clear()
    {
        LastRun = null;
        StoreAssignments(new());
    }

    /// <summary>Builds the plantings, the hydrozones, the water year and the design.</summary>
    public static IrrigationRun Run(Action<string>? progress = null,
        IReadOnlyDictionary<int, double>? lightPercent = null)
    {
        var climate = ClimateGate.Require(ClimateService.Current);
        var runtime = SceneState.Current;
        var notes = new List<string>();

        progress?.Invoke("Reading the plantings...");
        var plants = BuildPlants(notes, lightPercent);
        // LastRun and the stored assignments are left untouched when there is nothing to irrigate.
        if (plants.Count == 0)
            throw new InvalidOperationException("There are no plantings to irrigate yet.");

        progress?.Invoke("Grouping hydrozones...");
        // Assignments are stored before the design, from the same plant list the design receives.
        RefreshAssignments(plants);

        // The weekly water need of each planting through the year, with its
        // rainfall credit.
        progress?.Invoke("Water through the year...");
        var (weeks, _) = WaterAnalysisService.ComputeFullYear(
            runtime.CurrentAnalysisYearOffset, 0.75);
        // Only the first 52 weeks are copied. A planting listed twice in a week keeps its first
        // entry.
        var perWeek = weeks.Take(52)
            .Select(w => w.PerInstance.GroupBy(x => x.InstanceId).ToDictionary(g => g.Key, g => g.First()))
            .ToList();
        foreach (var plant in plants)
        {
            for (int w = 0; w < perWeek.Count; w++)
            {
                // A planting absent from a week's table keeps whatever that week's slots already
                // held.
                if (!perWeek[w].TryGetValue(plant.Id, out var need)) continue;
                plant.GrossEtcLitersByWeek[w] = need.GrossEtcLiters;
                plant.RainCreditLitersByWeek[w] = need.EffectiveRainfallLiters;
            }
        }

        progress?.Invoke("Designing the system...");
        // The weekly demand and rain credit are filled in before the plants reach the design.
        var design = IrrigationEngine.Design(plants, Settings, climate);
        // The crop plan's fields join the design.
        CropIrrigation.Add(design, CropAnalysisService.Fields(), Settings);
        // The run notes join the design's own warnings, so the report and
        // the controller export carry them too.
        foreach (var note in notes)
            design.Issues.Add(new IrrigationIssue { Severity = IssueSeverity.Info, Text = note });

        // WaterYear keeps every computed week, not only the 52 copied into the plants.
        LastRun = new IrrigationRun { Design = design, Plants = plants, WaterYear = weeks };
        return LastRun;
    }

    /// <summary>
    /// Where to write a run's files: a folder of its own under Documents,
    /// named after the project.
    /// </summary>
    public static string NewExportFolder(string? projectName)
    {
        // Characters invalid in file names become '_', so "A/B" gives "A_B". A blank name gives
        // "Project". Trimming happens after the replacement.
        string stem = string.Concat((string.IsNullOrWhiteSpace(projectName)
            ? "Project" : projectName!)
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "WelroVia Reports", $"{stem}_irrigation_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The plan view the report embeds: plantings, structures, each zone's
    /// outlines, the emitters and the colour legend. Returns the legend.
    /// </summary>
    public static List<(string Label, string Color, string Code)> RenderZoneMap(
        IrrigationRun run, string pngPath)
    {
        var runtime = SceneState.Current;
        var scene = new PlanScene { IrrigationMode = true };
        // Every drawn area in the scene is drawn, including areas with no planting in the run.
        foreach (var area in runtime.AreaBoundariesByInstanceId.Values)
            scene.Fields.Add(area);
        foreach (var gh in runtime.Greenhouses)
            scene.Structures.Add(gh.Footprint);
        foreach (var s in runtime.ShadeStructures)
            scene.Structures.Add(s.Footprint);
        var legend = new List<(string, string, string)>();
        int colorIndex = 0;
        foreach (var zone in run.Design.Zones)
        {
            // The colour follows the zone's position in Design.Zones, so it matches ColorOfZone
            // for the same index. The colour also fills the legend's Code slot.
            string color = ColorOfZone(colorIndex++);
            bool overhead = IrrigationMethods.IsOverhead(zone.Method);
            foreach (var outline in zone.Outlines)
                scene.IrrigationZones.Add((outline, color, zone.Id, overhead));
            legend.Add(($"{zone.Id} {IrrigationMethods.Display(zone.Method)} - {zone.Name}", color, color));
        }
        // Annual plantings are left out of the plan.
        foreach (var p in run.Plants.Where(p => p.Kind != PlantingKind.Annual))
            scene.Plants.Add(new PlanPlant
            {
                Id = p.Id,
                X = p.X,
                Y = p.Y,
                CanopyRadius = p.CanopyRadiusM,
                RootRadius = p.RootRadiusM,
                Label = "#" + p.Id,
                Group = p.SpeciesId,
                GroupName = p.SpeciesName,
            });
        // Each watered plant's emitter ring and emitter positions.
        foreach (var p in run.Design.Plants.Where(p => p.Now != null))
        {
            scene.EmitterRings.Add((p.X, p.Y, p.Now.RingRadiusM));
            foreach (var (x, y) in p.Now.Positions)
                scene.EmitterDots.Add((x, y));
        }
        PlanRenderer.Render(scene, pngPath);
        return legend;
    }
}
