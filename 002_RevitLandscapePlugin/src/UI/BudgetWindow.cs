/*
 * Builds a WPF window that turns quantities taken from the model into an establishment budget, a
 * per-year running budget, a monthly cash table, an income estimate with investment return, and a
 * planned-versus-actual expense view. Settings and selling prices are read from text boxes into
 * the shared BudgetService data and price list. Compute gathers quantities through the host, and
 * Rebuild then passes them with the prices to BudgetEngine and refills every tab. A unit price
 * edited in a grid is written through the Row wrapper into its budget line; a queued PricesEdited
 * then copies those prices into the price list, saves it and rebuilds. Rebuild, ShowMonthly,
 * ShowActual and PricesEdited do nothing, and Export only reports, until a Compute has finished.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>The establishment and running budget: quantities from the model, prices edited here, and the
/// month-by-month cash need. Every number is checkable in the exported workbook.</summary>
public sealed class BudgetWindow : CzAnalysisResultsWindow
{
    /// <summary>
    /// Settings inputs, each parsed with the invariant culture by Num, so text such as "1,5" does
    /// not parse and the setting's fallback is used instead.
    /// </summary>
    private readonly TextBox _discount, _currency, _region, _startYear, _horizon, _contEst, _contRun,
        _mort1, _mortLater, _salePrice;
    private readonly CheckBox _byEnergy;
    /// <summary>
    /// One selling-price box per selected crop that has a yield, keyed by the price-list key from
    /// CropEconomics.SalePriceKey, so LoadPrices and ReadSettings can move values between box and
    /// price list by key alone.
    /// </summary>
    private readonly Dictionary<string, TextBox> _cropSale = new();
    private readonly ProgressBar _completeBar;
    private readonly TextBlock _completeText, _notes, _monthlyNote, _incomeNote;
    /// <summary>
    /// _est and _run are editable grids bound to Row objects; _monthly, _income and _actual are
    /// read-only and bound to string dictionaries through indexer paths such as [Cost].
    /// </summary>
    private readonly DataGrid _est, _run, _monthly, _income, _actual;
    /// <summary>
    /// Holds an index into _plan.Years; both the monthly cash tab and the actual-vs-planned tab
    /// read it, and Rebuild keeps it across recomputes when it is still in range.
    /// </summary>
    private readonly ComboBox _yearPick;
    private readonly TextBox _expDate, _expCategory, _expAmount, _expNote;

    /// <summary>
    /// Results of the last Gather; _q stays null until Compute finishes, and Rebuild treats that
    /// null as nothing to build yet.
    /// </summary>
    private EstablishmentQuantities? _q;
    private List<YearQuantities>? _years;
    private List<string> _gatherNotes = new();
    private double _areaHa;
    private int _trees;
    /// <summary>
    /// Price list for the current currency and region, loaded in the constructor and reloaded when
    /// either changes; edits change it in place and SavePrices persists it.
    /// </summary>
    private PriceList? _prices;
    /// <summary>
    /// Replaced by every Rebuild; the grid rows wrap this plan's BudgetLine objects, so a price
    /// typed in a grid is already in the plan when PricesEdited reads it back.
    /// </summary>
    private BudgetPlan? _plan;
    private IncomePlan? _incomePlan;

    public BudgetWindow()
        : base("Budget and running costs", 160d, 80d, CzDialogSize.Large)
    {
        Width = 1180;
        Height = 820;

        // Every box starts from the project's saved budget data, so reopening the window shows the
        // last settings; numbers are written in invariant form so they parse back through Num.
        var data = BudgetService.Data;
        var grid = CzFormGrid.Create();
        _currency = CzFormGrid.AddTextRow(grid, "Currency", data.Currency);
        _region = CzFormGrid.AddTextRow(grid, "Region (price list)", data.Region);
        _startYear = CzFormGrid.AddNumericRow(grid, "Planting year (year 0)", null, data.StartYear.ToString(CultureInfo.InvariantCulture));
        _horizon = CzFormGrid.AddNumericRow(grid, "Horizon", "years", data.Settings.HorizonYears.ToString(CultureInfo.InvariantCulture));
        _discount = CzFormGrid.AddNumericRow(grid, "Discount rate", "% a year", data.Settings.DiscountPercent.ToString(CultureInfo.InvariantCulture));
        _contEst = CzFormGrid.AddNumericRow(grid, "Establishment contingency", "%", F(data.Settings.EstablishmentContingencyPercent));
        _contRun = CzFormGrid.AddNumericRow(grid, "Running contingency", "%", F(data.Settings.RunningContingencyPercent));
        _mort1 = CzFormGrid.AddNumericRow(grid, "Deaths in year 1 (default)", "%", F(data.Settings.MortalityYear1Percent));
        _mortLater = CzFormGrid.AddNumericRow(grid, "Deaths per later year (default)", "%", F(data.Settings.MortalityLaterPercent));

        _byEnergy = new CheckBox { Content = "Pay water as pumping energy (kWh) instead of m³", IsChecked = data.Settings.WaterByEnergy };

        // Revenue needs a selling price: the generic one (orchard, toggle) and one per selected crop that
        // has a yield and no price of its own yet - hazelnut, chickpea, barley, wheat, quinoa, sunflower,
        // olive oil.
        var sellingCrops = (TestScene.SceneState.Current?.Crops ?? new List<RevitLandscapePlugin.Core.Project.ProjectCrop>())
            .Select(c => Core.Crops.CropCatalog.Get(c.CropId))
            .Where(c => c is not null && c.YieldTPerHa > 0)
            .GroupBy(c => c!.Id)
            .Select(g => g.First()!)
            .ToList();
        // Repeated crop selections collapse to one entry per crop id, and crops missing from the
        // catalog or with zero yield are dropped, so each crop gets exactly one box. The generic
        // price is per kg, while the per-crop prices are per tonne.
        _salePrice = CzFormGrid.AddNumericRow(grid, sellingCrops.Count > 0 ? "Selling price of the trees' crop" : "Selling price of the crop", "per kg", string.Empty);
        foreach (var crop in sellingCrops)
        {
            _cropSale[Core.Crops.CropEconomics.SalePriceKey(crop.Id)] =
                CzFormGrid.AddNumericRow(grid, crop.Name + " · selling price", "per t", string.Empty);
        }

        var go = CzButtons.Primary("Compute quantities from the model");
        // Compute is the only path that gathers quantities; every tab below stays empty until it
        // has run.
        go.Click += (_, _) => Compute();

        var settings = new StackPanel();
        settings.Children.Add(grid);
        _byEnergy.Margin = new Thickness(0, 4, 0, 10);
        settings.Children.Add(_byEnergy);
        settings.Children.Add(go);
        AddSection(CzGroup.Create("Settings", settings));

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        _completeBar = new ProgressBar { Width = 280, Height = 14, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 10, 0) };
        _completeText = CzText.Body("Compute the quantities first.", muted: true);
        bar.Children.Add(_completeBar);
        bar.Children.Add(_completeText);
        AddSection(bar, 4);

        _notes = CzText.Hint(string.Empty, false);
        _notes.TextWrapping = TextWrapping.Wrap;
        AddSection(_notes, 6);

        var tabs = new TabControl { MinHeight = 380 };
        _est = Grid(editable: true);
        foreach (var (header, binding) in new[] { ("Category", "Category"), ("Item", "Item"), ("Qty", "Qty"), ("Unit", "Unit") })
        {
            // Descriptive columns are read-only; only the unit price column below can be edited.
            _est.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), IsReadOnly = true });
        }
        // The LostFocus trigger commits the typed text to Row.UnitPrice when the cell is left, not
        // on each keystroke.
        _est.Columns.Add(new DataGridTextColumn
        {
            Header = "Unit price (edit)",
            Binding = new Binding("UnitPrice") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        });
        foreach (var (header, binding) in new[] { ("Total", "Total"), ("Source", "Source"), ("Notes", "Notes") })
        {
            _est.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), IsReadOnly = true });
        }
        tabs.Items.Add(new TabItem { Header = "B1 Establishment", Content = _est });

        _run = Grid(editable: true);
        // Running columns are built per selected year (the budget is dynamic, not year 1 only).
        tabs.Items.Add(new TabItem { Header = "B2 Running costs", Content = _run });

        var cash = new DockPanel();
        _yearPick = new ComboBox { Width = 120, Margin = new Thickness(0, 0, 0, 6) };
        // Changing the year refreshes both year-dependent tabs. While Rebuild clears and refills
        // the list, the index passes through -1, and both handlers return early at that point.
        _yearPick.SelectionChanged += (_, _) => { ShowMonthly(); ShowActual(); };
        DockPanel.SetDock(_yearPick, Dock.Top);
        cash.Children.Add(_yearPick);
        _monthlyNote = CzText.Body(string.Empty, muted: true);
        DockPanel.SetDock(_monthlyNote, Dock.Bottom);
        cash.Children.Add(_monthlyNote);
        _monthly = Grid(editable: false);
        _monthly.AutoGenerateColumns = false;
        cash.Children.Add(_monthly);
        tabs.Items.Add(new TabItem { Header = "B3 Monthly cash", Content = cash });

        // Income and balance. Estimate, not a return guarantee.
        var income = new DockPanel();
        _incomeNote = CzText.Body(string.Empty, muted: true);
        DockPanel.SetDock(_incomeNote, Dock.Bottom);
        income.Children.Add(_incomeNote);
        _income = Grid(editable: false);
        foreach (var (header, binding) in new[] { ("Year", "Year"), ("Cost", "Cost"), ("Yield (kg)", "Yield"), ("Revenue", "Revenue"), ("Net", "Net"), ("Cumulative net", "Cumulative"), ("Cost per kg", "PerKg") })
        {
            // Indexer paths because each income row is a Dictionary<string, string> built in
            // Rebuild with exactly these keys.
            _income.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding("[" + binding + "]") });
        }
        income.Children.Add(_income);
        tabs.Items.Add(new TabItem { Header = "B4 Income (estimate)", Content = income });

        var actual = new DockPanel();
        var log = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The date box starts at today in the same yyyy-MM-dd form that AddExpense stores,
        // although AddExpense accepts any date the invariant culture can parse.
        _expDate = new TextBox { Width = 95, Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Margin = new Thickness(0, 0, 6, 0) };
        _expCategory = new TextBox { Width = 160, Text = "Labour", Margin = new Thickness(0, 0, 6, 0) };
        _expAmount = new TextBox { Width = 90, Margin = new Thickness(0, 0, 6, 0) };
        _expNote = new TextBox { Width = 220, Margin = new Thickness(0, 0, 6, 0) };
        var add = CzButtons.Secondary("Log expense");
        add.Click += (_, _) => AddExpense();
        foreach (var (label, el) in new[] { ("Date", (UIElement)_expDate), ("Category", _expCategory), ("Amount", _expAmount), ("Note", _expNote) })
        {
            log.Children.Add(CzText.Label(label + " "));
            log.Children.Add(el);
        }
        log.Children.Add(add);
        DockPanel.SetDock(log, Dock.Top);
        actual.Children.Add(log);
        _actual = Grid(editable: false);
        foreach (var (header, binding) in new[] { ("Category", "Category"), ("Planned this year", "Planned"), ("Actual this year", "Actual"), ("Difference", "Diff") })
        {
            // Rows come from BudgetEngine.ActualVsPlanned and are flattened to dictionaries in
            // ShowActual.
            _actual.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding("[" + binding + "]") });
        }
        actual.Children.Add(_actual);
        tabs.Items.Add(new TabItem { Header = "B5 Actual vs planned", Content = actual });

        AddSection(tabs);

        var xlsx = CzButtons.Secondary("Export Excel");
        // Both export buttons share Export; the flag chooses the workbook path or the HTML-and-PDF
        // path.
        xlsx.Click += (_, _) => Export(pdf: false);
        var sheet = CzButtons.Secondary("Export PDF");
        sheet.Click += (_, _) => Export(pdf: true);
        var close = CzButtons.Primary("Close");
        close.Click += (_, _) => Close();
        AddButtonRow(xlsx, sheet, close);

        // Loads the price list for the saved currency and region now, so the selling-price boxes
        // show stored values before any Compute.
        LoadPrices();
    }

    // -------------------------------------------------------------- compute

    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant parse with a fallback: empty or unparsable text, for example "abc" or "1,5",
    /// returns the fallback instead of throwing. Callers apply their own clamps.
    /// </summary>
    private static double Num(TextBox b, double fallback) => double.TryParse(b.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;

    /// <summary>
    /// Creates a results table with hand-built columns. Row colouring is set only on editable
    /// grids, which are the ones bound to Row; the read-only grids hold dictionaries, which have no
    /// Background property.
    /// </summary>
    private DataGrid Grid(bool editable)
    {
        var grid = CzResultsTable.Create();
        grid.AutoGenerateColumns = false;
        grid.IsReadOnly = !editable;
        grid.MaxHeight = 420;
        grid.CanUserAddRows = false;
        // The row colour carries the meaning: price needed (amber), estimate (orange), worked (uncoloured).
        var rowStyle = new Style(typeof(DataGridRow));
        // Each row's background comes from Row.Background, chosen from the line's pricing state.
        rowStyle.Setters.Add(new Setter(BackgroundProperty, new Binding("Background")));
        if (editable)
        {
            grid.RowStyle = rowStyle;
        }
        // The status line and income tab depend on the typed prices; without this they only caught up with
        // the next Compute. Apply after the table has committed, not during its edit pipeline.
        grid.CellEditEnding += (_, _) =>
            Dispatcher.BeginInvoke(new Action(PricesEdited), System.Windows.Threading.DispatcherPriority.Background);
        return grid;
    }

    private void LoadPrices()
    {
        // Overwrites every selling-price box with the stored value, or blank when none is stored,
        // so text typed but not yet read by ReadSettings is replaced.
        _prices = BudgetService.LoadPrices(_currency.Text.Trim(), _region.Text.Trim());
        // The generic selling price lives under one fixed key; the crop boxes use their own
        // per-crop keys.
        _salePrice.Text = _prices.Get("sale.kg") is double sk ? F(sk) : string.Empty;
        foreach (var (key, box) in _cropSale)
        {
            box.Text = _prices.Get(key) is double v ? F(v) : string.Empty;
        }
    }

    // Reads the settings and saves any price typed here to the project, so the next figure, the
    // investment return or the export is computed from what is on screen - computing from the old price
    // is what made every calculation lag behind the inputs.
    private void ReadSettings()
    {
        var data = BudgetService.Data;
        // A different currency or region is a different price list: load ITS saved prices before reading
        // the boxes, or the first typed price overwrites the list the project was already using.
        bool changedList = !string.Equals(data.Currency, _currency.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                           || !string.Equals(data.Region, _region.Text.Trim(), StringComparison.OrdinalIgnoreCase);
        // An empty currency falls back to a fixed code; the region may stay empty, and Compute's
        // status text then leaves it out.
        data.Currency = string.IsNullOrWhiteSpace(_currency.Text) ? "TND" : _currency.Text.Trim();
        data.Region = _region.Text.Trim();
        // The cast truncates, so 2024.9 becomes 2024; blank or unparsable text gives the current
        // year.
        data.StartYear = (int)Num(_startYear, DateTime.Today.Year);
        var s = data.Settings;
        // Clamped to 1..50 before truncation: 0 gives 1, 80 gives 50, 12.7 gives 12, and blank
        // gives 15.
        s.HorizonYears = (int)Math.Max(1, Math.Min(50, Num(_horizon, 15)));
        // Clamped to 0..50 percent, with a fallback of 8 when blank. The contingency and mortality
        // percentages below have fallbacks but no clamp.
        s.DiscountPercent = Math.Max(0, Math.Min(50, Num(_discount, 8)));
        s.EstablishmentContingencyPercent = Num(_contEst, 10);
        s.RunningContingencyPercent = Num(_contRun, 5);
        s.MortalityYear1Percent = Num(_mort1, 5);
        s.MortalityLaterPercent = Num(_mortLater, 1);
        s.WaterByEnergy = _byEnergy.IsChecked == true;
        if (changedList)
        {
            LoadPrices();
        }

        // The non-short-circuit |= makes every box get compared and copied into the price list,
        // not only those up to the first change. When nothing differs, the method returns without
        // saving.
        bool changed = ReadSalePrice("sale.kg", _salePrice);
        foreach (var (key, box) in _cropSale)
        {
            changed |= ReadSalePrice(key, box);
        }
        if (!changed)
        {
            return;
        }
        // A save failure is reported on the status line, but the in-memory list keeps the new
        // prices, so the following computation still uses them.
        try
        {
            BudgetService.SavePrices(_prices!);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Could not save your price list: " + ex.Message;
        }
    }

    /// <summary>
    /// Compares the box value with the stored one as nullable doubles. Blank or unparsable text
    /// becomes null and clears the stored price, and equal values, including both null, report no
    /// change. Unlike Row.UnitPrice, negative numbers are accepted here.
    /// </summary>
    private bool ReadSalePrice(string key, TextBox box)
    {
        double? value = double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
        if (_prices!.Get(key) == value)
        {
            return false;
        }
        _prices.Set(key, value);
        return true;
    }

    private void Compute()
    {
        // Settings and selling prices are committed before the gather, so the project save and the
        // following Rebuild see what is on screen.
        ReadSettings();
        StatusLabel.Text = "Computing every year of the horizon from the model (labour schedule, water, nutrients at that year's ages)...";
        var progress = new Progress<string>(t => StatusLabel.Text = t);
        // Gather and the project save run inside the host's Run callback; the window's controls
        // are only touched from there through Dispatcher.Invoke.
        WelroViaHost.Current.Run(() =>
        {
            var (q, years, notes, area, trees) = BudgetService.Gather(progress);
            // The save's success callback is empty; a failure only updates the status line and
            // does not stop the results from being shown.
            WelroViaHost.Current.SaveProject("Budget settings", () => { }, ex =>
                Dispatcher.Invoke(() => StatusLabel.Text = "Saving failed: " + ex.Message));
            Dispatcher.Invoke(() =>
            {
                // The gathered results are stored before Rebuild, which reads all five fields.
                _q = q;
                _years = years;
                _gatherNotes = notes;
                _areaHa = area;
                _trees = trees;
                Rebuild();
                StatusLabel.Text = "Quantities computed. Type the unit prices in the tables (saved to your price list for "
                                   + _prices!.Currency + (string.IsNullOrEmpty(_prices.Region) ? string.Empty : " / " + _prices.Region) + ").";
            });
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Budget failed: " + ex.Message));
    }

    /// <summary>
    /// Regenerates every tab from _q and the current prices. It re-reads settings, builds the plan
    /// and income plan, refills the establishment and running grids, rebuilds the year columns and
    /// year list, and writes the income and investment-return text. It runs after Compute and after
    /// each price edit.
    /// </summary>
    private void Rebuild()
    {
        if (_q is null)
        {
            return;
        }
        ReadSettings();
        // The final argument is passed as null; the plan comes from the gathered quantities, the
        // price list and the settings just read.
        _plan = BudgetEngine.Build(_q, _years!, _prices!, BudgetService.Data.Settings, null);
        _incomePlan = BudgetEngine.Income(_plan, _prices!, _areaHa, _trees);
        _completeBar.Value = _plan.CompletenessPercent;
        _completeText.Text = _plan.CompletenessText + $".  Establishment {_plan.EstablishmentTotal:#,##0} {_plan.Currency}; year 1 "
                             + $"{_plan.YearTotal(0):#,##0} {_plan.Currency} (priced rows only).";
        _notes.Text = string.Join("\n", _gatherNotes);
        // Rows wrap the plan's own BudgetLine objects, so a unit price edited in this grid changes
        // the plan line directly.
        _est.ItemsSource = _plan.Establishment.Select(l => new Row { Line = l }).ToList();

        // The running grid gets one column per year - the budget is dynamic.
        _run.Columns.Clear();
        foreach (var (header, binding) in new[] { ("Category", "Category"), ("Item", "Item"), ("Unit", "Unit") })
        {
            _run.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), IsReadOnly = true });
        }
        _run.Columns.Add(new DataGridTextColumn
        {
            Header = "Unit price (edit)",
            Binding = new Binding("UnitPrice") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        });
        _run.Columns.Add(new DataGridTextColumn { Header = "Source", Binding = new Binding("Source"), IsReadOnly = true });
        // One read-only column per entry of _plan.Years, bound by position into Row.Years, after
        // the five fixed columns.
        for (int i = 0; i < _plan.Years.Count; i++)
        {
            _run.Columns.Add(new DataGridTextColumn
            {
                Header = _plan.Years[i].Year.ToString(CultureInfo.InvariantCulture),
                Binding = new Binding($"Years[{i}]"),
                IsReadOnly = true,
            });
        }
        // Each year cell shows the money total when the line has one for that year. Otherwise it
        // shows the quantity with its unit: 1200 with m³ gives "1,200 m³", and a missing quantity
        // array shows 0.
        _run.ItemsSource = _plan.Running.Select(l => new Row
        {
            Line = l,
            Years = Enumerable.Range(0, _plan.Years.Count).Select(i =>
                l.TotalInYear(i) is double t ? t.ToString("#,##0", CultureInfo.InvariantCulture)
                                             : ((l.QtyByYear?[i] ?? 0d).ToString("#,##0.#", CultureInfo.InvariantCulture) + " " + l.Unit)).ToArray(),
        }).ToList();

        // The selected year is kept when still in range, otherwise the first year is chosen; index
        // 7 survives only if the new plan has at least 8 years.
        int keep = _yearPick.SelectedIndex;
        _yearPick.Items.Clear();
        foreach (var y in _plan.Years)
        {
            _yearPick.Items.Add(y.Year.ToString(CultureInfo.InvariantCulture));
        }
        _yearPick.SelectedIndex = keep >= 0 && keep < _plan.Years.Count ? keep : 0;
        ShowMonthly();

        // Income and balance (estimate).
        _income.ItemsSource = _incomePlan.Years.Select(y => new Dictionary<string, string>
        {
            ["Year"] = y.Year.ToString(CultureInfo.InvariantCulture),
            ["Cost"] = y.Cost.ToString("#,##0", CultureInfo.InvariantCulture),
            ["Yield"] = y.YieldKg.ToString("#,##0", CultureInfo.InvariantCulture),
            ["Revenue"] = y.Revenue is double r ? r.ToString("#,##0", CultureInfo.InvariantCulture) : "price TO FILL",
            ["Net"] = y.Net is double n ? n.ToString("#,##0", CultureInfo.InvariantCulture) : string.Empty,
            ["Cumulative"] = y.Cumulative is double c ? c.ToString("#,##0", CultureInfo.InvariantCulture) : string.Empty,
            ["PerKg"] = y.CostPerKg is double cp ? cp.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty,
        }).ToList();
        // The income rows above show a fill-in marker where revenue has no price, and blanks for
        // net, cumulative and cost per kg derived from it. This note adds the payback year, or a
        // dash when there is none, plus running cost per tree and per hectare.
        _incomeNote.Text = $"Estimate - depends on the yield model and the prices entered. Payback year: "
                           + $"{(_incomePlan.PaybackYear.HasValue ? _incomePlan.PaybackYear.ToString()! : "-")}. "
                           + $"Running cost per tree per year {_incomePlan.CostPerTreePerYear:#,##0.##}, per hectare {_incomePlan.CostPerHectarePerYear:#,##0} {_plan.Currency}.";
        // The remark is added as soon as any year has crop revenue.
        if (_incomePlan.Years.Any(y => y.CropRevenue is not null))
        {
            _incomeNote.Text += " Revenue includes the sales of the crop fields.";
        }
        // The return on the investment and the same figures at revenue minus 20 and 30 per cent.
        string Money(double v) => v.ToString("#,##0", CultureInfo.InvariantCulture) + " " + _plan!.Currency;
        // Null rates and years print as translated phrases instead of blanks, so a case that never
        // pays back reads that way.
        static string Rate(double? v) => v.HasValue ? v.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%" : Tr.T("does not pay back");
        static string Year(int? y) => y?.ToString(CultureInfo.InvariantCulture) ?? Tr.T("not within the horizon");
        if (_incomePlan.CropsWithoutPrice.Count > 0)
        {
            _incomeNote.Text += " No selling price yet: " + string.Join(", ", _incomePlan.CropsWithoutPrice) + ".";
        }
        // A null result adds no return text at all; the two branches below handle a computed
        // return depending on how much of the cost is priced.
        var roi = InvestmentReturn.From(_plan, _incomePlan, BudgetService.Data.Settings.DiscountPercent);
        // A ROI over an estimated cost is worse than no ROI: the good result disappears once the cost
        // lines have prices.
        if (roi is not null && !InvestmentReturn.CostsKnown(_plan))
        {
            _incomeNote.Text += "\n" + Tr.F("Investment return not shown: only {0}% of the cost lines have a price, so it would look far better than it is.",
                _plan.CompletenessPercent.ToString("0", CultureInfo.InvariantCulture));
        }
        else if (roi is not null)
        {
            // Cost lines are known enough but not all priced: the figures are shown with a warning
            // that they overstate the return.
            if (_plan.CompletenessPercent < 100)
            {
                _incomeNote.Text += "\n" + Tr.F("{0}% of the cost lines have a price: the real return is lower than this.",
                    _plan.CompletenessPercent.ToString("0", CultureInfo.InvariantCulture));
            }
            _incomeNote.Text += "\n" + Tr.F("Investment return over {0} years: value today {1} at {2}% a year, yearly return {3}, money needed at most {4}, pays back in {5}.",
                roi.HorizonYears, Money(roi.Npv), roi.DiscountPct.ToString("0.#", CultureInfo.InvariantCulture), Rate(roi.IrrPct), Money(roi.PeakFunding), Year(roi.PaybackYear));
            // Break-even is mentioned only when the return provides a share of planned revenue.
            if (roi.BreakEvenRevenuePct is double pct)
            {
                _incomeNote.Text += " " + Tr.F("It breaks even at {0}% of the planned revenue, from a lower yield or a lower price.", pct.ToString("0", CultureInfo.InvariantCulture));
            }
            // One line per revenue case. Positive changes get an explicit plus sign, while
            // negative ones carry their own minus, so -20 prints as "Revenue -20%".
            foreach (var c in roi.Cases)
            {
                _incomeNote.Text += "\n" + Tr.F("Revenue {0}%: value today {1}, yearly return {2}, pays back in {3}.",
                    (c.RevenueChangePct > 0 ? "+" : string.Empty) + c.RevenueChangePct.ToString("0", CultureInfo.InvariantCulture), Money(c.Npv), Rate(c.IrrPct), Year(c.PaybackYear));
            }
        }

        // Runs last so the actual-vs-planned tab uses the new plan and the year index restored
        // above.
        ShowActual();
    }

    /// <summary>
    /// Asks BudgetEngine for the selected year's monthly split and lays it out as category rows
    /// sorted by name, then a cash-need total row and a workers-per-day row. Month positions 0..11
    /// map to keys M0..M11 and to HighestMonths values 1..12.
    /// </summary>
    private void ShowMonthly()
    {
        if (_plan is null || _yearPick.SelectedIndex < 0)
        {
            return;
        }
        var month = BudgetEngine.Monthly(_plan, _yearPick.SelectedIndex);
        // The invariant abbreviated month names carry a thirteenth, empty entry, so only the first
        // twelve are kept.
        var names = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames.Take(12).ToList();
        _monthly.Columns.Clear();
        _monthly.Columns.Add(new DataGridTextColumn { Header = "Category", Binding = new Binding("[Category]") });
        for (int m = 0; m < 12; m++)
        {
            // HighestMonths holds 1-based months, so month position m is checked as m + 1.
            _monthly.Columns.Add(new DataGridTextColumn { Header = names[m] + (month.HighestMonths.Contains(m + 1) ? " *" : string.Empty), Binding = new Binding($"[M{m}]") });
        }
        var rows = month.ByCategory.OrderBy(k => k.Key)
            .Select(kv => Row12(kv.Key, kv.Value, "#,##0")).ToList();
        rows.Add(Row12("Cash need", month.Total, "#,##0"));
        rows.Add(Row12("Workers per day", month.WorkersPerDay, "0.0"));
        _monthly.ItemsSource = rows;
        // PeakLabourMonth is 1-based, so a value of 3 reads names[2], the third month.
        _monthlyNote.Text = $"* the three months with the highest cash need. Peak labour {month.PeakWorkersPerDay:0.0} workers per day in "
                            + names[month.PeakLabourMonth - 1] + "." + (month.Incomplete ? " Some costs have no price yet and are not in the months." : string.Empty);
    }

    /// <summary>
    /// Flattens a twelve-value array into the dictionary shape the monthly grid binds to; values
    /// must hold at least twelve entries or indexing throws.
    /// </summary>
    private static Dictionary<string, string> Row12(string name, double[] values, string format)
    {
        var d = new Dictionary<string, string> { ["Category"] = name };
        for (int m = 0; m < 12; m++)
        {
            d["M" + m] = values[m].ToString(format, CultureInfo.InvariantCulture);
        }
        return d;
    }

    /// <summary>
    /// Runs after a grid commit. It copies each price-needing line's unit price, including a
    /// cleared price as null, into the price list, saves it, and rebuilds so totals, completeness
    /// and income reflect the edit. Lines whose price already matches are skipped, but the save
    /// always runs.
    /// </summary>
    private void PricesEdited()
    {
        // Before the first Compute there is no plan to read prices from.
        if (_plan is null)
        {
            return;
        }
        foreach (var line in _plan.Establishment.Concat(_plan.Running).Where(l => l.NeedsPrice))
        {
            if (_prices!.Get(line.PriceKey) != line.UnitPrice)
            {
                _prices.Set(line.PriceKey, line.UnitPrice);
            }
        }
        try
        {
            BudgetService.SavePrices(_prices!);
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Could not save your price list: " + ex.Message;
        }
        // Rebuild re-reads settings and replaces every grid's items, so the edited Row objects are
        // dropped.
        Rebuild();
    }

    /// <summary>
    /// Validates the amount and date, normalises the date to yyyy-MM-dd, then appends the expense
    /// to the project data and saves it through the host, refreshing the actual-vs-planned table
    /// afterwards. Any sign is accepted for the amount, and the category and note are trimmed and
    /// may be empty.
    /// </summary>
    private void AddExpense()
    {
        if (!double.TryParse(_expAmount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double amount)
            || !DateTime.TryParse(_expDate.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
        {
            StatusLabel.Text = "Enter a date (yyyy-mm-dd) and an amount.";
            return;
        }
        var expense = new Expense
        {
            Date = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Category = _expCategory.Text.Trim(),
            Amount = amount,
            Note = _expNote.Text.Trim(),
        };
        WelroViaHost.Current.Run(() =>
        {
            BudgetService.Data.Expenses.Add(expense);
            WelroViaHost.Current.SaveProject("Log expense", () => { }, ex =>
                Dispatcher.Invoke(() => StatusLabel.Text = "Saving failed: " + ex.Message));
            Dispatcher.Invoke(() =>
            {
                ShowActual();
                StatusLabel.Text = "Expense logged.";
                // Only the amount box is cleared; date, category and note keep their text for the
                // next entry.
                _expAmount.Text = string.Empty;
            });
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not log: " + ex.Message));
    }

    /// <summary>
    /// Compares logged expenses with the plan for the selected year, passing both the position in
    /// the plan years and that year's calendar number.
    /// </summary>
    private void ShowActual()
    {
        if (_plan is null || _yearPick.SelectedIndex < 0)
        {
            return;
        }
        int y = _plan.Years[_yearPick.SelectedIndex].Year;
        var rows = BudgetEngine.ActualVsPlanned(_plan, BudgetService.Data.Expenses, _yearPick.SelectedIndex, y);
        // Difference is actual minus planned with an explicit sign: planned 1,000 and actual 1,250
        // show "+250", and equal values show "0".
        _actual.ItemsSource = rows.Select(r => new Dictionary<string, string>
        {
            ["Category"] = r.Category,
            ["Planned"] = r.Planned.ToString("#,##0", CultureInfo.InvariantCulture),
            ["Actual"] = r.Actual.ToString("#,##0", CultureInfo.InvariantCulture),
            ["Diff"] = (r.Actual - r.Planned).ToString("+#,##0;-#,##0;0", CultureInfo.InvariantCulture),
        }).ToList();
    }

    /// <summary>
    /// Used from the export buttons; its try block catches exceptions on both sides of the await
    /// and shows them on the status line.
    /// </summary>
    private async void Export(bool pdf)
    {
        if (_plan is null)
        {
            StatusLabel.Text = "Compute the quantities first.";
            return;
        }
        try
        {
            // A fresh folder per export: the PDF prints the HTML and every number IN that HTML must be this
            // plan's, never whatever a previous export left behind.
            string dir = Path.Combine(Path.GetTempPath(), "WelroVia_Budget", DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            // The folder name has one-second resolution, so two exports in the same second share a
            // folder; CreateDirectory does not fail when the folder already exists.
            Directory.CreateDirectory(dir);
            // Both export paths use the monthly split of the first plan year, not the year picked
            // in the monthly tab.
            var month = BudgetEngine.Monthly(_plan, 0);
            if (!pdf)
            {
                // The workbook path writes only to the chosen file, not to the temp folder;
                // cancelling the dialog ends the export without a message.
                var dialog = new SaveFileDialog { Filter = "Excel workbook|*.xlsx", FileName = "welrovia_budget.xlsx" };
                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }
                BudgetExport.WriteXlsx(dialog.FileName, _plan, _prices!, _incomePlan, month);
                ClassTable.Open(dialog.FileName);
                StatusLabel.Text = "Saved " + dialog.FileName + " - prices on the Prices sheet (yellow = to fill); every total is a formula.";
                return;
            }

            // Charts for the report (simple stacked bars for the running cost and the monthly need).
            var years = _plan.Years.Select(y => y.Year.ToString(CultureInfo.InvariantCulture)).ToList();
            // Sums each category's money per plan year, counting years with no total as 0, giving
            // one stacked bar per year.
            var runningByCat = _plan.Running.GroupBy(l => l.Category)
                .Select(g => (g.Key, Enumerable.Range(0, _plan.Years.Count).Select(i => g.Sum(l => l.TotalInYear(i) ?? 0)).ToArray()))
                .ToList();
            PngWriter.Write(Path.Combine(dir, "cost_per_year.png"), BudgetExport.StackedBars("Running cost per year, by category",
                years, runningByCat, _plan.Currency, 1000, 520));
            // The monthly chart takes the same category arrays as the monthly tab, for the first
            // plan year.
            var monthCats = month.ByCategory.Select(kv => (kv.Key, kv.Value)).ToList();
            PngWriter.Write(Path.Combine(dir, "monthly_cash.png"), BudgetExport.StackedBars($"Monthly cash need, {month.Year}",
                CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames.Take(12).ToList(), monthCats, _plan.Currency, 1000, 520));
            // [title, file] pairs; the files sit beside the HTML page.
            var portableCharts = new List<(string title, string file)>
            {
                ("Running cost per year", "cost_per_year.png"),
                ("Monthly cash need", "monthly_cash.png"),
            };
            // The cumulative chart is drawn and listed only when at least one year has a
            // cumulative net, which needs a priced revenue.
            if (_incomePlan!.Years.Any(y => y.Cumulative.HasValue))
            {
                PngWriter.Write(Path.Combine(dir, "cumulative_net.png"), BudgetExport.Line("Cumulative net (estimate)", years,
                    _incomePlan.Years.Select(y => y.Cumulative).ToList(), _plan.Currency, 1000, 420));
                portableCharts.Add(("Cumulative net", "cumulative_net.png"));
            }

            string html = Path.Combine(dir, "budget.html");
            // The first zone's name titles the report, or the word "project" when there is no
            // zone.
            File.WriteAllText(html, BudgetHtml.Build(_plan, _incomePlan, month, _gatherNotes, portableCharts,
                TestScene.SceneState.Current.Zones.FirstOrDefault()?.Name ?? "project"));
            string pdfPath = Path.Combine(dir, "budget.pdf");
            StatusLabel.Text = "Printing the PDF...";
            // ExportAsync gives null on success or a failure message; awaiting it keeps the window
            // responsive while printing.
            string? failure = await ReportPdfExporter.ExportAsync(html, pdfPath, ReportPaper.A4);
            // The PDF is the deliverable; when the WebView2 print failed, fall back to the HTML page (which
            // still has every number and no truncation) instead of returning silently.
            ClassTable.Open(failure is null ? pdfPath : html);
            StatusLabel.Text = failure is null
                ? "Saved " + pdfPath
                : "PDF failed (" + failure + "); the HTML page was opened instead: " + html;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Export failed: " + ex.Message;
        }
    }

    /// <summary>One displayed budget line; the unit price is editable in place.</summary>
    public sealed class Row
    {
        /// <summary>
        /// The wrapped plan line; every display property below is computed from it each time it is
        /// read.
        /// </summary>
        public BudgetLine Line { get; set; }
        public string Category => Line.Category;
        public string Item => Line.Item;
        /// <summary>
        /// Blank when the line has no quantity; otherwise invariant thousands grouping with one
        /// decimal at most.
        /// </summary>
        public string Qty => Line.Qty is double q ? q.ToString("#,##0.#", CultureInfo.InvariantCulture) : string.Empty;
        public string Unit => Line.Unit;
        public string Source => BudgetLine.SourceLabel(Line.Source);
        public string Notes => Line.Notes;
        /// <summary>
        /// A known total is shown rounded; a line that needs a price but has no total shows the
        /// fill-in marker, and any other line shows blank.
        /// </summary>
        public string Total => Line.Total is double t ? t.ToString("#,##0", CultureInfo.InvariantCulture)
                               : (Line.NeedsPrice ? "TO FILL" : string.Empty);

        /// <summary>
        /// Unpriced lines get one fill, priced estimate lines another, and other priced lines stay
        /// transparent; a new brush is created on each read for the two coloured cases.
        /// </summary>
        public Brush Background =>
            Line.Priced ? Line.Source == CostSource.Estimate ? new SolidColorBrush(Color.FromRgb(0xFC, 0xE4, 0xD6)) : Brushes.Transparent
                        : new SolidColorBrush(Color.FromRgb(0xFF, 0xF2, 0xCC));

        // Filled by the running grid per computed year; unset for the establishment grid.
        public string[] Years { get; set; }
        /// <summary>
        /// Only lines that need a price show or accept one; other lines read blank and ignore
        /// input. Negative or unparsable input, such as "-3" or "abc", clears the price to null,
        /// while "2.5" stores 2.5.
        /// </summary>
        public string UnitPrice
        {
            get => Line.NeedsPrice && Line.UnitPrice is double p ? p.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
            set { if (Line.NeedsPrice) Line.UnitPrice = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && p >= 0 ? p : null; }
        }
    }
}
