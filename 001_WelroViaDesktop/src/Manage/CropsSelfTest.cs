using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// Self-test for v2.27: shots the year bars with real field colours; computes the field rows
/// (area, water over the irrigation period, yield, applied nitrogen).
/// </summary>
internal static class CropsSelfTest
{
    public static Window Open(string folder)
    {
        var app = new AppState();
        app.Open(SelfTest.SampleProject(folder));
        var project = app.Project;

        // Four corners of an axis-aligned square. The north field spans x 100–220 and y 0–120 (120
        // × 120 = 14,400). The beds span y 140–190 (50 × 50 = 2,500), so the two boundaries keep a
        // 20-unit gap.
        List<double[]> Square(double x, double y, double size) => new()
        {
            new[] { x, y }, new[] { x + size, y },
            new[] { x + size, y + size }, new[] { x, y + size }
        };
        // Every catalog entry is a real crop. Without a name match, wheat falls back to the first
        // entry and tomato to the second, so the catalog needs at least two.
        var crops = CropCatalog.All.ToList();
        var wheat = crops.FirstOrDefault(c => c.Name.IndexOf("wheat", StringComparison.OrdinalIgnoreCase) >= 0) ?? crops[0];
        var tomato = crops.FirstOrDefault(c => c.Name.IndexOf("tomato", StringComparison.OrdinalIgnoreCase) >= 0) ?? crops[1];
        project.Crops.Add(new ProjectCrop
        {
            Id = "c1", CropId = wheat.Id, Name = "North field", SowingMonth = 11,
            Irrigation = "sprinkler", ZoneId = "old", Boundary = Square(100, 0, 120)
        });
        project.Crops.Add(new ProjectCrop
        {
            Id = "c2", CropId = tomato.Id, Name = "Vegetable beds", SowingMonth = 3,
            Irrigation = "drip", ZoneId = "new", Boundary = Square(100, 140, 50)
        });
        // The scene is built only after both fields are added; building it earlier would leave
        // them out of SceneState.Current.
        SceneState.Current = SceneProject.ToScene(project, app.Library);

        // The year bar, standalone, the same as the existing window's.
        var host = new HostWindow
        {
            Title = "Crops self-test", Width = 900, Height = 160,
            Content = new YearBar(), Left = 0, Top = 0,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        return host;
    }

    private sealed class HostWindow : Window
    {
        public HostWindow() { }
    }

    private static ComboBox FindCombo(DependencyObject root)
    {
        if (root is ComboBox direct) return direct;
        // Depth-first through the visual tree, returning the first match or null. The tree exists
        // only once the window is shown and laid out, which is why callers wait after Show.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindCombo(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    private static TabControl Tabs(DependencyObject root)
    {
        if (root is TabControl direct) return direct;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = Tabs(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>The tab's header, whatever it is made of.</summary>
    private static string HeaderText(TabItem t)
    {
        if (t.Header is string s) return s;
        // A header that is neither a string nor a Panel yields an empty string, so Shot cannot
        // match it.
        if (t.Header is not Panel panel) return string.Empty;
        return string.Concat(panel.Children.OfType<TextBlock>().Select(x => x.Text));
    }

    public static async Task Capture(Window host, string folder)
    {
        // The delays give WPF time to lay out and draw; rendering earlier can capture an empty or
        // half-built window.
        await Task.Delay(800);
        SelfTest.Render(host, Path.Combine(folder, "app-yearbar.png"));

        // v2.3.0: icons brought into the chrome — one alone, then every one at three sizes;
        // a missing icon stops the test.
        var iconWindow = new Window
        {
            Width = 120, Height = 120,
            Content = CzIcons.Create("detect-tree", 72),
        };
        iconWindow.Show();
        await Task.Delay(300);
        SelfTest.Render(iconWindow, Path.Combine(folder, "app-detect-icon.png"));
        iconWindow.Close();

        var names = new[]
        {
            "site", "climate", "plant", "analyze", "report", "farm", "library", "settings",
            "place-tree", "rows", "windbreak", "planted-area", "crop-field", "greenhouse",
            "detect-tree", "zone", "select", "pan", "origin", "measure",
        };
        var sheet = new StackPanel { Margin = new Thickness(12) };
        foreach (var size in new double[] { 40, 20, 16 })
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (var name in names)
            {
                // This check runs before the sheet window is created, so a missing name aborts the
                // rest of Capture.
                if (!CzIcons.Has(name)) throw new InvalidOperationException("No icon " + name);
                // Each tile has 8 units of padding on every side: 40 gives 56, 16 gives 32.
                var tile = new Border { Width = size + 16, Height = size + 16, Child = CzIcons.Create(name, size), ToolTip = name };
                row.Children.Add(tile);
            }
            sheet.Children.Add(row);
        }
        // Resource references keep the sheet on the current theme's brushes rather than fixed
        // colours.
        sheet.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
        var toolbarSheet = new Window
        {
            Width = 1240, Height = 240, Content = sheet, Left = 0, Top = 0,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        toolbarSheet.SetResourceReference(Control.BackgroundProperty, "CZ.Brush.Surface");
        toolbarSheet.Show();
        await Task.Delay(400);
        SelfTest.Render(toolbarSheet, Path.Combine(folder, "app-toolbar-icons.png"));
        toolbarSheet.Close();

        // v2.8.0: the report composer — the column lists, the option cards and the border the
        // checked ones now carry.
        var composer = new FullReportDialog("Sample orchard", "Sfax, Tunisia", new List<int>(), null, null);
        composer.Left = 0; composer.Top = 0;
        composer.WindowStartupLocation = WindowStartupLocation.Manual;
        composer.Show();
        await Task.Delay(1000);
        SelfTest.Render(composer, Path.Combine(folder, "app-report-dialog.png"));
        composer.Close();

        // v2.9.0: the sign-in window.
        var signIn = new SignInWindow { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        signIn.Show();
        await Task.Delay(800);
        SelfTest.Render(signIn, Path.Combine(folder, "app-signin.png"));
        signIn.Close();

        // v2.10.1: the dropdown that rendered pale, opened in the pick chooser.
        // v2.23.0: the processing chooser — every chain plus a new one, olive oil the default.
        var pick = new ManageForm(null, "Add a batch", "Which processing?", "Next");
        pick.Choice("Chain", RevitLandscapePlugin.Core.Management.ProcessingLibrary.Default.Chains
            .Select(c => (c.Id, c.Name))
            .Append(("__new", "+ New chain...")), "olive_oil");
        pick.Left = 0; pick.Top = 0; pick.WindowStartupLocation = WindowStartupLocation.Manual;
        pick.Show();
        await Task.Delay(600);
        var combo = FindCombo(pick);
        if (combo != null)
        {
            combo.IsDropDownOpen = true;
            await Task.Delay(700);
            // The drop-down list lives in its own popup window, so rendering the form alone would
            // not include it. The popup's child is rendered separately.
            if (combo.Template.FindName("PART_Popup", combo) is System.Windows.Controls.Primitives.Popup popup &&
                popup.Child is FrameworkElement pop)
                SelfTest.RenderElement(pop, Path.Combine(folder, "app-dropdown.png"));
            SelfTest.Render(pick, Path.Combine(folder, "app-pick.png"));
            // The drop-down is closed before the form so that its popup does not stay open.
            combo.IsDropDownOpen = false;
        }
        pick.Close();

        // v2.27.0: the crops' numbers. Computed now, with the analysis done first the way the
        // managers get it; the water and nutrient windows are then shot WITH the Crops tab open,
        // because the tab shows the result and is hidden without one.
        var fields = CropAnalysisService.Fields();
        // WriteAllLines replaces crops.txt and every later write appends to it, so this write must
        // come first. AreaM2 / 10000 gives hectares, so 14,400 m² prints as 1.44 ha.
        File.WriteAllLines(Path.Combine(folder, "crops.txt"),
            fields.Select(f => $"{f.Name} ({f.Crop.Name}): {f.AreaM2 / 10000:0.##} ha, water {f.GrossM3:0} m3, harvest {f.YieldT:0.#} t, N to apply {f.NApplyKg:0} kg, ECe {f.RootZoneEce:0.#}, salt {f.SaltFactor:0.00}"));
        // The window and the analysis it shows receive the same three arguments.
        await Shot(new WaterAnalysisResultsWindow(0, 28, 0.8,
            WaterAnalysisService.AnalyzeWeek(0, 28, 0.8)), Path.Combine(folder, "app-crops-water.png"));
        await Shot(new NutrientAnalysisResultsWindow(
            NutrientAnalysisService.Analyze()), Path.Combine(folder, "app-crops-nutrients.png"));
        // v2.27.2: the maintenance window's crop rows, the labour behind them and the budget's
        // crop lines with their price keys — every one a future version's open seam.
        File.AppendAllLines(Path.Combine(folder, "crops.txt"),
            fields.Select(f => $"{f.Name}: field work {f.LabourHours:0} h, machine {f.MachineHours:0} h, sown {f.SownHa:0.##} ha in month {f.SownMonth}"));
        await Shot(new MaintenanceAnalysisResultsWindow(MaintenanceAnalysisService.Analyze(), null, null), Path.Combine(folder, "app-crops-maintenance.png"));
        // v2.27.4: the budget's crop lines — a named line each, traceable, machinery reading
        // the maintenance window, and fertiliser listed.
        var inputs = BudgetService.Gather();
        var snapshot = RevitLandscapePlugin.Core.Budget.BudgetEngine.Build(inputs.Establishment, inputs.Years,
            new RevitLandscapePlugin.Core.Budget.PriceList(), BudgetService.Data.Settings, null);
        File.AppendAllLines(Path.Combine(folder, "crops.txt"),
            snapshot.Running.Where(l => l.Item.Contains(" · ") || l.Category == "Machinery" || l.Category == "Fertilizer & amendments")
                .Select(l => $"budget: {l.Category} | {l.Item} | {l.PriceKey} | year 1 {l.QtyByYear[0]:0.#} {l.Unit}, year 2 {l.QtyByYear[1]:0.#}"));
        File.AppendAllLines(Path.Combine(folder, "crops.txt"), new[]
        {
            "budget harvest year 1: " + string.Join(", ", snapshot.Years[0].CropHarvestT.Select(k => $"{k.Key} {k.Value:0.#} t")),
        });
        var budget = new RevitLandscapePlugin.UI.BudgetWindow { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        budget.Show();
        await Task.Delay(1200);
        SelfTest.Render(budget, Path.Combine(folder, "app-crops-budget.png"));
        budget.Close();

        // v2.27.3: the design is worked out ONCE and the window is handed it — the page was
        // running the whole irrigation design a second time, which froze it the moment the
        // tab was opened.
        var run = IrrigationService.Run();
        File.AppendAllLines(Path.Combine(folder, "crops.txt"), new[]
        {
            $"irrigation: {run.Design.CropZones.Count} crop valves, peak source flow {run.Design.System.PeakSourceFlowM3h:0.#} m3/h, peak day {run.Design.System.PeakDayLiters / 1000:0} m3, {run.Design.System.ConcurrentValves} concurrent",
        });
        // The factory returns the same run, so any recompute the window asks for gets the design
        // already built here.
        await Shot(new RevitLandscapePlugin.UI.IrrigationDesignWindow(run, () => run, "Sample orchard"), Path.Combine(folder, "app-crops-irrigation.png"));
    }

    /// <summary>v2.27.1: open a window, let it compute, then open its Crops tab.</summary>
    private static async Task Shot(Window w, string path)
    {
        w.Left = 0; w.Top = 0;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Show();
        await Task.Delay(1200);
        // The tab lookup happens after the wait because the tab control only appears in the visual
        // tree once the window has rendered.
        var tabs = Tabs(w);
        // The header is matched against three localized spellings. Without a match, the default
        // tab stays selected and is shot as it is.
        var crops = tabs?.Items.OfType<TabItem>().FirstOrDefault(t =>
            HeaderText(t).Contains("Crops") || HeaderText(t).Contains("المزروعات") || HeaderText(t).Contains("Cultures"));
        if (crops != null) tabs.SelectedItem = crops;
        await Task.Delay(800);
        SelfTest.Render(w, path);
        // The note goes next to the image, for example app-crops-water.txt. It is appended, so
        // lines from earlier runs are kept.
        File.AppendAllText(Path.ChangeExtension(path, ".txt"),
            crops != null ? "crops tab shown" : "NO crops tab");
        w.Close();
    }
}
