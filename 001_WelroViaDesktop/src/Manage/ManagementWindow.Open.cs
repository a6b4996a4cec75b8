using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// Opening the farm management window: its pages, the group tabs over them and the footer.
/// </summary>
public sealed partial class ManagementWindow : CzDialogWindow
{
    /// <summary>The pages by their stable key (the one Render and <see cref="Groups"/> use), with their titles.</summary>
    private static readonly (string Key, string Title)[] PageTitles =
    {
        ("today", "Today"), ("tasks", "Tasks"), ("spray", "Spray diary"), ("harvest", "Harvest"),
        ("visits", "Visits"), ("process", "Processing"), ("measure", "Field data"), ("sensors", "Sensors"),
        ("health", "Crop health"), ("team", "Team and pay"), ("stock", "Inventory"),
        ("review", "Yearly review"), ("audit", "Audits"),
    };

    /// <param name="weather">Today's weather at the site, or null while none is known.</param>
    /// <param name="planned">The operations the analyses plan, for "From the analyses".</param>
    /// <param name="changed">Told after every saved change.</param>
    /// <param name="tab">The page to open on; an unknown key opens Today.</param>
    public ManagementWindow(Window owner, AppState state, Func<ManagementEngine.TodayWeather> weather,
        Func<List<PlannedOperation>> planned, Action changed, string tab = "today")
        : base("Farm management", "The records of " + state.Project.Name + ": the work, the team, the stock, what was measured and how the year went.", CzDialogSize.Large)
    {
        Owner = owner;
        _state = state;
        _weather = weather;
        _planned = planned;
        _changed = changed;
        // The farm's records live on the project, made on first use.
        _data = state.Project.Management ??= new ManagementData();
        // An older project's mill deliveries become processing batches.
        ProcessingEngine.Migrate(_data);
        _production = state.Project.Production ??= new ProjectProductionData();
        _site = SiteOf(state);
        _payMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _pages = new Dictionary<string, (TabItem Tab, StackPanel Page)>();
        _lastPage = new Dictionary<string, string>();
        _groupTabs = new TabControl();
        _pills = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
        // The group tabs and the pills choose the page, so the pages' own headers stay hidden.
        _tabs = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        foreach (var (key, title) in PageTitles)
        {
            var page = new StackPanel { Margin = new Thickness(4, 8, 4, 4) };
            var item = new TabItem
            {
                Header = title, Tag = key, Visibility = Visibility.Collapsed,
                Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 },
            };
            _pages[key] = (item, page);
            _tabs.Items.Add(item);
        }
        AddBodySection(BuildGroups());

        var help = CzButtons.Secondary("Help");
        help.Click += Help_Click;
        SetFooterLeft(help);
        var refresh = CzButtons.Secondary("Refresh");
        refresh.Click += Refresh_Click;
        var season = CzButtons.Secondary("Season report");
        season.Click += (_, _) => SeasonReportMenu(season);
        var sync = CzButtons.Primary("Sync with phones");
        sync.ToolTip = "Brings the phones' records in, and sends the workers, tasks and stock out to them";
        sync.Click += async (_, _) => await SyncPhones();
        var close = CzButtons.Secondary("Close");
        close.IsCancel = true;
        SetFooterButtons(refresh, season, sync, close);

        _tabs.SelectedItem = (_pages.TryGetValue(tab ?? "today", out var start) ? start : _pages["today"]).Tab;
        // Hooked after the first page is chosen, which is then drawn once here.
        _tabs.SelectionChanged += Tabs_Changed;
        ShowGroups();
        Render();
    }

    /// <summary>
    /// Works the advice for the phones and the browser out again from the current design (as
    /// <see cref="AdviceMenu"/> does) and waits for it. A failure clears the advice.
    /// </summary>
    internal async Task RefreshAdvice()
    {
        try
        {
            (WelroViaHost.Current as AppHost)?.PrepareScene();
            _data.Advice = await Task.Run(BuildAdvice);
        }
        catch (Exception)
        {
            _data.Advice = null;
        }
        finally
        {
            // BuildAdvice made its own scene current; the main window's scene comes back.
            try { (WelroViaHost.Current as AppHost)?.PrepareScene(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The needs booked for one instance: its zone's entry, made on first use. Instances outside
    /// every zone, and ids missing from <paramref name="zoneById"/>, share the empty-string entry.
    /// </summary>
    private static ZoneNeeds ZoneNeedsAt(Dictionary<string, ZoneNeeds> result, Dictionary<int, string> zoneById, int instanceId)
    {
        var zone = zoneById.TryGetValue(instanceId, out var z) ? z ?? string.Empty : string.Empty;
        if (!result.TryGetValue(zone, out var needs)) result[zone] = needs = new ZoneNeeds();
        return needs;
    }

    /// <summary>
    /// A batch read from the batch form's fields as they stand, for the check and the save.
    /// Empty outputs are left out rather than stored as 0; litres fill an empty main output.
    /// </summary>
    private static ProcessingBatch DraftOf(ProcessingChain chain, Func<string> date, Func<string> processor,
        Func<string> lots, Func<List<string>> zones, Func<double?> input,
        List<(ProcessingOutput, Func<double?>)> outputs, Func<double?>? litres, List<(ProcessingMeasure, Func<double?>)> measures,
        Func<double?> price, Func<double?> fee, Func<string> note)
    {
        var draft = new ProcessingBatch
        {
            ChainId = chain.Id,
            Date = date(),
            Processor = processor() ?? chain.Processor,
            LotNos = (lots() ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList(),
            ZoneIds = zones(),
            InputQuantity = input() ?? 0,
            Price = price(),
            FeePerInputUnit = fee(),
            Note = note(),
        };
        foreach (var (output, read) in outputs)
            if (read() is double amount) draft.Outputs[output.Id] = amount;
        if (litres?.Invoke() is double l && !draft.Outputs.ContainsKey(chain.Main!.Id))
            draft.Outputs[chain.Main.Id] = l * chain.Main.LitreKg!.Value;
        foreach (var (measure, read) in measures)
            if (read() is double value) draft.Measures[measure.Key] = value;
        return draft;
    }

    /// <summary>A zone's name, or "Whole farm" for readings of no zone.</summary>
    private string Zone(string? zoneId) => zoneId == null ? Tx("Whole farm") : _site.ZoneName(zoneId);

    /// <summary>A number in the given format, with a '.' point whatever the machine's language.</summary>
    private static string Num(double v, string format) => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A word as it reads inside a sentence: "Low" becomes "low".</summary>
    private static string K(string word) => word.ToLowerInvariant();

    /// <summary>The fields the needs of a review are gathered in.</summary>
    private sealed partial class tw
    {
        public SceneState? scene;

        public Dictionary<int, string>? zoneById;

        public Dictionary<string, ZoneNeeds>? result;

        public List<ReviewMessage>? notes;
    }
}
