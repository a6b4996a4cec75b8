/*
 * Turns the project's livestock data into map payloads and handles what happens when animals and
 * housing are clicked or drawn on the map. AnimalDots and FenceLines build anonymous objects
 * (lat/lon points and labels) for the web map. AnimalClicked and AnimalsSelected route clicks and
 * rectangle selections to the Animals window through OpenAnimals, which records history only when
 * the project JSON changed. The housing methods create, edit, reshape and delete LivestockHousing
 * outlines, and each committed change sets Dirty, calls RecordHistory and then RefreshAll(false).
 * EditHousingOutline and FinishHousingOutline share _outlineHousing to know which housing is being
 * reshaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing;
using QRCoder;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Livestock;
using System.Drawing.Imaging;
using System.Windows.Threading;

namespace WelroVia.Desktop;

/// <summary>Main window: WebView2 map + menus/tools + side panels.</summary>
public sealed partial class MainWindow : Window, IPlantEditor
{
    /// <summary>
    /// Returns one dot per head, with its position, color, tag and treated flag, and one label per
    /// pen. When livestock data is missing or placement fails, both lists come back empty.
    /// </summary>
    private (List<object> dots, List<object> labels) AnimalDots()
    {
        var dots = new List<object>();
        var labels = new List<object>();

        var livestock = _state.Project.Livestock;
        if (livestock == null) return (dots, labels);

        List<PenHeads> penHeads;
        try
        {
            // Any exception from placement is swallowed, so a bad pen leaves the map without
            // animals instead of stopping the render.
            penHeads = LivestockPlacement.ByPen(livestock, DateTime.Today);
        }
        catch (Exception)
        {
            return (dots, labels);
        }

        // A health record in the last 14 days marks the animal (or heads of its group)
        var since = ManagementDates.Of(DateTime.Today.AddDays(-14));
        // Dates are compared ordinally as strings against since. A missing date becomes empty,
        // sorts before since and never counts. When no animal matches an event's AnimalId, the raw
        // AnimalId is stored in place of a tag.
        var tagsTreated = new HashSet<string>(livestock.Events
            .Where(e => e.Type == "health" && e.AnimalId != null
                        && string.CompareOrdinal(e.Date ?? "", since) >= 0)
            .Select(e => livestock.Animal(e.AnimalId)?.Tag ?? e.AnimalId));
        // Group-wide health events are summed per group, and a missing "count" counts as one head.
        // For example, one event with count 3 and one with no count give 4 treated heads. A null
        // GroupId is keyed as the empty string.
        var groupTreated = livestock.Events
            .Where(e => e.Type == "health" && e.AnimalId == null
                        && string.CompareOrdinal(e.Date ?? "", since) >= 0)
            .GroupBy(e => e.GroupId)
            .ToDictionary(x => x.Key ?? "", x => (int)x.Sum(e => e.Number("count") ?? 1));

        // Animals with an ear tag are the ones the activity register can follow one by one.
        var taggedByGroup = livestock.Groups.ToDictionary(
            g => g.Id,
            g => new Queue<LivestockAnimal>(livestock.CountsByTag(g)
                ? livestock.Animals.Where(a => a.GroupId == g.Id && a.Active && !string.IsNullOrEmpty(a.Tag))
                : Enumerable.Empty<LivestockAnimal>()));

        // Heads are grouped by pen so each pen gets exactly one label. The tag queues are consumed
        // in dot order, so the first adult dots of a group take its tagged animals and later ones
        // stay unnamed.
        foreach (var pen in penHeads.GroupBy(x => x.Pen.Id))
        {
            // The seed restarts at 17 for each pen and accumulates over the groups in it, so a
            // group's dots also depend on the groups listed before it in the same pen. Example: a
            // first group hashing to 123456 gives 17*31 + 23456 = 23983.
            var seed = 17;
            foreach (var ph in pen)
            {
                // Stable seed per group: the dots do not jump when an unrelated change renders the map again.
                // string.GetHashCode() is randomized between app launches, so a hash is computed manually instead.
                seed = seed * 31 + StableHash(ph.Group.Id ?? "g") % 100000;
                var heads = ph.Heads;
                // Positions come back as plan x/y pairs, one per head, and each is converted to
                // lat/lon below.
                var positions = LivestockPlacement.Spread(ph.Pen.Boundary, heads, seed, 0.6);
                // A group absent from groupTreated leaves groupLeft at 0, so none of its untagged
                // dots are marked treated.
                groupTreated.TryGetValue(ph.Group.Id ?? "", out var groupLeft);
                for (var i = 0; i < positions.Count; i++)
                {
                    var (lat, lon) = SiteGeo.ToLatLon(_state.Project.Site, positions[i][0], positions[i][1]);
                    // The first ph.Young positions are the young stock and the rest are adults.
                    var young = i < ph.Young;
                    // Named animals (tagged) keep their place: young stock carries no tag.
                    LivestockAnimal named = null;
                    // Once a group's queue is empty, its remaining adults get no name or tag.
                    if (!young && taggedByGroup.TryGetValue(ph.Group.Id, out var tagQueue) && tagQueue.Count > 0)
                        named = tagQueue.Dequeue();
                    // A tagged dot is treated only if its own tag had a recent health record.
                    // Untagged dots draw down the group's treated count: with groupLeft at 2, the
                    // first two are marked and the later ones are not.
                    var treated = named != null ? tagsTreated.Contains(named.Tag) : groupLeft-- > 0;
                    dots.Add(new
                    {
                        lat,
                        lon,
                        color = ph.Species.Color ?? "#795548",
                        young,
                        groupId = ph.Group.Id,
                        tag = named?.Tag,
                        name = named?.Name,
                        treated,
                        pen = ph.Pen.Id
                    });
                }
            }

            // The label sits at the plain average of the pen's boundary vertices. Every entry in
            // this grouping shares the same pen, so the first entry's boundary stands for all of
            // them.
            var c = pen.First().Pen.Boundary;
            var (clat, clon) = SiteGeo.ToLatLon(_state.Project.Site,
                c.Average(q => q[0]), c.Average(q => q[1]));
            // Lists each species in the pen with its summed heads, joined by a middle dot, e.g.
            // "Sheep: 12 · Goat: 4".
            var label = string.Join(" · ", pen.GroupBy(x => x.Species.Id).Select(s =>
                $"{Tr.T(s.First().Species.Name)}: {s.Sum(x => x.Heads)}"));
            labels.Add(new { lat = clat, lon = clon, label, pen = pen.Key });
        }
        return (dots, labels);
    }

    private void AnimalClicked(string groupId, string tag)
    {
        var data = _state.Project.Livestock;
        // An unknown group, or no livestock data at all, ends the click silently.
        var group = data?.Group(groupId);
        if (group == null) return;

        // A head with an ear tag is followed by itself: its own record opens, not the group's
        if (!string.IsNullOrEmpty(tag) && data.Animal(tag) != null)
        {
            OpenAnimals("groups", w => w.OpenAnimal(tag));
            return;
        }

        // The head count is today's figure from the housing check, summed over its values, and is
        // used only in the dialog text.
        var heads = LivestockHousingCheck.Heads(data, group, DateTime.Today).Values.Sum();
        var dlg = new Manage.ManageForm(this, group.Name ?? "Group",
            $"One of the {heads} heads of {group.Name}: it has no ear tag, so it has no record of its own.", "Open");
        // Choice returns a getter that is read only after the dialog is confirmed; "group" is the
        // preselected answer.
        var choice = dlg.Choice("Do", new[]
        {
            ("group", "Edit the group (counts, place, breed)"),
            ("tag", "Give it an ear tag (follow it one by one)"),
            ("health", "Report it sick or injured"),
            ("treatment", "Record a treatment")
        }, "group");
        if (dlg.ShowDialog() != true) return;

        // Any answer not matched below, including "group", opens the group itself.
        switch (choice())
        {
            case "tag": OpenAnimals("groups", w => w.NewAnimal(group.Id)); break;
            // Untagged heads are recorded against the group with no tag and a count of one.
            case "health": OpenAnimals("records", w => w.Record("health", group.Id, null, 1)); break;
            case "treatment": OpenAnimals("records", w => w.Record("treatment", group.Id, null, 1)); break;
            default: OpenAnimals("groups", w => w.OpenGroup(group.Id)); break;
        }
    }

    /// A drawn rectangle picked the animals on it: several through one door, with the number of the selection
    private void AnimalsSelected(List<(string groupId, string tag)> picked)
    {
        var data = _state.Project.Livestock;
        if (data == null || picked.Count == 0) return;
        // A single pick behaves exactly like a click on that dot.
        if (picked.Count == 1) { AnimalClicked(picked[0].groupId, picked[0].tag); return; }

        var byGroup = picked.GroupBy(p => p.groupId).ToList();
        // A group id the data no longer knows shows with an empty name.
        var summary = string.Join(", ", byGroup.Select(x => $"{data.Group(x.Key)?.Name}: {x.Count()}"));
        var dlg = new Manage.ManageForm(this, $"{picked.Count} animals selected", summary +
            ". One record for each group, with the number of animals selected.", "Open");
        var pickType = dlg.Choice("Record", new[]
        {
            ("treatment", "A treatment"), ("vaccination", "A vaccine"),
            ("health", "Sick or injured"), ("sale", "A sale")
        }, "treatment");
        if (dlg.ShowDialog() != true) return;
        var type = pickType();

        // The callback runs once the window has opened and adds the records for all picked groups
        // in one visit.
        OpenAnimals("records", w =>
        {
            foreach (var g in byGroup)
            {
                // Up to three tagged animals are recorded one by one; anything else goes as a number
                var tagged = g.Where(p => !string.IsNullOrEmpty(p.tag)).ToList();
                // Example: two picks, both tagged, give two records with count 0. Two tagged plus
                // one untagged give a single record with count 3, and four tagged also give one
                // record with count 4.
                if (tagged.Count == g.Count() && tagged.Count <= 3)
                {
                    foreach (var p in tagged) w.Record(type, g.Key, p.tag, 0);
                }
                else
                {
                    w.Record(type, g.Key, null, g.Count());
                }
            }
        });
    }

    /// Drawn fences for the map, points in Leaflet order
    private List<object> FenceLines()
    {
        var data = _state.Project.Livestock;
        if (data?.Fences == null) return new List<object>();
        // Fences with fewer than two points cannot draw a line and are left out.
        return data.Fences.Where(x => x.Points?.Count >= 2)
            .Select(x => (object)new
            {
                // The label joins name, translated kind and length rounded to whole metres. The
                // electric flag is true only for the "electric" kind.
                id = x.Id,
                label = $"{x.Name} · {Tr.T(FenceKinds.Label(x.Kind))} · {x.LengthM():0} m",
                color = FenceKinds.Color(x.Kind),
                electric = x.Kind == "electric",
                points = LatLngs(x.Points)
            }).ToList();
    }

    /// <summary>
    /// Opens the Animals window modally. Its callbacks keep the title and project button current
    /// while it edits, and then applies then once it has opened.
    /// </summary>
    private void OpenAnimals(string tab = "groups", Action<Manage.AnimalsWindow> then = null)
    {
        Manage.AnimalsWindow.UseLanguage(); // the window speaks the project language
        // A JSON snapshot taken before the window opens is compared with one taken after, so a
        // visit that changed nothing leaves no undo step.
        var before = _state.Project.ToJson();
        new Manage.AnimalsWindow(this, _state, () => { UpdateTitle(); UpdateProjectButton(); },
           () => OpenFarm("tasks"), tab) { AfterOpen = then }.ShowDialog();
        // The window saves as it goes: only a change is a document to undo with Ctrl+Z
        if (_state.Project.ToJson() != before) RecordHistory();
        // The map is refreshed whether or not anything changed.
        RefreshAll(false);
    }

    // ---- Livestock housing: buildings and corrals drawn on the plan ----

    private void AddHousing(List<PointXY> outline)
    {
        // The drawing mode ends first, so even a rejected outline returns the map to selection.
        SetMode("select");
        // Fewer than three points cannot enclose an area.
        if (outline == null || outline.Count < 3) return;
        // Corners are rounded to three decimals. Drawing in "area" mode gives a yard, and any
        // other mode gives a building.
        var h = new LivestockHousing
        {
            Boundary = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList(),
            Kind = _animalDraw == "area" ? "yard" : "building"
        };
        // The area shown in the form is measured on the unrounded outline.
        var area = PolygonGeometry.AbsoluteArea(outline);
        if (!EditHousing(h, isNew: true, area)) return; // cancel: nothing saved, nothing pushed
        // Only after the form is confirmed is the housing added and selected, which also clears
        // any crop or plant selection.
        Livestock.Housings.Add(h);
        _selectedHousing = h.Id;
        _selectedCrop = null;
        _selection.Clear();
        _state.Dirty = true;
        RecordHistory();
        RefreshAll(false);
        _status.Text = $"{h.Name}: {area:0} m2.";
    }

    /// Kind, name and the groups that use it; roof height for buildings and sheds.
    /// Returns false when the form is cancelled.
    private bool EditHousing(LivestockHousing h, bool isNew, double area)
    {
        var data = Livestock;
        var dlg = new Manage.ManageForm(this, isNew ? "New building or area" : h.Name,
            $"{area:0} m2 on the map. Link the groups that use it: the housing check compares its area " +
            "with what they need.", "Save");
        // Each dialog field returns a getter that is read only after Save.
        var kind = dlg.Choice("Kind",
           HousingKinds.All.Select(k => (k, HousingKinds.Label(k))), h.Kind);
        var name = dlg.Text("Name", h.Name);
        // The groups preselected are those already linking this housing's id.
        var groups = dlg.Several("Used by",
            data.Groups.Select(g => (g.Id, g.Name ?? g.BreedId)),
            data.Groups.Where(g => g.HousingIds.Contains(h.Id)).Select(g => g.Id));
        var height = dlg.Number("Roof height", h.HeightM,
            "m", false, "buildings and sheds; 4 m or more for cattle in hot summers");
        var note = dlg.Notes("Note", h.Note);
        if (data.Groups.Count == 0)
            dlg.Row("", ShellUi.Text("No group yet: add one in the Animals window (rail), then link it here.",
                12.5, null, "CZ.Brush.InkMuted", true));
        if (dlg.ShowDialog() != true) return false;

        h.Kind = kind();
        // A blank name becomes the first word of the kind label plus a running number. Adding a
        // third building gives number 3, because the new one is not yet in Housings and isNew adds
        // one. When editing, the housing is already counted.
        h.Name = name() ?? $"{HousingKinds.Label(h.Kind).Split(' ')[0]} {data.Housings.Count(x => x.Kind == h.Kind) + (isNew ? 1 : 0)}";
        h.HeightM = height();
        h.Note = note();
        var chosen = groups();
        // Links are synced both ways: chosen groups gain the id once, and unchosen groups lose it.
        // Removing an id that is not there changes nothing.
        foreach (var g in data.Groups)
        {
            if (chosen.Contains(g.Id) && !g.HousingIds.Contains(h.Id)) g.HousingIds.Add(h.Id);
            if (!chosen.Contains(g.Id)) g.HousingIds.Remove(h.Id);
        }
        return true;
    }

    /// <summary>
    /// Resolved from the current project on every read, so it follows undo and deletion.
    /// </summary>
    private LivestockHousing SelectedHousing => _state.Project.Livestock?.Housing(_selectedHousing);

    /// Selects a building or area on the map; openSettings opens its form
    private void SelectHousing(string id, bool openSettings = false)
    {
        // Selecting housing clears crop and plant selection, both here and on the map through the
        // script call.
        _selectedHousing = id;
        _selectedCrop = null;
        _selection.Clear();
        Script("cz.select([])");
        // The panel with the settings must be visible (without changing what the tools rail marks)
        if (id != null && _projectPanel.IsCollapsed) _projectPanel.SetCollapsed(false);
        // The map and panels are redrawn before the form opens, so the selection is visible behind
        // the dialog.
        PushCrops();
        RefreshPanels();
        if (openSettings && SelectedHousing is { } h) EditSelectedHousing(h);
    }

    private void EditSelectedHousing(LivestockHousing h)
    {
        // The area is recomputed from the stored boundary. Cancelling returns before anything is
        // marked dirty or recorded.
        if (!EditHousing(h, isNew: false, LivestockHousingCheck.AreaM2(h))) return;
        _state.Dirty = true;
        RecordHistory();
        RefreshAll(false);
    }

    /// Edits the outline without moving anything on the map: the pins appear where it already is
    private void EditHousingOutline(LivestockHousing h)
    {
        if (_show3D) Show3D(false); // the plan is needed to place the pins on the outline
        // Only one outline target is set at a time, so the finish step knows the outline belongs
        // to this housing.
        _outlinePlant = null;
        _outlineLine = null;
        _outlineCrop = null;
        _outlineFence = null;
        _outlineHousing = h.Id;
        SetMode("outline", "Drag the corners of " + h.Name + ". Click a midpoint to add a corner, right-click a corner to remove it, then Finish.");
        // The stored boundary is sent to the map as lat/lng JSON for the drag pins.
        Script("cz.editOutline(" + JsonSerializer.Serialize(LatLngs(h.Boundary)) + ")");
    }

    private void FinishHousingOutline(List<PointXY> outline)
    {
        // The id is cleared and the mode is reset before validation, so a second finish or a
        // failed one still leaves outline mode.
        var h = _state.Project.Livestock?.Housing(_outlineHousing);
        _outlineHousing = null;
        SetMode("select");
        // Too few points, or a housing deleted in the meantime, leaves the boundary unchanged.
        if (h == null || outline == null || outline.Count < 3) return;
        h.Boundary = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList();
        _state.Dirty = true;
        RecordHistory();
        RefreshAll(false);
    }

    private void DeleteHousing(LivestockHousing h)
    {
        var data = Livestock;
        // The housing is also unlinked from every group, and recording history afterwards is what
        // lets Ctrl+Z restore it, as the status text promises.
        data.Housings.Remove(h);
        foreach (var g in data.Groups) g.HousingIds.Remove(h.Id);
        _selectedHousing = null;
        _state.Dirty = true;
        RecordHistory();
        RefreshAll(false);
        _status.Text = $"{h.Name} deleted. Ctrl+Z brings it back.";
    }
}
