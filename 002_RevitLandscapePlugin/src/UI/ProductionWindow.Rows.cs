/*
 * Supplies the row models that the production window's grids bind to, together with the window's
 * small event handlers and option tables. Scenario and price rows wrap a model object and turn its
 * values into editable strings, parsing edits straight back onto that object, while zone and plant
 * rows hold plain values. Selection, slider and size handlers forward to the redraw methods, and
 * the run button to RunForecast. Analyze tools open through the current host, which reports the
 * outcome later through a callback that updates the status line. Saving snapshots the current
 * forecast with the host's production data before handing a summary to SaveToProject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.UI.Controls;
using RevitLandscapePlugin.Services;

namespace RevitLandscapePlugin.UI;

public sealed partial class ProductionWindow : CzResultsSheet
{
    /// <summary>
    /// Opens the named Analyze button through the current host and reports the outcome in the status line.
    /// </summary>
    private void OpenTool(string pulldown, string button, string label)
    {
        // Held in a local so that the callback's message names the same host that was asked to
        // open the tool.
        IWelroViaHost host = WelroViaHost.Current;
        // The callback writes the label through Dispatcher.Invoke so the update runs on the
        // window's thread. On failure, Revit gets a pointer to the WelroViaHost tab, and any other
        // host reports the tool as not available yet.
        host.OpenTool("Analyze", pulldown, button, ok => Dispatcher.Invoke(() => StatusLabel.Text = ok
            ? label + ": started in " + host.Name + "."
            : host.Name == "Revit" ? label + ": open it from the WelroVia tab > Analyze." : label + ": not in the app yet."));
    }

    public sealed class ZoneRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string System { get; set; }
        public string Level { get; set; }
        public string Harvest { get; set; }
        public string LastHarvest { get; set; }
        public string PrevHarvest { get; set; }

        /// <summary>A zone's row: the choices saved for it, or the placeholder that inherits, and
        /// its whole-zone harvests of the two years before year 1.</summary>
        public static ZoneRow From(SiteZone zone)
        {
            var data = WelroViaHost.Current.ProductionData;
            // A missing saved choice shows as a parenthesized placeholder. The harvest columns
            // read StartYear - 1 and StartYear - 2, so with StartYear 10 they show years 9 and 8.
            return new ZoneRow
            {
                Id = zone.Id,
                Name = zone.Name,
                System = data.ZoneSystems.TryGetValue(zone.Id, out var system) ? system : "(species default)",
                Level = data.ZoneManagementLevels.TryGetValue(zone.Id, out var level) ? level : "(project)",
                Harvest = data.ZoneHarvestMethods.TryGetValue(zone.Id, out var harvest) ? harvest : "(project)",
                LastHarvest = ZoneHarvest(data, zone.Id, data.StartYear - 1),
                PrevHarvest = ZoneHarvest(data, zone.Id, data.StartYear - 2),
            };
        }
    }

    /// <summary>
    /// Plain bound values for one plant with no model reference, so unlike scenario and price rows,
    /// edits here stay on the row.
    /// </summary>
    public sealed class PlantRow
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public string Species { get; set; }
        public string Zone { get; set; }
        public string Age { get; set; }
        public string Origin { get; set; }
        public string System { get; set; }
        public string OnYear { get; set; }
        public bool AgeEstimated { get; set; }
        public string Events { get; set; }
        public string Propagation { get; set; }
    }

    /// <summary>One scenario run for side-by-side comparison. The bound string properties are
    /// views of the model scenario, so the grid edits it directly.</summary>
    public sealed class ScenarioRow
    {
        public ProductionScenario Scenario { get; set; } = null!;
        public string Name { get => Scenario.Name; set => Scenario.Name = value; }
        public string Values
        {
            // Min reads as pessimistic and Max as optimistic. Any other pick reads as Typical.
            get => Scenario.Pick == RangePick.Min ? "Pessimistic (min)" : Scenario.Pick == RangePick.Max ? "Optimistic (max)" : "Typical";
            // Matching is by prefix, so "Pessimistic (min)" and "Pess" both give Min. Null or any
            // other text gives Typ.
            set => Scenario.Pick = value != null && value.StartsWith("Pess") ? RangePick.Min
                : value != null && value.StartsWith("Opt") ? RangePick.Max : RangePick.Typ;
        }
        public string System
        {
            get => Scenario.SystemOverride ?? "(each plant's)";
            // Any text starting with "(" clears the override, including the "(each plant's)"
            // placeholder, so reading back shows the placeholder again.
            set => Scenario.SystemOverride = value == null || value.StartsWith("(") ? null : value;
        }
        public string Level
        {
            get => Scenario.ManagementLevel ?? "(project)";
            set => Scenario.ManagementLevel = value == null || value.StartsWith("(") ? null : value;
        }
        public string Deficit
        {
            // Stored as a fraction and shown as a whole percent, so 0.25 reads "25".
            get => (Scenario.IrrigationDeficit * 100).ToString("0", CultureInfo.InvariantCulture);
            // The parsed number is clamped to 0–100 before dividing by 100, so "150" stores 1 and
            // "-5" stores 0.
            set => Scenario.IrrigationDeficit = Math.Max(0, Math.Min(100, Num(value, 0))) / 100;
        }
        public string DryEvery
        {
            get => Scenario.DryYearEvery.ToString(CultureInfo.InvariantCulture);
            // Negative input becomes 0, and the int cast truncates, so "2.7" stores 2.
            set => Scenario.DryYearEvery = (int)Math.Max(0, Num(value, 0));
        }
        public string DrySupply
        {
            get => (Scenario.DryYearSupplyFactor * 100).ToString("0", CultureInfo.InvariantCulture);
            // Same scaling as Deficit but with 60 as Num's fallback argument, so "40" stores 0.4.
            set => Scenario.DryYearSupplyFactor = Math.Max(0, Math.Min(100, Num(value, 60))) / 100;
        }
        public bool OnOff { get => Scenario.AlternateBearing; set => Scenario.AlternateBearing = value; }
        /// <summary>"grape > bucher; pear > barlett" — swapped-in cultivar keys; the part left of the
        /// arrow may be a species id or "species/cultivar".</summary>
        public string Swap
        {
            // global:: is needed because the property named System shadows the System namespace
            // inside this class.
            get => string.Join("; ", global::System.Linq.Enumerable.Select(Scenario.CultivarSwap, kv => kv.Key + " > " + kv.Value));
            set
            {
                // The setter rebuilds the whole map, so pairs left out of the new text are
                // dropped.
                Scenario.CultivarSwap.Clear();
                foreach (string pair in (value ?? string.Empty).Split(';'))
                {
                    // A pair counts only if it splits into exactly two parts that are non-empty
                    // once trimmed. For "grape > bucher; pear >" only grape is kept, and a
                    // repeated key keeps its last value.
                    string[] ab = pair.Split('>');
                    if (ab.Length == 2 && ab[0].Trim().Length > 0 && ab[1].Trim().Length > 0)
                        Scenario.CultivarSwap[ab[0].Trim()] = ab[1].Trim();
                }
            }
        }
    }

    /// <summary>A product's editable price: unit, price per unit, yearly change %, and the date the
    /// price applies to ("Price list 2025"). Edits land on the ProductPrice directly.</summary>
    public sealed class PriceRow
    {
        public ProductPrice Price { get; set; } = null!;
        public string Product { get; set; }
        public string Unit { get; set; }
        public string PerUnit
        {
            // A null price shows as empty text, and a set price shows with up to three decimals.
            get => Price.PricePerUnit?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;
            // Unparsable or negative text clears the price to null instead of keeping the old
            // value, so "-2" and "" both store null.
            set => Price.PricePerUnit = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && x >= 0 ? x : (double?)null;
        }
        public string Change
        {
            get => Price.YearlyChangePct.ToString("0.##", CultureInfo.InvariantCulture);
            set => Price.YearlyChangePct = Num(value, 0);
        }
        public string Date
        {
            get => Price.Date ?? string.Empty;
            // Blank text stores null, and any other text is stored trimmed.
            set => Price.Date = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }

    /// <summary>How a tree was raised, as the forecast engine reads it: the key is stored in the
    /// plant's record, the value is shown.</summary>
    private static class Propagation
    {
        /// <summary>
        /// Keys are what gets saved and values are what gets shown. The array order is the display
        /// order.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Options =
        {
            new("default", "As the library says"),
            new("seedling", "Seedling (from seed)"),
            new("ungrafted", "Ungrafted (own roots)"),
            new("sucker", "Root piece / sucker"),
        };
    }

    /// <summary>The analyses the forecast's questions open, through the host's Analyze tools.</summary>
    private QueryOpener AnalysisQueries => new(this);

    /// <summary>
    /// Reorders arguments: Open takes button, label, pulldown and passes them to OpenTool as
    /// pulldown, button, label. A new instance is built on each read of AnalysisQueries, holding
    /// only the window.
    /// </summary>
    private readonly struct QueryOpener
    {
        private readonly ProductionWindow _window;
        public QueryOpener(ProductionWindow window) => _window = window;
        public void Open(string button, string label, string pulldown) => _window.OpenTool(pulldown, button, label);
    }

    /// <summary>Shows the scenario of that card: the picker's change redraws the results.</summary>
    private void SelectScenario(int index) => _scenarioPick.SelectedIndex = index;

    private static readonly string[] SystemKeys = ManagementSystems.All;
    private static readonly string[] Levels = { "low", "medium", "high" };
    private static readonly string[] Origins = PlantOrigins.All;

    /// <summary>
    /// Eight fixed colors.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(0x43, 0xA0, 0x47), Color.FromRgb(0xF9, 0xA8, 0x25), Color.FromRgb(0x1E, 0x88, 0xE5),
        Color.FromRgb(0xD8, 0x1B, 0x60), Color.FromRgb(0x7C, 0xB3, 0x42), Color.FromRgb(0x8E, 0x24, 0xAA),
        Color.FromRgb(0x00, 0x89, 0x7B), Color.FromRgb(0x6D, 0x4C, 0x41),
    };

    private void OnRunClick(object s, RoutedEventArgs e) => RunForecast();

    private void OnPriceProductChanged(object s, SelectionChangedEventArgs e) => ShowPrices();

    private void OnAddScenario(object s, RoutedEventArgs e)
    {
        // The id is "custom_" plus the first six hex digits of a new GUID's "N" form. The name
        // counts from the current row total, so with two rows it is "Scenario 3", and names can
        // repeat after removals.
        var scenario = new ProductionScenario { Id = "custom_" + Guid.NewGuid().ToString("N")[..6], Name = "Scenario " + (_scenarioRows.Count + 1) };
        _scenarioRows.Add(new ScenarioRow { Scenario = scenario });
    }

    private void OnRemoveScenario(object s, RoutedEventArgs e)
    {
        // Does nothing when no row is selected, and refuses to remove the last row, so at least
        // one scenario always remains.
        if (_scenarios.SelectedItem is ScenarioRow row && _scenarioRows.Count > 1) _scenarioRows.Remove(row);
    }

    private void OnResultPickChanged(object s, SelectionChangedEventArgs e) => ShowResults();

    private void OnMapYearChanged(object s, RoutedPropertyChangedEventArgs<double> e) => ShowMap();

    private void OnGroupByChanged(object s, SelectionChangedEventArgs e) => ShowTable();

    private void OnChartPickChanged(object s, SelectionChangedEventArgs e) => DrawCharts();

    private void OnChartSizeChanged(object s, SizeChangedEventArgs e) => DrawCharts();

    // --- Save the forecast with the project ----------------------------------------

    private void OnSaveToProject(object s, RoutedEventArgs e)
    {
        // Nothing is saved until a forecast exists.
        ProductionForecast? f = Current;
        if (f == null) return;
        // The snapshot pairs the forecast with the host's current production data. The status text
        // then reports its scenario id, creation time and inputs hash.
        ForecastRecord rec = ProductionShared.Snapshot(f, WelroViaHost.Current.ProductionData);
        SaveToProject($"Forecast saved ({rec.ScenarioId}, {rec.CreatedAt}, inputs {rec.InputsHash}).");
    }
}
