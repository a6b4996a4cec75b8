using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>J26: the wind risk window shows WindAnalysisService.Run; its pruning simulation reruns
/// the Core WindRiskAnalyzer with the pruning applied to the chosen trees.</summary>
[Collection("Scene")]
public class WindRiskTests
{
    [Fact]
    public void Every_tree_is_rated_against_the_design_wind_with_the_shelter_of_the_trees_upwind()
    {
        // A west wind of 6 m/s mean gusting to 25 m/s.
        new Sample(p => p.WindClimate = WindClimateBuilder.FromSimple(270, 6, 25));

        var run = WindAnalysisService.Run();

        Assert.Equal(46, run.Rows.Count);
        Assert.Equal(25 / 1.5, run.DesignMeanSpeed, 9);
        Assert.All(run.Rows, r => Assert.Equal(r.MinCws10 / run.DesignMeanSpeed, r.Ratio, 9));
        // Olive #1 stands at the west edge; olive #13 has three olives of its row upwind.
        var edge = run.Rows.Single(r => r.Id == 1);
        var lee = run.Rows.Single(r => r.Id == 13);
        Assert.Equal(1.0, edge.ShelterBySector[WindClimate.SectorOf(270)], 9);
        Assert.True(lee.ShelterBySector[WindClimate.SectorOf(270)] < 0.9);
        // At 1.3 times the design wind or more, with no hour above it, a tree is safe.
        Assert.All(run.Rows, r => Assert.Equal(r.Ratio >= 1.3 && r.HoursPerYear < 0.5 ? WindRiskClass.Green : r.Class, r.Class));
        Assert.Equal(WindAnalysisService.Disclaimer, run.Notes.Last());
    }

    [Fact]
    public void No_climate_stops_the_run_and_greenhouse_plants_are_left_out_with_a_note()
    {
        new Sample();
        var none = Assert.Throws<InvalidOperationException>(() => WindAnalysisService.Run());
        Assert.StartsWith("No wind climate yet", none.Message);

        new Sample(p =>
        {
            p.WindClimate = WindClimateBuilder.FromSimple(270, 6, 25);
            // Apple #46 at (35, 17) stands inside this tunnel.
            p.Greenhouses.Add(new ProjectGreenhouse { Id = 1, Name = "Tunnel", Footprint = Sample.Square(32, 12, 10), HeightMeters = 4, InsideAirSpeedMs = 0.5 });
        });
        var run = WindAnalysisService.Run();
        Assert.Equal(45, run.Rows.Count);
        Assert.DoesNotContain(run.Rows, r => r.Id == 46);
        Assert.Equal("1 plant(s) inside greenhouses are out of the wind (inside air 0.5 m/s) and are not rated.", run.Notes[0]);
    }

    [Fact]
    public void Pruning_simulation_lowers_the_crown_and_raises_the_wind_the_tree_stands()
    {
        // Gusts to 45 m/s put the olives at risk.
        new Sample(p => p.WindClimate = WindClimateBuilder.FromSimple(270, 10, 45));
        var trees = WindAnalysisService.BuildTrees();
        var barriers = WindAnalysisService.BuildBarriers();
        var climate = WindAnalysisService.Current!;
        var before = WindRiskAnalyzer.Analyze(trees, barriers, climate).Rows.Single(r => r.Id == 1);

        var tree = trees.Single(t => t.Id == 1);
        var height = tree.State.FoliageHeightM;
        var (state, _, notes) = TreeOverrides.Apply(tree.State, null, new[] { new PruningAction { CrownReductionPercent = 40, Date = "2025-01-10" } });
        tree.State = state;
        var after = WindRiskAnalyzer.Analyze(trees, barriers, climate).Rows.Single(r => r.Id == 1);

        Assert.Equal(WindRiskClass.Red, before.Class);
        Assert.True(state.FoliageHeightM < height);
        Assert.Contains("crown reduction 40 %", string.Join(";", notes));
        Assert.True(after.Ratio > before.Ratio);
    }

    [Fact]
    public void Windbreak_optimizer_proposes_a_hedge_upwind_of_the_trees_at_risk()
    {
        // A month of wind from the west only, 30 m/s gusting to 45: the olives of the west edge and
        // the apples in the gaps between the olive rows (y = 1 and 9) stand it unsheltered.
        var hours = Enumerable.Range(0, 24 * 31).Select(h => new WindHour(2024, 1, h % 24, 30, 270, 45)).ToList();
        var s = new Sample(p => p.WindClimate = WindClimateBuilder.FromHours(hours, "Gale", "test"));
        var before = WindAnalysisService.Run();
        var search = new WindbreakSearch { Species = new() { s.State.Library.Get("casuarina") }, AgeYears = 5 };

        var options = WindbreakOptimizer.Optimize(WindAnalysisService.BuildTrees(), WindAnalysisService.BuildBarriers(),
            WindAnalysisService.Current!, before, search);

        Assert.Equal(WindRiskClass.Red, before.Rows.Single(r => r.Id == 19).Class);
        var best = options.First();
        Assert.Equal((1, WindClimate.SectorOf(270)), (best.Rank, best.Sector));
        // The line stands west of the edge crowns (x = -55 - 3.5) by the 3 m set-back.
        Assert.All(best.Path, pt => Assert.Equal(-55 - 3.5 - 3, pt.X, 6));
        Assert.Equal(before.Rows.Count(r => r.Class == WindRiskClass.Red), best.RedBefore);
        Assert.True(best.ClassesAfter[19] < WindRiskClass.Orange);
        Assert.Equal(best.RedBefore - best.RedAfter, best.AtRiskRemoved);
        Assert.Equal(0, best.Worsened);
    }
}
