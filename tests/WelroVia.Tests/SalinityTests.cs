using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>J28: the salinity window runs AppHost.RunSalinity. AppHost holds WPF types and can't load
/// here, so its steps are taken as it takes them: point plants and zones handed to Core SalinitySite.</summary>
[Collection("Scene")]
public class SalinityTests
{
    /// <summary>The steps of AppHost.RunSalinity (project without measured data), by default with its default scenario.</summary>
    private static SalinitySiteRun RunSalinity(Sample s, SalinityScenario? a = null, SalinityScenario? b = null)
    {
        var project = s.Project;
        var design = IrrigationService.LastRun?.Design?.Plants?.ToDictionary(d => d.PlantId) ?? new();
        var plants = project.Plants.Where(p => p.AreaBoundary == null).Select(p => new SalinityPlant
        {
            Id = p.Id, SpeciesId = p.SpeciesId, X = p.XMeters, Y = p.YMeters,
            AgeYears = Math.Max(0, p.PlantedYearsAgo + project.CurrentAnalysisYearOffset), ZoneId = p.ZoneId,
            Method = design.GetValueOrDefault(p.Id)?.Method, HydrozoneId = design.GetValueOrDefault(p.Id)?.ZoneId,
        }).ToList();
        var zones = project.Zones.Select(z => new SiteZone(z.Id, z.Name)
        {
            Soil = z.Soil, Water = z.Water, Boundary = z.Boundary?.Select(b => new PointXY(b[0], b[1])).ToList(),
        }).ToList();
        a ??= new SalinityScenario { Name = "A", UseDesignProgram = false, Years = 20, Runs = 20 };
        var schedules = SalinitySimulationService.DesignSchedules();
        var run = SalinitySite.Run(a, zones, plants, id => s.State.Species(id), project.ClimateDataset?.Monthly, schedules);
        run.StartYear = DateTime.Today.Year + (int)Math.Round(project.CurrentAnalysisYearOffset);
        if (b != null) SalinitySite.RunCompare(run, b, zones, plants, id => s.State.Species(id), project.ClimateDataset?.Monthly, schedules);
        SalinitySimulationService.LastRun = run;
        if (SalinityHistory.Record(project, run, DateTime.Today) > 0) s.State.Dirty = true;
        return run;
    }

    [Fact]
    public void Each_zone_and_species_is_simulated_and_the_salty_water_builds_up_in_the_old_grove()
    {
        var s = new Sample();
        var run = RunSalinity(s);

        Assert.Equal(2, run.Units.Count);
        var olives = run.Units.Single(u => u.ZoneId == "old");
        var apples = run.Units.Single(u => u.ZoneId == "new");
        Assert.Equal((16, "olive_chemlali"), (olives.PlantIds.Count, olives.SpeciesId));
        Assert.Equal((30, "apple_gala"), (apples.PlantIds.Count, apples.SpeciesId));
        // Mean nearest-neighbour distance squared: olives 10 m apart, apples 6 m.
        Assert.Equal(100, olives.GroundAreaPerPlantM2, 9);
        Assert.Equal(36, apples.GroundAreaPerPlantM2, 9);
        // Irrigated where 0.6 x ET0 exceeds the month's rain: February to November.
        Assert.Equal(Enumerable.Range(2, 10), olives.Input.Irrigation.Months.OrderBy(m => m));
        Assert.Equal("drip", olives.Method);
        // Water at 6 dS/m raises the grove's soil from its 2 dS/m test above the olive's 4 dS/m
        // threshold, so its yield falls; the apples' 1.5 dS/m water keeps their soil far lower.
        var grove = olives.Result.Median.Years.Last();
        Assert.Equal(20, olives.Result.Median.Years.Count);
        Assert.InRange(grove.EceRootZone, olives.Response.EceThreshold, 6 * 1.5);
        Assert.True(grove.RelativeYield < 1);
        Assert.True(apples.Result.Median.Years.Last().EceRootZone < grove.EceRootZone);
        // The run is kept in the project's history, zone by zone.
        Assert.True(s.State.Dirty);
        Assert.Equal(new[] { ("old", 2.0), ("new", 1.0) }, s.Project.SalinityPredictions!.Select(p => (p.ZoneId!, p.StartEce!.Value)));
        Assert.All(s.Project.SalinityPredictions!, p => Assert.Equal(20, p.Years.Count));
    }

    [Fact]
    public void Units_without_climate_water_test_or_tolerance_are_not_simulated()
    {
        var dry = new Sample(p => p.ClimateDataset!.Monthly.RemoveAt(11));
        var noClimate = RunSalinity(dry);
        Assert.Empty(noClimate.Units);
        Assert.Equal("No monthly climate (ET0 and rain) - import climate data first.", noClimate.Notes.Single());

        var s = new Sample(p =>
        {
            p.Zones[1].Water = null;
            p.Species.Add(new PlantSpeciesData { Id = "mystery_shrub", CommonName = "Mystery shrub", Type = "shrub" });
            p.Plants.Add(new RevitLandscapePlugin.Core.Project.ProjectPlant { Id = 99, SpeciesId = "mystery_shrub", XMeters = -30, YMeters = 0, ZoneId = "old" });
        });
        var run = RunSalinity(s);
        Assert.Equal("No irrigation water test (EC or TDS) for this zone.", run.Units.Single(u => u.ZoneId == "new").Skipped);
        Assert.Equal("No salinity tolerance for this species in the library.", run.Units.Single(u => u.SpeciesId == "mystery_shrub").Skipped);
        Assert.Single(run.Simulated);
    }

    [Fact]
    public void After_an_irrigation_design_both_scenarios_on_the_design_program_take_its_schedules()
    {
        var s = new Sample();
        IrrigationService.Run();
        var run = RunSalinity(s, new SalinityScenario { Name = "A", UseDesignProgram = true, Years = 20, Runs = 20 },
            new SalinityScenario { Name = "B", UseDesignProgram = true, Years = 20, Runs = 20 });

        // Olives and apples each sit in a hydrozone of the design, in run A and in compare run B.
        Assert.Equal(4, run.Units.Concat(run.Compare!.Units).Count(u => u.ScheduleSource == "design program"));
    }
}
