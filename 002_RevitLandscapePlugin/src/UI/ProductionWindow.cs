/*
 * Holds the controls and shared state of the yield forecast window. Text boxes and combo boxes
 * take the settings, grids hold inputs and results, and canvases, a slider and an image show
 * charts and year maps. Loaded products, price defaults, forecasts and cached map bitmaps are kept
 * here as fields for the rest of the class to use.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Services;

namespace RevitLandscapePlugin.UI;

/// <summary>Yield forecast (PRODUCTION). Native WPF DataGrids for the editable inputs;
/// charts and result lists run on a CzResultsSheet.</summary>
public sealed partial class ProductionWindow : Controls.CzResultsSheet
{
    private TextBlock _priceRefs;

    private readonly TextBox _startYear = new() { Width = 60 };
    private readonly TextBox _horizon = new() { Width = 50 };
    private readonly TextBox _currency = new() { Width = 50 };
    private readonly TextBox _onYear = new() { Width = 50 };
    /// <summary>
    /// Editable, so a value not in the item list can be typed in.
    /// </summary>
    private readonly ComboBox _defaultLevel = new() { Width = 120, IsEditable = true };
    private readonly ComboBox _defaultHarvest = new() { Width = 130, IsEditable = true };
    private readonly DataGrid _zones = new(), _plants = new(), _scenarios = new(), _prices = new();
    /// <summary>
    /// Grids that show results, apart from the input grids above.
    /// </summary>
    private readonly DataGrid _table = new(), _compare = new(), _limits = new(), _assumptions = new();
    private readonly ComboBox _scenarioPick = new() { Width = 200 };
    private readonly ComboBox _groupBy = new() { Width = 150 };
    private readonly ComboBox _chartBy = new() { Width = 110 };
    /// <summary>
    /// Not set by its declaration, so it stays null until assigned.
    /// </summary>
    private Canvas _forecastChart;
    private TextBlock _limitsCount, _tableCount, _notesCount;
    private readonly Canvas _chart = new() { Width = 560, Height = 240, Background = Brushes.White };
    private readonly Canvas _revenueChart = new() { Width = 600, Height = 230, Background = Brushes.White };
    private readonly WrapPanel _chartLegend = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _warnings = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4) };
    private readonly TextBlock _revenueNote = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 8) };

    /// <summary>
    /// Uniform stretch keeps the map's aspect ratio inside the 560 by 300 box.
    /// </summary>
    private readonly Image _map = new() { Width = 560, Height = 300, Stretch = Stretch.Uniform, Margin = new Thickness(8) };
    /// <summary>
    /// Snapping with a tick frequency of 1 from a minimum of 0 keeps the value on whole steps.
    /// </summary>
    private readonly Slider _yearSlider = new() { Width = 420, Minimum = 0, TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight, IsSnapToTickEnabled = true, TickFrequency = 1 };
    private readonly TextBlock _yearLabel = new() { FontWeight = FontWeights.Bold, Width = 60 };
    /// <summary>
    /// An observable collection tells bound controls when rows are added or removed.
    /// </summary>
    private readonly ObservableCollection<ScenarioRow> _scenarioRows = new();
    private readonly List<(string Group, string Cat, string Sub)> _products = new();
    private readonly List<PriceDefault> _priceDefaults = new();
    private readonly Dictionary<string, BitmapImage> _mapCache = new();

    // sheets / year-map tab state
    private TabControl _tabs;
    /// <summary>
    /// Reads and writes the same backing field as _tabs, and only this class can replace it.
    /// </summary>
    internal TabControl ResultTabs { get => _tabs; private set => _tabs = value; }
    private ProductionGather _gather;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    private List<ProductionForecast> _forecasts = new();
    private string _mapDir;
    private double _mapMax;
}
