/*
 * Shows the project's saved design options side by side in a grid, saves the current design as a
 * new option with its computed figures, opens or deletes an option, and exports the list to CSV or
 * PDF. The constructor builds the scrolling body and the footer buttons, then calls Render. Render
 * is called again after each save and delete, and it rebuilds the whole grid from the option list.
 * Saving captures the design first, then computes the figures on a worker thread, and only then
 * adds the option to the project. Each change marks the project dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using SceneProject = RevitLandscapePlugin.TestScene.SceneProject;
using SceneState = RevitLandscapePlugin.TestScene.SceneState;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// Design options: the manager keeps the design as drawn, works out what each
/// option needs and costs, and lays the options side by side. Opening one
/// restores it (undo brings the current design back); saving one runs the
/// same estimates the manager shows, so every option can be weighed for
/// water, nitrogen, yield and cost.
///
/// The figures are planning estimates from the models and the prices this
/// project has — comparable between options, never a call for the bank.
/// </summary>
public sealed class DesignOptionsWindow : CzDialogWindow
{
    private readonly AppState _state;
    /// <summary>
    /// Called after an option has been opened, so the owner can refresh its view of the restored
    /// design. It may be null, and it is invoked with ?. for that reason.
    /// </summary>
    private readonly Action _restored;
    /// <summary>
    /// The container that Render empties and refills each time.
    /// </summary>
    private readonly StackPanel _body = new();
    private readonly Button _save;

    public DesignOptionsWindow(Window owner, AppState state, Action restored = null)
        : base("Design options", "Save this design as an option, change it, save again, and compare them: trees, water, nitrogen, yield and cost. Open any option to carry on from it.", CzDialogSize.Large)
    {
        Owner = owner;
        _state = state;
        _restored = restored;
        Width = 1120;
        Height = 760;

        var scroll = new ScrollViewer
        {
            Content = _body,
            Height = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AddBodySection(scroll);

        _save = CzButtons.Primary("Save this design as an option");
        // The handler awaits AskSave, so the UI thread stays free while the option's figures are
        // computed.
        _save.Click += async (_, _) => await AskSave();
        var pdf = CzButtons.Secondary("Save as PDF");
        pdf.Click += async (_, _) => await SavePdf();
        var csv = CzButtons.Secondary("Save as CSV");
        csv.Click += (_, _) => SaveCsv();
        var close = CzButtons.Secondary("Close");
        close.IsCancel = true;
        SetFooterButtons(_save, pdf, csv, close);
        // Rendering here makes the window show the options already stored in the project as soon
        // as it opens.
        Render();
    }

    /// <summary>
    /// Returns the project's own list, not a copy, so Add and Remove through it change the project
    /// directly.
    /// </summary>
    private List<DesignOption> Options => _state.Project.DesignOptions;

    // Overrides the Budget prices when set.
    internal static PriceList? TestPrices { get; set; }

    // ---------- the comparison ----------

    private static string Tx(string text) => Tr.T(text);

    private void Render()
    {
        // Render runs again after every save and delete, so the old grid has to go first or the
        // rows would be duplicated.
        _body.Children.Clear();
        if (Options.Count == 0)
        {
            _body.Children.Add(ShellUi.Text(Tx("No option yet. Save this design first: it becomes the option the others are compared with."), 14,
                color: "CZ.Brush.InkMuted", wrap: true));
            return;
        }

        // One column per option, with the measure first.
        var grid = new Grid();
        // Column 0 holds the row labels. Each option then gets a star column of at least 140
        // pixels.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        foreach (var _ in Options)
            grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 140, Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // The header row has an empty label, and the option names are shown in bold.
        Add(grid, ref row, "", Options.Select(o => o.Name), bold: true);
        Add(grid, ref row, Tx("Saved"), Options.Select(o => o.SavedOn));
        // The button row is built by hand because its cells are panels, not text, so the row
        // counter is advanced separately after the loop.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int col = 1;
        foreach (var option in Options)
        {
            var cell = new WrapPanel { Margin = new Thickness(0, 2, 12, 8) };
            var open = CzButtons.App("Open");
            open.Height = 30;
            open.Margin = new Thickness(0, 0, 6, 4);
            // A C# foreach gives each iteration its own variable, so each Open and Delete button
            // acts on the option in its own column.
            open.Click += (_, _) => Open(option);
            var remove = CzButtons.App("Delete");
            remove.Height = 30;
            remove.Margin = new Thickness(0, 0, 6, 4);
            remove.Click += (_, _) => Delete(option);
            cell.Children.Add(open);
            cell.Children.Add(remove);
            Place(cell, row, col++);
        }
        row++;

        // Each metric row comes as a label, an optional year horizon and one value per option.
        // LabelOf builds the shown label from the whole tuple using the translator.
        foreach ((string label, int? years, string[] values) in DesignOptions.Rows(Options))
            Add(grid, ref row, DesignOptions.LabelOf((label, years, values), s => Tx(s)), values);

        _body.Children.Add(grid);
        _body.Children.Add(ShellUi.Text(Tx("Estimates from the models and the prices entered, for comparing options against the first one. Each option is as it was on the day it was saved."), 12.5, color: "CZ.Brush.InkMuted", wrap: true));
        // At most three notes per option appear below the grid, each prefixed with the option
        // name.
        foreach (var option in Options)
            foreach (var note in option.Metrics.Notes.Take(3))
                _body.Children.Add(ShellUi.Text(option.Name + ": " + note.Text(s => Tx(s)), 12.5, color: "CZ.Brush.InkMuted", wrap: true));

        void Place(UIElement e, int r, int c)
        {
            Grid.SetRow(e, r);
            Grid.SetColumn(e, c);
            grid.Children.Add(e);
        }

        // Its grid parameter hides the outer local, but Place still adds to the captured outer
        // grid. That is the same object, because every caller passes it.
        void Add(Grid grid, ref int r, string label, IEnumerable<string> cells, bool bold = false)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var head = ShellUi.Text(label, 13, System.Windows.FontWeights.SemiBold, color: "CZ.Brush.InkMuted", wrap: true);
            head.Margin = new Thickness(0, 4, 12, 4);
            Place(head, r, 0);
            int c = 1;
            foreach (var value in cells)
            {
                var text = ShellUi.Text(value, 13, bold ? System.Windows.FontWeights.SemiBold : null, "CZ.Brush.Ink", true);
                text.Margin = new Thickness(0, 4, 12, 4);
                Place(text, r, c++);
            }
            r++;
        }
    }

    private async Task AskSave()
    {
        // The limit is checked before asking for a name, so the user is not prompted for an option
        // that cannot be added.
        if (Options.Count >= DesignOptions.MaxOptions)
        {
            CzToast.Show(Tx("Six options at most: delete one first."), CzToastKind.Info);
            return;
        }
        // The suggested name counts on from the existing options. With two options it is "Option
        // 3". The number uses the invariant culture, so its digits are not localized.
        var name = Prompt.Ask(this, Tx("Save this design as an option"), Tx("Name of the option"),
            Tx("Option") + " " + (Options.Count + 1).ToString(CultureInfo.InvariantCulture));
        // A cancelled or blank prompt leaves everything unchanged.
        if (string.IsNullOrWhiteSpace(name)) return;
        // The window is disabled and the wait cursor shown while the analyses run. The finally
        // block restores both even if SaveCurrent throws.
        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        CzToast.Show(Tx("Running the analyses for this option. It can take a few minutes on a large farm..."), CzToastKind.Info);
        try
        {
            await SaveCurrent(_state, name.Trim());
            // The project is marked dirty only after the option has been added successfully.
            _state.Dirty = true;
            Render();
        }
        finally
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }
    }

    /// <summary>Saves the design as it is now, with its measured figures.</summary>
    internal static async Task<DesignOption> SaveCurrent(AppState state, string name)
    {
        // If the current host is not an AppHost, the cast gives null and both PrepareScene calls
        // are skipped. The second call sits in finally, so it runs even when computing the figures
        // fails.
        var host = RevitLandscapePlugin.Services.WelroViaHost.Current as AppHost;
        host?.PrepareScene();
        try
        {
            // The design is captured before the figures are computed, so the stored design and its
            // figures describe the same moment. AppVersion keeps three version parts, such as
            // "2.1.0", or null if there is no version.
            var option = new DesignOption
            {
                Name = name,
                SavedOn = ManagementDates.Of(DateTime.Today),
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
                DesignGz = DesignOptions.Capture(state.Project),
            };
            // The figures are computed on a thread-pool thread. The option joins the project list
            // only after they succeed, so a failure leaves the list as it was.
            option.Metrics = await Task.Run(() => Metrics(state));
            state.Project.DesignOptions.Add(option);
            return option;
        }
        finally
        {
            host?.PrepareScene();
        }
    }

    /// <summary>
    /// The manager's estimates under this design: needs and yield for each
    /// plan year ahead, establishment and running cost, and, where the costs
    /// are known, the return. An estimate that could not be made says why.
    /// </summary>
    private static DesignMetrics Metrics(AppState state)
    {
        var project = state.Project;
        // The tree count leaves out plants marked "remove" and any plant with an area boundary.
        // The species list below still includes the area plants.
        var plants = project.Plants
            .Where(x => x.Status != "remove" && x.AreaBoundary == null).ToList();
        var metrics = new DesignMetrics
        {
            Trees = plants.Count,
            Species = project.Plants
                .Where(x => x.Status != "remove")
                .Select(x => state.Species(x.SpeciesId)?.CommonName ?? x.SpeciesId)
                .Distinct().OrderBy(x => x, StringComparer.CurrentCulture).Take(6).ToList(),
        };

        // Site limits are settled once and every plan year uses them.
        var site = ManagementWindow.PrepareSiteLimits(state, metrics.Notes);

        foreach (int years in DesignOptions.YearsAhead)
        {
            var needs = ManagementWindow.ProjectNeeds(state, false, years, metrics.Notes, planYields: site);
            // Zones with no value are skipped. If no zone has a value, the result is null, so
            // unknown stays separate from zero. For example, zones of 12, null and 8 give 20, and
            // all-null zones give null.
            double? Sum(Func<RevitLandscapePlugin.Core.Management.ZoneNeeds, double?> get)
            {
                var values = needs.Values.Select(get).Where(x => x != null).ToList();
                return values.Count > 0 ? values.Sum() : null;
            }
            metrics.Years.Add(new DesignYear
            {
                YearsAhead = years,
                WaterM3 = Sum(n => n.WaterM3),
                NKg = Sum(n => n.NKg),
                YieldKg = Sum(n => n.YieldKg),
            });
        }

        // Cost and return, only where the Budget has prices.
        try
        {
            // The scene state is set from this project before the Budget is queried in this block.
            SceneState.Current = SceneProject.ToScene(project, state.Library, false);
            var data = BudgetService.Data;
            var prices = TestPrices ?? BudgetService.LoadPrices(data.Currency, data.Region);
            // With no prices, the per-year figures computed above are kept and every cost field
            // stays null.
            if (prices.Prices.Count == 0)
            {
                metrics.Notes.Add(new ReviewMessage { Severity = "info",
                    Template = "No prices in the Budget yet, so costs and return are not compared." });
                return metrics;
            }
            var (quantities, yearQuantities, _, areaHa, mother) = BudgetService.Gather();
            var plan = BudgetEngine.Build(quantities, yearQuantities, prices, data.Settings);
            var income = BudgetEngine.Income(plan, prices, areaHa, mother);
            // Totals of zero or less are stored as null, so they show as unknown rather than as a
            // cost of nothing.
            metrics.AreaHa = areaHa > 0 ? areaHa : null;
            metrics.EstablishmentCost = plan.EstablishmentTotal > 0 ? plan.EstablishmentTotal : null;
            metrics.RunningCostYear1 = plan.YearTotal(0) > 0 ? plan.YearTotal(0) : null;
            metrics.BudgetCompletePct = plan.CompletenessPercent;
            // The payback and return figures are filled in only when the plan's costs are judged
            // known. Otherwise an info note reports the priced share, rounded to a whole percent.
            if (InvestmentReturn.CostsKnown(plan))
            {
                metrics.PaybackYear = income.PaybackYear;
                var summary = InvestmentReturn.From(plan, income, data.Settings.DiscountPercent);
                // From can return null, in which case these fields stay null.
                metrics.Npv = summary?.Npv;
                metrics.IrrPct = summary?.IrrPct;
                metrics.PeakFunding = summary?.PeakFunding;
            }
            else
                metrics.Notes.Add(new ReviewMessage { Severity = "info",
                    Template = "Return not shown: only {0}% of the cost lines have a price, so it would look far better than it is.",
                    Args = { plan.CompletenessPercent.ToString("0", CultureInfo.InvariantCulture) } });
            // The currency is recorded only when the prices are non-empty and nothing above has
            // thrown.
            metrics.Currency = plan.Currency;
        }
        catch (Exception ex)
        {
            // Any failure in the budget part becomes an info note carrying the exception message.
            // The water, nitrogen and yield figures are still returned.
            metrics.Notes.Add(new ReviewMessage { Severity = "info", Template = "{0} was not worked out: {1}", Args = { "Budget", ex.Message } });
        }
        return metrics;
    }

    private void Open(DesignOption option)
    {
        if (!CzAsk.Confirm(this, Tx("Open this option"),
            Tx("The design on screen is replaced by this option. To keep it, save it as an option first. Undo brings it back until you close the project."),
            Tx("Open"), Tx("Keep"), true))
            return;
        // The on-screen design is replaced by the option's stored design. The measured figures are
        // then invalidated so they are worked out again for the restored design.
        DesignOptions.Restore(_state.Project, option);
        _state.Dirty = true;
        _state.InvalidateMeasured();
        _restored?.Invoke();
        CzToast.Show(Tx("Option opened."));
    }

    private void Delete(DesignOption option)
    {
        // The confirmation shows the option's name as its message, and declining leaves the list
        // untouched.
        if (!CzAsk.Confirm(this, Tx("Delete this option"), option.Name, Tx("Delete"), Tx("Keep"), true)) return;
        // The option is removed by reference from the project's list, and the grid is rebuilt.
        Options.Remove(option);
        _state.Dirty = true;
        Render();
    }

    private void SaveCsv()
    {
        // With no options there is nothing to export, so no dialog is shown.
        if (Options.Count == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "design-options.csv", Filter = "CSV|*.csv", AddExtension = true };
        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                // Passing true to UTF8Encoding writes a byte order mark, so spreadsheet programs
                // read the file as UTF-8. Only I/O and access errors are caught and shown as a
                // warning.
                File.WriteAllText(dialog.FileName, DesignOptions.Csv(Options), new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                CzToast.Show("CSV not saved (" + ex.Message + ").", CzToastKind.Warning);
            }
        }
    }

    private async Task SavePdf()
    {
        if (Options.Count == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "Design options.pdf", Filter = "PDF|*.pdf", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        // The HTML is written beside the chosen PDF path under the same name, then converted. It
        // is written without a byte order mark, right-to-left when the language is "ar", and with
        // "en" as its language when none is set.
        string html = Path.ChangeExtension(dialog.FileName, ".html");
        string language = UiSettingsService.GetLanguage();
        File.WriteAllText(html, DesignOptions.Html(Options, _state.Project.Name, s => Tx(s), rtl: language == "ar", lang: language ?? "en"), new UTF8Encoding(false));
        // The exporter returns null on success, or an error text.
        var error = await ReportPdfExporter.ExportAsync(html, dialog.FileName, RevitLandscapePlugin.Core.Reporting.ReportPaper.A4);
        if (error == null)
        {
            // On success the HTML page is deleted, ignoring an I/O failure, and the PDF is opened
            // with the shell's default program.
            try { File.Delete(html); } catch (IOException) { }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        else
        {
            // On failure the HTML page is kept, and the warning points the user to it.
            CzToast.Show("PDF not made (" + error + "); the HTML page is beside it.", CzToastKind.Warning);
        }
    }
}
