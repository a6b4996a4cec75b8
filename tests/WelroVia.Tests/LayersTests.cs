using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>
/// The year bar and the map's crowns. AppHost.SetAnalysisYear and PlantLayers hold WPF types, so
/// this takes SetAnalysisYear's steps on the project and scene, and reads the crown the map draws
/// from AppState.CrownRadius.
/// </summary>
[Collection("Scene")]
public class LayersTests
{
    [Theory]
    // Apple 'Gala' planted 3 years ago; crown 0.6 m wide at planting, 3.0 m at maturity (6 years), linear
    [InlineData(0, 0.9)]     // age 3: 1.8 m wide
    [InlineData(2, 1.3)]     // age 5: 0.6 + 2.4 × 5/6 = 2.6 m
    [InlineData(10, 1.5)]    // past maturity: 3.0 m
    [InlineData(-5, 0.4)]    // before planting: age 0, 0.3 m, drawn at least 0.4 m
    public void Year_bar_grows_the_crowns_drawn_on_the_map(double years, double radius)
    {
        var s = new Sample();
        // AppHost.SetAnalysisYear
        s.Project.CurrentAnalysisYearOffset = years;
        s.Project.CurrentAnalysisMonth = 6;
        SceneState.Current.CurrentAnalysisYearOffset = years;
        SceneState.Current.CurrentAnalysisMonth = 6;
        s.State.Dirty = true;

        var apple = s.Project.Plants.First(p => p.SpeciesId == "apple_gala");
        Assert.Equal(radius, s.State.CrownRadius(apple), 9);
        // a species the library lacks is drawn 1 m wide
        Assert.Equal(1, s.State.CrownRadius(new ProjectPlant { SpeciesId = "mystery_tree" }));
        // a rebuilt scene keeps the year
        s.PrepareScene();
        Assert.Equal(years, SceneState.Current.CurrentAnalysisYearOffset);
    }
}
