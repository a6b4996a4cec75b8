/*
 * Tests pollination coverage, tree roles and the bloom calendar on a small pistachio orchard added
 * to the sample scene. Orchard places one male and three female trees on the x axis at known
 * distances, so coverage follows a simple power law. PollinationService.Run and SceneState.Current
 * take no project: they read the scene that the Sample set up, so Orchard must run first. Other
 * tests check the library entries that decide a tree's role, greenhouses overriding wind coverage,
 * and grid detection on a straight row.
 */
using System.Text.Json;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>J27: the pollination window shows PollinationService.Run; the bloom calendar window
/// builds Core BloomCalendar from the species in use.</summary>
[Collection("Scene")]
public class PollinationTests
{
    /// <summary>A wind-pollinated pistachio (dioecious), grown like the library's olive, with a
    /// power-law pollen kernel K(r) = r^-2 and a 50 m reference distance.</summary>
    private static PlantSpeciesData Pistachio(string id, string sex, int[] shedding, int[] receptive)
    {
        // Loads the shipped library from the test output's Data folder.
        var library = PlantLibrary.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "Data", "plant-library.json"));
        // Serializing and deserializing gives an independent copy of the olive, so the changes
        // below leave the library's entry untouched.
        var sp = JsonSerializer.Deserialize<PlantSpeciesData>(JsonSerializer.Serialize(library.Get("olive_chemlali")))!;
        (sp.Id, sp.CommonName, sp.ScientificName) = (id, "Pistachio " + sex, "Pistacia vera");
        // KernelA 1 and KernelB 2 give the r^-2 kernel, and RatioMin and RatioMax set the
        // recommended 1:8 to 1:12 that the warning quotes.
        sp.Pollination = new PollinationData
        {
            SexSystem = "dioecious", PlantSex = sex, Vector = "wind", SheddingMonths = shedding.ToList(), ReceptiveMonths = receptive.ToList(),
            KernelA = 1, KernelB = 2, MaxEffectiveDistanceM = 50, RatioMin = 8, RatioMax = 12,
        };
        return sp;
    }

    /// <summary>
    /// The optional callback runs after the pistachios are added, so a test can add greenhouses
    /// around trees that already exist.
    /// </summary>
    internal static Sample Orchard(int[] shedding, int[] receptive, Action<WelroViaProject>? more = null) => new(p =>
    {
        p.Species.Add(Pistachio("pistachio_m", "male", shedding, receptive));
        p.Species.Add(Pistachio("pistachio_f", "female", shedding, receptive));
        // With the male at x 100 and the females at x 125, 160 and 200, the distances are 25, 60
        // and 100 m.
        p.Plants.Add(new ProjectPlant { Id = 100, SpeciesId = "pistachio_m", XMeters = 100, YMeters = 0, PlantedYearsAgo = 10 });
        // Ids 101 to 103 follow increasing x, so ordering by Id also orders by distance from the
        // male.
        int id = 101;
        foreach (var x in new[] { 125.0, 160, 200 })
            p.Plants.Add(new ProjectPlant { Id = id++, SpeciesId = "pistachio_f", XMeters = x, YMeters = 0, PlantedYearsAgo = 10 });
        more?.Invoke(p);
    });

    [Fact]
    public void Female_trees_are_covered_by_the_male_pollen_that_reaches_them()
    {
        Orchard(new[] { 4 }, new[] { 4 });
        var run = PollinationService.Run(true);

        // No wind climate: pollen spreads evenly, so the index is (50 / distance)^2.
        var rows = run.Rows.Where(r => r.SpeciesId == "pistachio_f").OrderBy(r => r.Id).ToList();
        // With the 50 m reference: (50/25)^2 = 4, (50/60)^2 ≈ 0.694 and (50/100)^2 = 0.25; values
        // are rounded to 9 places to compare doubles.
        Assert.Equal(new[] { 4, Math.Round(50.0 * 50 / (60 * 60), 9), 0.25 }, rows.Select(r => Math.Round(r.CoverageIndex, 9)));
        Assert.Equal(new[] { CoverageClass.Green, CoverageClass.Yellow, CoverageClass.Orange }, rows.Select(r => r.Class));
        Assert.All(rows, r => Assert.Equal(100, r.NearestSourceId));
        Assert.Equal(PollinationRole.Source, run.Rows.Single(r => r.Id == 100).Role);
        Assert.Equal("pistachio_f", PollinationService.MainReceiverSpecies(run));
        // One male for three females is 1 pollinizer per 3 trees, denser than 1:8 to 1:12, so a
        // warning is raised.
        Assert.Contains("Pistachio female: 1 pollinizer per 3 trees, outside the recommended 1:8 to 1:12.", run.Warnings);
    }

    [Theory]
    [InlineData(null, null, null, PollinationRole.Skipped, "no pollination data in the library")]
    [InlineData("hand", "dioecious", "female", PollinationRole.Skipped, "hand-pollinated (e.g. date palm): pollinate by hand, wind coverage is not rated")]
    [InlineData("insect", "self-incompatible", null, PollinationRole.Skipped, "insect-pollinated: not rated (wind only in v1)")]
    [InlineData("wind", "self-fertile", null, PollinationRole.Skipped, "self-fertile: needs no pollinizer")]
    [InlineData("wind", "dioecious", null, PollinationRole.Skipped, "dioecious but the entry is not set male or female")]
    [InlineData("wind", "self-incompatible", null, PollinationRole.Both, null)]
    public void Library_entry_decides_whether_a_tree_gives_takes_or_is_not_rated(string? vector, string? sex, string? plantSex, PollinationRole role, string? problem)
    {
        // A null vector means the species has no PollinationData at all, which is the first case.
        var species = new PlantSpeciesData { Id = "x", Pollination = vector == null ? null : new PollinationData { Vector = vector, SexSystem = sex, PlantSex = plantSex } };
        // RoleOf returns the role with its reason; of these cases, only wind with
        // self-incompatible is rated, and it both gives and takes pollen.
        Assert.Equal((role, problem), PollinationAnalyzer.RoleOf(species));
    }

    [Fact]
    public void Greenhouse_pollination_decides_for_the_female_trees_inside()
    {
        Orchard(new[] { 4 }, new[] { 4 }, p =>
        {
            // The footprints put tree 101 (x 125) inside the bee house and tree 103 (x 200) inside
            // the closed house.
            p.Greenhouses.Add(new ProjectGreenhouse { Id = 1, Name = "Bee house", Footprint = Sample.Square(120, -5, 10), HeightMeters = 4, PollinationMode = "bees" });
            p.Greenhouses.Add(new ProjectGreenhouse { Id = 2, Name = "Closed house", Footprint = Sample.Square(195, -5, 10), HeightMeters = 4, PollinationMode = "none" });
        });
        var rows = PollinationService.Run(true).Rows;

        var bees = rows.Single(r => r.Id == 101);
        // Bee pollination sets full coverage whatever the distance, while "none" sets zero and
        // Red.
        Assert.Equal((1.0, CoverageClass.Green), (bees.CoverageIndex, bees.Class));
        Assert.StartsWith("Inside Bee house: ", bees.Note);
        Assert.Equal((0.0, CoverageClass.Red), (rows.Single(r => r.Id == 103).CoverageIndex, rows.Single(r => r.Id == 103).Class));
        // The tree outside keeps its wind-borne coverage.
        Assert.Equal(50.0 * 50 / (60 * 60), rows.Single(r => r.Id == 102).CoverageIndex, 9);
    }

    [Fact]
    public void Bloom_calendar_pairs_the_male_with_the_females_in_the_months_both_bloom()
    {
        // The male sheds in March and April; the females are receptive in April and May.
        Orchard(new[] { 3, 4 }, new[] { 4, 5 });
        // The scene read here is the one Orchard just set up, sample trees included.
        var scene = SceneState.Current;
        // Pairs each species in use with its number of instances, which becomes the bar's Plants
        // count.
        var inUse = scene.Instances.Select(i => scene.Library.Get(i.SpeciesId))
            .GroupBy(sp => sp.Id).Select(g => (g.First(), g.Count()));

        var calendar = BloomCalendar.Build(inUse);

        // The sample's own 30 apples and 16 olives show up as "other" bars next to the pistachios.
        Assert.Equal(new[] { ("Pistachio female", "female", 3), ("Pistachio male", "male", 1), ("Apple 'Gala'", "other", 30), ("Olive 'Chemlali'", "other", 16) },
            calendar.Bars.Select(b => (b.Name, b.Role, b.Plants)));
        var pair = Assert.Single(calendar.Pairs);
        Assert.Equal(("pistachio_m", "pistachio_f"), (pair.SourceId, pair.ReceiverId));
        // April is the only month in both the shedding (March, April) and receptive (April, May)
        // periods, and the pair's Overlap is 0.5.
        Assert.Equal(new[] { 4 }, pair.OverlapMonths);
        Assert.Equal((0.5, true), (pair.Overlap, pair.Known));
        // The olive has no pollination data: its bar is read from its flowering period, April-May.
        var olive = calendar.Bars.Single(b => b.SpeciesId == "olive_chemlali");
        Assert.Equal(new[] { 4, 5 }, olive.Receptive);
        Assert.True(olive.FromFlowering);
    }

    /// <summary>The grid that the pollinizer patterns and the budget's row length read, on trees
    /// in one straight row 5 m apart.</summary>
    [Fact]
    public void A_straight_row_of_trees_gets_its_spacing_and_one_column_per_tree()
    {
        // Ten trees at x 0, 5, …, 45 m with ids 0 to 9.
        var grid = PlantingGrid.Detect(Enumerable.Range(0, 10).Select(i => new PollinationPlant { Id = i, X = 5 * i, Y = 0 }).ToList());

        Assert.Equal(5.0, grid.TreeSpacingM, 9);
        // Taken in id order, the cells' columns run 0 to 9, one column per tree.
        Assert.Equal(Enumerable.Range(0, 10), grid.Cells.OrderBy(c => c.Key).Select(c => c.Value.col));
    }
}
