/*
 * These tests build a Viewer3DScene from the sample project, have Viewer3DExport.WriteHtml write
 * it into a single HTML page, then read the scene back out of that page's script. They check plant
 * data, growth tables, escaping of text that could break the page, how species types map to
 * shapes, and the bounds of a growth table.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Viewer3D;

namespace WelroVia.Tests;

/// <summary>
/// Joining the "Scene" collection makes these tests run one after another with the other scene
/// tests, since Sample changes shared scene state.
/// </summary>
[Collection("Scene")]
public class Export3DTests
{
    /// <summary>The scene JSON the exporter put in place of the template's "__SCENE__".</summary>
    private static Viewer3DScene SceneOf(string html)
        => JsonSerializer.Deserialize<Viewer3DScene>(Regex.Match(html, @"var S = (\{.*\});\r?\n").Groups[1].Value)!;

    // Export3D builds its scene with Scene3D.Build, which reaches MainWindow (WPF): the scene is
    // filled here from the opened project with the Core calls Build makes, then written by Core.
    [Fact]
    public void Export_writes_the_plants_their_growth_and_both_libraries_into_one_page()
    {
        // The sample project holds 46 plants of two species.
        var s = new Sample();
        var scene = new Viewer3DScene { Title = s.Project.Name, SiteLatitude = s.Project.Site.Latitude, SiteLongitude = s.Project.Site.Longitude };
        foreach (var plant in s.Project.Plants)
        {
            var species = s.State.Species(plant.SpeciesId)!;
            scene.Plants.Add(new Viewer3DPlant { Id = plant.Id, SpeciesId = species.Id, X = plant.XMeters, Y = plant.YMeters, AgeNow = plant.PlantedYearsAgo, Label = plant.Label });
            // TryAdd keeps the first entry for each species, so the 46 plants give one entry each,
            // and a growth table to age 70 has 71 rows (ages 0 to 70).
            scene.Species.TryAdd(species.Id, new Viewer3DSpecies { Name = species.CommonName, Shape = Viewer3DExport.ShapeOf(species), Growth = Viewer3DExport.GrowthTable(species, 70) });
        }
        var path = Path.Combine(s.Folder, "Test orchard - 3D.html");

        Viewer3DExport.WriteHtml(scene, path);

        var html = File.ReadAllText(path);
        Assert.Contains("<title>Test orchard</title>", html);
        Assert.Contains("Three.js Authors", html);                      // three.min.js of three 0.147
        Assert.Contains("const e=\"147\"", html);
        Assert.Contains("THREE.OrbitControls = OrbitControls", html);   // examples/js/controls/OrbitControls.js
        var back = SceneOf(html);
        Assert.Equal(46, back.Plants.Count);                            // 16 olives and 30 apples
        var olive = back.Plants.Single(p => p.Label == "Olive #1");
        // Position and age pass into the page unchanged.
        Assert.Equal((-55.0, -15.0, 40.0), (olive.X, olive.Y, olive.AgeNow));
        var growth = GrowthModel.Compute(s.State.Species("olive_chemlali")!, 40);
        // The row index is the age, so row 40 is age 40; entries 2 and 3 hold foliage width and
        // height rounded to three decimals.
        var row = back.Species["olive_chemlali"].Growth[40];
        Assert.Equal(71, back.Species["olive_chemlali"].Growth.Count);
        Assert.Equal(Math.Round(growth.FoliageWidthM, 3), row[2]);
        Assert.Equal(Math.Round(growth.FoliageHeightM, 3), row[3]);
        Assert.Equal("tree", back.Species["apple_gala"].Shape);
    }

    [Fact]
    public void A_name_that_closes_a_script_stays_inside_the_scene_and_the_title_is_encoded()
    {
        var scene = new Viewer3DScene { Title = "Farm <b>&</b>" };
        // This label contains a closing script tag inside the scene data.
        scene.Plants.Add(new Viewer3DPlant { Id = 1, SpeciesId = "x", Label = "Fig </script><script>alert(1)" });
        var path = Path.Combine(Directory.CreateTempSubdirectory("welrovia-3d-").FullName, "a.html");

        Viewer3DExport.WriteHtml(scene, path);

        var html = File.ReadAllText(path);
        // The label is escaped inside the JSON, so the page never holds the raw closing tag that
        // would end the script early.
        Assert.DoesNotContain("Fig </script>", html);
        Assert.Contains("<title>Farm &lt;b&gt;&amp;&lt;/b&gt;</title>", html);
        // Deserialising the escaped JSON gives the label back exactly as written.
        Assert.Equal("Fig </script><script>alert(1)", SceneOf(html).Plants[0].Label);
    }

    /// <summary>
    /// When a type matches more than one word, grass beats shrub; a vine is drawn as a shrub; and
    /// no type at all falls back to a tree.
    /// </summary>
    [Theory]
    [InlineData("Date palm", "palm")]
    [InlineData("groundcover", "ground")]
    [InlineData("ornamental grass shrub", "ground")]
    [InlineData("climbing vine", "shrub")]
    [InlineData(null, "tree")]
    public void Each_species_type_is_drawn_with_its_shape(string? type, string shape)
        => Assert.Equal(shape, Viewer3DExport.ShapeOf(new PlantSpeciesData { Type = type }));

    /// <summary>
    /// However small the maximum age, the table has at least the rows for ages 0 and 1, and a
    /// larger maximum is capped at age 120, giving 121 rows.
    /// </summary>
    [Theory]
    [InlineData(0, 2)]      // at least ages 0 and 1
    [InlineData(200, 121)]  // at most ages 0 to 120
    public void The_growth_table_spans_one_to_120_years(int maxAge, int rows)
        => Assert.Equal(rows, Viewer3DExport.GrowthTable(PlantLibrary.LoadFromFile(Path.Combine(
            AppContext.BaseDirectory, "Resources", "TestData", "test-plant-library.json")).Get("olive_chemlali"), maxAge).Count);
}
