using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using WelroVia.Desktop;
using WelroVia.Desktop.Cloud;

namespace WelroVia.Tests;

/// <summary>
/// The Project menu: save, save as and open (AppState), recent farm folders, the sample orchard,
/// and undo / redo, whose snapshots (MainWindow.HelpAndUndo.cs) are the project's own JSON.
/// </summary>
[Collection("Scene")]
public class ProjectFileTests
{
    [Fact]
    public void Saved_as_project_reopens_with_its_plants_and_only_the_species_they_use()
    {
        var s = new Sample();
        Assert.False(s.State.Dirty);
        s.Project.Plants.RemoveAll(p => p.SpeciesId == "apple_gala");
        s.Project.Plants.Add(new ProjectPlant { Id = 99, SpeciesId = "mystery_tree", XMeters = 10, YMeters = 0 });
        s.State.Dirty = true;

        var copy = Path.Combine(s.Folder, "Copy.welrovia");
        s.State.Save(copy);

        Assert.False(s.State.Dirty);
        Assert.Equal(copy, s.State.Path);
        s.Open(copy);
        Assert.False(s.State.Dirty);
        Assert.Equal(17, s.Project.Plants.Count);
        // the saved species are the library's for the ids plants use; an id the library lacks is left out
        Assert.Equal("olive_chemlali", Assert.Single(s.Project.Species).Id);

        // the farm's phone copy (SaveAfterSync) is a copy: the project keeps its own file and its unsaved state
        s.Project.Name = "Changed";
        s.State.Dirty = true;
        var phone = Path.Combine(s.Folder, "site-1.welrovia");
        s.State.SaveCopy(phone);
        Assert.Equal(copy, s.State.Path);
        Assert.True(s.State.Dirty);
        Assert.Equal("Changed", WelroViaProject.Load(phone).Name);

        // once the farm took it (version 2 returned), a project with unsaved changes stays unsaved ...
        s.Project.Cloud = new ProjectCloudLink { SiteId = "site-1", Version = 2 };
        s.State.SaveCopy(phone, uploaded: true);
        Assert.True(s.State.Dirty);
        Assert.Null(WelroViaProject.Load(copy).Cloud);
        // ... and a saved one is saved to its own file again, which holds the link and the version
        s.State.Save(copy);
        s.Project.Cloud.Version = 3;
        s.State.SaveCopy(phone, uploaded: true);
        Assert.Equal((copy, false), (s.State.Path, s.State.Dirty));
        Assert.Equal(3, WelroViaProject.Load(copy).Cloud!.Version);
    }

    [Fact]
    public void Save_copies_the_base_map_beside_the_project_and_stamps_harvests_with_their_zone_trees()
    {
        var s = new Sample();
        var elsewhere = Directory.CreateTempSubdirectory("welrovia-map-").FullName;
        var image = Path.Combine(elsewhere, "aerial.png");
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
        s.Project.BaseMap = new ProjectBaseMap { ImageFile = image };
        foreach (var p in s.Project.Plants.Where(p => p.SpeciesId == "apple_gala").Take(2)) p.Status = "remove";
        s.Project.Plants.Add(new ProjectPlant { Id = 200, SpeciesId = "olive_chemlali", XMeters = -30, YMeters = 0 }); // no zone id: counted where it stands
        var harvests = s.Project.Production!.Harvests;
        harvests.Add(new HarvestRecord { ZoneId = "new", Quantity = 100 });
        harvests.Add(new HarvestRecord { ZoneId = "old", Quantity = 50 });
        harvests.Add(new HarvestRecord { ZoneId = "old", InstanceId = 1, Quantity = 5 });
        harvests.Add(new HarvestRecord { ZoneId = "empty", Quantity = 1 });

        s.State.Save(s.ProjectPath);

        Assert.Equal("Test orchard.satellite.png", s.Project.BaseMap.ImageFile);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(s.Folder, "Test orchard.satellite.png")));
        Assert.Equal(new int?[] { 28, 17, null, null }, harvests.Select(h => h.TreesAtRecord));
    }

    [Fact]
    public void A_project_from_a_newer_program_is_refused()
    {
        var ex = Assert.Throws<InvalidDataException>(() => WelroViaProject.FromJson("{\"Format\": 2}"));
        Assert.Contains("format 2", ex.Message);
    }

    [Fact]
    public void Recent_farms_put_the_last_opened_first_keep_its_folder_hold_eight_and_survive_a_broken_file()
    {
        Environment.SetEnvironmentVariable("WELROVIA_DATA_DIR", Directory.CreateTempSubdirectory("welrovia-recent-").FullName);
        for (int i = 1; i <= 9; i++)
            MyFarmsHistory.Add("site" + i, "Site " + i, "farm", "Farm", "owner", "/farms/" + i);
        // reopened from My farms (no folder given): moves to the front and keeps its folder
        MyFarmsHistory.Add("site3", "Site 3", "farm", "Farm", "owner");

        var recent = MyFarmsHistory.Recent();
        Assert.Equal(new[] { "site3", "site9", "site8", "site7", "site6", "site5", "site4", "site2" }, recent.Select(e => e.Id));
        Assert.Equal("/farms/3", recent[0].Directory);

        // a broken file reads as no recent farms
        File.WriteAllText(Path.Combine(AppState.DataFolder, "recent-farms.json"), "{ not json");
        Assert.Empty(MyFarmsHistory.Recent());

        // two farms' projects in one folder: a recent farm opens the one linked to its site, not the newest
        var folder = Directory.CreateTempSubdirectory("welrovia-farms-").FullName;
        var apple = AppState.NewProject("Orchard 2026");
        apple.Cloud = new ProjectCloudLink { SiteId = "apple", SiteName = "Apple slope" };
        apple.Save(Path.Combine(folder, "Orchard 2026.welrovia"));
        File.WriteAllText(Path.Combine(folder, "Broken.welrovia"), "{ not json");
        var figs = AppState.NewProject("Figs");
        figs.Cloud = new ProjectCloudLink { SiteId = "figs", SiteName = "Fig terrace" };
        figs.Save(Path.Combine(folder, "Figs.welrovia"));
        File.SetLastWriteTimeUtc(Path.Combine(folder, "Figs.welrovia"), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(Path.Combine(folder, "Orchard 2026.welrovia"), MyFarmsHistory.ProjectIn(folder, "Apple slope", "apple"));
        Assert.Equal(Path.Combine(folder, "Figs.welrovia"), MyFarmsHistory.ProjectIn(folder, "Pear row", "pears"));
    }

    /// <summary>
    /// SelfTest.SampleProject holds a WPF field and can't load here: its two blocks are laid out by
    /// RowPlanting.Grid, which this checks on the sample's own outlines and spacings.
    /// </summary>
    [Fact]
    public void Sample_orchard_blocks_hold_a_10_m_olive_grid_and_a_6_by_4_m_row_block()
    {
        var old = new List<PointXY> { new(-90, -40), new(-10, -40), new(-10, 40), new(-90, 40) };
        var young = new List<PointXY> { new(0, -40), new(70, -40), new(70, 40), new(0, 40) };
        // 80 m less a 5 m margin each side, every 10 m: 8 x 8
        Assert.Equal(64, RowPlanting.Grid(old, 10, 10, 0, false, -1).Count);
        // rows along x (bearing 90) 6 m apart over 80 - 2*2 m: 13 rows; trees every 4 m over 70 - 2*2 m: 17
        var rows = RowPlanting.Grid(young, 6, 4, 90, false, -1);
        Assert.Equal(13 * 17, rows.Count);
        Assert.Equal(2, rows.Min(p => p.X), 6);
    }

    [Fact]
    public void Undo_restores_the_snapshot_before_a_delete_and_keeps_the_year_on_screen()
    {
        var s = new Sample();
        var project = s.Project;
        // the snapshot MainWindow.Snapshot takes (AppState.Snapshot); a refresh with no change gives the same one,
        // and so does a save to the farm, which changes only the link's version
        project.Cloud = new ProjectCloudLink { SiteId = "site-1", Version = 1 };
        var before = s.State.Snapshot();
        project.Cloud.Version = 2;
        Assert.Equal(before, s.State.Snapshot());
        Assert.Equal(2, project.Cloud.Version);

        project.Plants.RemoveAll(p => p.ZoneId == "old");
        project.CurrentAnalysisYearOffset = 5;
        Assert.NotEqual(before, s.State.Snapshot());

        // RestoreHistory: the snapshot back, the year and month on screen kept, the project unsaved
        var restored = WelroViaProject.FromJson(before);
        restored.CurrentAnalysisYearOffset = project.CurrentAnalysisYearOffset;
        s.State.Replace(restored);
        Assert.True(s.State.Dirty);
        Assert.Equal(46, s.Project.Plants.Count);
        Assert.Equal(16, s.Project.Plants.Count(p => p.ZoneId == "old"));
        Assert.Equal(5, s.Project.CurrentAnalysisYearOffset);
    }
}
