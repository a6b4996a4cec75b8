/*
 * Shows and edits a project's livestock data in a dialog with eight tabbed pages: groups and
 * animals, climate, housing, breeding, feeding, herd simulation, records and engineer's notes.
 * Only the selected page is drawn: Render clears that page's StackPanel and rebuilds it from the
 * project's LivestockData, and every tab switch triggers it again. Edits go through Changed, which
 * marks the project dirty, calls the owner's callback and redraws. Callers can open the dialog on
 * a given tab, call OpenAnimal, OpenGroup, NewAnimal, Record or SelectTab to jump straight to an
 * editor or page, and set AfterOpen to run a follow-up once the first render has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class AnimalsWindow : CzDialogWindow
{
    /// <summary>
    /// Read from AnimalLibrary.Default on every access, so breeds added or changed in the library
    /// window show up on the next render.
    /// </summary>
    private static AnimalLibrary _lib => AnimalLibrary.Default;

    private readonly AppState _state;
    private readonly Action _changed;
    private readonly LivestockData _data;
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Maps each page key to its tab and the panel that Render refills; Current does the reverse
    /// lookup from the selected tab.
    /// </summary>
    private readonly Dictionary<string, (TabItem Tab, StackPanel Body)> _pages = new();
    private readonly Dictionary<string, HerdSimResult> _sims = new();
    private string _climateBreed;
    private static string _author;
    private bool _simRunning;

    public AnimalsWindow(Window owner, AppState state, Action changed = null, Action openFarm = null, string startTab = "groups")
        : base("Animals", "Animals of " + state.Project.Name + ": groups, climate, housing, breeding, records and the engineer's recommendations.", CzDialogSize.Large)
    {
        Owner = owner;
        _state = state;
        _changed = changed;
        // If the project has no livestock data yet, an empty set is created and stored on the
        // project itself, so edits made here are saved with it and later code can assume it is not
        // null.
        _data = state.Project.Livestock ??= new LivestockData();
        // Set before anything is drawn so that month names and list separators follow the current
        // language.
        UseLanguage();

        // These keys must match the cases in Render's switch; their order here is the order of the
        // tabs.
        foreach (var (key, title) in new[] { ("groups", "Groups and animals"), ("climate", "Climate"), ("housing", "Housing"),
                ("breeding", "Breeding calendar"), ("feeding", "Feeding"), ("simulation", "Herd simulation"), ("records", "Records"), ("engineer", "Engineer's notes") })
        {
            var body = new StackPanel { Margin = new Thickness(4, 12, 4, 4) };
            // Each page scrolls on its own, capped at 560 pixels high.
            var tab = new TabItem { Header = title, Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 } };
            _pages[key] = (tab, body);
            _tabs.Items.Add(tab);
        }
        _tabs.Background = Brushes.Transparent;
        _tabs.BorderThickness = new Thickness(0);
        // A custom template replaces the default tab strip: a WrapPanel of headers docked at the
        // top, with the selected page filling the space below.
        var panel = new System.Windows.FrameworkElementFactory(typeof(DockPanel));
        var items = new System.Windows.FrameworkElementFactory(typeof(WrapPanel));
        // Marks the WrapPanel as the items host, so the TabItems are placed inside it.
        items.SetValue(Panel.IsItemsHostProperty, true);
        items.SetValue(DockPanel.DockProperty, Dock.Top);
        panel.AppendChild(items);
        var page = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
        // Without this binding to SelectedContent, the template would show headers but no page.
        page.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
        panel.AppendChild(page);
        _tabs.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = panel };
        _tabs.ItemContainerStyle = CzResultsSheet.SheetTabStyle();
        // SelectionChanged is a routed event that also bubbles up from selectors nested inside the
        // pages, such as combo boxes. The source check makes only a real tab switch redraw the
        // page.
        _tabs.SelectionChanged += (s, e) => { if (ReferenceEquals(e.Source, _tabs)) Render(); };

        AddBodySection(Disclaimer());
        AddBodySection(_tabs);
        var close = CzButtons.Secondary("Close"); close.IsCancel = true;
        var sync = CzButtons.Secondary("Sync with phones");
        sync.ToolTip = "Opens the Farm window: its Sync sends the animal tasks and the groups to the phones and brings back what the workers recorded";
        // Redraws afterwards, because the Farm window's sync may have brought back new records.
        // When no openFarm is given, the button only redraws.
        sync.Click += (s, e) => { openFarm?.Invoke(); Render(); };
        var library = CzButtons.Secondary("Animal library");
        library.ToolTip = "Species and breeds with their figures: read them, change them, add your own breeds";
        library.Click += (s, e) =>
        {
            // Passes the breed ids of the groups in use, then redraws so that edited breed figures
            // appear.
            new AnimalLibraryWindow(this, _data.Groups.Select(g => g.BreedId), _changed).ShowDialog();
            Render();
        };
        SetFooterButtons(library, sync, close);
        // An unknown startTab falls back to the groups page.
        _tabs.SelectedItem = _pages.TryGetValue(startTab, out var start) ? start.Tab : _pages["groups"].Tab;
        Loaded += (s, e) =>
        {
            Render();
            // A one-shot follow-up, run once the page it works on is on screen.
            var then = AfterOpen;
            // Cleared before it runs, so the follow-up happens at most once even if Loaded fires
            // again when the window is reattached.
            AfterOpen = null;
            if (then != null)
                Dispatcher.BeginInvoke(new Action(() => { then(this); Render(); }), DispatcherPriority.Background);
        };
    }

    /// <summary>Runs once, right after the dialog has loaded and rendered.</summary>
    public Action<AnimalsWindow> AfterOpen { get; set; }

    /// <summary>Open one animal for editing.</summary>
    public void OpenAnimal(string tag)
    {
        var animal = _data.Animal(tag);
        // An unknown tag does nothing; the animal is edited within its own group.
        if (animal != null) EditAnimal(animal, animal.GroupId);
    }

    /// <summary>Open one group for editing.</summary>
    public void OpenGroup(string groupId)
    {
        var group = _data.Group(groupId);
        if (group != null) EditGroup(group);
    }

    /// <summary>Open the animal editor for a new animal in a group.</summary>
    public void NewAnimal(string groupId) => EditAnimal(null, groupId);

    /// <summary>Record an event: open the event editor with the group or animal picked.</summary>
    public void Record(string type, string groupId, string tag, int count)
    {
        // The event is dated today. It defaults to the first group when none is given, and the
        // group is left empty when there are no groups.
        var e = new LivestockEvent { Type = type, Date = ManagementDates.Of(DateTime.Today), GroupId = groupId ?? _data.Groups.FirstOrDefault()?.Id, AnimalId = tag };
        // A count is stored only for group-level events, that is, events with no animal tag. It is
        // written with the invariant culture, so the stored text does not depend on the user's
        // locale.
        if (count > 0 && tag == null) e.Data["count"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        EditEvent(e, type);
    }

    /// <summary>Switch to one page from outside.</summary>
    public void SelectTab(string key)
    {
        // An unknown key leaves the current tab selected, but the page is still redrawn.
        if (_pages.TryGetValue(key, out var page)) _tabs.SelectedItem = page.Tab;
        Render();
    }

    /// <summary>Fill the language-dependent tables (called on open).</summary>
    public static void UseLanguage()
    {
        LivestockClimate.MonthWord = m => Tr.T(LivestockClimate.MonthName(m));
        // Arabic uses the Arabic comma between list items; every other language uses ", ".
        LivestockClimate.ListSeparator = Tr.Language == "ar" ? "، " : ", ";
    }

    private static string T(string english) => Tr.T(english);

    private static UIElement Disclaimer()
    {
        var text = new StackPanel();
        text.Children.Add(ShellUi.Text("Not veterinary advice", 13, FontWeights.SemiBold, "CZ.Brush.Warning700"));
        text.Children.Add(ShellUi.Text("The climate, housing, feeding, disease risks and herd simulation are planning estimates for the engineer. They do not diagnose a sick animal or set medicine doses: a vet decides treatments and vaccines. Notifiable diseases (PPR, sheep pox, bluetongue, foot-and-mouth disease, lumpy skin disease, Newcastle disease) must be reported to the official veterinary services.", 12, null, "CZ.Brush.Ink"));
        var box = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 8), Child = text };
        box.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
        return box;
    }

    /// <summary>
    /// Gives null when no tab is selected, because the default KeyValuePair has a null key; Render
    /// then draws nothing.
    /// </summary>
    private string Current => _pages.FirstOrDefault(kv => kv.Value.Tab == _tabs.SelectedItem).Key;

    private void Changed()
    {
        // Marks the project dirty first, so the owner's callback sees a dirty state, then redraws
        // the current page.
        _state.Dirty = true;
        _changed?.Invoke();
        Render();
    }

    private void Render()
    {
        var current = Current;
        if (current == null) return;
        var body = _pages[current].Body;
        // The whole page is rebuilt each time; the other pages are only refreshed when they are
        // next selected.
        body.Children.Clear();
        switch (current)
        {
            case "groups": RenderGroups(body); break;
            case "climate": RenderClimate(body); break;
            case "housing": RenderHousing(body); break;
            case "breeding": RenderBreeding(body); break;
            case "feeding": RenderFeeding(body); break;
            case "simulation": RenderSimulation(body); break;
            case "records": RenderRecords(body); break;
            case "engineer": RenderEngineer(body); break;
        }
    }

    // Tables (the search box, the headed rows) shared with every management page.
    private static UIElement Toolbar(string hint, params Button[] buttons) => ManagementWindow.Toolbar(hint, buttons);
    private static UIElement Row(string title, string detail, IEnumerable<UIElement> right = null, Action edit = null, int severity = 0)
        => ManagementWindow.Row(title, detail, right, edit, severity);
    private static Button Small(string text, Action click, bool primary = false) => ManagementWindow.Small(text, click, primary);
    private static UIElement Empty(string text) => ManagementWindow.Empty(text);
    private static UIElement Heading(string text, string sub = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 6) };
        panel.Children.Add(ShellUi.Text(text, 15, FontWeights.SemiBold, "CZ.Brush.Ink"));
        if (sub != null) panel.Children.Add(ShellUi.Text(sub, 12.5, null, "CZ.Brush.InkMuted"));
        return panel;
    }

    /// <summary>
    /// Maps a climate level to a word: 0 or less is Good, 1 is Care, 2 is Housing needed, 3 or more
    /// is Difficult. Chip maps 0 to ok, 1 to neutral and 2 or more to warn.
    /// </summary>
    private static string Level(int level) => level switch { <= 0 => "Good", 2 => "Housing needed", 1 => "Care", _ => "Difficult" };
    private static string Chip(int level) => level switch { <= 0 => "ok", 1 => "neutral", _ => "warn" };

    private string BreedLabel(string breedId)
    {
        var found = _lib.Breed(breedId);
        // A null species means the breed id was not found in the library.
        return found.Species == null ? "(no breed)" : found.Species.Name + " · " + found.Breed.Name;
    }

    private IEnumerable<(string Id, string Name)> BreedOptions()
        => _lib.Species.SelectMany(s => s.Breeds.Select(b => (b.Id, s.Name + " · " + b.Name)));

    private IEnumerable<(string Id, string Name)> GroupOptions()
        => _data.Groups.Select(g => (g.Id, g.Name ?? BreedLabel(g.BreedId)));

    /// <summary>
    /// Uses only the first word of the housing kind's label, lowercased, and rounds the area to
    /// whole square metres.
    /// </summary>
    private IEnumerable<(string Id, string Name)> HousingOptions()
        => _data.Housings.Select(h => (h.Id, $"{h.Name} ({HousingKinds.Label(h.Kind).Split(' ')[0].ToLowerInvariant()}, {LivestockHousingCheck.AreaM2(h):0} m2)"));

    /// <summary>The head count of a group by class, for this date: "Hens: 126 · Cocks: 12".</summary>
    private string HeadsText(LivestockGroup g, AnimalSpecies sp)
    {
        var heads = LivestockHousingCheck.Heads(_data, g, DateTime.Today);
        // Classes with zero head today are left out. A class name comes from the species when
        // there is one, otherwise the raw class key is used, and it is translated either way.
        return string.Join(" · ", AnimalClasses.All.Where(c => heads[c] > 0).Select(c => T(sp?.ClassName(c) ?? c) + ": " + heads[c]));
    }

    private void RenderGroups(StackPanel body)
    {
        // Add an animal targets the first group that tracks individual animals; when there is
        // none, the group id passed is null.
        body.Children.Add(Toolbar("A group is one breed kept together: a flock, a herd, a laying flock. Count them, or follow each animal by its ear tag. Then draw its building, yard or pasture on the map (tool A) and link it here.",
            Small("Add an animal", () => EditAnimal(null, _data.Groups.FirstOrDefault(g => g.Individual)?.Id)),
            Small("Add a group", () => EditGroup(null), true)));
        if (_data.Groups.Count == 0)
        {
            body.Children.Add(Empty("No group yet. Start with Add a group: sheep, goats, cattle or free-range chickens."));
            return;
        }
        foreach (var g in _data.Groups)
        {
            var group = g;
            var (sp, breed) = _lib.Breed(g.BreedId);
            // Climate suitability is assessed for this breed at the project's location; a chip is
            // shown only when the assessment has climate data.
            var assessment = LivestockClimate.Assess(_state.Project, g.BreedId, _lib);
            var housing = string.Join(", ", g.HousingIds.Select(id => _data.Housing(id)?.Name).Where(n => n != null));
            // The purpose is the group's own, or the breed's when the group has none. Empty parts
            // are dropped so that no stray separators appear.
            var detail = string.Join(" · ", new[] { BreedLabel(g.BreedId), LivestockPurposes.Label(g.Purpose ?? breed?.Purpose),
                HeadsText(g, sp), housing.Length > 0 ? housing : "no building or pasture linked" }.Where(x => !string.IsNullOrEmpty(x)));
            // The total head count sums every class for today's date.
            var chips = new List<UIElement> { ShellUi.Chip(LivestockHousingCheck.Heads(_data, g, DateTime.Today).Values.Sum() + " head") };
            if (g.Individual) chips.Add(ShellUi.Chip("tagged", "water"));
            if (assessment.HasClimate) chips.Add(ShellUi.Chip("Climate: " + Level(assessment.Overall), Chip(assessment.Overall)));
            body.Children.Add(Row(g.Name ?? BreedLabel(g.BreedId), detail, chips, () => EditGroup(group)));
            if (g.Individual)
            {
                // Active animals come first, then all are sorted by tag.
                var animals = _data.Animals.Where(a => a.GroupId == g.Id).OrderBy(a => a.Active ? 0 : 1).ThenBy(a => a.Tag).ToList();
                var tagged = new StackPanel { Margin = new Thickness(24, 0, 0, 8) };
                if (animals.Count == 0) tagged.Children.Add(Empty("No tagged animal yet: the group's counts are used until you add them (Add an animal)."));
                // At most 300 animals are listed per group; the rest are counted in a single line
                // below.
                foreach (var a in animals.Take(300))
                {
                    var animal = a;
                    var cls = sp?.ClassName(a.ClassOn(DateTime.Today, sp, breed)) ?? a.Sex;
                    // Age is shown in years to one decimal, using 365.25 days a year: 548 days
                    // gives 548 / 365.25 ≈ 1.5 years.
                    var age = ManagementDates.Parse(a.BirthDate) is { } born ? $"{(DateTime.Today - born).TotalDays / 365.25:0.#} years" : "age unknown";
                    // Events are matched to the animal by its id, or by its tag ignoring case, and
                    // the one with the latest Date is used.
                    var last = _data.Events.Where(e => e.AnimalId == a.Id || (a.Tag != null && string.Equals(e.AnimalId, a.Tag, System.StringComparison.OrdinalIgnoreCase))).OrderByDescending(e => e.Date).FirstOrDefault();
                    var chipList = new List<UIElement>();
                    // An inactive animal shows its status as a warning chip.
                    if (!a.Active) chipList.Add(ShellUi.Chip(a.Status, "warn"));
                    tagged.Children.Add(Row((a.Tag ?? "(no tag)") + (string.IsNullOrEmpty(a.Name) ? "" : " · " + a.Name),
                        string.Join(" · ", new[] { cls, age, last != null ? "last: " + LivestockEventTypes.Label(last.Type) + ", " + last.Date : null }.Where(x => x != null)),
                        chipList, () => EditAnimal(animal, group.Id)));
                }
                if (animals.Count > 300) tagged.Children.Add(Empty($"... and {animals.Count - 300} more."));
                body.Children.Add(tagged);
            }
        }
    }
}
