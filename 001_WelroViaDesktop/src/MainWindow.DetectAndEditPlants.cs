/*
 * Detects existing trees in an image of a parcel and turns them into plants, keeps the cached
 * plant numbering up to date, and edits chosen plants and row lines. For detection, DetectMenu
 * chooses an outline, DetectTrees fetches the image through DetectionImage and builds a raster
 * with TreeDetectionService, and a DetectTreesWindow confirms the trees before they are added. The
 * edit methods share _selection, set _state.Dirty, refresh the panels and send changes to the map
 * through Script calls. Species changes and line edits take two steps: ChangeSpecies or EditLine
 * stores _changeIds or _editLine and opens the species picker, and ApplySpeciesChange or
 * ApplyLineEdit later uses and clears that value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    /// <summary>Find the trees already standing: a satellite image of the parcel is analysed and
    /// every crown found becomes a real plant.</summary>
    private void DetectMenu()
    {
        // Only zones whose boundary has three or more points count as parcels; a null Boundary
        // makes the lifted comparison false. With no parcels the menu is skipped and drawing
        // starts at once.
        var parcels = _state.Project.Zones.Where(z => z.Boundary?.Count >= 3).ToList();
        if (parcels.Count == 0) { StartDetect(); return; }

        var menu = new ContextMenu { PlacementTarget = _tools["detect"], Placement = System.Windows.Controls.Primitives.PlacementMode.Right };
        var draw = new MenuItem();
        draw.Header = "Draw the parcel on the map";
        draw.Click += (_, _) => StartDetect();
        menu.Items.Add(draw);
        menu.Items.Add(new Separator());
        foreach (var parcel in parcels)
        {
            var item = new MenuItem();
            item.Header = Tr.F("Inside {0}", parcel.Name);
            var zone = parcel;
            // The chosen zone's boundary is turned into points only when its item is clicked.
            item.Click += (_, _) => DetectTrees(zone.Boundary.Select(b => new PointXY(b[0], b[1])).ToList());
            menu.Items.Add(item);
        }
        // SyncTools("detect") highlights the detect tool while the menu is open; closing the menu
        // highlights the tool of the current mode again.
        menu.Closed += (_, _) => SyncTools(_mode);
        menu.IsOpen = true;
        SyncTools("detect");
    }

    private async void DetectTrees(List<PointXY> outline)
    {
        // Fewer than three points encloses no area, so nothing happens and no message is shown.
        if (outline == null || outline.Count < 3) return;
        var p = _state.Project;
        var minX = outline.Min(q => q.X);
        var maxX = outline.Max(q => q.X);
        var minY = outline.Min(q => q.Y);
        var maxY = outline.Max(q => q.Y);

        BaseMapUnderlay.Layer? image;
        // The image is padded by 10 on every side of the bounding box; an outline spanning x
        // 100..140 asks for x 90..150. The raster gets the unpadded bounds.
        try { image = await DetectionImage(minX - 10, minY - 10, maxX + 10, maxY + 10); }
        catch (Exception ex) { _status.Text = "The satellite image could not be downloaded: " + ex.Message; return; }
        if (image == null) return;

        DetectionRaster raster;
        try { raster = TreeDetectionService.BuildRaster(image, (minX, minY, maxX, maxY), outline); }
        catch (Exception ex) { _status.Text = "Could not read the satellite image: " + ex.Message; return; }
        if (raster == null) { _status.Text = "The outline does not cover the satellite image."; return; }

        // The zones are copied as SiteZone objects with PointXY boundaries, for the dialog.
        var zones = p.Zones.Select(z => new SiteZone(z.Id, z.Name) { Soil = z.Soil, Water = z.Water, Boundary = z.Boundary?.Select(b => new PointXY(b[0], b[1])).ToList() }).ToList();
        // The centroid is the vertex average and preselects the zone containing it; the square
        // (0,0),(10,0),(10,10),(0,10) gives (5,5).
        double cx = outline.Average(q => q.X), cy = outline.Average(q => q.Y);
        var dialog = new DetectTreesWindow(raster, _state.Library.Species.Values, zones, _state.ZoneAt(cx, cy)?.Id,
            p.Plants.GroupBy(x => x.SpeciesId).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key) { Owner = this };
        _status.Text = "";
        // Nothing is placed unless the dialog returns true and lists at least one tree.
        if (dialog.ShowDialog() != true || dialog.Trees.Count == 0) return;

        var species = dialog.Species;
        var added = new List<ProjectPlant>();
        // Every tree gets the one species chosen in the dialog; the third tuple item is not used.
        foreach (var (x, y, _, age, label) in dialog.Trees)
        {
            var plant = NewPlantAndAdd(species.Id, age, x, y);
            if (!string.IsNullOrEmpty(label)) plant.Label = plant.Label + " " + label;
            if (dialog.ZoneId != null) plant.ZoneId = dialog.ZoneId;
            plant.Status = "existing";
            added.Add(plant);
        }
        _state.Dirty = true;
        Script("cz.addPlants(" + JsonSerializer.Serialize(added.Select(PlantJson)) + ")");
        RefreshPanels();
        // The status text reports the age span. Ages 12.0 and 12.03 differ by less than 0.05,
        // giving "all 12 years old"; ages 8 and 15.5 give "8 to 15.5 years old".
        var low = dialog.Trees.Min(t => t.Item4);
        var high = dialog.Trees.Max(t => t.Item4);
        var span = Math.Abs(high - low) < 0.05 ? $"all {low:0.#} years old" : $"{low:0.#} to {high:0.#} years old";
        _status.Text = $"{added.Count} {species.CommonName} trees found and placed ({span}). Check them on the map: click a wrong one and press Delete.";
    }

    /// <summary>The image the trees are found in: the project's own base map image when it has
    /// one, else a satellite image of the bounds.</summary>
    private async Task<BaseMapUnderlay.Layer?> DetectionImage(double minX, double minY, double maxX, double maxY)
    {
        // The bounds are passed in the order minX, maxX, minY, maxY, which differs from this
        // method's parameter order.
        if (!HasOwnImage) return await PrepareImageryMapAsync(minX, maxX, minY, maxY);
        var bm = _state.Project.BaseMap;
        // An unsaved project has no path, so an empty string is passed to BaseMapPath.
        return BaseMapUnderlay.FromImage(_state.Project.BaseMapPath(_state.Path ?? string.Empty)!, bm.CenterX, bm.CenterY, bm.WidthM, bm.HeightM, bm.Rotation);
    }

    /// <summary>The numbers and labels on the trees; rebuilt only when a plant's position,
    /// species or zone changes.</summary>
    private void EnsureCodes()
    {
        var p = _state.Project;
        // The key holds each plant's id, position rounded to 0.01, species and zone, so moves
        // smaller than that rounding do not trigger a rebuild.
        var key = string.Join(";", p.Plants.Select(x => $"{x.Id},{x.XMeters:0.##},{x.YMeters:0.##},{x.SpeciesId},{x.ZoneId}"));
        // A rebuild also happens when no codes are held yet, even if the key matches.
        if (key == _codesKey && _codes != null) return;
        _codesKey = key;
        // Plants with an AreaBoundary are not numbered. Each label is "zone name - species name",
        // or just the species name, falling back to the species id. Only Item1 of the result is
        // kept.
        _codes = RowNumbering.Assign(
            p.Plants.Where(x => x.AreaBoundary == null).Select(x => (x.Id, x.XMeters, x.YMeters,
                Sub: (p.Zones.FirstOrDefault(z => z.Id == x.ZoneId)?.Name is { } zn ? zn + " - " : "") + (_state.Species(x.SpeciesId)?.CommonName ?? x.SpeciesId)))).Item1;
    }

    /// <summary>Find the chosen plants in the project, in project order.</summary>
    private List<ProjectPlant> PlantsOf(IEnumerable<int> ids)
    {
        // Duplicate ids collapse, unknown ids are ignored, and the result follows project order
        // rather than the order of ids.
        var wanted = new HashSet<int>(ids);
        return _state.Project.Plants.Where(p => wanted.Contains(p.Id)).ToList();
    }

    private void Select(IEnumerable<int> ids)
    {
        _selection.Clear();
        _selection.AddRange(ids);
        // The map is told the new selection before the panels redraw.
        Script("cz.select(" + JsonSerializer.Serialize(_selection) + ")");
        RefreshPanels();
    }

    public void DeletePlants(IReadOnlyList<int> ids)
    {
        var doomed = PlantsOf(ids);
        // When no ids match, nothing changes and no message appears.
        if (doomed.Count == 0) return;
        foreach (var plant in doomed) _state.Project.Plants.Remove(plant);
        _selection.Clear();
        _state.Dirty = true;
        RefreshAll(false);
        _status.Text = doomed.Count == 1 ? doomed[0].Label + " deleted." : $"{doomed.Count} plants deleted. Ctrl+Z brings them back.";
        DoneToast(doomed.Count == 1 ? doomed[0].Label + " deleted" : $"{doomed.Count:#,##0} plants deleted");
    }
    public void CopyPlants(IReadOnlyList<int> ids)
    {
        var source = PlantsOf(ids);
        if (source.Count == 0) return;
        // Shift right by one crown diameter (at least 2 m) so the copies do not sit on the originals.
        double dx = Math.Max(2, source.Max(p => 2 * _state.CrownRadius(p))), dy = 0;
        // A largest crown radius of 3 m shifts the copies by 6 m; 0.5 m gives 1 m, which is raised
        // to 2 m.
        Duplicate(source, dx, dy);
    }

    private void Duplicate(List<ProjectPlant> source, double dx, double dy)
    {
        var added = new List<int>();
        foreach (var src in source)
        {
            // Each copy takes the source's PlantedYearsAgo plus the project's
            // CurrentAnalysisYearOffset as its age, and keeps species, position plus offset and Z.
            // It gets no other field from the source.
            var copy = NewPlantAndAdd(src.SpeciesId,
                src.PlantedYearsAgo + _state.Project.CurrentAnalysisYearOffset,
                src.XMeters + dx, src.YMeters + dy);
            copy.ZMeters = src.ZMeters;
            added.Add(copy.Id);
        }
        // The copies replace the selection so they can be dragged at once.
        _selection.Clear();
        _selection.AddRange(added);
        _state.Dirty = true;
        RefreshAll(false);
        _status.Text = added.Count == 1 ? "Copied." : $"{added.Count} plants copied - they are selected: drag them where they go.";
        DoneToast(added.Count == 1 ? "1 plant copied" : $"{added.Count:#,##0} plants copied");
    }

    /// <summary>Move (or copy) the plants by a latitude/longitude step.</summary>
    private void MovePlants(List<int> ids, double dlat, double dlon, bool copy)
    {
        var plants = PlantsOf(ids);
        if (plants.Count == 0) return;
        var s = _state.Project.Site;
        // In real degrees: one degree of longitude is not one degree of latitude away from the
        // equator, so reading the jump back off our own approximate projection distorts it.
        var (lat0, lon0) = RevitLandscapePlugin.Core.Project.SiteGeo.ToLatLon(s, plants[0].XMeters, plants[0].YMeters);
        var (x1, y1) = RevitLandscapePlugin.Core.Project.SiteGeo.FromLatLon(s, lat0 + dlat, lon0 + dlon);
        double dx = x1 - plants[0].XMeters, dy = y1 - plants[0].YMeters;

        // When copying, the originals stay where they are and the copies get the offset.
        if (copy) { Duplicate(plants, dx, dy); return; }

        foreach (var plant in plants)
        {
            // Positions are rounded to 3 decimals; area vertices are shifted without rounding.
            plant.XMeters = Math.Round(plant.XMeters + dx, 3);
            plant.YMeters = Math.Round(plant.YMeters + dy, 3);
            if (plant.AreaBoundary != null)
                foreach (var vertex in plant.AreaBoundary) { vertex[0] += dx; vertex[1] += dy; }
            // The zone is found again from the new position and becomes null outside every zone.
            plant.ZoneId = _state.ZoneAt(plant.XMeters, plant.YMeters)?.Id;
        }
        _state.Dirty = true;
        RefreshAll(false);
        // The reported distance is straight-line: dx 3 and dy 4 give "5.0 m".
        _status.Text = $"Moved {(plants.Count == 1 ? plants[0].Label : plants.Count + " plants")} by {Math.Sqrt(dx * dx + dy * dy):0.0} m.";
    }

    /// <summary>Switch the plants to another species, chosen in the species picker.</summary>
    public void ChangeSpecies(IReadOnlyList<int> ids)
    {
        var plants = PlantsOf(ids);
        if (plants.Count == 0) return;
        // The ids are kept until the picker's "change" answer reaches ApplySpeciesChange.
        _changeIds = ids.ToList();
        // The picker preselects a species only when all the plants share one.
        var current = plants.Select(p => p.SpeciesId).Distinct().Count() == 1 ? plants[0].SpeciesId : null;
        _speciesPicker.Show(_projectPanel, _state.Library, current, 0, "change",
            plants.Count == 1 ? "Use this species" : $"Use this species for the {plants.Count} plants");
    }

    private void ApplySpeciesChange()
    {
        // The new species id is the Tag of the item selected in the _species combo box.
        var sp = (_species.SelectedItem as ComboBoxItem)?.Tag as string;
        var plants = PlantsOf(_changeIds ?? new List<int>());
        // The stored ids are cleared before the checks, so a later call cannot repeat this change.
        _changeIds = null;
        if (sp == null || plants.Count == 0) return;
        var spec = _state.Species(sp);
        foreach (var plant in plants)
        {
            // A plant that was carrying its default "species #id" name takes the new one;
            // an arbitrary name the user set by hand stays.
            var oldCommon = _state.Species(plant.SpeciesId)?.CommonName;
            if (plant.Label == null || (oldCommon != null && plant.Label.StartsWith(oldCommon, StringComparison.Ordinal)))
                plant.Label = $"{spec?.CommonName ?? sp} #{plant.Id}";
            plant.SpeciesId = sp;
        }
        _state.Dirty = true; RefreshAll(false);
        _status.Text = $"{(plants.Count == 1 ? "1 plant is" : plants.Count + " plants are")} now {spec?.CommonName ?? sp}.";
    }

    /// <summary>Place a row line's trees with the shared HedgeRowLayout and store each one, numbering and all.</summary>
    private HedgeRowLayoutResult LayOutLine(ProjectHedgeRow row)
    {
       // The path becomes points, the row count is at least 1, and the stored int Fit is cast to
       // HedgeFitMode.
       var result = RevitLandscapePlugin.Core.Geometry.HedgeRowLayout.Compute(
           row.Path.Select(b => new PointXY(b[0], b[1])).ToList(),
           row.SpacingMeters, Math.Max(1, row.Rows), row.RowSpacingMeters,
           row.Staggered, row.StartOffsetMeters, row.EndOffsetMeters, (HedgeFitMode)row.Fit, 600);
        // An empty layout leaves the line's current trees and its stored list as they were; the
        // caller shows result.Message instead.
        if (result.Points.Count == 0) return result;

        // The line's old trees are removed and its list reset before the new ones are added, so
        // laying out again does not duplicate trees.
        _state.Project.Plants.RemoveAll(p => p.HedgeId == row.HedgeId);
        row.Plants = new List<double[]>();
        int index = 0;
        foreach (var pt in result.Points)
        {
            var p = NewPlantAndAdd(row.SpeciesId, row.AgeAtPlantingYears, pt.X, pt.Y);
            p.HedgeId = row.HedgeId;
            p.HedgeIndex = index++;
            p.ZMeters = row.ZMeters;
            // Each entry is {id, x, y}, with the id stored as a double; ApplyLineEdit casts it
            // back to int to select the trees.
            row.Plants.Add(new[] { (double)p.Id, p.XMeters, p.YMeters });
        }
        return result;
    }

    private ProjectHedgeRow? LineOf(int plantId)
    {
        var p = _state.Project.Plants.FirstOrDefault(x => x.Id == plantId);
        // Returns null when the plant is missing, is not in a line, or no row has its HedgeId.
        return p?.HedgeId == null ? null : _state.Project.HedgeRows.FirstOrDefault(r => r.HedgeId == p.HedgeId);
    }

    /// <summary>A row line's numbers: the species and age, the spacing, how many rows across and
    /// how far apart they are, whether alternate rows are offset, and whether the trees are fitted
    /// evenly. Changing any of them re-places every tree in the line.</summary>
    public void EditLine(int id)
    {
        var row = LineOf(id);
        if (row == null) return;
        var o = _speciesPicker.Options;
        o.LineIsHedge = false;
        o.LineSpacing = row.SpacingMeters;
        o.LineRows = Math.Max(1, row.Rows); o.LineRowSpacing = row.RowSpacingMeters;
        // A Fit of 1 means fitted evenly; every other value shows as not fitted.
        o.LineStaggered = row.Staggered; o.LineFitEvenly = row.Fit == 1;
        // The line's id is kept until ApplyLineEdit uses it.
        _editLine = row.HedgeId;
        _speciesPicker.Show(_projectPanel, _state.Library, row.SpeciesId, row.AgeAtPlantingYears,
            "line", "Apply to " + (row.Name ?? "the line"));
    }

    /// <summary>Apply the line numbers the SpeciesPicker holds and re-place its trees.</summary>
    private void ApplyLineEdit()
    {
        var row = _state.Project.HedgeRows.FirstOrDefault(r => r.HedgeId == _editLine);
        // The id is cleared before use, so a stale edit cannot be applied twice.
        _editLine = null;
        if (row == null) return;
        var o = _speciesPicker.Options;
        var pick = CurrentPlant();
        // Species and age change only when the picker has a current plant.
        if (pick != null) { row.SpeciesId = pick.Value.Item1; row.AgeAtPlantingYears = pick.Value.Item2; }
        row.SpacingMeters = o.LineSpacing;
        row.Rows = o.LineRows; row.RowSpacingMeters = o.LineRowSpacing;
        row.Staggered = o.LineStaggered; row.Fit = o.LineFitEvenly ? 1 : 0;
        var result = LayOutLine(row);
        // The newly placed trees become the selection.
        _selection.Clear(); _selection.AddRange(row.Plants.Select(r => (int)r[0]));
        _state.Dirty = true;
        RefreshAll(false);
        _status.Text = result.Points.Count == 0 ? result.Message
            : $"{row.Name}: {row.Plants.Count} trees, every {result.EffectiveSpacingMeters:0.##} m.";
    }
    public void EditLinePath(int id)
    {
        var row = LineOf(id);
        if (row == null) return;
        // The 3D view is closed before the outline editing starts.
        if (_show3D) Show3D(false);
        _outlinePlant = null;
        // Clearing _outlinePlant makes the line, not a plant, the target of the outline edit.
        _outlineLine = row.HedgeId;
        SetMode("outline", "Drag the points of " + (row.Name ?? "the line") + ". Click a midpoint to add one, right-click a point to remove it, then Finish.");
        // The path is stored in site metres and is converted to latitude/longitude pairs for the
        // map.
        var pts = row.Path.Select(b =>
        {
            var (lat, lon) = RevitLandscapePlugin.Core.Project.SiteGeo.ToLatLon(_state.Project.Site, b[0], b[1]);
            return new[] { lat, lon };
        }).ToList();
        Script("cz.editOutline(" + JsonSerializer.Serialize(pts) + ", true)");
    }
}
