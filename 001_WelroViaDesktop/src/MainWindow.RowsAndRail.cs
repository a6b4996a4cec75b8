/*
 * Handles two things in the main window: the review of planting rows and the building of the left
 * rail. A review is open while `_pendingRows` holds a field outline. `PreviewRows` draws that
 * outline and its trees on the map. `RowsDirection` changes the bearing, and the review ends
 * either in `PlantPendingRows`, which writes the trees into the project, or in `CancelRowsReview`,
 * which drops them. `SelfTestRows` drives that flow on a made-up field and logs what each step
 * reported. `BuildRail` assembles the rail from `RailSection`, `Step` and `RailButton`, and `Step`
 * records each toggle in `_steps`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Shell;
namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    private void PreviewRows()
    {
        // Does nothing when no review is open, so it can be called after any options change.
        if (_pendingRows == null) return;
        // These are the tree positions that the preview shows and that the count and the start
        // button report.
        List<PointXY> rows = PendingPoints();
        // Closes the ring by repeating the first corner, so a four-corner field gives five points;
        // an empty outline would throw here.
        List<PointXY> outline = _pendingRows.Concat(new[] { _pendingRows[0] }).ToList();
        // The placeholder is replaced after translation, with the count in invariant grouping, so
        // 1234 trees reads "1,234 trees" in every language.
        string count = Tr.T("{0} trees").Replace("{0}", rows.Count.ToString("#,##0", CultureInfo.InvariantCulture));
        // The bearing sits inside Unicode left-to-right isolate marks so that the degrees stay in
        // order inside right-to-left text, and it is rounded to whole degrees.
        PreviewHedge(outline, rows, $"{count} · \u2066{_speciesPicker.Options.BearingDeg:0}°\u2069");
        // With no tree in the field, the start button tells the user to change the spacing instead
        // of offering to plant zero trees.
        _speciesPicker.SetStartText(rows.Count == 0
            ? Tr.T("No tree fits: change the spacing")
            : Tr.T("Plant {0} trees").Replace("{0}", rows.Count.ToString("#,##0", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Takes a direction: along the longest side of the field, the true north, or a bearing
    /// measured off a line drawn on the map.
    /// </summary>
    private void RowsDirection(string how)
    {
        if (_pendingRows == null) return;
        PlantingOptions p = _speciesPicker.Options;
        switch (how)
        {
            case "edge":
                // The longest edge's bearing is shifted by TrueNorthDeg, passed through
                // RowPlanting.Normalize and rounded to a whole degree.
                p.BearingDeg = Math.Round(RowPlanting.Normalize(RowPlanting.LongestEdgeBearingDeg(_pendingRows) + TrueNorthDeg));
                break;
            case "ns":
                p.BearingDeg = 0;
                break;
            case "draw":
                // CancelRowsReview returns at once while this flag is set, so the pending rows
                // survive while the picker is hidden for drawing.
                _pickingDirection = true;
                _speciesPicker.IsOpen = false;
                PickLine("Click two points along an existing row, a track or a field edge, then Finish.",
                    line =>
                    {
                        _pickingDirection = false;
                        if (_pendingRows == null) return; // closed while drawing
                        if (line != null && line.Count >= 2) // a double click comes as one point
                            p.BearingDeg = Math.Round(BearingOf(line[0], line[line.Count - 1]));
                        ShowRowsReview();
                    });
                // Returns without the refresh below; the callback reopens the review through
                // ShowRowsReview once the line is finished.
                return;
        }
        // An unknown `how` also reaches this point, so it just refreshes the picker and redraws
        // the preview with the bearing unchanged.
        _speciesPicker.RefreshPlanting();
        PreviewRows();
    }

    /// <summary>
    /// Writes the rows a pending direction put on the map into the project. The count, the
    /// spacing and the bearing are what the line of markers showed, so the planted trees are the
    /// ones that were drawn.
    /// </summary>
    private void PlantPendingRows()
    {
        // The outline is taken and the field cleared before planting, so the review counts as
        // closed even while PlantRows runs; with no review open, only the picker and the map
        // preview are reset.
        List<PointXY> rows = _pendingRows;
        _pendingRows = null;
        _speciesPicker.Reviewing = false;
        Script("cz.preview(null)");
        if (rows != null) PlantRows(rows);
    }

    /// <summary>Walks away from the rows without planting them.</summary>
    private void CancelRowsReview()
    {
        // Ignored when no review is open, and also while a direction line is being drawn, so
        // hiding the picker for drawing does not drop the rows.
        if (_pendingRows == null || _pickingDirection) return;
        _pendingRows = null;
        _speciesPicker.Reviewing = false;
        Script("cz.preview(null)");
        _status.Text = Tr.T("Rows cancelled: nothing was planted.");
    }

    /// <summary>
    /// Runs the rows flow end to end on a test field beside the existing plants, captures the
    /// review and the picker, and writes what each step reported to rows.txt.
    /// </summary>
    internal async Task SelfTestRows(string folder)
    {
        List<string> log = new List<string>();
        // The fixed delays in this test give asynchronous UI and map work time to settle before
        // its results are read or captured.
        await Task.Delay(3000);
        if (_species.SelectedItem == null && _species.Items.Count > 0) _species.SelectedIndex = 0;
        // The field starts 30 m past the largest plant X, level with the smallest plant Y; an
        // empty project puts it at the origin.
        double maxX = _state.Project.Plants.Count > 0 ? _state.Project.Plants.Max(p => p.XMeters) + 30 : 0;
        double minY = _state.Project.Plants.Count > 0 ? _state.Project.Plants.Min(p => p.YMeters) : 0;
        double angle = Math.PI / 6;
        // Turns local field coordinates by 30 degrees: P(80, 0) lands at (maxX − 69.3, minY + 40)
        // and P(0, 40) at (maxX − 20, minY − 34.6).
        PointXY P(double x, double y) =>
            new PointXY(maxX - x * Math.Cos(angle) - y * Math.Sin(angle),
                        minY + x * Math.Sin(angle) - y * Math.Cos(angle));
        // An 80 m by 40 m field, turned thirty degrees off the grid.
        List<PointXY> outline = new List<PointXY> { P(0, 0), P(80, 0), P(80, 40), P(0, 40) };
        int before = _state.Project.Plants.Count;
        // Sets 6 m between rows and 4 m between trees before the review starts, so the logged
        // counts are repeatable.
        _speciesPicker.Options.RowSpacing = 6;
        _speciesPicker.Options.TreeSpacing = 4;
        ReviewRows(outline);
        await Task.Delay(1500);
        // The added-plants count should read 0 here, because a review only previews trees.
        log.Add($"true north {TrueNorthDeg:0.#}; along the longest edge: {_speciesPicker.Options.BearingDeg:0}°, {PendingPoints().Count} trees in the preview, " +
                $"picker open {_speciesPicker.IsOpen}, plants still {_state.Project.Plants.Count - before} added");
        (double lat, double lon) at = SiteGeo.ToLatLon(_state.Project.Site, outline.Average(q => q.X), outline.Average(q => q.Y));
        Script(FormattableString.Invariant($"czMap.setView([{at.lat},{at.lon}],18,{{animate:false}})"));
        await Task.Delay(2500);
        await SelfTestCapture(Path.Combine(folder, "app-rows-review.png"), false);
        if (_speciesPicker.Child is FrameworkElement panel)
        {
            // Layout is brought up to date first so that ActualWidth and ActualHeight give the
            // bitmap its current size, rounded up to whole pixels at 96 dpi.
            panel.UpdateLayout();
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)Math.Ceiling(panel.ActualWidth), (int)Math.Ceiling(panel.ActualHeight),
                96, 96, PixelFormats.Pbgra32);
            rtb.Render(panel);
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using FileStream fs = File.Create(Path.Combine(folder, "app-rows-picker.png"));
            enc.Save(fs);
        }
        RowsDirection("ns");
        log.Add($"north-south: {_speciesPicker.Options.BearingDeg:0}°, {PendingPoints().Count} trees");
        log.Add($"a line drawn along the long side reads {BearingOf(outline[0], outline[1]):0}°, across it {BearingOf(outline[0], outline[3]):0}°");
        // The edge bearing is chosen last, so the trees planted next follow the longest side.
        RowsDirection("edge");
        // The preview count is taken before planting so that the log can compare it with the
        // number of trees actually added.
        int pending = PendingPoints().Count;
        PlantPendingRows();
        log.Add($"planted {_state.Project.Plants.Count - before} (preview said {pending}), still reviewing {_pendingRows != null}");
        // New plants are taken to be the ones after the old count, so planting must append to the
        // list.
        List<ProjectPlant> added = _state.Project.Plants.Skip(before).ToList();
        List<ProjectPlant> w = added.Take(2).ToList();
        // Logs the bearing between the first two planted trees, for comparison with the chosen
        // direction.
        if (w.Count == 2) log.Add($"first two trees run at {BearingOf(new PointXY(w[0].XMeters, w[0].YMeters), new PointXY(w[1].XMeters, w[1].YMeters)):0}°");
        // Reopens the review and then hides the picker, to log whether closing it left the review
        // open and whether any plants were added.
        ReviewRows(outline);
        _speciesPicker.IsOpen = false;
        await Task.Delay(500);
        log.Add($"closed without planting: reviewing {_pendingRows != null}, plants {_state.Project.Plants.Count - before - added.Count} more");
        File.WriteAllLines(Path.Combine(folder, "rows.txt"), log);
    }

    /// <summary>Lets an element take clicks inside the window chrome's caption area.</summary>
    private static void InChrome(UIElement e)
    {
        WindowChrome.SetIsHitTestVisibleInChrome(e, true);
    }

    /// <summary>
    /// The left rail: the logo on top, the settings button at the bottom, and the steps grouped
    /// into Data, Design, Analysis and Management sections in a scrolling column between them.
    /// </summary>
    private UIElement BuildRail()
    {
        // Docking stays off until the logo and the settings block are placed; it is turned on
        // below so that the scroll view, added last, fills the space between them.
        DockPanel rail = new DockPanel { LastChildFill = false };
        Border logo = new Border { Height = 56, Child = CzLogo.Create(40, AppTheme.IsDark), ToolTip = "WelroVia" };
        // Rebuilds the logo whenever the theme changes, so it matches the light or dark palette.
        AppTheme.Changed += () => logo.Child = CzLogo.Create(40, AppTheme.IsDark);
        DockPanel.SetDock(logo, Dock.Top);
        rail.Children.Add(logo);

        StackPanel bottom = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        bottom.Children.Add(RailRule());
        Button settings = new Button
        {
            Content = CzIcons.Create("settings", 20),
            Width = 44,
            Height = 40,
            ToolTip = "Settings: theme and language",
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0)
        };
        settings.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
        settings.Click += (s, e) => ThemeMenu(null);
        bottom.Children.Add(settings);
        DockPanel.SetDock(bottom, Dock.Bottom);
        rail.Children.Add(bottom);

        // Only the Data section is marked first, so it alone has no rule above it.
        StackPanel sections = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        sections.Children.Add(RailSection("Data", true,
            Step("site", "Site", "site", 1, StepSite),
            Step("climate", "Climate", "climate", 2, OpenClimate),
            RailButton("Library", "library", OpenLibrary, "Browse and edit the plant library")));
        sections.Children.Add(RailSection("Design", false,
            Step("plant", "Plant", "plant", 3, () => ChooseTool("place"))));
        sections.Children.Add(RailSection("Analysis", false,
            Step("analyze", "Check", "analyze", 4, ShowAnalysisPicker),
            Step("report", "Report", "report", 5, RunFullReport)));
        _animalsRail = RailButton("Animals", "animal", () => OpenAnimals("groups", null),
            "Animals: groups, climate check, housing, breeding calendar, records and the engineer's recommendations");
        sections.Children.Add(RailSection("Management", false,
            RailButton("Farm", "farm", () => OpenFarm("today"),
                "Farm records: today's work, tasks, spray diary, inventory, harvest, team and pay"),
            _animalsRail));

        // The vertical scroll bar is hidden but the column can still scroll; horizontal scrolling
        // is off so the items keep the rail's width.
        ScrollViewer scroll = new ScrollViewer
        {
            Content = sections,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        rail.LastChildFill = true;
        rail.Children.Add(scroll);
        // The whole rail takes clicks even where it overlaps the window's caption area.
        InChrome(rail);
        return rail;
    }

    /// <summary>A numbered step on the rail: a toggle with a badge in its corner, kept in
    /// <c>_steps</c> so the rail can show which one is open.</summary>
    private UIElement Step(string key, string label, string icon, int number, Action open)
    {
        Grid cell = new Grid { Width = 72, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };
        ToggleButton button = new ToggleButton { Content = CzIcons.Create(icon, 20), Tag = label, ToolTip = label };
        button.SetResourceReference(StyleProperty, "CZ.Step");
        // The rail is updated before the step's action runs.
        button.Click += (s, e) =>
        {
            UpdateRail();
            open();
        };
        cell.Children.Add(button);
        // The badge is left empty here; it is stored in `_steps` with the step number, and it
        // ignores hit tests so that clicks on the corner reach the toggle.
        Border badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 6, 0),
            IsHitTestVisible = false
        };
        cell.Children.Add(badge);
        // A second step with the same key replaces the first one's entry.
        _steps[key] = (button, badge, number);
        return cell;
    }

    /// <summary>A group of rail items with its title written sideways between two short lines.</summary>
    private static UIElement RailSection(string title, bool first, params UIElement[] items)
    {
        Grid section = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        // The first column, 16 px wide, holds the sideways title and the second holds the items.
        section.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        section.ColumnDefinitions.Add(new ColumnDefinition());

        Grid spine = new Grid();
        // The star rows above and below share the leftover height, so the two lines stretch around
        // the auto-sized title in the middle.
        spine.RowDefinitions.Add(new RowDefinition());
        spine.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        spine.RowDefinitions.Add(new RowDefinition());
        // Only rows 0 and 2 get a line; the top line has more space above it and the bottom line
        // more below.
        for (int row = 0; row <= 2; row += 2)
        {
            Border line = new Border
            {
                Width = 1.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, row == 0 ? 6 : 4, 0, row == 0 ? 4 : 6),
                Opacity = 0.8
            };
            line.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.BorderControl");
            Grid.SetRow(line, row);
            spine.Children.Add(line);
        }
        TextBlock heading = new TextBlock
        {
            Text = title,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(2, 2, 2, 4),
            LayoutTransform = new RotateTransform(-90),
            FlowDirection = FlowDirection.LeftToRight
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        Grid.SetRow(heading, 1);
        spine.Children.Add(heading);
        spine.Margin = new Thickness(0);
        section.Children.Add(spine);

        StackPanel list = new StackPanel();
        foreach (UIElement item in items)
        {
            // Items are narrowed to 58 px; for a step cell, which is a Grid, the toggle inside is
            // narrowed too, because it was built at its own width.
            if (item is FrameworkElement element) element.Width = 58;
            if (item is Panel panel)
                foreach (ToggleButton toggle in panel.Children.OfType<ToggleButton>())
                    toggle.Width = 58;
            list.Children.Add(item);
        }
        Grid.SetColumn(list, 1);
        section.Children.Add(list);

        // Every section after the first gets a rule above it and a little more top margin.
        StackPanel wrapper = new StackPanel { Margin = new Thickness(0, first ? 2 : 4, 0, 0) };
        if (!first) wrapper.Children.Add(RailRule());
        wrapper.Children.Add(section);
        return wrapper;
    }

    /// <summary>The thin horizontal rule between rail sections.</summary>
    private static UIElement RailRule()
    {
        Border rule = new Border { Height = 1, Width = 60, Margin = new Thickness(0, 3, 0, 5), HorizontalAlignment = HorizontalAlignment.Center };
        rule.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Border");
        return rule;
    }

    /// <summary>A rail button with an icon over its label.</summary>
    private UIElement RailButton(string label, string icon, Action click, string tip)
    {
        StackPanel content = new StackPanel();
        FrameworkElement glyph = CzIcons.Create(icon, 22);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(glyph);
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });
        Button button = new Button
        {
            Content = content,
            Width = 72,
            Height = 54,
            ToolTip = tip,
            Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0)
        };
        button.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
        // The click handler only runs the action it was given, passing no sender or event
        // arguments.
        button.Click += (s, e) => click();
        return button;
    }
}
