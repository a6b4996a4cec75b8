/*
 * Links the project to a cloud account, shows the per-tree and per-parcel history, and manages
 * crop fields drawn on the map. On the cloud side, a self test drives a full round trip against a
 * local server. SiteRole reads the signed-in user's role on the linked site, and that role decides
 * whether the history views can edit. On the crop side, one lazily built crop picker is shared by
 * drawing a new field and by editing an existing one. The shared selection fields route each
 * finished map gesture back to the field it belongs to. Every change sets _state.Dirty, then
 * RefreshAll redraws, and PushCrops sends all field shapes and row lines to the map script in one
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, Shell.IPlantEditor
{
    // ---- self test of the cloud side, run only against a local server -------
    // Signs an account in, creates a farm and a site, pushes the project up,
    // proves a stale save is refused, adds a sample history, renders the plant
    // page, the team list and the sign in window, then signs out and puts the
    // saved cloud settings back.
    public async Task<string> SelfTestCloud(string folder)
    {
        // Skips whenever the configured server is not a loopback address, so the test accounts,
        // farms and records it creates stay on a local server.
        if (!new Uri(_cloud.Server).IsLoopback)
            return "skipped (runs only against a local server)";
        // The settings text is read before signing in so that the finally block can put it back;
        // null means there was no file, and the file is then deleted instead.
        var settings = Path.Combine(AppState.DataFolder, "cloud.json");
        var saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
        var lines = new List<string>();
        try
        {
            // A three-second health probe: any exception, a timeout included, turns into a
            // "skipped" result rather than a failure.
            using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                await http.GetStringAsync(_cloud.Server + "/health");
        }
        catch { return "skipped (no server at " + _cloud.Server + ")"; }
        try
        {
            // Sign-in takes two calls, start and then verify with the code; the account button is
            // updated only after both succeed.
            await _cloud.StartAsync("+21699000001");
            await _cloud.VerifyAsync("+21699000001", "246810", "Self Test");
            UpdateAccountButton();

            // The time suffix keeps the farm names of repeated runs apart.
            var farm = await _cloud.CreateFarmAsync("Self-test farm " + DateTime.Now.ToString("HHmmss"), acceptTerms: true);
            var site = await _cloud.CreateSiteAsync(farm.Id, "Sfax grove",
                _state.Project.Site.Latitude, _state.Project.Site.Longitude);
            await _cloud.RefreshAsync();
            // The link starts at version 0; the push on the next line updates it, and the report
            // shows Link.Version afterwards.
            _state.Project.Cloud = new ProjectCloudLink
            {
                Server = _cloud.Server, FarmId = farm.Id, FarmName = farm.Name,
                SiteId = site.Id, SiteName = site.Name, Version = 0,
            };
            var pushed = await SaveToCloud(quiet: true);
            lines.Add($"saved {pushed}, version {Link.Version}");

            // Putting version 0 again after a successful push is expected to be refused with a
            // CloudException; if no exception comes, the result says so and the test carries on.
            try { await _cloud.PutProjectAsync(site.Id, 0, "{}"); lines.Add("stale save NOT refused"); }
            catch (Cloud.CloudException e) { lines.Add($"stale save refused ({e.Status}, current {e.CurrentVersion})"); }

            // Takes the first plant without an area boundary; First throws when there is none, and
            // the outer catch reports that as "failed".
            var plant = _state.Project.Plants.First(p => p.AreaBoundary == null);
            await _cloud.SaveRecordAsync(site.Id, plant.Id, "harvest", "2024-11-20", new Dictionary<string, object?> { ["kg"] = 31.0 });
            await _cloud.SaveRecordAsync(site.Id, plant.Id, "harvest", "2025-11-18", new Dictionary<string, object?> { ["kg"] = 44.0 });
            await _cloud.SaveRecordAsync(site.Id, plant.Id, "treatment", "2026-03-14", new Dictionary<string, object?>
            { ["product"] = "Copper oxychloride", ["dose"] = "3 g/L", ["pre_harvest_days"] = 21.0 });
            await _cloud.SaveRecordAsync(site.Id, plant.Id, "issue", "2026-05-03", new Dictionary<string, object?>
            { ["problem"] = "Olive fly", ["severity"] = "medium" });
            await _cloud.SaveRecordAsync(site.Id, plant.Id, "grafting", "2026-04-10", new Dictionary<string, object?>
            { ["scion"] = "Chemlali", ["method"] = "crown" });
            // The photo is optional and is uploaded only when that exact file exists in the
            // folder.
            var photo = Directory.GetFiles(folder, "test-own-image.png").FirstOrDefault();
            if (photo != null) await _cloud.AddPhotoAsync(site.Id, plant.Id, photo, "Test picture");

            var page = await _cloud.PlantAsync(site.Id, plant.Id);
            lines.Add($"plant page: {page.Records.Count} records, harvest "
                + $"{string.Join(", ", page.HarvestKgByYear.Select(kv => kv.Key + ": " + kv.Value + " kg"))}, "
                + $"{page.OpenIssues.Count} open issue, {page.Photos.Count} photo");

            // live sync: two work cards from an hour ago, the pull, a capture of
            // the map, then a save right after the pull.
            var hourAgo = DateTime.UtcNow.AddHours(-1).ToString("o");
            // Both work cards are dated an hour back; the first is marked done and carries
            // last_seen, the second is ongoing.
            await _cloud.SaveWorkAsync(site.Id, new {
                id = Guid.NewGuid().ToString(), kind = "harvest", title = "old",
                done = "done", for_ = hourAgo, last_seen = DateTime.UtcNow.ToString("o") });
            await _cloud.SaveWorkAsync(site.Id, new {
                id = Guid.NewGuid().ToString(), kind = "treatment", title = "new",
                done = "ongoing", for_ = hourAgo });
            // Pulls the live work, then waits so the map can draw it before the capture.
            await RefreshLiveWork();
            await Task.Delay(800);
            await SelfTestCapture(Path.Combine(folder, "app-live-map.png"));
            // Counts the work since local midnight, converted to UTC.
            lines.Add($"live work: {(await _cloud.WorkSinceAsync(site.Id, DateTime.Today.ToUniversalTime())).Count} on the map");
            // A null result from SaveAfterSync is reported as the current link version; any other
            // value is reported as it is.
            lines.Add("saved after a sync: " + (await SaveAfterSync() ?? $"version {Link.Version}"));

            // A borderless window at the screen corner hosts the plant inspector so it can be
            // rendered to an image.
            var host = new Window {
                Width = 340, Height = 900,
                WindowStyle = WindowStyle.None, ShowInTaskbar = false,
                Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual,
            };
            // Resource references, not fixed brushes, so the window takes the theme's surface and
            // ink colours.
            host.SetResourceReference(Control.BackgroundProperty, "CZ.Brush.Surface");
            host.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
            var inner = new Border { Padding = new Thickness(12) };
            inner.Child = Shell.PlantInspector.Build(_state, new[] { plant }, _layerResult, _codes!, this);
            host.Content = inner;
            host.Show();
            await Task.Delay(3500);                    // the page fetch is network
            SelfTest.RenderElement(inner, Path.Combine(folder, "app-plant-history.png"));
            host.Close();

            // Invites a second account as a worker limited to the new site before the team window
            // opens, so the roster has someone to show.
            await _cloud.InviteAsync(farm.Id, "+21699000002", "worker", new List<string> { site.Id });
            var team = new Cloud.TeamWindow(farm.Id, farm.Name) { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            team.Show();
            await Task.Delay(1500);                    // the roster fetch is network
            SelfTest.Render(team, Path.Combine(folder, "app-team.png"));
            team.Close();
            var signIn = new Cloud.SignInWindow { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            signIn.Show();
            await Task.Delay(800);
            SelfTest.Render(signIn, Path.Combine(folder, "app-sign-in.png"));
            signIn.Close();

            UpdateProjectButton();
            await SelfTestCapture(Path.Combine(folder, "app-signed-in.png"));
        }
        catch (Exception e) { lines.Add("failed: " + e.Message); }
        finally
        {
            // Runs on success and on failure alike. The project is unlinked and the account signed
            // out, and only then are the saved settings restored, so the file ends up as it was
            // before the test.
            _state.Project.Cloud = null;
            await _cloud.SignOutAsync();
            if (saved != null) File.WriteAllText(settings, saved); else File.Delete(settings);
            UpdateAccountButton();
        }
        return string.Join("; ", lines);
    }


    /// <summary>
    /// Returns null when the project is not linked or nobody is signed in. Otherwise it searches
    /// every site of every farm in _cloud.Me for the linked SiteId, and returns null if that site
    /// is not there.
    /// </summary>
    private string? SiteRole()
    {
        if (Link == null || !_cloud.SignedIn) return null;
        var me = _cloud.Me;
        return me?.Farms.SelectMany(f => f.Sites).FirstOrDefault(s => s.Id == Link.SiteId)?.Role;
    }
    private void OpenParcelHistory(string parcelId, string name)
    {
        // Without a link or a sign-in, a message replaces the window; its wording depends on
        // whether the user still has to sign in or only has to save to a farm.
        if (Link == null || !_cloud.SignedIn)
        {
            CzAsk.Tell(this, "History of " + name,
                _cloud.SignedIn ? "Save the project to a farm (account menu) to keep the history of its parcels: sowing, soil work, irrigation, treatments, harvests."
                                : "Sign in and save the project to a farm to keep the history of its parcels: sowing, soil work, irrigation, treatments, harvests.");
            return;
        }
        var role = SiteRole();
        // Owners, managers and workers may edit; any other role, or none, opens the window
        // read-only.
        var w = new Cloud.ParcelHistoryWindow(Link.SiteId, parcelId, name,
            canEdit: role == "owner" || role == "manager" || role == "worker") { Owner = this };
        w.Show();
    }
    /// <summary>
    /// Returns null for an unknown plant id, a hint text when the project is not linked or nobody
    /// is signed in, and otherwise the history panel.
    /// </summary>
    public UIElement? History(int plantId)
    {
        var plant = _state.Project.Plants.FirstOrDefault(p => p.Id == plantId);
        if (plant == null) return null;
        if (Link == null || !_cloud.SignedIn)
            return Shell.ShellUi.Text(_cloud.SignedIn
                ? "Save the project to a farm (account menu) to keep this tree's history: harvests, treatments, grafting, issues, photos."
                : "Sign in and save the project to a farm to keep this tree's history: harvests, treatments, grafting, issues, photos.",
                12, null, "CZ.Brush.InkMuted", true);
        var role = SiteRole();
        return new Cloud.HistoryPanel(Link.SiteId, plantId, plant.Label,
            canEdit: role == "owner" || role == "manager" || role == "worker", owner: this);
    }
    private Shell.CropPicker CropPickerOf()
    {
        // One picker for the window's lifetime, so the Started handler is attached only once; a
        // start in "edit" mode applies the choice to the selected field.
        if (_cropPicker != null) return _cropPicker;
        _cropPicker = new Shell.CropPicker();
        _cropPicker.Started += mode => { if (mode == "edit") ApplyCropEdit(); };
        return _cropPicker;
    }

    private void ChooseCropTool()
    {
        // Without a site origin the crop tool cannot place anything, so it falls back to select.
        if (!HasOrigin) { SetMode("select"); return; }
        SetMode("crop", "Click the corners of the field or the beds, then Finish. Esc to cancel.");
        var pick = CropPickerOf();
        // Only a negative latitude counts as southern; the equator counts as northern.
        pick.SouthernHemisphere = _state.Project.Site.Latitude < 0;
        pick.Show(_toolsPill!);
    }

    /// Open the widget for a field's own settings: the crop, when it sows, the spacing, the bearing,
    /// how it is watered.
    private void EditCropSettings(ProjectCrop field)
    {
        var pick = CropPickerOf();
        pick.SouthernHemisphere = _state.Project.Site.Latitude < 0;
        pick.Show(_projectPanel!, field);
    }

    /// The crop, its sowing date and its layout changed in the widget: keep everything else.
    private void ApplyCropEdit()
    {
        // Works on the selected field and does nothing when none is selected.
        var field = SelectedCrop; if (field == null) return;
        var pick = _cropPicker!.Choice;
        // Renames only when the crop changes. The count is taken before CropId is updated, so the
        // field is not counted: with two fields of the new crop already, it becomes number 3.
        if (field.CropId != pick.CropId)
            field.Name = CropCatalog.Get(pick.CropId).Name + " " + (_state.Project.Crops.Count(x => x.CropId == pick.CropId) + 1);
        field.CropId = pick.CropId;
        field.SowingMonth = pick.SowingMonth;
        field.SowingDay = pick.SowingDay;
        field.RowSpacingM = pick.RowSpacingM;
        field.InRowSpacingM = pick.InRowSpacingM;
        field.BearingDeg = pick.BearingDeg;
        field.Irrigation = pick.Irrigation;
        field.YieldTPerHa = pick.YieldTPerHa;
        field.LabourHoursPerHa = pick.LabourHoursPerHa;
        _state.Dirty = true;
        RefreshAll(laying: false);
    }

    /// <summary>
    /// The picker closes and select mode returns first, so a cancelled outline (null) or one with
    /// fewer than three corners leaves no field behind.
    /// </summary>
    private void AddCrop(List<PointXY>? outline)
    {
        _cropPicker!.IsOpen = false;
        SetMode("select");
        if (outline == null || outline.Count < 3) return;
        var pick = _cropPicker.Choice;
        var c = CropCatalog.Get(pick.CropId);
        // The mean of the corners, not the area centroid, decides the zone: corners (0,0), (10,0),
        // (10,10), (0,10) give (5,5).
        var center = new PointXY(outline.Average(q => q.X), outline.Average(q => q.Y));
        // The id takes the first 8 hex digits of a GUID, and corners are rounded to 3 decimals.
        // The name counts existing fields of the crop before the Add, so a crop's first field is
        // numbered 1.
        var field = new ProjectCrop
        {
            Id = "crop-" + Guid.NewGuid().ToString("N")[..8],
            CropId = pick.CropId,
            Name = $"{c.Name} {_state.Project.Crops.Count(x => x.CropId == pick.CropId) + 1}",
            Boundary = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList(),
            ZoneId = _state.ZoneAt(center.X, center.Y)?.Id,
            SowingMonth = pick.SowingMonth,
            SowingDay = pick.SowingDay,
            RowSpacingM = pick.RowSpacingM,
            InRowSpacingM = pick.InRowSpacingM,
            BearingDeg = pick.BearingDeg,
            Irrigation = pick.Irrigation,
            YieldTPerHa = pick.YieldTPerHa,
            LabourHoursPerHa = pick.LabourHoursPerHa,
        };
        _state.Project.Crops.Add(field);
        // Selects the new field and clears any plant selection.
        _selectedCrop = field.Id;
        _selection.Clear();
        _state.Dirty = true;
        RefreshAll(laying: false);
        _status.Text = $"{field.Name}: {Shell.ProjectPanel.AreaWords(field.Boundary!)}.";
    }

    /// <summary>
    /// Null when no field is selected or the selected id no longer exists.
    /// </summary>
    private ProjectCrop? SelectedCrop => _state.Project.Crops.FirstOrDefault(c => c.Id == _selectedCrop);

    /// <summary>
    /// Selecting a field clears the housing, plant and map selections. The project panel is
    /// expanded only when a field is actually selected.
    /// </summary>
    private void SelectCrop(string? id, bool openSettings = false)
    {
        _selectedCrop = id;
        _selectedHousing = null;
        _selection.Clear();
        Script("cz.select([])");
        if (id != null && _projectPanel!.IsCollapsed) _projectPanel.SetCollapsed(false);
        PushCrops();
        RefreshPanels();
        // "set up" opens a field's settings straight away: a field cannot exist unset.
        if (openSettings && SelectedCrop is { } sel) EditCropSettings(sel);
    }

    /// Drag the corners of a field's outline on the map.
    private void EditCropOutline(ProjectCrop field)
    {
        // Leaves 3D first and clears the plant and line outline targets, so _outlineCrop alone
        // tells FinishCropOutline which shape the edit belongs to.
        if (_show3D) Show3D(false);
        _outlinePlant = null;
        _outlineLine = null;
        _outlineCrop = field.Id;
        SetMode("outline", "Drag the corners of " + field.Name + ". Click a midpoint to add a corner, right-click a corner to remove it, then Finish.");
        Script("cz.editOutline(" + System.Text.Json.JsonSerializer.Serialize(LatLngs(field.Boundary!)) + ")");
    }

    private void FinishCropOutline(List<PointXY>? outline)
    {
        // The field is looked up before _outlineCrop is cleared; if it was removed meanwhile, or
        // the outline is too short, nothing changes.
        var field = _state.Project.Crops.FirstOrDefault(c => c.Id == _outlineCrop);
        _outlineCrop = null;
        SetMode("select");
        if (field == null || outline == null || outline.Count < 3) return;
        field.Boundary = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList();
        _state.Dirty = true;
        RefreshAll(laying: false);
    }

    private void DeleteCrop(ProjectCrop field)
    {
        _state.Project.Crops.Remove(field);
        // The selection is cleared because it would otherwise point at the removed id.
        _selectedCrop = null;
        _state.Dirty = true;
        RefreshAll(laying: false);
        _status.Text = field.Name + " deleted. Ctrl+Z brings it back.";
    }

    private void PushCrops()
    {
        // Does nothing until the map is ready and the site has an origin.
        if (!_mapReady || !HasOrigin) return;
        var date = AnalysisDate();
        // Fields with a null boundary or fewer than three corners are not drawn. A field with
        // plants gets the Destroyed state, and the others get Growing.
        var shapes = _state.Project.Crops.Where(c => c.Boundary?.Count >= 3).Select(c => new
        {
            id = c.Id,
            name = c.Name,
            color = c.Color ?? CropCatalog.Get(c.CropId).Color,
            state = c.Plants.Count > 0 ? StateKeys.Destroyed : StateKeys.Growing,
            boundary = LatLngs(c.Boundary!),
            rows = RowLines(c),
            selected = c.Id == _selectedCrop,
            done = c.Population > 0 && c.Destroyed,
        }).ToList();
        // Field shapes and housing shapes travel in a single script call.
        Script("cz.crops(" + System.Text.Json.JsonSerializer.Serialize(
            shapes.Cast<object>().Concat(HousingShapes())) + ")");
    }

    /// The season of a field read on the plan's own date.
    private DateTime AnalysisDate() => CropSeasons.AnalysisDate(_state.Project);
    private CropSeasonResult SeasonOf(ProjectCrop field, DateTime date)
        => CropSeasons.Of(_state.Project, field, date);

    /// The map colour of a field's life stage.
    public static string StageColor(string stage) => stage switch
    {
        "Not sown yet" or "Harvested" => "#8d6e63",
        "Initial" => "#c5e1a5",
        "Development" => "#8bc34a",
        "Mid-season" => "#2e7d32",
        "Late season" => "#f9a825",
        "Growing all year" => "#558b2f",
        _ => "#8bc34a",
    };

    /// Rows rendered on the map: lines at the field's row spacing, rotated to its
    /// bearing, clipped to the boundary and turned into lat/lon. Capped at about
    /// 150 lines, for what the eye reads.
    private List<double[][]> RowLines(ProjectCrop c)
    {
        // Uses the field's own row spacing when it is positive, otherwise the catalog's.
        var profile = CropCatalog.Get(c.CropId);
        var spacing = c.RowSpacingM > 0 ? c.RowSpacingM : profile.RowSpacingM;
        var ring = c.Boundary!.Select(b => new PointXY(b[0], b[1])).ToList();
        // Subtracts true north from the bearing, then turns it into radians. (dx, dy) runs along
        // the rows, so bearing 0 points along +Y, and (nx, ny) is perpendicular to it.
        var b = (c.BearingDeg - _state.Project.Site.TrueNorthRad * 180.0 / Math.PI) * Math.PI / 180.0;
        double dx = Math.Sin(b), dy = Math.Cos(b), nx = dy, ny = -dx;
        // Projects the corners onto the perpendicular, so tMin and tMax bound the field across its
        // rows.
        var ts = ring.Select(q => q.X * nx + q.Y * ny).ToList();
        double tMin = ts.Min(), tMax = ts.Max();
        // A stride keeps the count near 150: a width of 300 m at 0.5 m spacing gives 600 lines and
        // stride 4, drawing i = 1, 5 … 597, which is 150 lines.
        int lines = (int)Math.Floor((tMax - tMin) / Math.Max(0.05, spacing));
        int stride = Math.Max(1, (int)Math.Ceiling(lines / 150.0));
        var rowAt = new List<double[][]>();
        for (int i = 1; i <= lines; i += stride)
        {
            // Starts at i = 1, so no row lies on the extreme edge at tMin.
            double t = tMin + i * spacing;
            var us2 = new List<double>();
            for (int e = 0; e < ring.Count; e++)
            {
                var p1 = ring[e]; var p2 = ring[(e + 1) % ring.Count];
                double d1 = p1.X * nx + p1.Y * ny - t, d2 = p2.X * nx + p2.Y * ny - t;
                // Only edges whose ends lie on opposite sides of the row cross it; f is where
                // along the edge the crossing falls, and u is its position along the row.
                if (d1 < 0 == d2 < 0) continue;
                double f = d1 / (d1 - d2);
                us2.Add((p1.X + (p2.X - p1.X) * f) * dx + (p1.Y + (p2.Y - p1.Y) * f) * dy);
            }
            // Sorted crossings pair up as entry and exit, so a concave outline gives several
            // segments on one row.
            us2.Sort();
            for (int k = 0; k + 1 < us2.Count; k += 2)
            {
                // Rebuilds plan points as t·n + u·d, which is valid because the two directions are
                // perpendicular unit vectors, and then turns them into lat/lon.
                var a = new PointXY(t * nx + us2[k] * dx, t * ny + us2[k] * dy);
                var e2 = new PointXY(t * nx + us2[k + 1] * dx, t * ny + us2[k + 1] * dy);
                var la = SiteGeo.ToLatLon(_state.Project.Site, a.X, a.Y);
                var lb = SiteGeo.ToLatLon(_state.Project.Site, e2.X, e2.Y);
                rowAt.Add(new[] { new[] { la.lat, la.lon }, new[] { lb.lat, lb.lon } });
            }
        }
        return rowAt;
    }

}
