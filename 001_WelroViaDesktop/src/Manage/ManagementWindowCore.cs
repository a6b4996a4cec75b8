/*
 * Builds the farm-management dialog: a tab control whose pages are cleared and rebuilt by Render
 * for whichever tab is selected, dispatching on that tab's key. SiteOf wraps the open project in a
 * set of lambdas that the management engine uses to resolve plants to species and zones, name
 * zones and measure their area. The Done action on a task goes through Changed, which marks the
 * project dirty, notifies the host and re-renders the current page. Toolbar, Row, Small and Empty
 * produce the strips, cards and buttons the pages share. The Today page merges engine items with
 * livestock items by severity and then adds, asynchronously, the people the cloud reports as
 * working.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow : CzDialogWindow
{
    private readonly AppState _state;
    private readonly Func<ManagementEngine.TodayWeather> _weather;
    private readonly Func<List<PlannedOperation>> _planned;
    private readonly Action _changed;
    private readonly ManagementData _data;
    private readonly ProjectProductionData _production;
    private readonly ManagementSite _site;
    private readonly TabControl _tabs;
    /// <summary>
    /// Maps each page key to its tab and the panel holding its content; Current finds the key by
    /// matching the selected tab.
    /// </summary>
    private readonly Dictionary<string, (TabItem Tab, StackPanel Page)> _pages;
    private Dictionary<string, double> _feedPerDay;
    private bool _showDone;
    private DateTime _payMonth;
    private readonly TabControl _groupTabs;
    private readonly WrapPanel _pills;
    private readonly Dictionary<string, string> _lastPage;
    private bool _groupsBusy;
    private const int BaselineYears = 11;
    private int? _reviewYear;
    private int _animalRecords;

    /// <summary>The resolver the engine needs, built from the open project and the plant library.</summary>
    public static ManagementSite SiteOf(AppState state)
    {
        var p = state.Project;
        // The plant lookup is built once here, so SpeciesOfPlant and ZoneOfPlant only see plants
        // present when SiteOf ran, while PlantsOfZone queries the live list each time.
        // ToDictionary throws if two plants share an Id.
        var plants = p.Plants.ToDictionary(x => x.Id);
        return new ManagementSite
        {
            SpeciesOfPlant = id =>
            {
                // An unknown plant, or one whose species is not found, yields a triple of nulls
                // rather than throwing.
                if (!plants.TryGetValue(id, out var pl)) return (null, null, null);
                var sp = state.Species(pl.SpeciesId);
                return sp == null ? (null, null, null) : (sp.Id, sp.ScientificName, sp.CommonName);
            },
            ZoneOfPlant = id => plants.TryGetValue(id, out var pl) ? pl.ZoneId : null,
            ZoneName = id => p.Zones.FirstOrDefault(z => z.Id == id)?.Name ?? id,
            ZoneAreaHa = id =>
            {
                // A missing zone or a boundary with fewer than three points has no area and
                // returns null.
                var b = p.Zones.FirstOrDefault(z => z.Id == id)?.Boundary;
                if (b == null || b.Count < 3) return null;
                // Abs removes the sign that depends on winding direction. Example: a 100 by 100
                // square gives 10,000, which becomes 1.0 here.
                return Math.Abs(PolygonArea(b)) / 10_000.0;
            },
            PlantsOfZone = id => p.Plants.Where(x => x.ZoneId == id).Select(x => x.Id),
        };
    }

    /// <summary>
    /// Shoelace formula over the boundary points, reading index 0 as x and 1 as y; the result is
    /// signed, positive for counter-clockwise order.
    /// </summary>
    static double PolygonArea(List<double[]> b)
    {
        double a = 0;
        for (int i = 0; i < b.Count; i++)
        {
            // The modulo wraps the last point back to the first, closing the polygon. For
            // (0,0),(100,0),(100,100),(0,100) the terms are 0, 10000, 10000, 0, so the area is
            // 20000 / 2 = 10000.
            int j = (i + 1) % b.Count;
            a += b[i][0] * b[j][1] - b[j][0] * b[i][1];
        }
        return a / 2;
    }

    /// <summary>After saving, tell the rest of the designer this project changed.</summary>
    void Changed()
    {
        // Cached measurements are dropped before the host is told, so anything it recomputes in
        // the callback sees fresh data; the page is rebuilt last.
        _state.InvalidateMeasured();
        _state.Dirty = true;
        _changed?.Invoke();
        Render();
    }

    /// <summary>Open one tab from outside, so every screen shows its own work alone.</summary>
    public void SelectTab(string key)
    {
        // An unknown key leaves the selection as it was, but the current page is still
        // re-rendered.
        if (_pages.TryGetValue(key, out var p)) _tabs.SelectedItem = p.Tab;
        Render();
    }

    /// <summary>
    /// Returns null when no page's tab is selected, because the default pair has a null Key.
    /// </summary>
    string Current => _pages.FirstOrDefault(kv => kv.Value.Tab == _tabs.SelectedItem).Key;

    void Render()
    {
        var key = Current;
        if (key == null) return;
        var body = _pages[key].Page;
        // Every render starts from an empty panel, so pages never keep rows from an earlier pass;
        // a key missing from the switch leaves its page blank.
        body.Children.Clear();
        switch (key)
        {
            case "today": RenderToday(body); break;
            case "tasks": RenderTasks(body); break;
            case "spray": RenderSpray(body); break;
            case "stock": RenderStock(body); break;
            case "harvest": RenderHarvest(body); break;
            case "team": RenderTeam(body); break;
            case "visits": RenderVisits(body); break;
            case "measure": RenderMeasure(body); break;
            case "sensors": RenderSensors(body); break;
            case "review": RenderReview(body); break;
            case "health": RenderHealth(body); break;
            case "process": RenderProcessing(body); break;
            case "audit": RenderAudit(body); break;
        }
    }

    // ---------------------------------------------------------------- the shared rows

    /// <summary>The strip at the foot of a list: what the operator may add here.</summary>
    internal static UIElement Toolbar(string hint, params Button[] buttons)
    {
        // The button panel is docked right and added before the hint, so the hint, as the
        // DockPanel's last child, fills the remaining width.
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons)
        {
            b.Margin = new Thickness(8, 0, 0, 0);
            right.Children.Add(b);
        }
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(ShellUi.Text(hint, 13, null, "CZ.Brush.InkMuted", true));
        return bar;
    }

    internal static UIElement Row(string title, string detail, IEnumerable<UIElement> right = null,
        Action edit = null, int severity = 0)
    {
        var grid = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var card = new Border
        {
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8), Child = grid,
        };
        // Severity 3 and above gives a danger border, exactly 2 a warning border, anything lower
        // the plain border.
        card.SetResourceReference(Border.BorderBrushProperty,
            severity >= 3 ? "CZ.Brush.Danger600" : severity == 2 ? "CZ.Brush.Warning700" : "CZ.Brush.Border");
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        card.Margin = new Thickness(0, 0, 0, 6);

        // Action elements are docked right first so the title and detail stack takes the rest of
        // the width.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in right ?? Enumerable.Empty<UIElement>())
        {
            if (c is FrameworkElement fe) fe.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(c);
        }
        DockPanel.SetDock(actions, Dock.Right);
        grid.Children.Add(actions);

        var text = new StackPanel();
        text.Children.Add(ShellUi.Text(title, 14, FontWeights.SemiBold, "CZ.Brush.Ink", true));
        if (!string.IsNullOrEmpty(detail)) text.Children.Add(ShellUi.Text(detail, 12.5, null, "CZ.Brush.InkMuted", true));
        grid.Children.Add(text);

        if (edit != null)
        {
            // The row itself becomes clickable only when an edit action is given.
            card.Cursor = Cursors.Hand;
            card.MouseLeftButtonUp += (s, e) =>
            {
                // A click on one of the row's own buttons is not a click on the row.
                if (e.OriginalSource is FrameworkElement fe && (fe is Button || fe.TemplatedParent is Button)) return;
                edit();
            };
        }
        return card;
    }

    internal static Button Small(string text, Action click, bool primary = false)
    {
        var b = primary ? RevitLandscapePlugin.UI.Controls.CzButtons.AppPrimary(text)
                        : RevitLandscapePlugin.UI.Controls.CzButtons.App(text);
        b.Height = 30;
        // Marking the click handled stops it bubbling to the row or other parents as a routed
        // Click.
        b.Click += (s, e) => { e.Handled = true; click(); };
        return b;
    }

    internal static UIElement Empty(string text)
    {
        var t = ShellUi.Text(text, 13, null, "CZ.Brush.InkMuted", true);
        t.Margin = new Thickness(0, 12, 0, 12);
        return t;
    }

    /// <summary>The zones of the open project, as a list to choose from.</summary>
    IEnumerable<(string Id, string Name)> ZoneOptions()
    {
        foreach (var z in _state.Project.Zones) yield return (z.Id, z.Name ?? z.Id);
    }

    IEnumerable<(string Id, string Name)> WorkerOptions()
    {
        // Inactive workers are left out; a worker with no name is listed as "(no name)".
        foreach (var w in _data.Workers.Where(x => x.Active)) yield return (w.Id, w.Name ?? "(no name)");
    }

    string Zones(IEnumerable<string> ids) => string.Join(", ", ids.Select(_site.ZoneName));

    /// <summary>
    /// Formats with the invariant culture and two decimals, e.g. 1234.5 becomes "1,234.50" followed
    /// by the settings currency.
    /// </summary>
    string Money(double v) => v.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + _data.Settings.Currency;

    /// <summary>
    /// Null shows as "-"; the default format drops trailing zeros, so 2.5 gives "2.5" and 3.0 gives
    /// "3".
    /// </summary>
    static string N(double? v, string f = "0.##") =>
        v == null ? "-" : v.Value.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- today

    void RenderToday(StackPanel body)
    {
        // Weather is optional; with no provider the engine receives null and the herd receives no
        // maximum temperature.
        var wx = _weather?.Invoke();
        var items = ManagementEngine.Today(_data, _site, DateTime.Now, wx);
        // The herd's own items join the list.
        try { items.AddRange(RevitLandscapePlugin.Core.Livestock.LivestockFarm.Today(_state.Project, DateTime.Now, wx?.TempMaxC)); }
        catch (Exception) { /* the herd is optional */ }
        // Sorting after the merge interleaves herd items with the engine's by severity, highest
        // first.
        items = items.OrderByDescending(x => x.Severity).ToList();
        var windows = HarvestWindowsNow();

        body.Children.Add(Toolbar(
            DateTime.Today.ToString("dddd d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
                + " - what needs doing, what is closed, what runs short.",
            Small("Add a task", () => EditTask(null)),
            Small("Record a spray", () => EditTreatment(null)),
            Small("Note an issue", () => EditObservation(null, true))));

        if (items.Count == 0 && windows.Count == 0)
            body.Children.Add(Empty("Nothing due this week. Add tasks, or generate them from the analyses in the Tasks tab."));

        foreach (var i in items)
        {
            var kinds = new List<UIElement>
            {
                ShellUi.Chip(KindLabel(i.Kind), i.Severity >= 3 ? "warn" : i.Severity == 2 ? "warn" : "neutral"),
            };
            if (i.Kind == "task")
            {
                // The Done button appears only if the task still exists in the data.
                var task = _data.Tasks.FirstOrDefault(t => t.Id == i.RefId);
                if (task != null)
                    kinds.Add(Small("Done", () =>
                    {
                        ManagementEngine.Complete(_data, task, DateTime.Today);
                        Changed();
                    }, primary: true));
            }
            Action edit = null;
            // Each item kind opens the editor for the record its RefId points to; animal_feed is
            // matched before the generic animal_ prefix so it opens the stock item rather than the
            // animals tab.
            if (i.Kind == "task") edit = () => EditTask(_data.Tasks.FirstOrDefault(t => t.Id == i.RefId));
            else if (i.Kind == "reentry" || i.Kind == "phi")
                edit = () => EditTreatment(_data.Treatments.FirstOrDefault(t => t.Id == i.RefId));
            else if (i.Kind == "stock" || i.Kind == "expiry" || i.Kind == "service")
                edit = () => EditItem(_data.Item(i.RefId));
            else if (i.Kind == "issue")
                edit = () => EditObservation(_data.Observations.FirstOrDefault(o => o.Id == i.RefId), true);
            else if (i.Kind == "animal_feed")
                edit = () => EditItem(_data.Item(i.RefId));
            // The animals' other items open their own tab.
            else if (i.Kind.StartsWith("animal_"))
                edit = () => OpenAnimals(i.Kind == "animal_birth" ? "breeding"
                    : i.Kind == "animal_heat" ? "climate" : "records");
            // The severity is passed through so the card border matches the item.
            body.Children.Add(Row(i.Title, i.Detail, kinds, edit, i.Severity));
        }

        foreach (var w in windows)
            body.Children.Add(Row(w, "Harvest window (plant library)",
                new[] { ShellUi.Chip("Harvest", "ok") }));

        // Who is working right now, read from the cloud.
        var now = new StackPanel();
        // Index 1 puts the cloud panel directly after the toolbar, above the items; it stays empty
        // if nothing is filled in.
        body.Children.Insert(1, now);
        // Not awaited: the panel is already on the page, so its rows appear whenever the cloud
        // call finishes.
        FillAtWorkNow(now);
    }

    /// <summary>First page: who is on a plan in the cloud right now.</summary>
    async void FillAtWorkNow(StackPanel host)
    {
        var link = _state.Project.Cloud;
        var client = WelroVia.Desktop.Cloud.CloudClient.Current;
        // Without a linked site or a signed-in client nothing is requested and the panel stays
        // empty.
        if (link?.SiteId == null || !client.SignedIn) return;
        try
        {
            // Asks for work since local midnight, converted to UTC, and keeps only entries not
            // marked done.
            var work = (await client.WorkSinceAsync(link.SiteId, DateTime.Today.ToUniversalTime()))
                        .Where(w => w.Status != "done").ToList();
            if (work.Count == 0) return;
            host.Children.Add(ShellUi.Section("At work now", null));
            foreach (var w in work)
            {
                // An unparseable start time shows as "-" instead of failing the row.
                var since = DateTime.TryParse(w.StartedAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                    ? t.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "-";
                var bits = (w.Title ?? CategoryLabel(w.Type),
                    w.ZoneId != null ? _site.ZoneName(w.ZoneId) : null, "since " + since);
                // Empty parts are dropped before joining, so a row without a zone reads "title ·
                // since 08:15".
                host.Children.Add(Row(w.Author ?? "-", string.Join(" · ", new[] { bits.Item1, bits.Item2, bits.Item3 }.Where(x => !string.IsNullOrEmpty(x))),
                    new[] { ShellUi.Chip("In progress", "warn") }));
            }
        }
        catch (Exception) { }
    }

    // ---------------------------------------------------------------- the farm's visits

    void RenderVisits(StackPanel body)
    {
        body.Children.Add(Toolbar(
            "People from outside who came to the farm: engineers, authorities, technicians. Their costs go into the Budget's actual costs, and a next date becomes a task at the next sync with the phones.",
            Small("Add a visit", () => EditVisit(null), primary: true)));

        // Date is sorted as stored, so the order is that of the date text.
        var list = _data.Visits.OrderByDescending(v => v.Date).ToList();
        if (list.Count == 0) body.Children.Add(Empty("No visit recorded yet."));
        foreach (var v in list)
        {
            var bits = new[] { v.Date, v.Company, v.ZoneId != null ? _site.ZoneName(v.ZoneId) : null,
                               v.Reason, v.Findings, v.NextDate != null ? "next visit " + v.NextDate : null };
            var chips = new List<UIElement> { ShellUi.Chip(VisitKinds.Label(v.Kind), "neutral") };
            // The pattern excludes both a null cost and a zero cost from the chips.
            if (v.Cost is > 0) chips.Add(ShellUi.Chip(Money(v.Cost.Value), "neutral"));
            body.Children.Add(Row(string.IsNullOrWhiteSpace(v.Name) ? VisitKinds.Label(v.Kind) : v.Name,
                string.Join(" · ", bits.Where(x => !string.IsNullOrEmpty(x))), chips,
                () => EditVisit(v)));
        }
        // This year's cost, for the operation's books.
        var year = list.Where(v => ManagementDates.Parse(v.Date)?.Year == DateTime.Today.Year)
                       .Sum(v => v.Cost ?? 0);
        // Visits whose date does not parse are left out of the year total, and a missing cost
        // counts as zero; the line is shown only when the total is positive.
        if (year > 0)
            body.Children.Add(ShellUi.Text("Cost this year: " + Money(year), 13, FontWeights.SemiBold, "CZ.Brush.Ink", false));
    }
}
