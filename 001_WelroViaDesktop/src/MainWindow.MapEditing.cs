/*
 * Takes JSON messages from the map view and applies them to the open project. OnMapMessage
 * dispatches each message by its "type" to an editing handler, first turning any "latlngs" ring
 * into site metres relative to the project origin. The handlers add or change plants, zones, hedge
 * rows and other features in _state.Project, set Dirty, and push changes back to the map through
 * Script calls on the cz object. SetMode switches the drawing tool, and most tools need a site
 * origin first. PickLine and PickArea keep a one-shot callback in _lineDone, which FinishLine
 * hands the drawn shape or null. Outline editing marks its target in one of several _outline
 * fields, and FinishOutline routes the reshaped ring by which one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;

namespace WelroVia.Desktop;
#nullable disable
public sealed partial class MainWindow : Window, IPlantEditor
{
    /// <summary>
    /// The using statement disposes the document when the method returns, so every value is read
    /// inside the switch. An unknown type does nothing, and a missing required property throws from
    /// GetProperty.
    /// </summary>
    private void OnMapMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var m = doc.RootElement;
        // Reads a required numeric property. A missing key or a value that is not a number throws.
        double Num(string k) => m.GetProperty(k).GetDouble();
        // Converts "latlngs", an array of [lat, lon] pairs, into site metres for the current
        // origin. Only the cases that carry a shape call it, at the moment they run.
        List<PointXY> Outline()
        {
            var list = new List<PointXY>();
            foreach (var c in m.GetProperty("latlngs").EnumerateArray())
            {
                var (x, y) = SiteGeo.FromLatLon(_state.Project.Site, c[0].GetDouble(), c[1].GetDouble());
                list.Add(new PointXY(x, y));
            }
            return list;
        }
        switch (m.GetProperty("type").GetString())
        {
            // The map has loaded, so the theme, the project fitted to view and the saved basemap
            // are sent. The status then asks for an origin, or the 3D view opens when asked for
            // and possible.
            case "ready":
                _mapReady = true;
                PushTheme();
                PushMap(fit: true);
                RestoreBasemap();
                if (!HasOrigin)
                {
                    _status.Text = "New project: search the site (or paste coordinates), then click its origin on the map.";
                }
                else if (StartIn3D && Can3D)
                {
                    Show3D(true);
                }
                break;
            case "origin":
                SetOrigin(Num("lat"), Num("lon"));
                break;
            case "place":
                PlaceAt(Num("lat"), Num("lon"));
                break;
            case "zone":
                AddZone(Outline());
                break;
            case "rows":
                ReviewRows(Outline());
                break;
            case "outline":
                FinishOutline(Outline());
                break;
            case "field":
                AddField(Outline());
                break;
            case "crop":
                AddCrop(Outline());
                break;
            case "animal":
                AddHousing(Outline());
                break;
            case "fence":
                AddFence(Outline());
                break;
            case "animal-dots":
                // Each item carries a group and an optional tag. A tag that is missing or not a
                // string becomes null.
                AnimalsSelected(m.GetProperty("items").EnumerateArray()
                    .Select(x => (x.GetProperty("group").GetString(),
                        x.TryGetProperty("tag", out var tag) && tag.ValueKind == JsonValueKind.String ? tag.GetString() : null)).ToList());
                break;
            case "fence-select":
                SelectFence(m.GetProperty("id").GetString());
                break;
            case "crop-select":
                // Ids starting with "pen-" belong to animal housing, so one map message can select
                // either housing or a crop. "open" counts as false when absent.
                if (m.GetProperty("id").GetString().StartsWith("pen-")) SelectHousing(m.GetProperty("id").GetString(), m.TryGetProperty("open", out var open) && open.GetBoolean());
                else SelectCrop(m.GetProperty("id").GetString(), m.TryGetProperty("open", out var cropOpen) && cropOpen.GetBoolean());
                break;
            case "structure":
                AddStructure(Outline());
                break;
            case "hedge-select":
                EditHedge(m.GetProperty("id").GetInt32());
                break;
            case "structure-select":
                EditStructure(m.GetProperty("kind").GetString(), m.GetProperty("id").GetInt32());
                break;
            case "line":
            case "area":
                FinishLine(Outline());
                break;
            case "select":
                // A map selection replaces the plant selection and clears the crop and housing
                // selections, so only the listed plant ids stay selected.
                _selectedCrop = null;
                _selectedHousing = null;
                _selection.Clear();
                _selection.AddRange(m.GetProperty("ids").EnumerateArray().Select(x => x.GetInt32()));
                RefreshPanels();
                break;
            case "move":
                // The latitude and longitude deltas and the copy flag go to MovePlants exactly as
                // received.
                MovePlants(m.GetProperty("ids").EnumerateArray().Select(x => x.GetInt32()).ToList(),
                    Num("dlat"), Num("dlon"), m.GetProperty("copy").GetBoolean());
                break;
            case "zone-select":
                EditZone(m.GetProperty("id").GetString());
                break;
            case "delete":
                DeletePlants(m.GetProperty("ids").EnumerateArray().Select(x => x.GetInt32()).ToList());
                break;
            case "escape":
                // Ends any open area or line tool and puts the editor back to
                // Select, never leaving it stuck on a drawing tool.
                FinishLine(null);
                SetMode("select", null);
                break;
            case "draft":
                // "tooFew" is optional and counts as false when absent.
                ShowDraft(m.GetProperty("n").GetInt32(), m.GetProperty("min").GetInt32(),
                    m.TryGetProperty("tooFew", out var tooFew) && tooFew.GetBoolean());
                break;
            case "key":
                HandleShortcut(m.GetProperty("key").GetString(), m.GetProperty("ctrl").GetBoolean(), m.GetProperty("shift").GetBoolean());
                break;
        }
    }

    /// <summary>Shows a hedge being reviewed: the drawn path plus its suggested trees.</summary>
    public void PreviewHedge(List<PointXY> path, List<PointXY> plants, string label)
    {
        // Fewer than two points cannot form a path, so the preview is cleared instead.
        if (path == null || path.Count < 2)
        {
            Script("cz.preview(null)");
            return;
        }
        var site = _state.Project.Site;
        double[] Ll(PointXY p)
        {
            var (lat, lon) = SiteGeo.ToLatLon(site, p.X, p.Y);
            return new[] { lat, lon };
        }
        // Serialises as {path: [[lat, lon], ...], plants: [...], label}. A null plants list is
        // sent as an empty array.
        var payload = new
        {
            path = path.Select(Ll),
            plants = (plants ?? new List<PointXY>()).Select(Ll),
            label,
        };
        Script("cz.preview(" + JsonSerializer.Serialize(payload) + ")");
    }

    /// <summary>Asks the designer to draw something and says what to do with it when done.</summary>
    public void PickLine(string hint, Action<List<PointXY>> done)
    {
        // Any earlier pick is ended first, so its requester receives null before this request
        // takes over.
        FinishLine(null);
        // Without an origin the callback gets null at once, so the caller is never left waiting.
        if (!HasOrigin) { done(null); _status.Text = "Set the site origin first."; return; }
        _lineDone = done;
        _pickTool = null;
        // Window.Activate brings this window to the front so the designer can draw on the map.
        Activate();
        SetMode("line", hint);
    }

    /// <summary>
    /// Works like PickLine but in area mode. The map answers with an "area" message, which
    /// FinishLine handles the same way.
    /// </summary>
    public void PickArea(string hint, Action<List<PointXY>> done)
    {
        FinishLine(null);
        if (!HasOrigin) { done(null); _status.Text = "Set the site origin first."; return; }
        _lineDone = done;
        _pickTool = null;
        Activate();
        SetMode("area", hint);
    }

    private void FinishLine(List<PointXY> line)
    {
        // The callback is taken and cleared before it runs, so each one runs at most once. A
        // callback that starts a new pick keeps its fresh _lineDone.
        var done = _lineDone;
        _lineDone = null;
        if (done == null) return;
        // A drawn shape returns the editor to Select and goes to whoever asked for it;
        // a cancel only drops the callback.
        if (line != null) SetMode("select", null);
        done(line);
    }

    private void SetMode(string mode, string hint = null)
    {
        // Leaving outline mode forgets which housing or fence was being reshaped. This happens
        // even when the mode is refused below.
        if (mode != "outline") { _outlineHousing = null; _outlineFence = null; }
        Before3DMode(mode);
        // Before a project has an origin, only selecting and setting the origin are allowed.
        if (mode != "select" && mode != "origin" && !HasOrigin)
        {
            _status.Text = "Set the site origin first: search the site, then click its origin (O).";
            return;
        }
        // The mode is stored only after the origin check, so a refused mode leaves the previous
        // one in place.
        _mode = mode;
        _drawBar.Visibility = Visibility.Collapsed;
        // A pick tool survives only in the line and area modes that use it.
        if (mode != "line" && mode != "area") _pickTool = null;
        // The mode name goes inside a single-quoted script literal. The map and the draft colour
        // are both switched.
        Script("cz.setMode('" + mode + "')");
        Script("cz.draftColor('" + DraftColor(mode) + "')");
        _modeHint = hint;
        ShowHint(hint ?? string.Empty);
        SyncTools(mode);
    }

    /// <summary>
    /// Re-anchors the project at the chosen point. Plants, outlines, hedges and fields are stored
    /// relative to the origin, so those already placed are shifted by the same amount.
    /// </summary>
    private void SetOrigin(double lat, double lon)
    {
        var site = _state.Project.Site;
        // Plants, outlines, hedges and fields keep their place on the ground; an empty
        // project has nothing to carry.
        if (_state.Project.Plants.Count > 0 || _state.Project.Zones.Count > 0 || _state.Project.HedgeRows.Count > 0
            || _state.Project.Hedges.Count > 0 || _state.Project.Crops.Count > 0 || _state.Project.Greenhouses.Count > 0
            || _state.Project.ShadeStructures.Count > 0)
        {
            // The shift is measured before Latitude and Longitude change, so it is in the old
            // frame. If the new origin lies at (10, 5), a plant at (12, 7) becomes (2, 2) and
            // stays on the same ground.
            var (sx, sy) = SiteGeo.FromLatLon(site, lat, lon);   // shift, in the current frame
            foreach (var p in _state.Project.Plants)
            {
                p.XMeters -= sx; p.YMeters -= sy;
                if (p.AreaBoundary != null)
                    foreach (var v in p.AreaBoundary) { v[0] -= sx; v[1] -= sy; }
            }
            foreach (var z in _state.Project.Zones.Where(z => z.Boundary != null))
                foreach (var v in z.Boundary) { v[0] -= sx; v[1] -= sy; }
            foreach (var h in _state.Project.HedgeRows)
            {
                foreach (var v in h.Path ?? new()) { v[0] -= sx; v[1] -= sy; }
                // Hedge row plant entries keep x and y at indices 1 and 2, not at 0 and 1 as path
                // points do.
                foreach (var v in h.Plants ?? new()) { v[1] -= sx; v[2] -= sy; }
            }
            // Hedges store two end points, and both move.
            foreach (var h in _state.Project.Hedges) { h.X0Meters -= sx; h.Y0Meters -= sy; h.X1Meters -= sx; h.Y1Meters -= sy; }
            // Crop boundaries and greenhouse and shade footprints share the same [x, y] ring form,
            // so one pass shifts them all. Null rings are skipped.
            foreach (var ring in _state.Project.Crops.Select(c => c.Boundary).Concat(_state.Project.Greenhouses.Select(g => g.Footprint))
                         .Concat(_state.Project.ShadeStructures.Select(s => s.Footprint)).Where(r => r != null))
                foreach (var v in ring!) { v[0] -= sx; v[1] -= sy; }
        }

        // The new origin is written only after the shift, so stored coordinates and the origin
        // agree again.
        site.Latitude = lat;
        site.Longitude = lon;
        _state.Dirty = true;
        SetMode("select", null);
        RefreshAll(false);
        _status.Text = "Site origin set at " + lat.ToString("0.#####") + ", " + lon.ToString("0.#####") + ". Choose the climate data next (Climate).";
    }

    /// <summary>The species and age chosen in the picker, or null with an explanation.</summary>
    private (string id, double age)? CurrentPlant()
    {
        // The species id comes from the Tag of the selected ComboBoxItem. No selection, or a tag
        // that is not a string, gives null.
        var speciesId = (_species.SelectedItem as ComboBoxItem)?.Tag as string;
        if (speciesId == null)
        {
            _status.Text = "Choose a species first.";
            return null;
        }

        // A comma counts as the decimal point, so "2,5" parses as 2.5 years. Zero is accepted and
        // negative ages are rejected.
        if (!double.TryParse(_age.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var age) || age < 0)
        {
            _status.Text = "The age must be a number of years.";
            return null;
        }

        return (speciesId, age);
    }

    private ProjectPlant NewPlant(string speciesId, double age, double x, double y)
    {
        // Each call takes a fresh id from the project.
        var id = _state.Project.NextPlantId();
        var species = _state.Species(speciesId);
        // Coordinates are rounded to millimetres. The label falls back to the species id when the
        // species is unknown. PlantedYearsAgo subtracts the analysis offset, so age 5 with offset
        // 2 is stored as 3. The zone is looked up at the unrounded position.
        var p = new ProjectPlant
        {
            Id = id,
            SpeciesId = speciesId,
            XMeters = Math.Round(x, 3),
            YMeters = Math.Round(y, 3),
            Label = (species?.CommonName ?? speciesId) + " #" + id,
            PlantedYearsAgo = age - _state.Project.CurrentAnalysisYearOffset,
            ZoneId = _state.ZoneAt(x, y)?.Id,
        };
        return p;
    }

    private void PlaceAt(double lat, double lon)
    {
        var chosen = CurrentPlant();
        // The pattern matches only a non-null result. On null, CurrentPlant has already set the
        // status.
        if (chosen is not ({ } speciesId, { } age)) return;

        var (x, y) = SiteGeo.FromLatLon(_state.Project.Site, lat, lon);
        var p = NewPlant(speciesId, age, x, y);
        _state.Project.Plants.Add(p);
        _state.Dirty = true;
        // Only the new plant is sent, so the map is not fully redrawn.
        Script("cz.addPlants(" + JsonSerializer.Serialize(new[] { PlantJson(p) }) + ")");
        RefreshPanels();
    }

    private void PlantRows(List<PointXY> outline)
    {
        var chosen = CurrentPlant();
        if (chosen is not ({ } speciesId, { } age)) return;
        _speciesPicker.IsOpen = false;

        var opts = _speciesPicker.Options;
        // The site's true north, in radians, is converted to degrees and taken off the chosen
        // bearing so the grid runs in the site frame. A bearing of 30° with true north at 10° lays
        // rows at 20°.
        var siteBearing = _state.Project.Site.TrueNorthRad * 180.0 / Math.PI;
        var points = RowPlanting.Grid(outline, opts.RowSpacing, opts.TreeSpacing,
            opts.BearingDeg - siteBearing, opts.Offset);

        // Routed through NewPlant so every plant gets the same label, zone and
        // age handling as single placements.
        var added = points.Select(pt => NewPlantAndAdd(speciesId, age, pt.X, pt.Y)).ToList();

        _state.Dirty = true;
        // All new trees go to the map in one message.
        Script("cz.addPlants(" + JsonSerializer.Serialize(added.Select(PlantJson)) + ")");
        SetMode("select", null);
        RefreshPanels();
        _status.Text = added.Count + " trees planted in rows " + opts.RowSpacing.ToString("0.#") + " x " + opts.TreeSpacing.ToString("0.#") + " m.";
        DoneToast(added.Count.ToString("#,##0") + " trees planted in rows " + opts.RowSpacing.ToString("0.#") + " x " + opts.TreeSpacing.ToString("0.#") + " m");
    }

    private void PlantLine(List<PointXY> path)
    {
        // The line is drawn, so the picker closes.
        _speciesPicker.IsOpen = false;
        // The picker closes even when the path is too short to use.
        if (path == null || path.Count < 2) return;

        var chosen = CurrentPlant();
        if (chosen is not ({ } speciesId, { } age)) return;

        var opts = _speciesPicker.Options;
        // The hedge option adds a solid hedge instead. A species and age must still be chosen,
        // because CurrentPlant ran first.
        if (opts.LineIsHedge)
        {
            AddHedge(path, opts.HedgeHeight, opts.HedgeWidth);
            return;
        }

        // Recorded as a hedge row rather than bare points, so the line can be
        // re-spaced later.
        var row = new ProjectHedgeRow
        {
            HedgeId = "line-" + Guid.NewGuid().ToString("N").Substring(0, 8),
            Name = "Line " + (_state.Project.HedgeRows.Count + 1),
            Path = path.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList(),
            SpeciesId = speciesId,
            AgeAtPlantingYears = age,
            SpacingMeters = opts.LineSpacing,
            Rows = opts.LineRows,
            RowSpacingMeters = opts.LineRowSpacing,
            Staggered = opts.LineStaggered,
            Fit = opts.LineFitEvenly ? RevitLandscapePlugin.Core.Geometry.HedgeRowFit.Expand : RevitLandscapePlugin.Core.Geometry.HedgeRowFit.Fixed,
        };

        var layout = LayOutLine(row);
        // When the layout yields no points, the row is not stored and the layout's message is
        // shown.
        if (layout.Points.Count == 0) { _status.Text = layout.Message; return; }

        _state.Project.HedgeRows.Add(row);
        _state.Dirty = true;
        RefreshAll(false);
        // The row count appears in the status only when there is more than one row.
        var bands = opts.LineRows > 1 ? ", " + opts.LineRows + " rows" : string.Empty;
        _status.Text = row.Plants.Count + " trees along " + layout.PathLengthMeters.ToString("#,##0.#")
            + " m, every " + layout.EffectiveSpacingMeters.ToString("0.##") + " m" + bands + "." + (layout.Capped ? " " + layout.Message : string.Empty);
    }

    /// <summary>Plants and registers a tree at an exact site position; used by the row
    /// planter, which lays out its own points rather than clicking each one.</summary>
    private ProjectPlant NewPlantAndAdd(string speciesId, double age, double x, double y)
    {
        // This neither sets Dirty nor tells the map. PlantRows does both once for the whole batch.
        var professional = NewPlant(speciesId, age, x, y);
        _state.Project.Plants.Add(professional);
        return professional;
    }

    private void AddZone(List<PointXY> outline)
    {
        // The id joins the next count and the clock time: the third zone made at 14:05:09 gets
        // "z3_140509". Names come from the count alone.
        var z = new ProjectZone
        {
            Id = "z" + (_state.Project.Zones.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + "_" + DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture),
            Name = "Zone " + (_state.Project.Zones.Count + 1),
            Boundary = outline.Select(p => new[] { p.X, p.Y }).ToList(),
        };

        var dialog = new ZoneDialog(z) { Owner = this };
        // Select mode returns before the dialog opens, so a cancelled zone still leaves the editor
        // in Select.
        SetMode("select", null);
        if (dialog.ShowDialog() != true) return;

        _state.Project.Zones.Add(z);
        // Null snapshots mean any soil or water values typed into the new zone are recorded.
        RecordZoneTests(z, null, null);
        // Only plants inside the new outline are re-zoned. ZoneAt may still pick another zone that
        // covers the same point.
        foreach (var pl in _state.Project.Plants.Where(p => PolygonGeometry.Contains(outline, p.XMeters, p.YMeters)))
            pl.ZoneId = _state.ZoneAt(pl.XMeters, pl.YMeters)?.Id;
        _state.Dirty = true;
        RefreshAll(false);
    }

    private void EditZone(string id)
    {
        var zone = _state.Project.Zones.FirstOrDefault(z => z.Id == id);
        if (zone == null) return;

        // Snapshots taken before the dialog let RecordZoneTests see what changed.
        var soilBefore = TestValues(zone, "soil_test");
        var waterBefore = TestValues(zone, "water_test");
        var dialog = new ZoneDialog(zone) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // A deleted zone records no tests.
        if (!dialog.Deleted) RecordZoneTests(zone, soilBefore, waterBefore);

        if (dialog.Deleted)
        {
            _state.Project.Zones.Remove(zone);
            // Plants inside fall back to the next zone they match, if any.
            foreach (var pl in _state.Project.Plants.Where(p => p.ZoneId == zone.Id))
                pl.ZoneId = _state.ZoneAt(pl.XMeters, pl.YMeters)?.Id;
        }

        _state.Dirty = true;
        RefreshAll(false);

        // The dialog only asks for it; the outline itself is edited on the map.
        if (dialog.EditOutline) EditZoneOutline(zone.Id);
    }

    private static string TestValues(ProjectZone zone, string kind)
    {
        // Values become a key-sorted "key=value;..." string with round-trip formatting, for
        // example "a=1;b=2.5". Two snapshots match only when every value matches.
        var values = RevitLandscapePlugin.Core.Management.SoilWaterTests.RecordFromZone(zone, kind, null, null, null).Values;
        return string.Join(";", values.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>Every saved change to a zone's soil or water tests becomes a dated record.</summary>
    private void RecordZoneTests(ProjectZone zone, string soilBefore, string waterBefore)
    {
        // Management data is created on first use.
        var management = _state.Project.Management ??= new RevitLandscapePlugin.Core.Management.ManagementData();
        foreach (var (kind, before) in new[] { ("soil_test", soilBefore), ("water_test", waterBefore) })
        {
            var after = TestValues(zone, kind);
            // An empty snapshot, or one equal to the earlier one, adds no record.
            if (after.Length == 0 || after == before) continue;
            var record = RevitLandscapePlugin.Core.Management.SoilWaterTests.RecordFromZone(zone, kind, RevitLandscapePlugin.Core.Management.ManagementDates.Of(DateTime.Today), "Zone settings", "Typed in the zone's settings.");
            management.Measurements.Add(record);
            RevitLandscapePlugin.Core.Management.SoilWaterTests.Link(zone, record);
        }
    }

    private void EditZoneOutline(string id)
    {
        var zone = _state.Project.Zones.FirstOrDefault(z => z.Id == id);
        // A ring needs at least three corners to be edited.
        if (zone?.Boundary == null || zone.Boundary.Count < 3) return;
        // The 3D view is left, because outlines are dragged on the map.
        if (_show3D) Show3D(false);
        _outlinePlant = null;
        _outlineLine = null;
        SetMode("outline", "Drag the corners of " + zone.Name + ". Click a midpoint to add a corner, right-click a corner to remove it, then Finish.");
        // SetMode does not clear _outlineZone, so setting it after the mode change keeps the
        // target.
        _outlineZone = id;
        // The map works in latitude and longitude, so the ring is sent that way.
        var site = zone.Boundary.Select(b => { var (lat, lon) = SiteGeo.ToLatLon(_state.Project.Site, b[0], b[1]); return new[] { lat, lon }; }).ToList();
        // The cast to object makes the serialiser write the list as a plain array of [lat, lon]
        // pairs.
        Script("cz.editOutline(" + JsonSerializer.Serialize((object)site) + ")");
    }

    private void FinishOutline(List<PointXY> outline)
    {
        // Whichever feature is being reshaped takes the outline; otherwise it
        // belongs to the zone being edited.
        if (_outlinePlant != null) { FinishFieldOutline(outline); return; }
        if (_outlineLine != null) { FinishLinePath(outline); return; }
        if (_outlineCrop != null) { FinishCropOutline(outline); return; }
        if (_outlineHousing != null) { FinishHousingOutline(outline); return; }
        if (_outlineFence != null) { FinishFenceOutline(outline); return; }

        var zone = _state.Project.Zones.FirstOrDefault(z => z.Id == _outlineZone);
        // The target is cleared and Select restored even when the outline is null or has fewer
        // than three points, so a cancel ends the edit.
        _outlineZone = null;
        SetMode("select", null);
        if (zone == null || outline == null || outline.Count < 3) return;

        zone.Boundary = outline.Select(p => new[] { p.X, p.Y }).ToList();
        // Plants inside the new ring, and those that were in this zone but may now lie outside it,
        // are re-zoned.
        foreach (var pl in _state.Project.Plants)
            if (PolygonGeometry.Contains(outline, pl.XMeters, pl.YMeters) || pl.ZoneId == zone.Id)
                pl.ZoneId = _state.ZoneAt(pl.XMeters, pl.YMeters)?.Id;

        _state.Dirty = true;
        RefreshAll(false);
        _status.Text = zone.Name + ": new outline, " + _state.Project.Plants.Count(x => x.ZoneId == zone.Id) + " plants inside.";
    }
}
