using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

[Collection("Scene")]
public class SampleTests
{
    [Fact]
    public void Opened_project_fills_the_scene_with_its_plants_and_zones()
    {
        var s = new Sample();
        Assert.Equal(s.Project.Plants.Count, SceneState.Current.Instances.Count);
        Assert.Equal(2, SceneState.Current.Zones.Count);
    }
}
