/*
 * Handles the map's tools and its plant-colouring layers: it builds the floating tool column and
 * zoom pill, turns tool choices into drawing, picking or measuring modes, and docks result sheets
 * beside the map. Choosing a tool goes through a licence check and `SetMode` or a pick callback,
 * and `SyncTools` keeps one toggle highlighted for whatever mode or pick is active. Layers are
 * computed at background dispatcher priority and tagged with a stamp made from the project
 * snapshot, year and month. `LayerAfterChange` compares that stamp after edits and either
 * recomputes quick layers after a 400 ms pause or marks slow layers stale. The setup rail and
 * next-step card both read the same five completion checks in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop
{
    public sealed partial class MainWindow : Window, Shell.IPlantEditor
    {
        /// <summary>
        /// Shows the draw bar with a live point count; the bar appears only in an outlining mode
        /// once at least one point is down, and Finish is enabled only when `count` reaches `min`.
        /// </summary>
        private void ShowDraft(int count, int min, bool tooFew)
        {
            var drawing = _mode is "zone" or "rows" or "line" or "area" or "outline" or "field"
                                or "structure" or "crop" or "animal" or "fence";
            _drawBar.Visibility = drawing && count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _drawCount.Text = count == 1 ? "1 point" : $"{count} points";
            _drawFinish.IsEnabled = count >= min;
            // Any `min` other than 2 gets the three-corner message, so callers pass 2 for lines
            // and 3 for polygons.
            if (tooFew) _status.Text = min == 2
                ? "Click at least two points."
                : "Click at least three corners.";
        }

        /// <summary>
        /// Shows a results sheet docked over the right side of the map in place of the layers panel
        /// and zoom pill. This method always returns true, whether or not the sheet carries a map
        /// layer.
        /// </summary>
        private bool DockSheet(CzResultsSheet sheet)
        {
            _sheet?.CloseSheet();                  // opening another sheet replaces this one
            _sheet = sheet;
            // Remembers which tracked analysis opened the sheet, so the key is cleared together
            // with the sheet.
            _sheetKey = _tracking;
            var hosted = Shell.ShellUi.Float(sheet.TakeContent(), new Thickness(0), 18);
            _sheetHost.Children.Clear();
            _sheetHost.Children.Add(hosted);
            _sheetHost.Visibility = Visibility.Visible;
            _layers.Visibility = Visibility.Collapsed;
            _zoomPill.Visibility = Visibility.Collapsed;
            // The wide right margin keeps the year bar clear of the docked sheet; the close
            // handler restores it through `PlaceOverlays`.
            _yearBar.Margin = new Thickness(_yearBar.Margin.Left, 0, 784, 0);
            sheet.DockClosed += () =>
            {
                // A sheet that has already been replaced by a newer one must not tear down the
                // newer sheet's host when it closes.
                if (!ReferenceEquals(_sheet, sheet)) return;
                _sheet = null;
                _sheetKey = null;
                _sheetHost.Children.Clear();
                _sheetHost.Visibility = Visibility.Collapsed;
                _layers.Visibility = Visibility.Visible;
                _zoomPill.Visibility = Visibility.Visible;
                PlaceOverlays();
            };
            if (sheet.MapLayer == null) return true;
            sheet.ShowOnMapChip();
            // Water results come as values per tree rather than a named layer, so they are turned
            // into a layer result directly, stamped, and pushed to the map and the 3D scene
            // without going through `ApplyLayer`.
            if (sheet is WaterAnalysisResultsWindow water)
            {
                _layerResult = PlantLayers.FromValues("water", "Water this week, litres per tree",
                    water.MapValues.Select(kv => (kv.Key, kv.Value)), "L", _state.Project.CurrentAnalysisYearOffset);
                _layerStamp = LayerStamp();
                _layers.SetActive("water");
                PushMap(false);
                Push3DColors();
            }
            else ApplyLayer(sheet.MapLayer, true);
            return true;
        }

        /// <summary>
        /// Self-test that opens a water results sheet for the current analysis year, frames the
        /// map, captures a screenshot into `folder`, then closes the sheet and returns to the
        /// species layer.
        /// </summary>
        public async Task SelfTestDockWater(string folder)
        {
            PrepareScene();
            var projectAD = _state.Project.CurrentAnalysisYearOffset;
            var week = WaterAnalysisService.AnalyzeWeek(projectAD, 28, 0.75);
            var sheet = new WaterAnalysisResultsWindow(projectAD, 28, 0.75, week, null);
            Show(sheet);
            Script("cz.fit({ r: 800 })");
            // Gives the map and sheet time to render before the capture; the shorter wait
            // afterwards gives the species recolouring time to land.
            await Task.Delay(2500);
            await SelfTestCapture(System.IO.Path.Combine(folder, "app-water-docked.png"), false, null);
            sheet.CloseSheet();
            ApplyLayer("species", true); await Task.Delay(500);
        }

        // Overlays sit to the right of the map, clear of the side panel. The 3D menu is slimmer.
        private void PlaceOverlays()
        {
            // The left inset is the width of whatever sits on the left-hand edge: the panel when the map is showing, the
            // slim 3D menu when the 3D scene is showing, where the panel is hidden.
            double left = _show3D ? 420 : _projectPanel.Width + 12;
            // The layers list may use the host's height minus the space taken by the other chrome,
            // but never less than 160. For example, a 600-pixel host in 2D gives 450, and a
            // 250-pixel host gives 160 rather than 100.
            if (_layers?.Parent is FrameworkElement host && host.ActualHeight > 0)
                _layers.MaxHeight = Math.Max(160, host.ActualHeight - (_show3D ? 162 : 150));
            _toolsPill.Margin = new Thickness(left, 0, 0, 0);
            _yearBar.Margin = new Thickness(left, 0, _show3D ? 324 : 64, 0);
            // Before the first layout pass the year bar's `ActualHeight` is 0, so `MinHeight`
            // stands in to keep the hint chip above it.
            _hintChip.Margin = new Thickness(left, 0, 64, Math.Max(_yearBar.MinHeight, _yearBar.ActualHeight) + 12);
        }

        /// <summary>
        /// Builds the vertical tool column. A group with sub-tools gets a small corner triangle and
        /// opens a menu, while a single tool selects itself directly.
        /// </summary>
        private Grid BuildTools()
        {
            var column = new StackPanel { Margin = new Thickness(6) };
            foreach (var g in ToolGroups)
            {
                // A divider is placed just above the select group to set it apart from the tools
                // listed before it.
                if (g.Key == "select")
                {
                    var divider = new Border { Height = 1, Margin = new Thickness(6, 4, 6, 4) };
                    divider.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Border");
                    column.Children.Add(divider);
                }
                // The click handlers below capture `g2`, so each button acts on its own group.
                var g2 = g;
                var glyph = new Grid();
                glyph.Children.Add(CzIcons.Create(g.Icon, 20));
                if (g.Item4 != null)
                {
                    var cue = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M0,5 L5,5 L5,0 Z"), Width = 5, Height = 5,
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, -6, -6)
                    };
                    cue.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CZ.Brush.InkMuted");
                    glyph.Children.Add(cue);
                }
                var b = new System.Windows.Controls.Primitives.ToggleButton() { Content = glyph, ToolTip = g.Tip,
                    Margin = new Thickness(0, 1, 0, 1) };
                b.SetResourceReference(StyleProperty, "CZ.Tool");
                if (g.Item4 == null) { _tools[g.Key] = b; b.Click += (s, e) => ChooseTool(g2.Key); }
                else
                {
                    // Every sub-tool key maps to the shared group button, so `SyncTools` can
                    // highlight the group whichever of its options is active.
                    foreach (var t in g.Item4) _tools[t.Key] = b;
                    b.Click += (s, e) => ToolGroupMenu(b, g2.Item4);
                }
                column.Children.Add(b);
            }
            var scroll = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var pill = Shell.ShellUi.Float(scroll, default, 16);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            pill.VerticalAlignment = VerticalAlignment.Top;
            return pill;
        }

        /// <summary>Clicking a tool group opens its options beside the button.</summary>
        private void ToolGroupMenu(System.Windows.Controls.Primitives.ToggleButton button,
                                   (string Key, string Icon, string Label, string Shortcut)[] tools)
        {
            // Builds the group's menu fresh on each click and places it to the right of the
            // button.
            var menu = new ContextMenu
            {
                PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Right
            };
            // Options hidden by `Shows` for their `tool.` key are left out of the menu.
            foreach (var t in tools.Where(x => Shows("tool." + x.Key)))
            {
                var key = t.Key;
                var item = new MenuItem
                {
                    Header = t.Label, InputGestureText = t.Shortcut,
                    Icon = CzIcons.Create(t.Icon, 18)
                };
                // The CAD entry runs an import instead of entering a mode.
                item.Click += (s, e) => { if (key == "cad") ImportCad(); else ChooseTool(key); };
                menu.Items.Add(item);
            }
            // Clicking a toggle flips its own checked state, so on close the highlight is reset to
            // match the real mode, including when the menu is dismissed without a choice.
            menu.Closed += (s, e) => SyncTools(_mode);
            // Kept so that `SelfTestToolMenu` can close the open menu.
            _toolMenu = menu;
            menu.IsOpen = true;
        }

        internal void SelfTestToolMenu(bool open)
        {
            // Opens the first group's menu anchored on the place button, or closes whichever menu
            // was last opened.
            if (open) ToolGroupMenu(_tools["place"], ToolGroups[0].Item4);
            else if (_toolMenu != null) _toolMenu.IsOpen = false;
        }

        private Grid BuildZoom()
        {
            var zoom = new StackPanel { Margin = new Thickness(4) };
            // Each button sends its JavaScript command straight to the map page.
            void zbtn(string icon, string tip, string js)
            {
                var b = new IconButton { Icon = icon, Tooltip = tip };
                b.Click += (s, e) => Script(js);
                zoom.Children.Add(b);
            }
            zbtn("plus", "Zoom in", "cz.zoom(1)");
            zbtn("minus", "Zoom out", "cz.zoom(-1)");
            zbtn("locate", "Show the whole project", "cz.fit()");
            var pill = Shell.ShellUi.Float(zoom, default, 14);
            pill.HorizontalAlignment = HorizontalAlignment.Right;
            pill.VerticalAlignment = VerticalAlignment.Bottom;
            return pill;
        }

        /// <summary>The chrome that belongs to the desk. While the 3D scene is up, the desk's panel, tools and zoom
        /// are hidden rather than floating over it.</summary>
        private void ApplyViewMode(bool view3D)
        {
            // In 3D the panel, tool column and zoom pill are collapsed, and the layers panel moves
            // down 150 to sit below the 3D menu.
            var hidden = view3D ? Visibility.Collapsed : Visibility.Visible;
            foreach (UIElement n in new UIElement[] { _projectPanel, _toolsPill, _zoomPill })
                n.Visibility = hidden;
            _layers.Margin = new Thickness(0, view3D ? 150 : 0, 0, 0);
            // This runs after the visibility change because `PlaceOverlays` reads `_show3D` and
            // the panel width to set the insets.
            PlaceOverlays();
            _viewSwitchHost.Visibility = Visibility.Collapsed;
            _viewSwitch.SelectedIndex = view3D ? 1 : 0;
            // The button names the view it switches to, not the one now showing.
            _view3DButton.Content = BarContent(view3D ? "map" : "cube", view3D ? "2D map" : "3D view");
        }

        private void ShowHint(string text)
        {
            // Returns early if the chrome has not been built yet.
            if (_hintChip == null) return;
            _hintText.Text = text;
            _hintChip.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            // The timer is restarted for each new hint, but it does not run for the current mode's
            // own hint.
            _hintTimer.Stop();
            if (text != _modeHint) _hintTimer.Start();
        }

        private void ChooseTool(string key)
        {
            // The licence is checked on drawing a planting or finding the trees. Select, pan and measure stay
            // available without one, so the desk can be looked at and moved around without being bought.
            if (key != "select" && key != "pan" && key != "measure" && !LicenceAllows()) { SetMode("select"); return; }
            switch (key)
            {
                case "pan":     SetMode("pan"); break;
                case "place":
                    SetMode("place", "Click the map to place trees. Esc to stop.");
                    OpenSpeciesPicker("place"); break;
                case "rows": SetMode("rows", "Click the corners of the area to plant, then Finish. Esc to cancel."); OpenSpeciesPicker("rows"); break;
                case "line":
                    // Without an origin, line and detect only enter their plain line or area
                    // modes; picking and detection both need map coordinates measured from the
                    // origin.
                    if (!HasOrigin) { SetMode("line"); break; }
                    PickLine("Click the points of the line, then Finish. Esc to cancel.", PlantLine);
                    // `_pickTool` records that the line pick belongs to the line tool, so
                    // `SyncTools` highlights it rather than another tool that shares the line
                    // mode.
                    _pickTool = "line"; SyncTools("line"); OpenSpeciesPicker("line");
                    break;
                case "detect":
                    if (!HasOrigin) { SetMode("area"); break; }
                    DetectMenu();
                    break;
                case "field": SetMode("field", "Click the corners of the field, then Finish. Esc to cancel."); OpenSpeciesPicker("field"); break;
                case "structure":  StructureMenu(); break;
                case "crop":       ChooseCropTool(); break;
                case "animal":     ChooseAnimalTool(); break;
                case "zone":    SetMode("zone", "Click the corners of the zone, then Finish. Esc to cancel."); break;
                case "origin":  SetMode("origin", "Click the site's origin (0, 0) on the map: plant positions are measured from it. Esc to cancel."); break;
                case "measure": MeasureMenu(); break;
                default:        SetMode("select"); break;
            }
        }

        /// <summary>The measuring tool has two modes: distance and area.</summary>
        private void MeasureMenu()
        {
            var menu = new ContextMenu { PlacementTarget = _tools["measure"], Placement = System.Windows.Controls.Primitives.PlacementMode.Right };
            foreach (var (area, label) in new[] { (false, "Distance"), (true, "Area") })
            {
                var item = new MenuItem
                {
                    Header = label
                };
                item.Click += (s, e) => Measure(area);
                menu.Items.Add(item);
            }
            // If a measurement has started, `_pickTool` is already "measure" and the highlight
            // stays; otherwise it returns to the current mode.
            menu.Closed += (s, e) => { if (_pickTool != "measure") SyncTools(_mode); };
            menu.IsOpen = true;
            // Lights the measure button while its menu is open.
            SyncTools("measure");
        }

        private void Measure(bool area)
        {
            // Clears any earlier measurement on the map before a new pick starts.
            Script("cz.measure(true)");                      // clear the last one first
            var onDone = new System.Action<List<PointXY>>(pts =>
            {
                Script("cz.measure(true)");                  // a second finish must not add a second line
                // Too few points means no result: fewer than 3 for an area, fewer than 2 for a
                // distance.
                if (pts == null || pts.Count < (area ? 3 : 2)) return;
                // Sums the straight segments between consecutive points in metres. For example,
                // (0,0), (3,4), (3,10) gives 5 + 6 = 11, reported as "Distance: 11.0 m in 2
                // segments".
                double distance = Enumerable.Range(1, pts.Count - 1)
                    .Sum(i => Math.Sqrt(Math.Pow(pts[i].X - pts[i - 1].X, 2) + Math.Pow(pts[i].Y - pts[i - 1].Y, 2)));
                string result;
                if (area)
                {
                    // The perimeter of an area adds the closing edge from the last point back to
                    // the first. A 100 m square gives 300 + 100 = 400 m, with an area of 10,000
                    // m², which reaches the hectare threshold and shows as 1.00 ha.
                    distance += Math.Sqrt(Math.Pow(pts[0].X - pts[^1].X, 2) + Math.Pow(pts[0].Y - pts[^1].Y, 2));
                    double square = PolygonGeometry.AbsoluteArea(pts);
                    result = square >= 10000
                        ? $"Area: {square / 10000:0.00} ha ({square:#,##0} m²), perimeter {distance:#,##0.0} m"
                        : $"Area: {square:#,##0} m², perimeter {distance:#,##0.0} m";
                }
                else
                {
                    result = $"Distance: {distance:#,##0.0} m" + (pts.Count > 2 ? $" in {pts.Count - 1} segments" : "");
                }
                _status.Text = result;
                // A measurement must be copyable somewhere useful, so the number is offered again as text.
                CzToast.Show(result, CzToastKind.Info, "Copy", () =>
                {
                    // Clipboard failures are caught and ignored, so the toast's button does
                    // nothing in that case.
                    try { System.Windows.Clipboard.SetText(result); } catch (Exception) { }
                });
            });
            // Both picks hand their points to the same callback; only the prompt and the kind of
            // pick differ.
            if (area) PickArea("Click the corners of the area to measure, then Finish. Esc to cancel.", onDone);
            else PickLine("Click the points to measure, then Finish. Esc to cancel.", onDone);
            _pickTool = "measure"; SyncTools("measure");
        }

        /// <summary>Opens the common species panel over the map for the given mode
        /// (<see cref="Shell.SpeciesPicker"/>).</summary>
        private void OpenSpeciesPicker(string mode = "place")
        {
            // The picker is never opened without an origin.
            if (!HasOrigin) return;
            // The species choice passed on is the selected item's tag; it is null if nothing is
            // selected.
            string dbh = (_species.SelectedItem as ComboBoxItem)?.Tag as string;
            // If the age box does not parse as an invariant number, the age passed on is 0.
            double.TryParse(_age.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double age);
            _speciesPicker.Reviewing = false;
            _speciesPicker.Show(_toolsPill, _state.Library, dbh, age, mode, null);
        }

        /// <summary>One highlight for the whole tool column, whichever option pressed last picked the tool.</summary>
        private void SyncTools(string mode)
        {
            // Line and area modes are shared by several tools, so the tool that started the pick
            // decides which button lights up.
            var pressed = mode is "line" or "area" ? _pickTool : mode;
            // A null key becomes an empty lookup that finds nothing, which leaves every button
            // unchecked.
            _tools.TryGetValue(pressed ?? "", out var active);
            // `Distinct` is used because a group button is stored under each of its sub-tool keys.
            foreach (var t in _tools.Values.Distinct()) t.IsChecked = t == active;
            Script("cz.draftColor('" + DraftColor(mode) + "')");
            // The rail is refreshed only once its steps have been built.
            if (_steps.Count > 0) UpdateRail();
        }

        /// <summary>The first step of the rail: search the site, then set its origin on the map.</summary>
        private void StepSite()
        {
            // Focuses the search box while also entering origin mode, so the user can find the
            // place and then click it.
            _search.Focus();
            ChooseTool("origin");
            if (!HasOrigin) _status.Text = "Search the site (or paste coordinates), then click its origin on the map.";
        }

        /// <summary>
        /// Redraws the five-step rail. Each step's chip shows a tick when that step is done, and
        /// the first unfinished step is pressed.
        /// </summary>
        private void UpdateRail()
        {
            ApplyUses();
            var project = _state.Project;
            var done = new Dictionary<string, bool>
            {
                ["site"] = HasOrigin,
                ["climate"] = project.ClimateDataset?.Monthly?.Count >= 12,
                ["plant"] = project.Plants.Count > 0,
                ["analyze"] = _ran.Count > 0,
                ["report"] = _reportMade
            };
            // When every step is done, `current` is null and no step button stays pressed.
            string current = new[] { "site", "climate", "plant", "analyze", "report" }.FirstOrDefault(k => !done[k]);
            foreach (var s in _steps)
            {
                var (button, chip, number) = s.Value;
                button.IsChecked = s.Key == current;
                if (button.Content is FrameworkElement glyph)
                {
                    // The pressed step gets white text on its highlighted face; the others follow
                    // the theme ink through a resource reference.
                    if (s.Key == current) System.Windows.Documents.TextElement.SetForeground(glyph, System.Windows.Media.Brushes.White);
                    else glyph.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CZ.Brush.Ink");
                }
                bool complete = done[s.Key];
                chip.SetResourceReference(Border.BackgroundProperty, complete ? "CZ.Brush.Canopy500" : "CZ.Brush.Surface");
                chip.SetResourceReference(Border.BorderBrushProperty, complete ? "CZ.Brush.Canopy500" : "CZ.Brush.Border");
                if (complete)
                {
                    var tick = CzIcons.Create("check", 11);
                    System.Windows.Documents.TextElement.SetForeground(chip, System.Windows.Media.Brushes.White);
                    tick.HorizontalAlignment = HorizontalAlignment.Center;
                    tick.VerticalAlignment = VerticalAlignment.Center;
                    chip.Child = tick;
                }
                else
                {
                    // An unfinished step shows its step number instead of a tick.
                    var label = new TextBlock { Text = number.ToString(CultureInfo.InvariantCulture), FontSize = 10, FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
                    chip.Child = label;
                }
            }
        }

        /// <summary>Names what to do next and carries a button for it.</summary>
        private Shell.NextStep CurrentNextStep()
        {
            // Walks the same checks as `UpdateRail`, in the same order, and returns the card for
            // the first one not yet met. When all are met it offers the full report, worded
            // differently once a report has been made.
            var project = _state.Project;
            if (!HasOrigin)
                return new Shell.NextStep { Title = "Find your site", Detail = "Search a place or paste coordinates, then click the site's origin on the map.",
                    Button = "Set the origin", Icon = "site", Run = StepSite };
            if (!(project.ClimateDataset?.Monthly?.Count >= 12))
                return new Shell.NextStep { Title = "Choose the climate data", Detail = "Ten years of weather for the site: every analysis reads it.", Button = "Open climate", Icon = "climate", Run = OpenClimate };
            if (project.Plants.Count == 0)
                return new Shell.NextStep { Title = "Plant your trees", Detail = "Pick a species, then place trees one by one, plant rows or a line - or find the trees already there in the satellite image (Find trees, below).", Button = "Choose what to plant", Icon = "plant", Run = () => ChooseTool("place") };
            if (_ran.Count == 0)
                return new Shell.NextStep { Title = "Run the checks", Detail = "Water, light, tolerance, wind and more: see what your trees need.", Button = "Open Check", Icon = "analyze", Run = ShowAnalysisPicker };
            return new Shell.NextStep { Title = _reportMade ? "Your report is ready" : "Make the full report", Detail = "Every analysis in one report, ready to print or send.", Button = _reportMade ? "Make it again" : "Full report", Icon = "report", Run = RunFullReport };
        }

        private Shell.AnalysisTile Tile(string key, string label, string icon, Action open)
        {
            // A run counts as done only if it happened and `StaleReason` finds nothing against it;
            // stale runs show their last run time as out of date.
            bool stale = StaleReason(key) != null;
            return new Shell.AnalysisTile
            {
                Label = label, Icon = icon, Open = TrackRun(key, open),
                Done = _ran.ContainsKey(key) && !stale, Stale = stale,
                Status = !_ran.TryGetValue(key, out var ran) ? "Not run yet"
                    : stale ? "Out of date · ran " + ran.ToString("HH:mm", CultureInfo.InvariantCulture)
                    : "Ran " + ran.ToString("HH:mm", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>Colours the plants by the given layer. A slow layer that is already shown is only marked stale
        /// unless the user asked for it.</summary>
        private void ApplyLayer(string key, bool asked)
        {
            // The layer is marked active on the panel before any checks, so the choice shows even
            // when it cannot be coloured yet.
            _layers.SetActive(key);
            // Every layer except species needs `Can3D`; otherwise the user is told to set the site
            // and place plants first.
            if (!Can3D && key != "species") { _status.Text = "Set the site and place some plants first."; return; }
            // A slow layer that is already shown and was not explicitly asked for is only flagged
            // stale, and its old colours stay.
            if (!PlantLayers.Quick.Contains(key) && !asked && _layerResult?.Layer == key)
            {
                _layerStale = true;                 // mark only: never recompute behind a scrolled panel
                ShowLegend();
                return;
            }
            // The busy flag and legend are updated first; the computation runs at background
            // priority, so these paint before the work starts.
            _layerBusy = true; ShowLegend();
            if (key != "species" && asked) _status.Text = $"Colouring the plants by {key}...";
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _host.PrepareScene();
                _layerResult = PlantLayers.Compute(key, _state, _host);
                _layerBusy = false; _layerStale = false;
                // A fresh computation clears the stale mark on every layer in the panel, not just
                // the active one.
                foreach (var l in Shell.LayersPanel.Layers) _layers.SetStale(l.Item1, false);   // just computed: live again
                // A status message is shown only when the user asked for the layer or the
                // computation reported a problem.
                if (key != "species" && (asked || _layerResult.Problem != null))
                    _status.Text = _layerResult.Problem
                        ?? $"Plants coloured by {_layerResult.Title.ToLowerInvariant()} ({YearChip()}).";
                _layerStamp = LayerStamp();
                PushMap(false);
                Push3DColors();
                RefreshPanels();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// `LayerAfterChange` compares this stamp with the one saved when the layer was drawn; a
        /// change to the plants, analysis year or month makes them differ.
        /// </summary>
        private string LayerStamp() =>
            Snapshot() + "|" + _state.Project.CurrentAnalysisYearOffset.ToString(CultureInfo.InvariantCulture)
                       + "|" + _state.Project.CurrentAnalysisMonth;

        private void LayerAfterChange()
        {
            // Any change makes the active layer stale: quick layers are brought up to date automatically, slow ones
            // are marked on the panel until refreshed there.
            if (_layerResult == null || _layerBusy) return;
            // If nothing the layer depends on has changed, there is nothing to do.
            if (_layerStamp != null && _layerStamp == LayerStamp()) return;   // nothing it depends on changed
            var key = _layerResult.Layer;
            if (PlantLayers.Quick.Contains(key))         // quick layers recompute as you go
            {
                if (_layerTimer == null)
                {
                    // The timer is created once and debounces edits: each change restarts the 400
                    // ms wait, so a burst of edits leads to a single recompute.
                    _layerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                    // At tick time the timer recomputes whatever layer is current then, falling
                    // back to species.
                    _layerTimer.Tick += (s, e) => { _layerTimer.Stop(); ApplyLayer(_layerResult?.Layer ?? "species", false); };
                }
                // The species layer does not restart the timer.
                if (key != "species") { _layerTimer.Stop(); _layerTimer.Start(); }
            }
            else
            {
                // Slow layers are not recomputed here; the stale flag waits until the user
                // refreshes the layer on the panel.
                _layerStale = true;      // shown on the card until asked, never behind the user's back
                _layers.SetStale(key, true);
            }
        }
    }
}
