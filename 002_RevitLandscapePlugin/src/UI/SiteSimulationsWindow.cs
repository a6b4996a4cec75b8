/*
 * Collects the site-simulation inputs (zones drawn as polygons, sight objects picked as points,
 * auto-tagged zones and an EPW weather path) into SceneState.Current.SimulationInputs. Every
 * change goes through Save, which applies it on the host's thread, saves the project and only then
 * refreshes the summary. Run turns the form into a SimOptions, runs SiteSimulationService on the
 * host and keeps the resulting SimRun in _run. The PNG, CSV, GIF and Apply actions work only from
 * that stored run, and Enable keeps them disabled until one exists. Host callbacks reach the
 * controls only through Dispatcher.Invoke.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Site-specific simulations (section 8): the maps of section 7 and a yield
    /// forecast, fed by ZONES the designer draws on the plan (the playground,
    /// the terrace, a shade line...) and SIGHT objects (a viewer or a camera cone
    /// with its range) - the site's own elements are received, not assumed.
    ///
    /// Every map can be saved as a PNG, a CSV or an animated GIF, and Apply
    /// runs the simulation's suggestion when it has one. The yield forecast
    /// opens its own window.
    /// </summary>
    public sealed class SiteSimulationsWindow : CzAnalysisResultsWindow
    {
        /// <summary>
        /// Summary line of the stored inputs, rewritten by RefreshInputs after every saved change.
        /// </summary>
        private readonly TextBlock _inputs;
        private readonly TextBlock _meta;
        /// <summary>
        /// Holds the run's result lines joined by newlines, in a monospaced font set below.
        /// </summary>
        private readonly TextBlock _resultText;
        private readonly ComboBox _zoneType;
        private readonly ComboBox _sim;
        private readonly TextBox _zoneName;
        private readonly TextBox _zoneHeight;
        private readonly TextBox _yearFrom;
        private readonly TextBox _yearTo;
        private readonly TextBox _yearStep;
        private readonly TextBox _months;
        private readonly TextBox _threshold;
        /// <summary>
        /// Manual heat-comfort hour; Options always sends these as Weather together with the
        /// HottestFromEpw flag.
        /// </summary>
        private readonly TextBox _ta;
        private readonly TextBox _rh;
        private readonly TextBox _wind;
        private readonly TextBox _month;
        private readonly TextBox _hour;
        private readonly CheckBox _hottest;
        /// <summary>
        /// These four need a finished run; Enable switches them together.
        /// </summary>
        private readonly Button _map;
        private readonly Button _csv;
        private readonly Button _animate;
        private readonly Button _apply;

        /// <summary>
        /// Latest simulation result, null until the first run completes; it is replaced only on the
        /// UI thread and read by every export and by Apply.
        /// </summary>
        private SimRun? _run;
        // Rooms / Areas / Floors cannot be read from a worker thread (the model is
        // owned by the Revit API): the host lists them on its thread and confirms
        // back on it, only with the additions still missing.
        private readonly Action<Action<List<SimZone>>, Action<Exception>>? _autoTag;

        /// <summary>
        /// A null autoTag means the host cannot list Rooms / Areas / Floors, so no auto-tag button
        /// is shown.
        /// </summary>
        public SiteSimulationsWindow(Action<Action<List<SimZone>>, Action<Exception>>? autoTag = null)
            : base("Site simulations", 200, 120, CzDialogSize.Large)
        {
            _autoTag = autoTag;

            _inputs = CzText.Body(string.Empty, true);
            var inputsStack = new StackPanel();
            inputsStack.Children.Add(_inputs);

            var inputZone = CzFormGrid.Create();
            _zoneType = new ComboBox();
            // Receptor types come first, then litter targets, then the single building entry; Tag
            // keeps the bare type string that DrawZone reads and compares with "building".
            foreach ((string type, string meaning) in SimulationInputs.ReceptorTypes.Select(t => (t, "receptor"))
                         .Concat(SimulationInputs.TargetTypes.Select(t => (t, "litter target")))
                         .Concat(new[] { ("building", "fire / shade") }))
            {
                _zoneType.Items.Add(new ComboBoxItem { Content = type + " (" + meaning + ")", Tag = type });
            }
            // The building entry is always present, so index 0 exists and DrawZone's cast of
            // SelectedItem never meets null.
            _zoneType.SelectedIndex = 0;
            CzFormGrid.AddControlRow(inputZone, "Zone type", _zoneType);
            _zoneName = CzFormGrid.AddTextRow(inputZone, "Name", string.Empty, null);
            // Only zones of type building keep this height; DrawZone stores 0 for every other
            // type.
            _zoneHeight = CzFormGrid.AddNumericRow(inputZone, "Building height", "m", "6", null);
            inputsStack.Children.Add(inputZone);

            var ways = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            ways.Children.Add(Button("Draw zone...", () => DrawZone()));
            ways.Children.Add(Button("Sight line...", () => DrawSight(SightKind.Line)));
            ways.Children.Add(Button("Camera cone...", () => DrawSight(SightKind.Cone)));
            ways.Children.Add(Button("Junction triangle...", () => DrawSight(SightKind.Triangle)));

            // The host lists the Rooms / Areas / Floors on its thread.
            if (_autoTag is not null)
            {
                ways.Children.Add(Button("Auto-tag Rooms / Areas / Floors", () => AutoTag()));
            }
            ways.Children.Add(Button("Weather file (EPW)...", () => PickEpw()));
            ways.Children.Add(Button("Clear inputs", () => ClearInputs()));
            inputsStack.Children.Add(ways);
            AddSection(CzGroup.Create("Inputs", inputsStack), 12);

            var grid = CzFormGrid.Create();
            _sim = new ComboBox();
            // One entry per SimKind value, with the enum in Tag so Run can cast it back.
            foreach (SimKind kind in Enum.GetValues(typeof(SimKind)))
            {
                _sim.Items.Add(new ComboBoxItem { Content = SiteSimulationService.Label(kind), Tag = kind });
            }
            _sim.SelectedIndex = 0;
            CzFormGrid.AddControlRow(grid, "Simulation", _sim);
            // The period opens with the shared allergy months: local months,
            // empty = no filter (the whole year).
            _months = CzFormGrid.AddTextRow(grid, "Months (allergy period, e.g. 3,4,5; empty = year)",
                string.Join(",", RevitLandscapePlugin.TestScene.SceneState.Current.SimulationInputs.AllergyMonths), null);
            _yearFrom = CzFormGrid.AddNumericRow(grid, "From year", "(0 = Timeline year)", "0", null);
            _yearTo = CzFormGrid.AddNumericRow(grid, "To year", string.Empty, "30", null);
            _yearStep = CzFormGrid.AddNumericRow(grid, "Every", "years", "1", null);
            _threshold = CzFormGrid.AddNumericRow(grid, "Frost at or below", "C", "0", null);
            _hottest = new CheckBox
            {
                Content = "Heat comfort: hottest afternoon of the EPW",
                IsChecked = true
            };
            CzFormGrid.AddControlRow(grid, string.Empty, _hottest);
            _ta = CzFormGrid.AddNumericRow(grid, "or air temperature", "C", "36", null);
            _rh = CzFormGrid.AddNumericRow(grid, "humidity", "%", "35", null);
            _wind = CzFormGrid.AddNumericRow(grid, "wind at 10 m", "m/s", "2", null);
            _month = CzFormGrid.AddNumericRow(grid, "month", "1-12", "7", null);
            _hour = CzFormGrid.AddNumericRow(grid, "hour", "h", "15", null);
            AddSection(CzGroup.Create("Simulation", grid), 12);

            var run = CzButtons.Primary("Run");
            run.Click += (s, e) => Run();
            _map = CzButtons.Secondary("Map (PNG)");
            _map.Click += (s, e) => SaveMap();
            _csv = CzButtons.Secondary("CSV");
            _csv.Click += (s, e) => SaveCsv();
            _animate = CzButtons.Secondary("Animate (GIF)");
            _animate.Click += (s, e) => Animate();
            _apply = CzButtons.Secondary("Apply");
            _apply.Click += (s, e) => Apply();
            var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (Button b in new[] { run, _map, _csv, _animate, _apply })
            {
                b.Margin = new Thickness(0, 0, 8, 0);
                actions.Children.Add(b);
            }
            AddSection(actions, 12);

            _meta = CzText.Hint(string.Empty, false);
            _meta.TextWrapping = TextWrapping.Wrap;
            AddSection(_meta, 6);
            _resultText = CzText.Body(string.Empty, true);
            _resultText.FontFamily = new FontFamily("Consolas");
            AddSection(_resultText, 12);

            var close = CzButtons.Secondary("Close");
            close.Click += (s, e) => Close();
            AddButtonRow(close);
            // Export buttons start disabled because no run exists yet; RefreshInputs shows what
            // the project already holds.
            Enable(false);
            RefreshInputs();
        }

        /// <summary>
        /// Wraps an action in a secondary button with the small margin used by the input row.
        /// </summary>
        private static Button Button(string text, Action click)
        {
            var b = CzButtons.Secondary(text);
            b.Margin = new Thickness(0, 0, 6, 6);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Apply needs both a run and an action from that run. While a new run is in progress, _run
        /// still holds the previous result, so the Apply caption keeps its label even though the
        /// button is disabled.
        /// </summary>
        private void Enable(bool hasRun)
        {
            _map.IsEnabled = _csv.IsEnabled = _animate.IsEnabled = hasRun;
            _apply.IsEnabled = hasRun && _run?.Apply is not null;
            _apply.Content = _run?.ApplyLabel ?? "Apply";
        }

        private void RefreshInputs()
        {
            // Greenhouses are counted apart from the building zones and shown as an addition to
            // them.
            SimulationInputs inputs = SceneState.Current.SimulationInputs;
            _inputs.Text = $"{inputs.Receptors().Count} receptor zone(s), {inputs.Targets().Count} litter target(s), " +
                $"{inputs.Buildings().Count} building(s) (+ {SceneState.Current.Greenhouses.Count} greenhouse(s)), " +
                $"{inputs.Sights.Count} sight object(s). Weather: " +
                (string.IsNullOrEmpty(inputs.EpwPath) ? "no EPW file" : Path.GetFileName(inputs.EpwPath)) + ".";
        }

        /// <summary>
        /// Zones and sights are per project: the change runs on the host's
        /// thread and the host saves the project; the inputs are refreshed once
        /// the save is done.
        /// </summary>
        private void Save(Action change, string done)
        {
            var host = WelroViaHost.Current;
            host.Run(() =>
            {
                // A null change only saves the project.
                change?.Invoke();
                // The summary and the done message appear only after a successful save; a failed
                // change or a failed save leaves the summary as it was and shows the error.
                host.SaveProject("Site simulation inputs", () => Dispatcher.Invoke(() =>
                {
                    RefreshInputs();
                    StatusLabel.Text = done;
                }), ex => Dispatcher.Invoke(() => StatusLabel.Text = "Failed: " + ex.Message));
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Failed: " + ex.Message));
        }

        private void DrawZone()
        {
            // Tag holds the bare type string set in the constructor.
            string type = (string)((ComboBoxItem)_zoneType.SelectedItem).Tag;
            // An empty name becomes the type plus one more than the zones of that type already
            // stored, so with two building zones the new one is "building 3".
            string name = string.IsNullOrWhiteSpace(_zoneName.Text)
                ? type + " " + (SceneState.Current.SimulationInputs.Zones.Count(z => z.Type == type) + 1).ToString()
                : _zoneName.Text.Trim();
            // The height is read before picking, so edits made during the pick are ignored; text
            // that fails to parse leaves height at 0.
            double.TryParse(_zoneHeight.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double height);
            // The prompt depends on whether the host is the standalone app or a plan view.
            StatusLabel.Text = WelroViaHost.Current.Name == "App"
                ? "Click the corners of the zone on the map, double-click to finish..."
                : "Click the corners of the zone in a plan view, Esc to finish...";
            WelroViaHost.Current.PickPolygon("zone", picked => Dispatcher.Invoke(() =>
            {
                // Null means the pick was cancelled; fewer than three points cannot enclose an
                // area.
                if (picked is null || picked.Count < 3)
                {
                    StatusLabel.Text = "No zone (needs 3 points).";
                    return;
                }
                var zone = new SimZone
                {
                    Name = name,
                    Type = type,
                    HeightM = type == "building" ? height : 0,
                    Polygon = picked
                };
                Save(() => SceneState.Current.SimulationInputs.Zones.Add(SimZoneRecord.From(zone)),
                    $"Zone '{name}' ({type}) added.");
            }), ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not pick the zone (use a plan view): " + ex.Message));
        }

        private void DrawSight(SightKind kind)
        {
            StatusLabel.Text = kind == SightKind.Line ? "Click the viewer, then the target..."
                : kind == SightKind.Cone ? "Click the camera, then a point it looks at (the range)..."
                : "Click the three corners of the sight triangle...";
            // A triangle needs its three corners; a line needs viewer and target, a cone needs
            // camera and aim point.
            int count = kind == SightKind.Triangle ? 3 : 2;
            WelroViaHost.Current.PickPoints(count, kind == SightKind.Line ? "Sight line" : kind == SightKind.Cone ? "Camera" : "Sight triangle",
                (points, z) => Dispatcher.Invoke(() =>
                {
                    if (points is null)
                    {
                        StatusLabel.Text = "Cancelled.";
                        return;
                    }
                    // The number counts sights of every kind, so with two sights already stored a
                    // new cone is named "Camera 3".
                    int n = SceneState.Current.SimulationInputs.Sights.Count + 1;
                    var sight = new SightObject
                    {
                        Kind = kind,
                        GroundZ = z,
                        Points = points,
                        Name = (kind == SightKind.Line ? "View " : kind == SightKind.Cone ? "Camera " : "Junction ") + n
                    };
                    // The camera's range defaults to its ground distance.
                    if (kind == SightKind.Cone)
                    {
                        // Bearing is measured clockwise from +Y: dx=1, dy=0 gives 90; dx=-1, dy=0
                        // gives atan2 -90, plus 360 gives 270. Range has a floor of 2, so points 1
                        // m apart give 2. Only the camera point is kept; the aim point survives as
                        // direction and range.
                        double dx = points[1].X - points[0].X, dy = points[1].Y - points[0].Y;
                        sight.DirectionDeg = (Math.Atan2(dx, dy) * 180d / Math.PI + 360d) % 360d;
                        sight.RangeM = Math.Max(2, Math.Sqrt(dx * dx + dy * dy));
                        sight.HeightA = 3;
                        sight.AngleDeg = 60;
                        sight.Points = points.Take(1).ToList();
                    }
                    Save(() => SceneState.Current.SimulationInputs.Sights.Add(SightRecord.From(sight)),
                        sight.Name + " added.");
                }),
                ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not pick (use a plan view): " + ex.Message));
        }

        /// <summary>
        /// Lists the Rooms, Areas and Floors on the host's thread (the geometry
        /// is Revit API) and adds only the zones still missing.
        /// </summary>
        private void AutoTag()
        {
            if (_autoTag is null)
            {
                return;
            }
            // The host calls back with the zones it found, or with the exception, possibly off the
            // UI thread.
            _autoTag(found =>
                Dispatcher.Invoke(() =>
                {
                    SimulationInputs inputs = SceneState.Current.SimulationInputs;
                    // A found zone is skipped when a stored zone has the same name and type; if
                    // nothing is missing, the project is still saved and the status reports 0.
                    List<SimZone> added = found.Where(z => !inputs.Zones.Any(x => x.Name == z.Name && x.Type == z.Type)).ToList();
                    Save(() => inputs.Zones.AddRange(added.Select(SimZoneRecord.From)),
                        $"Auto-tag: {added.Count} zone(s) added from Rooms / Areas / Floors (by name: playground, " +
                        "terrace, entrance, pool, paving, roof, drain...).");
                }),
                ex => Dispatcher.Invoke(() => StatusLabel.Text = "Auto-tag failed: " + ex.Message));
        }

        private void PickEpw()
        {
            var dialog = new OpenFileDialog { Filter = "EnergyPlus weather|*.epw" };
            // ShowDialog returns a nullable bool, so cancel and a null result both return here.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            string path = dialog.FileName;
            try
            {
                // Parsed here so a bad file is caught at once, not when a
                // simulation runs.
                var hours = WeatherHour.ParseEpw(File.ReadAllText(path));
                // At least 24 * 30 = 720 hourly rows are required. Read errors, parse errors and
                // this check all end in the catch below.
                if (hours.Count < 24 * 30)
                {
                    throw new InvalidDataException("not enough hourly rows");
                }
                Save(() => SceneState.Current.SimulationInputs.EpwPath = path,
                    $"Weather: {Path.GetFileName(path)} ({hours.Count} hours).");
            }
            catch (Exception ex)
            {
                StatusLabel.Text = "Not a usable EPW file: " + ex.Message;
            }
        }

        private void ClearInputs()
        {
            // Only zones and sights are removed; the EPW path and the greenhouses stay.
            if (!CzAsk.Confirm(this, "Site simulations", "Remove every zone and sight object of the site simulations?",
                "Remove all", "Keep", true))
            {
                return;
            }
            Save(() =>
            {
                SimulationInputs inputs = SceneState.Current.SimulationInputs;
                inputs.Zones.Clear();
                inputs.Sights.Clear();
            }, "Inputs cleared.");
        }

        /// <summary>
        /// Parses with the invariant culture and no thousands separators, so "2.5" is read but
        /// "2,5" gives the fallback.
        /// </summary>
        private static double Num(TextBox box, double fallback) =>
            double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;

        /// <summary>
        /// Called on the UI thread before work is handed to the host, because the controls cannot
        /// be read from there.
        /// </summary>
        private SimOptions Options()
        {
            // Empty = no month filter (the whole year).
            List<int> months = (_months.Text ?? string.Empty)
                .Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => int.TryParse(t, out int m) ? m : 0)
                .Where(m => m >= 1 && m <= 12)
                .Distinct()
                .ToList();
            // "3,4;4 x 13" yields [3, 4]: the repeated 4 is dropped, "x" becomes 0, and 0 and 13
            // fall outside 1-12. The year step is at least 1. The month is clamped then truncated,
            // so 0 becomes 1 and 6.9 becomes 6. The day is always 21, and the hour is not clamped.
            return new SimOptions
            {
                YearFrom = Num(_yearFrom, 0),
                YearTo = Num(_yearTo, 30),
                YearStep = Math.Max(1, Num(_yearStep, 1)),
                Months = months,
                FrostThresholdC = Num(_threshold, 0),
                HottestFromEpw = _hottest.IsChecked == true,
                Weather = new ComfortHour
                {
                    AirTempC = Num(_ta, 36),
                    RhPercent = Num(_rh, 35),
                    Wind10Ms = Num(_wind, 2),
                    Month = (int)Math.Max(1, Math.Min(12, Num(_month, 7))),
                    Day = 21,
                    Hour = Num(_hour, 15)
                }
            };
        }

        private void Run()
        {
            // The enum is read back from the Tag set in the constructor.
            var kind = (SimKind)((ComboBoxItem)_sim.SelectedItem).Tag;
            if (kind == SimKind.Yield)
            {
                // The forecast already has its window: none here.
                var forecast = new ProductionWindow();
                // The host owns the window before it is shown; nothing is run and _run is not
                // changed.
                WelroViaHost.Current.OwnWindow(forecast);
                forecast.Show();
                StatusLabel.Text = "S8 Yield forecast opens the Production window (Analyze > Production).";
                return;
            }
            SimOptions options = Options();
            StatusLabel.Text = "Running " + SiteSimulationService.Label(kind) + "...";
            // Exports stay disabled while the run is in progress. If it fails they remain
            // disabled, even though _run still holds the older result.
            Enable(false);
            WelroViaHost.Current.Run(() =>
            {
                SimRun run = SiteSimulationService.Run(kind, options);
                // The result is swapped in on the UI thread, where every reader of _run runs.
                Dispatcher.Invoke(() =>
                {
                    _run = run;
                    _meta.Text = run.Meta.Describe() + (run.Meta.Notes.Count == 0 ? string.Empty
                        : "\n" + string.Join("\n", run.Meta.Notes));
                    _resultText.Text = string.Join("\n", run.Lines);
                    Enable(true);
                    StatusLabel.Text = "Done.";
                });
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "The simulation failed: " + ex.Message));
        }

        /// <summary>
        /// Each export gets a folder named after the run kind and the current second, so exports
        /// within the same second share a folder. Callers check _run before calling.
        /// </summary>
        private string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "WelroVia_SiteSimulations",
                _run!.Kind + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private void SaveMap()
        {
            if (_run?.Map is null)
            {
                return;
            }
            string path = Path.Combine(Folder(), _run.Kind.ToString().ToLowerInvariant() + "_map.png");
            // The title combines the map title and the run's mode; the file is then handed to
            // ClassTable.Open.
            PngWriter.Write(path, Core.Animation.PlanRenderer.Render(_run.Map, _run.MapTitle + " - " + _run.Meta.Mode, string.Empty, 1400, true));
            ClassTable.Open(path);
            StatusLabel.Text = "Saved: " + path;
        }

        private void SaveCsv()
        {
            if (_run?.Csv is null)
            {
                return;
            }
            string path = Path.Combine(Folder(), _run.Kind.ToString().ToLowerInvariant() + ".csv");
            // UTF8Encoding(true) writes a byte order mark before the text.
            File.WriteAllText(path, _run.Csv, new System.Text.UTF8Encoding(true));
            ClassTable.Open(path);
            StatusLabel.Text = "Saved: " + path;
        }

        private void Animate()
        {
            // A local copy, so a later Run that replaces _run cannot change what this export uses.
            SimRun? run = _run;
            if (run?.Frames is null)
            {
                return;
            }
            string path = Path.Combine(Folder(), run.Kind.ToString().ToLowerInvariant() + ".gif");
            StatusLabel.Text = "Computing the frames...";
            // Frames are computed and encoded off the UI thread at 3 frames per second, with the
            // last frame held for 1.5 s and no cancellation.
            Task.Run(() =>
            {
                IReadOnlyList<AnimationFrame> frames = run.Frames();
                return AnimationExporter.Export(new AnimationJob
                {
                    Title = run.MapTitle + " (" + run.Meta.Mode + ")",
                    Fps = 3,
                    HoldLastSeconds = 1.5
                }, frames, path, null, default(CancellationToken));
            }).ContinueWith(t => Dispatcher.Invoke(() =>
            {
                // ContinueWith runs on success and failure alike; GetBaseException unwraps the
                // AggregateException to its first cause.
                if (t.IsFaulted)
                {
                    StatusLabel.Text = "Animation failed: " + t.Exception?.GetBaseException().Message;
                    return;
                }
                ClassTable.Open(path);
                StatusLabel.Text = $"Saved {path} - " + t.Result.Describe();
            }));
        }

        private void Apply()
        {
            // A local copy, so the confirmed suggestion is the one applied even if _run is
            // replaced meanwhile.
            SimRun? run = _run;
            if (run?.Apply is null)
            {
                return;
            }
            if (!CzAsk.Confirm(this, "Site simulations", run.ApplyLabel + "?", "Yes", "No", false))
            {
                return;
            }
            var host = WelroViaHost.Current;
            host.Run(() =>
            {
                // The done message is posted right after SaveProject is called, not from its
                // success callback, which is empty; a save failure reports through its own
                // handler.
                run.Apply();
                host.SaveProject("Site simulation suggestion", () => { }, ex =>
                    Dispatcher.Invoke(() => StatusLabel.Text = "Saving failed: " + ex.Message));
                Dispatcher.Invoke(() =>
                {
                    StatusLabel.Text = run.ApplyLabel + ": done. Run again to see the effect.";
                    // Disabled so the same suggestion is not applied twice; the next successful
                    // Run re-enables it through Enable(true).
                    _apply.IsEnabled = false;
                });
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Applying failed: " + ex.Message));
        }
    }
}
