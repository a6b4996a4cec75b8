using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// WS-C single source of truth for maintenance labour & machine hours. The fixed-horizon view and
/// the management-review tab must not drift apart, so both call this.
///
/// Task sources:
///   1. direct       — explicit StdMinutesPerUnit (hedge trimming, bed work)
///   2. turf         — the ASABE D497 machine catalogue (mow/fertilise) plus irrigation inspection
///   3. operations   — per-species `operations` in test-plant-library.json (WS-N)
///   4. harvest      — production forecast
///   5. care tasks   — project care tasks for the analysed year
/// </summary>
public static class MaintenanceWorkloadService
{
    /// <summary>
    /// Square metres in one acre, used to turn per-acre norms into per-m² rates. For example, 60
    /// min per acre becomes 60 / 4046.86 ≈ 0.0148 min per m².
    /// </summary>
    private const double AcreSqM = 4046.86;

    /// <summary>Runs with the given workforce, or with no restriction when none is given.</summary>
    public static MaintenanceScheduleResult Analyze(MaintenanceWorkforceProfile? workforce = null)
        => RunWithWorkforce(workforce ?? MaintenanceWorkforceProfile.NoRestriction());

    /// <summary>Adds a production-driven harvest task for every species whose forecast has a
    /// harvest rate, timed from the productivity forecast (ProductionService.QuickForecast). Where
    /// harvest tasks for a species already exist, the forecast harvest hours are spread over them
    /// instead of adding a new task.</summary>
    private static void HarvestFromForecast(List<MaintenanceTask> tasks, HashSet<string> presentSpecies, double offset)
    {
        ProductionForecast? production;
        // Any failure in the forecast skips only the harvest step, and the rest of the schedule is
        // still built. A null forecast is handled the same way.
        try { production = ProductionService.QuickForecast(offset, 1); }
        catch (Exception) { return; }
        if (production is null) return;

        foreach (var group in production.Plants
            .Where(pf => pf.HarvestRateKgPerHour is > 0 && presentSpecies.Contains(pf.SpeciesId))
            .GroupBy(pf => pf.SpeciesId))
        {
            // Harvest tasks already defined by species operations receive the forecast hours, so
            // the same harvest is not counted twice.
            var existing = tasks.Where(t => t.TargetSpeciesId == group.Key && t.Category == "harvest").ToList();
            if (existing.Count == 0)
            {
                // Only the first plant in the species group sets the months. If it has none, the
                // harvest defaults to October to December.
                var months = group.First().HarvestMonths ?? new List<int> { 10, 11, 12 };
                var freq = new double[12];
                // Months outside 1–12 are ignored. A repeated month sets the same slot, so it
                // still counts as one visit.
                foreach (var month in months.Where(month => month is >= 1 and <= 12))
                {
                    freq[month - 1] = 1;
                }

                var task = new MaintenanceTask
                {
                    Id = group.Key + "_harvest_forecast",
                    Name = "Harvest",
                    Category = "harvest",
                    TargetKind = MaintenanceTargetKind.Plant,
                    TargetSpeciesId = group.Key,
                    Driver = MaintenanceDriver.PerUnit,
                    FrequencyByMonth = freq,
                    SetupMinutes = 5,
                };
                tasks.Add(task);
                // Adding the new task to this list means the spreading loop below also fills its
                // minutes.
                existing.Add(task);
            }

            // Visits are the yearly occurrences summed over every harvest task of the species. For
            // example, 6 forecast hours over 3 visits gives 120 minutes per visit. If no visits
            // remain, for example when every month was out of range, the tasks keep no harvest
            // minutes.
            var visits = existing.Sum(t => t.FrequencyByMonth.Sum());
            if (visits <= 0) continue;

            foreach (var task in existing)
            {
                // Only the first HarvestHours entry is used. Every task gets the same per-instance
                // map. InstanceIds must be unique within the group, or ToDictionary throws.
                task.MinutesByInstance = group.ToDictionary(pf => pf.InstanceId, pf => pf.HarvestHours[0] * 60.0 / visits);
                task.Source = $"Production forecast {production.StartYear} / harvest rate ({string.Join(", ", group.Select(pf => pf.HarvestMethod + " " + pf.HarvestRateKgPerHour!.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kg/h").Distinct())})";
            }
        }
    }

    public static MaintenanceScheduleResult RunWithWorkforce(MaintenanceWorkforceProfile workforce)
    {
        var state = TestScene.SceneState.Current;
        var lib = state.Library;
        var offset = state.CurrentAnalysisYearOffset;

        var items = new List<MaintenanceTargetItem>();
        var plantSpeciesInScene = new HashSet<string>();
        foreach (var inst in state.Instances)
        {
            var age = inst.AgeAt(offset);
            // A negative age means the instance does not exist yet in the analysed year.
            if (age < 0) continue;
            var sp = lib.Get(inst.SpeciesId);

            // Instances with a boundary count as areas (turf or bed), not plants. They add no
            // species, so species operations and forecast harvest never apply to them.
            if (state.TryGetAreaBoundary(inst.Id, out var boundary))
            {
                var isTurf = string.Equals(sp.Type, "groundcover_grass", StringComparison.OrdinalIgnoreCase);
                // A null boundary or one with fewer than 3 points gives an area of 0.
                var areaSqM = boundary is { Count: >= 3 } ? PolygonGeometry.AbsoluteArea(boundary) : 0;
                items.Add(new MaintenanceTargetItem(inst.Id, isTurf ? MaintenanceItemKind.Turf : MaintenanceItemKind.FlowerBed, null)
                {
                    AreaSqM = areaSqM,
                });
                continue;
            }

            // Canopy area comes from the foliage cylinder radius. For example, r = 1.5 m gives
            // π·2.25 ≈ 7.07 m².
            var state2 = GrowthModel.Compute(sp, age);
            var cyl = PlantGeometry.FoliageCylinder(inst, state2);
            var radius = cyl.RadiusMeters;
            items.Add(new MaintenanceTargetItem(inst.Id, MaintenanceItemKind.Plant, inst.SpeciesId)
            {
                CanopyAreaSqM = Math.PI * radius * radius,
            });
            plantSpeciesInScene.Add(inst.SpeciesId);
        }

        foreach (var hedge in state.Hedges)
        {
            // AreaSqM is the hedge FACE area.
            items.Add(new MaintenanceTargetItem(hedge.Id, MaintenanceItemKind.Hedge, null)
            {
                AreaSqM = hedge.FaceAreaSqM,
            });
        }

        // Order matters. Species operations are added before the forecast harvest step, because
        // that step reuses any operation task whose category is "harvest".
        var tasks = new List<MaintenanceTask>();

        // WS-N: per-species operations from test-plant-library.json. The hours value is a
        // per-PLANT standard.
        foreach (var sid in plantSpeciesInScene)
        {
            var sp = lib.Get(sid);
            if (sp.Operations is null) continue;
            foreach (var op in sp.Operations)
            {
                var freq = new double[12];
                foreach (var m in op.Months)
                    if (m is >= 1 and <= 12) freq[m - 1] = 1;
                tasks.Add(new MaintenanceTask
                {
                    Id = $"{sid}_{op.Operation}",
                    Name = op.Operation,
                    Category = OperationCategories.Normalize(op.Operation),
                    TargetKind = MaintenanceTargetKind.Plant,
                    TargetSpeciesId = sid,
                    Driver = MaintenanceDriver.PerUnit,
                    StdMinutesPerUnit = op.HoursPerPlant * 60.0,
                    DirectMachineMinutesPerUnit = op.MachineryHoursPerPlant * 60.0,
                    FrequencyByMonth = freq,
                    SetupMinutes = 5,
                    Source = "test-plant-library.json species operations",
                });
            }
        }

        // Turf machine catalogue (only if a turf area exists).
        if (items.Any(i => i.Kind == MaintenanceItemKind.Turf))
        {
            // The turf set is added once, however many turf areas exist.
            tasks.AddRange(BuildTurfTasks());
        }

        // Direct/generic tasks.
        if (items.Any(i => i.Kind == MaintenanceItemKind.FlowerBed))
        {
            tasks.Add(BuildBedTask());
        }
        if (items.Any(i => i.Kind == MaintenanceItemKind.Hedge))
        {
            tasks.Add(BuildHedgeTask());
        }

        // Harvest is production-driven, not operation-driven: read the forecast from
        // ProductionService.QuickForecast for the SAME year this timeline runs at — scrubbing the
        // timeline year and re-running changes the yield, exactly like mowing frequency.
        HarvestFromForecast(tasks, plantSpeciesInScene, offset);

        // Project care tasks (ProjectFieldData.CareTasks, WS-O) for the analysed year are added on
        // top of the catalogue tasks.
        var year = DateTime.Today.Year + (int)Math.Round(offset);
        // Math.Round rounds halves to even, so an offset of 2.5 maps to today's year + 2, and 3.5
        // maps to + 4. Only care tasks whose Year equals that year are included.
        tasks.AddRange(CareTasks.ToMaintenanceTasks(state.FieldData?.CareTasks?.Where(t => t.Year == year)));

        return MaintenanceWorkloadEngine.Run(tasks, items, workforce);
    }

    /// <summary>Machine-catalogue tasks for lawn areas. Frequencies are PLACEHOLDERS (marked) until
    /// the management factsheet is transcribed; the machine norms themselves are defaults.</summary>
    private static List<MaintenanceTask> BuildTurfTasks()
    {
        var riderMower = new MaintenanceMachine("Rider mower 1.83 m", 1.83, 8.0, 0.8, 1);
        var spreader = new MaintenanceMachine("Push spreader 2 m", 2.0, 4.0, 0.69, 1);

        // PLACEHOLDER frequencies (times/month).
        var mowFreq = new[] { 2.0, 2, 3, 4, 4, 4, 4, 4, 4, 3, 2, 2 };
        // Four applications a year: March, May, September and November.
        var fertFreq = new[] { 0.0, 0, 1, 0, 1, 0, 0, 0, 1, 0, 1, 0 };
        // Irrigation INSPECTION is direct work (APPA: 60 min per acre per visit).
        const double inspectMinutesPerAcre = 60d;

        // The inspection rate is 60 / 4046.86 ≈ 0.0148 min per m² per visit, so a 2000 m² lawn
        // takes about 29.7 min per visit.
        return new List<MaintenanceTask>
        {
            new()
            {
                Id = "mow_turf", Name = "Mowing turf (rider)", Category = "mowing",
                TargetKind = MaintenanceTargetKind.Turf, Driver = MaintenanceDriver.MachineArea,
                Machine = riderMower, FrequencyByMonth = mowFreq, SetupMinutes = 15,
                Source = "ASABE D497 field capacity",
            },
            new()
            {
                Id = "fert_turf", Name = "Fertilising turf", Category = "fertilising",
                TargetKind = MaintenanceTargetKind.Turf, Driver = MaintenanceDriver.MachineArea,
                Machine = spreader, FrequencyByMonth = fertFreq, Source = "ASABE D497 field capacity",
            },
            new()
            {
                Id = "irr_check_turf", Name = "Irrigation inspection & repair", Category = "irrigation",
                TargetKind = MaintenanceTargetKind.Turf, Driver = MaintenanceDriver.PerAreaArea,
                StdMinutesPerUnit = inspectMinutesPerAcre / AcreSqM,
                FrequencyByMonth = new[] { 1.0, 1, 2, 2, 4, 4, 4, 4, 4, 2, 1, 1 }, Source = "APPA: 60 min/acre per visit",
            },
        };
    }

    /// <summary>Placeholder direct-work task for planting areas.</summary>
    private static MaintenanceTask BuildBedTask() => new()
    {
        Id = "weed_beds", Name = "Flower beds: weeding, deadheading", Category = "ornamental",
        TargetKind = MaintenanceTargetKind.FlowerBed, Driver = MaintenanceDriver.PerAreaArea,
        StdMinutesPerUnit = 0.6,
        FrequencyByMonth = new[] { 1.0, 1, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1 }, Source = "PLACEHOLDER",
    };

    /// <summary>Placeholder direct task for hedge trimming. Frequency PLACEHOLDER (tables come from
    /// the factsheet).</summary>
    private static MaintenanceTask BuildHedgeTask() => new()
    {
        Id = "trim_hedge", Name = "Hedge trimming", Category = "pruning",
        TargetKind = MaintenanceTargetKind.Hedge, Driver = MaintenanceDriver.PerLength,
        StdMinutesPerUnit = 1.2, FrequencyByMonth = new[] { 0.0, 0, 0, 1, 0, 1, 0, 0, 1, 0, 0, 0 }, Source = "PLACEHOLDER",
    };
}
