using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>What the map's drawing tools make: the layouts MainWindow's PlantRows, PlantLine,
/// AddField, AddCrop, AddStructure and the zone dialog compute, then place in the project.</summary>
[Collection("Scene")]
public class MapToolsTests
{
    private static List<PointXY> Ring(params double[] xy)
        => Enumerable.Range(0, xy.Length / 2).Select(i => new PointXY(xy[2 * i], xy[2 * i + 1])).ToList();

    [Fact]
    public void Rows_fill_the_drawn_block_on_their_grid_a_margin_in_from_the_edge()
    {
        var s = new Sample();
        // The New block zone: 40 m along x, 40 m along y. Rows 5 m apart, trees 4 m apart,
        // bearing 0 (rows run north), margin half the smaller spacing: 2 m.
        var points = RowPlanting.Grid(Ring(0, -20, 40, -20, 40, 20, 0, 20), 5, 4, 0);

        // Rows at x = 2, 7, ... 37 (8 rows), trees at y = -18, -14, ... 18 (10 trees).
        Assert.Equal(80, points.Count);
        Assert.Equal((2.0, -18.0), (points[0].X, points[0].Y), new PointComparer());
        Assert.Equal((37.0, 18.0), (points[^1].X, points[^1].Y), new PointComparer());
        Assert.All(points, p => Assert.Equal("new", s.State.ZoneAt(p.X, p.Y)?.Id));   // NewPlant's zone
    }

    [Fact]
    public void A_line_of_trees_follows_its_path_in_rows_either_side()
    {
        // 30 m east then 10 m north: 40 m, a tree every 4 m (11 a row), two rows 2 m apart.
        var layout = HedgeRowLayout.Compute(Ring(0, 0, 30, 0, 30, 10), 4, 2, 2, false, 0, 0, HedgeFitMode.FixedSpacing, 600);

        Assert.Equal((40.0, 4.0, 22), (layout.PathLengthMeters, layout.EffectiveSpacingMeters, layout.Points.Count));
        var right = layout.Points.Where(p => p.Row == 0).ToList();
        Assert.Equal((0.0, -1.0), (right[0].X, right[0].Y));        // 1 m right of the start
        Assert.Equal((31.0, 2.0), (right[8].X, right[8].Y));        // 32 m along, round the corner
        Assert.Equal((0.0, 1.0), (layout.Points.First(p => p.Row == 1).X, layout.Points.First(p => p.Row == 1).Y));
    }

    [Theory]
    [InlineData(3, HedgeFitMode.FitEvenly, 600, 4, 10 / 3.0, false)]    // 10 m at ~3 m: 3 gaps, widened evenly
    [InlineData(3, HedgeFitMode.FixedSpacing, 600, 4, 3, false)]         // a tree at 0, 3, 6, 9
    [InlineData(1, HedgeFitMode.FixedSpacing, 5, 5, 1, true)]           // the cap cuts the row short
    public void A_line_is_fitted_evenly_or_spaced_as_asked_up_to_its_cap(double spacing, HedgeFitMode fit, int cap, int count, double step, bool capped)
    {
        var layout = HedgeRowLayout.Compute(Ring(0, 0, 10, 0), spacing, 1, 0, false, 0, 0, fit, cap);

        Assert.Equal((count, capped), (layout.Points.Count, layout.Capped));
        Assert.Equal(step, layout.EffectiveSpacingMeters, 9);
    }

    [Theory]
    [InlineData(new[] { 0.0, 0 }, 2, 0, "at least two points")]
    [InlineData(new[] { 0.0, 0, 10, 0 }, 0, 0, "spacing must be more than 0")]
    [InlineData(new[] { 0.0, 0, 10, 0 }, 2, 12, "leave nothing of the 10 m line")]
    public void A_line_that_cannot_hold_a_tree_says_why(double[] path, double spacing, double startOffset, string why)
    {
        var layout = HedgeRowLayout.Compute(Ring(path), spacing, 1, 0, false, startOffset, 0, HedgeFitMode.FixedSpacing, 600);

        Assert.Empty(layout.Points);
        Assert.Contains(why, layout.Message);
    }

    [Fact]
    public void Planted_areas_crop_fields_and_greenhouses_reach_the_analyses_scene()
    {
        var s = new Sample(p =>
        {
            // An L-shaped planted area: 20 x 10 plus 10 x 20, 400 m2.
            p.Plants.Add(new ProjectPlant { Id = 100, SpeciesId = "olive_chemlali", XMeters = 5, YMeters = 10, ZoneId = "new",
                AreaBoundary = new() { new[] { 0.0, 0 }, new[] { 20.0, 0 }, new[] { 20.0, 10 }, new[] { 10.0, 10 }, new[] { 10.0, 30 }, new[] { 0.0, 30 } } });
            p.Crops.Add(new ProjectCrop { Id = "crop-1", CropId = "wheat", Name = "Wheat 1", Boundary = Sample.Square(-120, -20, 30) });
            p.Greenhouses.Add(new ProjectGreenhouse { Id = 1, Name = "Greenhouse 1", Footprint = Sample.Square(0, -20, 12), HeightMeters = 4,
                GlazingTransmittance = 0.8, InternalShadingPercent = 20 });
        });
        var scene = SceneState.Current;

        Assert.True(scene.TryGetAreaBoundary(100, out var area));
        Assert.Equal(400, PolygonGeometry.AbsoluteArea(area!), 9);
        Assert.Equal(900, PolygonGeometry.AbsoluteArea(scene.Crops.Single().Boundary!.Select(b => new PointXY(b[0], b[1])).ToList()), 9);
        Assert.Null(s.State.ZoneAt(-105, -5));                      // the crop field lies outside both zones
        var house = scene.Greenhouses.Single();
        Assert.Equal((0.64, 70.0, 0.5), (house.Transmittance, house.InsideEt0Percent, house.InsideAirSpeedMs), new TupleComparer());
        Assert.Equal(new[] { 17, 22 }, scene.Instances.Where(i => house.Contains(i.XMeters, i.YMeters)).Select(i => i.Id).ToArray());
    }

    /// <summary>Soil and water typed in a zone become dated test records when the project opens
    /// (AppState.Open), and a newer lab test is offered and written into the zone.</summary>
    [Fact]
    public void Zone_soil_and_water_become_dated_tests_and_a_newer_lab_test_updates_the_zone()
    {
        var s = new Sample();
        var old = s.Project.Zones.Single(z => z.Id == "old");
        var tests = s.Project.Management.Measurements.Where(SoilWaterTests.IsTest).ToList();

        Assert.Equal(4, tests.Count);
        var water = tests.Single(t => t.ZoneId == "old" && t.Kind == "water_test");
        Assert.Equal((6.0, water.Id, SoilWaterTests.FromZoneSettings), (water.Values["ec_ds_m"], old.Water.TestId, water.Text));

        var lab = new FarmMeasurement { Kind = "soil_test", ZoneId = "old", Date = ManagementDates.Of(DateTime.Today.AddDays(1)), Text = "Sfax lab",
            Values = { ["ph"] = 8.1, ["ec_ds_m"] = 3.4 } };
        s.Project.Management.Measurements.Add(lab);
        var newer = Assert.Single(SoilWaterTests.Newer(s.Project));
        SoilWaterTests.ApplyToZone(newer.Zone, newer.Test);

        Assert.Equal((8.1, 3.4, "Sfax lab"), (old.Soil.PH, old.Soil.SalinityEceDsPerM!.Value, old.Soil.TestLab));
        Assert.Empty(SoilWaterTests.Newer(s.Project));
    }

    private sealed class PointComparer : IEqualityComparer<(double, double)>
    {
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-9 && Math.Abs(a.Item2 - b.Item2) < 1e-9;
        public int GetHashCode((double, double) p) => 0;
    }

    private sealed class TupleComparer : IEqualityComparer<(double, double, double)>
    {
        public bool Equals((double, double, double) a, (double, double, double) b)
            => Math.Abs(a.Item1 - b.Item1) < 1e-9 && Math.Abs(a.Item2 - b.Item2) < 1e-9 && Math.Abs(a.Item3 - b.Item3) < 1e-9;
        public int GetHashCode((double, double, double) p) => 0;
    }
}
