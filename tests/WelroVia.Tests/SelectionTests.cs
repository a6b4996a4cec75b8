using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;

namespace WelroVia.Tests;

/// <summary>
/// Editing the selection (PlantInspector → MainWindow's IPlantEditor): the window moves plants by
/// the map's latitude / longitude step through Core SiteGeo and re-zones them with AppState.ZoneAt;
/// "select the same row" reads Core RowNumbering as MainWindow.EnsureCodes builds it.
/// </summary>
[Collection("Scene")]
public class SelectionTests
{
    [Fact]
    public void Plant_dragged_east_and_north_moves_by_those_metres_and_takes_the_zone_it_lands_in()
    {
        var s = new Sample();
        var site = s.Project.Site;
        var plant = s.Project.Plants.First(p => p.XMeters == -55 && p.YMeters == -15);
        // the map's step: 60 m east at the site's latitude, 0.0001° north (= 6378137 m × π / 1 800 000 = 11.132 m)
        double dlon = 60 / (6378137 * Math.Cos(34.74 * Math.PI / 180)) * 180 / Math.PI, dlat = 0.0001;

        // MainWindow.MovePlants
        var (lat0, lon0) = SiteGeo.ToLatLon(site, plant.XMeters, plant.YMeters);
        var (x1, y1) = SiteGeo.FromLatLon(site, lat0 + dlat, lon0 + dlon);
        plant.XMeters = Math.Round(x1, 3);
        plant.YMeters = Math.Round(y1, 3);
        plant.ZoneId = s.State.ZoneAt(plant.XMeters, plant.YMeters)?.Id;

        Assert.Equal((5.0, -3.868, "new"), (plant.XMeters, plant.YMeters, plant.ZoneId));
    }

    [Fact]
    public void Zone_at_a_point_is_the_smallest_outline_holding_it()
    {
        var s = new Sample();
        s.Project.Zones.Add(new ProjectZone { Id = "bed", Boundary = Sample.Square(10, 0, 5) });
        s.Project.Zones.Add(new ProjectZone { Id = "unshaped", Boundary = null! });
        Assert.Equal("bed", s.State.ZoneAt(12, 2)?.Id);
        Assert.Equal("new", s.State.ZoneAt(30, 2)?.Id);
        Assert.Null(s.State.ZoneAt(-10, 0));      // between the two blocks
    }

    [Fact]
    public void Same_row_is_the_apples_across_the_block_at_one_y()
    {
        var s = new Sample();
        var p = s.Project;
        // MainWindow.EnsureCodes: one block per zone and species
        var codes = RowNumbering.Assign(p.Plants.Where(x => x.AreaBoundary == null).Select(x => (x.Id, x.XMeters, x.YMeters,
            (p.Zones.FirstOrDefault(z => z.Id == x.ZoneId)?.Name is { } zn ? zn + " - " : "") + (s.State.Species(x.SpeciesId)?.CommonName ?? x.SpeciesId)))).codes;
        var picked = p.Plants.First(x => x.XMeters == 5 && x.YMeters == -15);
        var code = codes[picked.Id];
        var row = p.Plants.Where(x => codes[x.Id].Block == code.Block && codes[x.Id].Row == code.Row).ToList();

        // apples stand 6 m apart along x and 8 m across: rows run along x, row 1 at the lowest y, tree 1 at x = 5
        Assert.Equal("R01-T01", code.Code);
        Assert.Equal(new[] { 5.0, 11, 17, 23, 29, 35 }, row.Select(x => x.XMeters));
        Assert.All(row, x => Assert.Equal(-15, x.YMeters));
    }
}
