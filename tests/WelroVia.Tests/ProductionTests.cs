using System.Text.Json;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>J29: the production window runs AppHost.RunProduction: PrepareScene, then
/// ProductionService.Gather and RunAll. AppHost can't load without WPF, so its steps are taken here.</summary>
[Collection("Scene")]
public class ProductionTests
{
    [Fact]
    public void Forecast_gathers_every_fruit_tree_with_its_age_and_planting_density()
    {
        var s = new Sample();
        s.PrepareScene();
        var gather = ProductionService.Gather(null);
        var forecasts = ProductionService.RunAll(gather);

        Assert.Equal(46, gather.Plants.Count);
        Assert.All(gather.Plants.Where(p => p.SpeciesId == "olive_chemlali"), p => Assert.Equal(40, p.AgeAtStart));
        Assert.All(gather.Plants.Where(p => p.SpeciesId == "apple_gala"), p => Assert.Equal(3, p.AgeAtStart));
        // Trees per hectare from the mean of the four nearest neighbours: an inner olive has four
        // at 10 m, an inner apple (#23 at 11, -7) two at 6 m and two at 8 m.
        Assert.Equal(10000 / 100.0, gather.Plants.Single(p => p.InstanceId == 6).Site.LocalDensityTreesHa!.Value, 9);
        Assert.Equal(10000 / 49.0, gather.Plants.Single(p => p.InstanceId == 23).Site.LocalDensityTreesHa!.Value, 9);
        Assert.NotEmpty(forecasts);
        Assert.Same(forecasts, ProductionService.LastForecasts);
        foreach (var f in forecasts)
        {
            Assert.Equal(Enumerable.Range(DateTime.Today.Year, 30), f.Years);
            Assert.Empty(f.SkippedPlants);
            for (int y = 0; y < f.Horizon; y++)
                Assert.Equal(f.Plants.Sum(p => p.Kg[y]), f.SiteKg[y], 6);
            // The old olives bear in the first year; the three-year-old apples bear less per tree.
            Assert.True(f.Plants.Where(p => p.SpeciesId == "olive_chemlali").Average(p => p.Kg[0])
                        > f.Plants.Where(p => p.SpeciesId == "apple_gala").Average(p => p.Kg[0]));
        }
    }

    [Fact]
    public void A_species_with_harvest_months_and_a_legacy_curve_is_forecast_from_that_curve()
    {
        // A fig the project carries, made from the shipped Chemlali (so it has its harvest months and
        // no reference systems), with its yield in the legacy curve: 30 kg from 10 years.
        new Sample(p =>
        {
            var library = PlantLibrary.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "Data", "plant-library.json"));
            var fig = JsonSerializer.Deserialize<PlantSpeciesData>(JsonSerializer.Serialize(library.Get("olive_chemlali")))!;
            (fig.Id, fig.CommonName, fig.ScientificName) = ("fig", "Fig", "Ficus carica");
            fig.Impacts = new ImpactData { YieldCurve = new() { new AgeValue { AgeYears = 3, Value = 0 }, new AgeValue { AgeYears = 10, Value = 30 } } };
            p.Species.Add(fig);
            p.Plants.Add(new ProjectPlant { Id = 100, Label = "Fig", SpeciesId = "fig", XMeters = 100, YMeters = 0, PlantedYearsAgo = 12 });
        });
        foreach (var f in ProductionService.RunAll(ProductionService.Gather(null)))
        {
            Assert.Empty(f.SkippedPlants);
            var fig = f.Plants.Single(p => p.SpeciesId == "fig");
            Assert.Equal(30, fig.PeakKg);
            Assert.True(fig.Kg[0] > 0);
            Assert.Equal(new List<int> { 11, 12, 1 }, fig.HarvestMonths);
        }
    }

    [Fact]
    public void Plants_without_production_data_are_left_out_with_a_note()
    {
        new Sample(p => p.Plants.ForEach(x => x.SpeciesId = "hawthorn"));
        var gather = ProductionService.Gather(null);
        Assert.Empty(gather.Plants);
        Assert.Equal("No plant has production data (Plant Library > Production, or a reference profile such as olive).", gather.Notes.Single());
    }
}
