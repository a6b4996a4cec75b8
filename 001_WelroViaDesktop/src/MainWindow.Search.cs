/*
 * Builds and drives the search popup: the typed text becomes tool rows grouped under headers,
 * followed by one place row that calls Search with the text. Each row is registered in _found in
 * display order, and _foundIndex marks the highlighted row. Mouse hover, Highlight and RunFound
 * all address rows by their position in _found. The file also selects all plants of a species,
 * opens help, toggles focus mode, and runs a scripted layout self-test that writes screenshots and
 * text reports into a folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// True only when the text splits on commas, semicolons or spaces into exactly two pieces
        /// that each parse as invariant-culture numbers. For example, "36.8, 10.2" gives two pieces
        /// and returns true, while "36,8 10,2" gives four pieces and returns false. Null is treated
        /// as empty, which gives zero pieces and returns false.
        /// </summary>
        static bool LooksLikeCoordinates(string text)
        {
            // RemoveEmptyEntries lets mixed separators such as "36.8 , 10.2" still yield just two
            // pieces.
            string[] parts = (text ?? string.Empty).Split(new[] { ',', ';', ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2 && parts.All(p =>
                double.TryParse(p, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _));
        }

        /// <summary>
        /// Rebuilds the whole popup on every call. _found is cleared first because FoundRow uses
        /// _found.Count as each new row's index. Text that trims to nothing closes the popup and
        /// leaves no rows.
        /// </summary>
        void ShowFound()
        {
            _found.Clear();
            _foundIndex = 0;
            var typed = (_search.Text ?? string.Empty).Trim();
            if (typed.Length == 0)
            {
                _searchResults.IsOpen = false;
                return;
            }
            var index = ToolIndex();
            // Coordinate-like text skips the tool search entirely; otherwise at most 10 tool
            // entries come back, and Tr.T is passed in for matching.
            var tools = LooksLikeCoordinates(typed)
                ? new List<ToolEntry>()
                : ToolSearch.Find(index.Select(x => x.Item1), typed, Tr.T, 10);
            var stack = new StackPanel { Width = 480, Margin = new Thickness(6) };
            string lastGroup = null;
            foreach (var entry in tools)
            {
                // A header is added whenever the group differs from the previous entry, so a group
                // gets a single header only when its entries come back next to each other.
                if (entry.Group != lastGroup)
                {
                    lastGroup = entry.Group;
                    stack.Children.Add(FoundHeader(entry.Group));
                }
                // Looks up the action by reference identity against the index tuples. First throws
                // if the entry is not one of the objects handed to ToolSearch.Find.
                var action = index.First(x => ReferenceEquals(x.Item1, entry)).Item2;
                // Splits the breadcrumb on '›', trims and translates each segment, and rejoins
                // them, so "Analyze›Wind" becomes "Analyze › Wind" in the current language.
                var where = string.Join(" › ", (entry.Where ?? string.Empty).Split('›')
                    .Select(w => Tr.T(w.Trim())));
                stack.Children.Add(FoundRow(Tr.T(entry.Title),
                    Tr.T(entry.Detail) + " · " + where, action));
            }
            // The place row is always added after any tool rows, so even a query with no tool
            // matches leaves one runnable row. keepText keeps the query in the box after it runs.
            stack.Children.Add(FoundHeader("Places"));
            string asked = typed;
            stack.Children.Add(LooksLikeCoordinates(typed)
                ? FoundRow(Tr.F("Go to {0}", asked),
                    Tr.T("Coordinates: latitude, longitude"), () => Search(asked), keepText: true)
                : FoundRow(Tr.F("Find the place \"{0}\" on the map", asked),
                    Tr.T("Search by OpenStreetMap Nominatim"), () => Search(asked), keepText: true));
            var hint = ShellUi.Text(Tr.T("↑↓ choose · Enter open · Esc close"), 11,
                color: "CZ.Brush.InkMuted");
            hint.Margin = new Thickness(10, 6, 10, 2);
            stack.Children.Add(hint);
            Tr.SetSkip(stack, true);
            _searchResults.Child = new Border
            {
                Margin = new Thickness(0, 6, 12, 12),
                Child = ShellUi.Float(new ScrollViewer
                {
                    Content = stack,
                    MaxHeight = 560,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                })
            };
            _searchResults.IsOpen = true;
            // _foundIndex was reset to 0 above, so the first row (a tool, or else the place row)
            // starts highlighted.
            Highlight();
        }

        /// <summary>
        /// Translates first and then upper-cases with the current culture, so the casing follows
        /// the display language.
        /// </summary>
        static UIElement FoundHeader(string text)
        {
            var label = ShellUi.Text(Tr.T(text).ToUpper(CultureInfo.CurrentCulture), 11,
                FontWeights.SemiBold, "CZ.Brush.InkMuted");
            label.Margin = new Thickness(10, 8, 10, 4);
            return label;
        }

        /// <summary>
        /// Must be called in display order right after _found is cleared: the row's position in
        /// _found becomes its index for hover, click and keyboard selection.
        /// </summary>
        Border FoundRow(string title, string detail, Action run, bool keepText = false)
        {
            var stack = new StackPanel();
            stack.Children.Add(ShellUi.Text(title, 14, FontWeights.SemiBold, "CZ.Brush.Ink"));
            stack.Children.Add(ShellUi.Text(detail, 12, color: "CZ.Brush.InkMuted", wrap: true));
            var row = new Border
            {
                Child = stack,
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent
            };
            // Captured before the Add below, so it equals the row's position in _found once added.
            int index = _found.Count;
            row.MouseEnter += (_, _) => { _foundIndex = index; Highlight(); };
            row.MouseLeftButtonUp += (_, _) => RunFound(index);
            // The tuple stores the row, its action and whether the search text survives the run.
            _found.Add((row, run, keepText));
            return row;
        }

        /// <summary>
        /// The selected row gets the brush by resource reference, so it follows later changes to
        /// that resource; every other row is reset to transparent. The bounds check covers an empty
        /// list, where _foundIndex is 0 and the count is 0.
        /// </summary>
        void Highlight()
        {
            for (int i = 0; i < _found.Count; i++)
            {
                if (i == _foundIndex)
                {
                    _found[i].Row.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy50");
                }
                else
                {
                    _found[i].Row.Background = Brushes.Transparent;
                }
            }
            if (_foundIndex < _found.Count)
            {
                _found[_foundIndex].Row.BringIntoView();
            }
        }

        /// <summary>
        /// Out-of-range indices do nothing.
        /// </summary>
        void RunFound(int i)
        {
            if (i < 0 || i >= _found.Count)
            {
                return;
            }
            // The action and keep flag are read before _found is cleared below, which would
            // otherwise remove them.
            var run = _found[i].Run;
            var keepText = _found[i].Keep;
            _searchResults.IsOpen = false;
            _found.Clear();
            if (!keepText)
            {
                _search.Text = string.Empty;
            }
            Keyboard.ClearFocus();
            // Queued at Background priority, so the action runs after the popup has closed and
            // focus has been cleared.
            Dispatcher.BeginInvoke(run, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Collects the ids of every plant with this species; if there are none, nothing changes.
        /// Otherwise it leaves the 3D view, selects those plants and passes the ids to the map
        /// script as a JSON array. For example, ids p1 and p2 produce cz.focus(["p1","p2"]).
        /// </summary>
        void SelectSpecies(string speciesId)
        {
            var ids = _state.Project.Plants
                .Where(x => x.SpeciesId == speciesId)
                .Select(x => x.Id)
                .ToList();
            if (ids.Count == 0)
            {
                return;
            }
            if (_show3D)
            {
                Show3D(false);
            }
            Select(ids);
            Script("cz.focus(" + JsonSerializer.Serialize(ids) + ")");
        }

        void ShowHelp()
        {
            // Opens the help topic "check." plus the sheet key when one is set, otherwise "main".
            HelpPanel.Show(this, _sheetKey != null ? "check." + _sheetKey : "main");
        }

        /// <summary>
        /// Copies the native rectangle's edges into the out values. The returned flag is the native
        /// call's result, and the out values are assigned even when it is false.
        /// </summary>
        static bool SelfTestWindowRect(IntPtr hwnd, out int l, out int t, out int r, out int b)
        {
            bool ok = GetWindowRectNative(hwnd, out SelfTestRect rect);
            l = rect.Left;
            t = rect.Top;
            r = rect.Right;
            b = rect.Bottom;
            return ok;
        }

        /// <summary>
        /// Walks the UI through a fixed script and writes PNG and text reports into the folder. The
        /// fixed delays give layout and rendering time to settle before each capture. It indexes
        /// Plants[0] and Zones[0], so the project needs at least one of each. It ends by replacing
        /// the project's wind climate with a test wind.
        /// </summary>
        public async Task SelfTestLayout(string folder)
        {
            await Task.Delay(2500);
            // Uses an English, an Arabic and a French query plus a place name, capturing the
            // results popup after each.
            foreach (var typed in new[] { ("salt", "find-salt"), ("ملوحة", "find-ar"),
                ("taille", "find-fr"), ("Sfax", "find-place") })
            {
                _search.Text = typed.Item1;
                await Task.Delay(400);
                await SelfTestCapture(Path.Combine(folder, "layout-" + typed.Item2 + ".png"), popup: _searchResults);
            }
            _search.Text = string.Empty;
            SelfTestToolMenu(true);
            await Task.Delay(400);
            await SelfTestCapture(Path.Combine(folder, "layout-tools.png"));
            ProjectPanel.PlantsOpen = true;
            SelectSpecies(_state.Project.Plants[0].SpeciesId);
            await Task.Delay(1500);
            await SelfTestCapture(Path.Combine(folder, "layout-plants-open.png"));
            ProjectPanel.PlantsOpen = false;
            _selection.Clear();
            RefreshPanels();
            // The tool menu is only rendered once it has been laid out with a non-zero width; it
            // is drawn at 96 DPI into a PNG.
            if (_toolMenu is { ActualWidth: > 0 })
            {
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)_toolMenu.ActualWidth,
                    (int)_toolMenu.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(_toolMenu);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(folder, "layout-tools-menu.png"));
                encoder.Save(stream);
            }
            SelfTestToolMenu(false);
            // "line-max" opens the "line" picker with the window maximized, and the window is
            // restored to normal afterwards.
            foreach (var pickerOpenName in new[] { "rows", "line", "line-max" })
            {
                string view = pickerOpenName;
                if (view == "line-max")
                {
                    WindowState = WindowState.Maximized;
                    await Task.Delay(800);
                }
                OpenSpeciesPicker(view == "line-max" ? "line" : view);
                await Task.Delay(700);
                if (_speciesPicker.Child is FrameworkElement card)
                {
                    SelfTest.RenderElement(card, Path.Combine(folder, "layout-picker-" + view + ".png"));
                }
                if (_speciesPicker.Child is FrameworkElement measured)
                {
                    var source = PresentationSource.FromVisual(measured);
                    if (source?.CompositionTarget != null)
                    {
                        // The screen point is in device pixels; TransformFromDevice turns it into
                        // DIPs so it can be compared with WorkArea and Top. Placeholders 7 and 8
                        // hold the pair returned by StartOnScreen.
                        var transform = source.CompositionTarget.TransformFromDevice;
                        var screenTop = transform.Transform(measured.PointToScreen(new Point(0, 0))).Y;
                        File.AppendAllText(Path.Combine(folder, "layout-picker.txt"),
                            string.Format(CultureInfo.InvariantCulture,
                                "{0}: panel top {1:0} bottom {2:0}, Start {7:0}-{8:0}, work area bottom {3:0}, window {4} top {5:0} height {6:0}" + Environment.NewLine,
                                view, screenTop, screenTop + measured.ActualHeight,
                                SystemParameters.WorkArea.Bottom, WindowState,
                                Top, ActualHeight, _speciesPicker.StartOnScreen().Item1,
                                _speciesPicker.StartOnScreen().Item2));
                        if (source is System.Windows.Interop.HwndSource hwndSource
                            && SelfTestWindowRect(hwndSource.Handle, out int wl, out int wt, out int wr, out int wb))
                        {
                            // M22 is the vertical DIP-to-pixel scale. At 150% scaling it is 1.5,
                            // so a 400 DIP card should span about 600 device pixels in the native
                            // rectangle.
                            File.AppendAllText(Path.Combine(folder, "layout-picker.txt"),
                                string.Format(CultureInfo.InvariantCulture,
                                    "   popup window {0}x{1} at y {2}..{3} (device px); card {4:0} DIP tall; scale {5}" + Environment.NewLine,
                                    wr - wl, wb - wt, wt, wb, measured.ActualHeight,
                                    source.CompositionTarget.TransformToDevice.M22));
                        }
                    }
                }
                _speciesPicker.IsOpen = false;
                if (view == "line-max")
                {
                    WindowState = WindowState.Normal;
                    await Task.Delay(500);
                }
            }
            // ShowActivated false keeps focus on the main window. The soil list is taken to be the
            // first combo box with exactly 8 items, and "no list" is written when none matches.
            var zd = new ZoneDialog(_state.Project.Zones[0]) { Owner = this, ShowActivated = false };
            zd.Show();
            await Task.Delay(700);
            var soilBox = ComboBoxesIn(zd)
                .FirstOrDefault(c => c.Items.Count == 8);
            System.IO.File.WriteAllText(Path.Combine(folder, "layout-zone-soils.txt"),
                soilBox == null ? "no list"
                    : string.Join(" | ", soilBox.Items.Cast<ComboBoxItem>().Select(i => i.Content)));
            SelfTest.RenderElement((FrameworkElement)zd.Content, Path.Combine(folder, "layout-zone.png"));
            zd.Close();
            SelfTestAnalyzeMenu(true);
            await Task.Delay(400);
            await SelfTestCapture(Path.Combine(folder, "layout-check.png"), analyze: true);
            SelfTestAnalyzeMenu(false);
            await SelfTestUses(folder);
            // AI-found species: compare dialog with an answer.
            var example = _state.Library.Species.Values
                .OrderByDescending(x => JsonSerializer.Serialize(x).Length).First();
            // The template is filled with mixed values: plain names, text where a year count would
            // be a number, a 400 m trunk height, an extra favourite_colour key and a _sources
            // citation. This lets the compare dialog show each kind of row status.
            var answer = System.Text.Json.Nodes.JsonNode.Parse(
                AiSpeciesAnswer.Template(example))!.AsObject();
            answer["common_name"] = "Pistachio";
            answer["scientific_name"] = "Pistacia vera";
            answer["maturity_years"] = 12;
            answer["lifespan_years"] = "a long time";
            answer["trunk"]!["height_at_maturity_m"] = 400;
            answer["favourite_colour"] = "green";
            answer["_sources"] = new System.Text.Json.Nodes.JsonObject
            {
                ["maturity_years"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["url"] = "https://example.org/pistachio",
                    ["cited_text"] = "bears at 10-12 years",
                    ["confidence"] = "medium"
                }
            };
            var found = new AiSpeciesWindow(_state.Library, example, _ => { })
            {
                Owner = this,
                AnswerText = "Here it is:\n```json\n" + answer.ToJsonString() + "\n```"
            };
            found.Show();
            found.CheckAnswer(example);
            await Task.Delay(800);
            SelfTest.RenderElement((FrameworkElement)found.Content, Path.Combine(folder, "layout-ai-species.png"));
            // Only rows with Include set to false are written, one "path | status" line each.
            File.WriteAllLines(Path.Combine(folder, "layout-ai-species.txt"),
                found.FieldRows.Cast<ResearchSpeciesWindow.FieldRow>().Where(r => !r.Include).Select(r => r.Path + " | " + r.Status));
            found.Close();
            // Spreadsheet of nursery varieties → editor fills.
            var csv = Path.Combine(folder, "nursery.csv");
            // Writes a semicolon-separated sheet whose header mixes readable column names with
            // dotted field paths. The second row has empty dormant months and a 400 m trunk
            // height.
            File.WriteAllLines(csv, new[]
            {
                "Scientific name;Common name;Maturity (years);trunk.height_at_maturity_m;dormant_months;Pot colour",
                "Pistacia vera;Pistachio;12;8;11,12,1,2;red",
                "Ceratonia siliqua;Carob;9;400;;blue"
            });
            var importWindow = new SpeciesTableImportWindow(this, _state.Library, example, csv);
            importWindow.Show();
            await Task.Delay(600);
            SelfTest.RenderElement((FrameworkElement)importWindow.Content, Path.Combine(folder, "layout-species-table.png"));
            importWindow.Close();
            HelpPanel.SelfTestRender(this, "check.salinity", folder);
            await SelfTestLayoutAreas(folder);
            // Each month's direction is m / 3 * 90.0 with integer division, so months 0–2 get 0°,
            // 3–5 get 90°, 6–8 get 180° and 9–11 get 270°.
            var testWind = WindClimateBuilder.FromSimple(0, 5, 15, "Test wind");
            for (int m = 0; m < 12; m++)
            {
                var typed = WindClimateBuilder.FromSimple(m / 3 * 90.0, 5, 15, "Typed wind rose");
                testWind.MonthlyFrequency[m] = typed.SectorFrequency.ToArray();
                testWind.MonthlyDayFrequency[m] = typed.SectorFrequency.ToArray();
            }
            _state.Project.WindClimate = testWind;
            await Show3D(true);
            await Task.Delay(6000);
            var tilt = new List<string>();
            // The four months 1, 4, 7 and 10 fall into different three-month blocks, so each
            // capture should show a different wind direction.
            foreach (int month in new[] { 1, 4, 7, 10 })
            {
                _yearBar.Set(_state.Project.CurrentAnalysisYearOffset, month);
                _host.SetAnalysisYear(_state.Project.CurrentAnalysisYearOffset, month, _ => { }, _ => { });
                Push3DMonth(month);
                await Task.Delay(7000);
                // ExecuteScriptAsync returns the script result as JSON, so each report line holds
                // a quoted string.
                tilt.Add(month + ": " +
                    await _web3d.CoreWebView2.ExecuteScriptAsync(
                        "document.getElementById('roDay').textContent + ' | ' + document.getElementById('roWind').textContent + ' | ' + document.getElementById('windInfo').textContent"));
            }
            File.WriteAllLines(Path.Combine(folder, "layout-3d-month.txt"), tilt);
        }

        /// <summary>
        /// Entering focus mode records whether the project panel was already collapsed, collapses
        /// the panels and swaps the year bar for the pill. The hint toast appears only the first
        /// time. Leaving restores the recorded panel state.
        /// </summary>
        void ToggleFocus()
        {
            _focusMode = !_focusMode;
            if (_focusMode)
            {
                _focusWasCollapsed = _projectPanel.IsCollapsed;
                _projectPanel.SetCollapsed(true);
                _layers.SetExpanded(false);
                _yearBar.Visibility = Visibility.Collapsed;
                // YearPill() is called only when entering focus mode; the other branches touch
                // _yearPill only if it already exists.
                YearPill().Visibility = Visibility.Visible;
                UpdateYearPill();
                if (!_focusHinted)
                {
                    _focusHinted = true;
                    CzToast.Show("Focus mode: press Tab to bring the panels back", CzToastKind.Info, null, null);
                }
            }
            else
            {
                _projectPanel.SetCollapsed(_focusWasCollapsed);
                _layers.SetExpanded(true);
                _yearBar.Visibility = Visibility.Visible;
                if (_yearPill is not null)
                {
                    _yearPill.Visibility = Visibility.Collapsed;
                }
            }
            // Overlays are repositioned after the panel and bar visibility changes above.
            PlaceOverlays();
            if (_yearPill is not null)
            {
                // Keeps the pill's left edge aligned with the year bar's left margin.
                _yearPill.Margin = new Thickness(_yearBar.Margin.Left, 0, 0, 0);
            }
        }
    }
}
