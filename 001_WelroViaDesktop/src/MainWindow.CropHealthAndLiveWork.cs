/*
 * Gathers map layers, farm data and licence state and hands them to the embedded map's script or
 * to dialogs. Crop health and live field work are read from the cloud for the linked site, then
 * serialised as JSON into `cz.*` script calls. Both go through async loaders that skip a call
 * while one is already running. A presence timer tells the user when others have the same farm
 * open, and licence changes drive the floating bar. Planned operations for the farm window are
 * gathered from maintenance, salinity, crops and the climate year.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop
{
    public sealed partial class MainWindow : Window, IPlantEditor
    {
        private void SkipGuide()
        {
            // The project is marked dirty even when there is no guide to dismiss, so the panels
            // always refresh.
            if (_state.Project.Guide != null) _state.Project.Guide.Dismissed = true;
            _state.Dirty = true;
            RefreshPanels();
        }

        private void UseSampleClimate()
        {
            // Twelve monthly values each, January first; the lambda below indexes them with `m -
            // 1`.
            var et0 = new[] { 1.9, 2.4, 3.3, 4.3, 5.4, 6.4, 6.9, 6.5, 5.0, 3.6, 2.4, 1.8 };
            // The trailing `45.0` makes the implicitly typed array `double[]` rather than `int[]`.
            var rain = new[] { 45, 35, 35, 25, 15, 5, 1, 8, 45, 50, 40, 45.0 };
            var tmin = new[] { 6.5, 7.3, 9.4, 12.0, 15.5, 19.4, 21.8, 22.5, 20.6, 16.5, 11.6, 7.8 };
            var tmax = new[] { 16.4, 17.8, 20.4, 23.0, 26.6, 30.6, 33.2, 33.6, 30.9, 26.6, 21.4, 17.5 };
            _state.Project.ClimateDataset = new()
            {
                Kind = ClimateSourceKind.Sample,
                Name = "Sample normals (Sfax-like) - replace with your site's data",
                Monthly = Enumerable.Range(1, 12).Select(m => new MonthlyClimate
                {
                    Month = m, Et0MmPerDay = et0[m - 1], RainfallMm = rain[m - 1],
                    TminC = tmin[m - 1], TmaxC = tmax[m - 1],
                }).ToList(),
            };
            _state.Dirty = true;
            RefreshPanels();
            CzToast.Show("Sample normals in use - download your site's climate before you trust the numbers.",
                CzToastKind.Info, "Download", OpenClimate);
        }

        private void OpenSample()
        {
            // Stops here if the user keeps unsaved changes, before any folder is made.
            if (!ConfirmDiscard()) return;
            // The sample goes where the farm list looks, not next to the app: its bin
            // folder is read-only.
            var folder = Path.Combine(ProjectsFolder(), "Sample");
            Directory.CreateDirectory(folder);
            Open(SelfTest.SampleProject(folder));
        }

        private void WireCropHealth()
        {
            var panel = _layers.Health;
            // Turning the layer off clears it from the map without asking the server again.
            panel.Toggled += on =>
            {
                if (on) LoadCropHealth();
                else Script("cz.health(null)");
            };
            panel.ViewChanged += PushCropHealth;
            panel.RefreshRequested += () => RefreshCropHealth();
        }

        private void PushCropHealth()
        {
            // The panel decides what `MapItems` holds for its current view; the map only draws
            // what it is given.
            Script("cz.health(" + System.Text.Json.JsonSerializer.Serialize(_layers.Health.MapItems()) + ")");
        }

        /// <summary>Map views for the self-test: move the map, give its tiles time to load,
        /// then save the picture.</summary>
        internal async Task SelfTestMapAt(double lat, double lon, int zoom, string path)
        {
            // Invariant formatting keeps a dot as the decimal separator in the script, whatever
            // the user's culture.
            Script(FormattableString.Invariant($"czMap.setView([{lat},{lon}],{zoom},{{animate:false}})"));
            await Task.Delay(5000);
            await SelfTestCapture(path, false);
        }

        private void CropHealthAfterLoad()
        {
            // Reloads only when the layer is on and the linked site differs from the one last
            // loaded, so reopening the same farm does not read the server again.
            if (_layers?.Health.IsOn == true && Link?.SiteId != _cropHealthSite) LoadCropHealth();
        }

        private async Task LoadCropHealth()
        {
            var panel = _layers.Health;
            // A second call while a load is running returns at once rather than queuing.
            if (!panel.IsOn || _cropHealthBusy) return;
            // Recorded before the sign-in check, so `CropHealthAfterLoad` treats an unlinked or
            // signed-out site as already handled.
            _cropHealthSite = Link?.SiteId;
            if (Link?.SiteId == null || !_cloud.SignedIn)
            {
                panel.ShowMessage("Save this project to a farm and sign in to see it: the farm's server reads the images.", false);
                Script("cz.health(null)");
                return;
            }
            _cropHealthBusy = true;
            try
            {
                // Any failure, network or server, ends up as the panel's message; the busy flag is
                // cleared in `finally` either way.
                panel.Show(await _cloud.HealthAsync(Link.SiteId));
                PushCropHealth();
            }
            catch (Exception ex) { panel.ShowMessage(ex.Message, false); }
            finally { _cropHealthBusy = false; }
        }

        private async Task RefreshCropHealth()
        {
            // Without a site or sign-in there is nothing to refresh; `LoadCropHealth` shows the
            // explanation instead.
            if (Link?.SiteId == null || !_cloud.SignedIn) { await LoadCropHealth(); return; }
            var site = Link.SiteId;
            try
            {
                var status = await _cloud.RefreshHealthAsync(site);
                CzToast.Show(Tr.T(status == "fresh"
                    ? "The images were read a short while ago."
                    : "Reading the images. This takes a few minutes the first time."), CzToastKind.Info);
                await LoadCropHealth();
                // Keep looking until the reading is there or the server gives up.
                for (var i = 0; i < 20 && status != "fresh" && Link?.SiteId == site && _layers.Health.IsOn; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(15));
                    // Checked again after the wait, because the user may have switched farms
                    // during the delay.
                    if (Link?.SiteId != site) return;
                    var current = await _cloud.HealthAsync(site);
                    // Any status other than `running` means the server finished or gave up; the
                    // final load shows whichever it is.
                    if (current.Status != "running") { await LoadCropHealth(); return; }
                }
            }
            catch (CloudException ex) { CzToast.Show(ex.Message, CzToastKind.Error); }
        }

        internal async Task SelfTestCropHealth(string folder)
        {
            // A reading as the server sends it, read from a file and drawn the way the
            // panel draws it.
            var health = System.Text.Json.JsonSerializer.Deserialize<CloudHealth>(
                File.ReadAllText(Path.Combine(folder, "health.json")), CloudClient.Json)!;
            var panel = _layers.Health;
            // Turned on before `Show` so the panel and map draw as they would in normal use.
            panel.TurnOn();
            panel.Show(health);
            PushCropHealth();
            Script("cz.fit()");
            await Task.Delay(2500);
            // Scroll the panel into view before the picture is taken.
            panel.BringIntoView();
            await Task.Delay(400);
            await SelfTestCapture(Path.Combine(folder, "app-crop-health-ndvi.png"), false);
            // The second picture is taken after switching the panel's view, with a shorter wait
            // since the map is already placed.
            panel.SetView(2, 3);
            PushCropHealth();
            await Task.Delay(800);
            await SelfTestCapture(Path.Combine(folder, "app-crop-health-ndmi-month3.png"), false);
        }

        /// <summary>
        /// Null when no project, cloud link or farm id is set.
        /// </summary>
        internal string ProjectFarmId => _state?.Project?.Cloud?.FarmId;

        private UIElement BuildLicenceBar()
        {
            _licenceText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
            _licenceAct = CzButtons.Primary("Check again");
            _licenceAct.Margin = new Thickness(12, 0, 0, 0);
            // Runs the check again against the current farm. It asks to move the licence only when
            // the state says it needs moving.
            _licenceAct.Click += async (s, e) =>
            {
                // "Sign in again" is an action, not a lockout you wait out.
                if (Licence.State == LicenceState.SignIn && !await SignIn()) return;
                await Licence.CheckAsync(ProjectFarmId, Licence.State == LicenceState.NeedsMove);
            };
            var body = new DockPanel { Margin = new Thickness(14, 10, 10, 10) };
            // The dock must be set, and the button added, before the text: the DockPanel's last
            // child fills the space left of the button.
            DockPanel.SetDock(_licenceAct, Dock.Right);
            body.Children.Add(_licenceAct);
            body.Children.Add(_licenceText);
            _licenceBar = ShellUi.Float(body, null, 14);
            _licenceBar.HorizontalAlignment = HorizontalAlignment.Center;
            _licenceBar.VerticalAlignment = VerticalAlignment.Top;
            _licenceBar.Margin = new Thickness(0, 56, 0, 0);
            _licenceBar.Visibility = Visibility.Collapsed;
            // `Changed` may be raised off the UI thread, so the update is marshalled through the
            // dispatcher.
            Licence.Changed += () => Dispatcher.BeginInvoke(ShowLicence);

            // Tell each other apart: two engineers in one farm otherwise discover the
            // second save after theirs is gone.
            var presence = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            // The first presence check comes only on the first tick, three minutes after the bar
            // is built.
            presence.Tick += async (s, e) => await CheckPresence();
            presence.Start();
            // Leaves the current farm's presence when the window closes.
            Closed += (s, e) => LeavePresence();
            return _licenceBar;
        }

        private void ShowLicence()
        {
            var banner = Licence.Watermark;
            RevitLandscapePlugin.Core.Reporting.ReportTemplateEngine.Watermark = null;
            if (_licenceBar == null) return;
            // Called from the licence change handler and from `LicenceAllows`.
            _licenceBar.Visibility = Visibility.Collapsed;
        }

        private async Task CheckPresence()
        {
            // Two engineers in one farm used to find out when the second save vanished.
            var site = _state?.Project?.Cloud?.SiteId;
            // On a change of farm, presence on the old one is left first and the remembered names
            // are reset, so people on the new farm are announced.
            if (site != _presenceSite) { LeavePresence(); _presenceSite = site; _presenceSeen = string.Empty; }
            if (site == null || !_cloud.SignedIn) return;
            try
            {
                // The third argument is `false` here and `true` in `LeavePresence`, the only
                // difference between joining and leaving.
                var open = (await _cloud.PresenceAsync(site, Environment.MachineName, false)).Others;
                var names = string.Join(", ", open.Select(o => o.Person + " (" + o.Device + ")"));
                // Toasts only when the set of other people changes. An empty list is also stored,
                // so someone who leaves and comes back is announced again.
                if (names == _presenceSeen) return;
                _presenceSeen = names;
                if (open.Count > 0)
                    CzToast.Show(Tr.F("This farm is also open by {0}. If you both change it, the second save is offered as a design option.", names), CzToastKind.Info);
            }
            catch (Exception) { }
        }

        private void LeavePresence()
        {
            var site = _presenceSite;
            if (site == null || !_cloud.SignedIn) return;
            // Cleared before the call, so a later `CheckPresence` does not leave the same site
            // twice.
            _presenceSite = null;
            var cloud = _cloud;
            // Closing the window must not wait on the network for a courtesy message.
            try { Task.Run(() => cloud.PresenceAsync(site, Environment.MachineName, true)).Wait(TimeSpan.FromSeconds(2)); }
            catch (Exception) { }
        }

        /// <summary>Refuses a write while the licence does not allow one, and says why.</summary>
        private bool LicenceAllows()
        {
            // Callers must stop their write when this returns false.
            if (Licence.CanWork) return true;
            ShowLicence();
            // A null message shows as an empty reason after "Read-only".
            CzToast.Show(Tr.T("Read-only") + ": " + Tr.T(Licence.Message ?? string.Empty), CzToastKind.Info);
            return false;
        }

        /// <summary>The field crew's recent work, drawn on the map while you edit it.
        /// Read from the server, the same records the tablet wrote. Only while the box
        /// is ticked.</summary>
        private void StartLiveWork()
        {
            _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Every 30 seconds; a tick while a refresh is still running is skipped by `_liveBusy`.
            _liveTimer.Tick += (s, e) => RefreshLiveWork();
            _liveTimer.Start();
            // Draws once straight away instead of waiting for the first tick.
            RefreshLiveWork();
        }

        private void LiveChanged(bool on)
        {
            _liveOn = on;
            RefreshLiveWork();
        }

        private async Task RefreshLiveWork()
        {
            if (_liveBusy) return;
            // Switching off, losing the link or signing out clears the map once; `_liveShown`
            // avoids sending the empty list on every tick.
            if (!_liveOn || Link?.SiteId == null || !_cloud.SignedIn)
            {
                if (_liveShown) Script("cz.liveWork([])");
                _liveShown = false;
                return;
            }
            _liveBusy = true;
            try
            {
                // Today onwards: "what has happened on this farm today" and nothing
                // older - a season of records would be a history view, not a map.
                var since = DateTime.Today.ToUniversalTime();
                var entries = await _cloud.WorkSinceAsync(Link.SiteId, since);
                var plants = _state.Project.Plants;
                var list = entries.Select(w => new
                {
                    PlantIds = w.PlantIds != null && w.PlantIds.Count > 0
                        ? w.PlantIds
                        : plants.Where(p => w.ZoneId != null && p.ZoneId == w.ZoneId).Select(p => p.Id).ToList(),
                    Running = w.Status != "done",
                    Text = (w.Author ?? "-") + " · " + (w.Title ?? WorkKind(w.Type))
                        + " · " + (w.Status != "done" ? "since " + Clock(w.StartedAt)
                                                     : Clock(w.StartedAt) + " - " + Clock(w.FinishedAt)),
                }).ToList();
                Script("cz.liveWork(" + JsonSerializer.Serialize(list) + ")");
                _liveShown = true;
            }
            catch (Exception) { /* offline: keep what is shown */ }
            finally { _liveBusy = false; }
        }

        /// <summary>
        /// Times are read as ISO strings, keeping their UTC or offset kind, and shown in local
        /// 24-hour time. A null or unreadable value shows as "-".
        /// </summary>
        private static string Clock(string iso) =>
            DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var t)
                ? t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
                : "-";

        /// <summary>
        /// Used only when a work record has no title; unknown types fall back to a generic label.
        /// </summary>
        private static string WorkKind(string type) => type switch
        {
            "harvest" => "Harvest",
            "treatment" => "Spray",
            "fertilization" => "Fertiliser",
            "pruning" => "Pruning",
            "irrigation" => "Irrigation",
            "inspection" => "Inspection",
            _ => "Field work",
        };

        private void OpenFarm(string tab = "today")
        {
            // Modal: the lines after it run only once the farm window is closed.
            new WelroVia.Desktop.Manage.ManagementWindow(this, _state, FarmWeather, PlannedOperations, () => { UpdateTitle(); UpdateProjectButton(); }, tab) { SaveToFarm = SaveAfterSync }.ShowDialog();
            // Maintenance edits go server-side: drop the measured figures so the
            // next look re-reads them.
            _state.InvalidateMeasured();
            // The scene is prepared again and everything is redrawn with the re-read figures.
            _host.PrepareScene();
            RefreshAll();
        }

        private void OpenDesignOptions()
        {
            // After a design option is applied, the selection is cleared and a history step
            // recorded before the scene is rebuilt.
            new DesignOptionsWindow(this, _state, () => { _selection.Clear(); RecordHistory(); _host.PrepareScene(); RefreshAll(true); }).ShowDialog();
            UpdateTitle();
        }

        /// <summary>Today's weather at the site for the farm window, or null while none
        /// has been read.</summary>
        private RevitLandscapePlugin.Core.Management.ManagementEngine.TodayWeather FarmWeather()
        {
            // Null until the project panel has read current weather.
            var w = _projectPanel?.Weather?.Now;
            return w == null ? null : new RevitLandscapePlugin.Core.Management.ManagementEngine.TodayWeather
            {
                WindMs = Math.Max(w.WindKmh, w.GustKmh * 0.6) / 3.6,
                TempMaxC = w.TemperatureC,
                RainMm = w.PrecipitationMm,
            };
        }

        /// <summary>The planned work for the farm window: maintenance, salinity, crops
        /// and the irrigation season, from the shared planner.</summary>
        private List<PlannedOperation> PlannedOperations()
        {
            var p = _state.Project;
            // Plant id to zone id lookup for the maintenance planner; duplicate plant ids would
            // make `ToDictionary` throw.
            var byPlant = p.Plants.ToDictionary(x => x.Id, x => x.ZoneId);
            var operations = new List<PlannedOperation>();
            // The maintenance schedule needs plants and a scene that is ready.
            if (p.Plants.Count > 0 && Ready(false))
            {
                // A failed maintenance analysis is reported, and the other sources are still
                // collected.
                try { operations.AddRange(ManagementPlanner.FromMaintenance(MaintenanceAnalysisService.Analyze(), id => byPlant.TryGetValue(id, out var zone) ? zone : null, s => ZoneName(p, s))); }
                catch (Exception ex) { CzToast.Show("Maintenance schedule not read: " + ex.Message, CzToastKind.Info); }
            }
            // Added whatever state the last salinity run is in; the planner receives it as is.
            operations.AddRange(ManagementPlanner.FromSalinity(_host.LastSalinityRun, s => ZoneName(p, s)));
            // Crop records are read off the scene as it is now.
            if (p.Crops.Count > 0)
            {
                // Crop fields are read off the scene, so it is prepared first.
                PrepareScene();
                operations.AddRange(ManagementPlanner.FromCrops(CropAnalysisService.Fields()));
            }
            // One line per month of the irrigation season, once the climate covers a
            // whole year.
            if (p.ClimateDataset?.Monthly != null && p.ClimateDataset.Monthly.Count >= 12)
                operations.AddRange(ManagementPlanner.FromIrrigationSeason(
                    SalinitySite.IrrigationMonths(p.ClimateDataset.Monthly)));
            return operations;
        }

        /// <summary>
        /// Each point is `[x, y]` in site metres. It comes back as a two-element array in the order
        /// `SiteGeo.ToLatLon` returns.
        /// </summary>
        private List<double[]> LatLngs(IEnumerable<double[]> pts) =>
            pts.Select(b => SiteGeo.ToLatLon(_state.Project.Site, b[0], b[1]))
               .Select(t => new[] { t.Item1, t.Item2 }).ToList();

        private void PushExtras()
        {
            // Nothing to draw on until the map is loaded and the site has an origin.
            if (!_mapReady || !HasOrigin) return;
            var p = _state.Project;
            var hedges = p.Hedges.Select(h =>
            {
                // The hedge is a centre line with a width. The unit normal scaled by half the
                // width gives the offset to each side. For example, from (0,0) to (10,0) with
                // width 2, the corners are (0,1), (10,1), (10,-1) and (0,-1).
                var dx = h.X1Meters - h.X0Meters; var dy = h.Y1Meters - h.Y0Meters;
                // The floor keeps a zero-length hedge from dividing by zero; its corners then all
                // sit at the same point.
                var len = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
                var nx = -dy / len * h.WidthMeters / 2; var ny = dx / len * h.WidthMeters / 2;
                var corners = new[] { new[] { h.X0Meters + nx, h.Y0Meters + ny }, new[] { h.X1Meters + nx, h.Y1Meters + ny },
                                      new[] { h.X1Meters - nx, h.Y1Meters - ny }, new[] { h.X0Meters - nx, h.Y0Meters - ny } };
                return new { id = h.Id, label = $"{h.Label} · {h.HeightMeters:0.#} m high", pts = LatLngs(corners) };
            }).ToList();
            // Footprints that are null or have fewer than three points are left off the map.
            var structures = p.Greenhouses.Where(g => g.Footprint?.Count >= 3)
                .Select(g => new { kind = "greenhouse", id = g.Id, label = g.Name, pts = LatLngs(g.Footprint), shade = 0.0 })
            .Concat(p.ShadeStructures.Where(s => s.Footprint?.Count >= 3)
                .Select(s => new { kind = "shade", id = s.Id, label = $"{s.Name} · {s.ShadingPercent:0} % shade", pts = LatLngs(s.Footprint), shade = s.ShadingPercent }))
            .ToList<object>();
            var fence = FenceLines();
            var (animalDots, animalLines) = AnimalDots();
            // Wording of the "X animals selected" card.
            var cardText = new
            {
                selected = Tr.T("{0} animals selected"),
                record = Tr.T("Record for them"),
                clear = Tr.T("Clear"),
            };
            // All layers go in one call, so the script replaces them together.
            Script("cz.extras(" + System.Text.Json.JsonSerializer.Serialize(
                new { hedges, structures, fence, animalDots, animalLines, animalText = cardText }) + ")");
        }

        /// <summary>A newly drawn field, as the plant the palette has open.</summary>
        private void AddField(List<PointXY> outline)
        {
            // The picker is closed and the mode set back to select even when the outline is
            // rejected.
            _speciesPicker.IsOpen = false;
            SetMode("select");
            // A field needs at least three corners.
            if (outline == null || outline.Count < 3) return;
            var plant = CurrentPlant();
            // Without a plant open in the palette, the outline is dropped.
            if (plant == null) return;
            // The plant stands at the field's centre; the corners are kept to the millimetre.
            var c = Centroid(outline);
            var tree = NewPlantAndAdd(plant.Value.Item1, plant.Value.Item2, c.X, c.Y);
            // Corners are rounded to three decimals, millimetres in site metres.
            tree.AreaBoundary = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList();
            tree.Label = $"{_state.Species(tree.SpeciesId)?.CommonName ?? tree.SpeciesId} - field " +
                _state.Project.Plants.Count(x => x.AreaBoundary != null);
            _selection.Clear(); _selection.Add(tree.Id);
            _state.Dirty = true;
            RefreshAll();
            _status.Text = tree.Label + ": " + Shell.ProjectPanel.AreaWords(tree.AreaBoundary) + ".";
        }

        /// <summary>
        /// The plain average of the corners, not the area-weighted centre; for an evenly spaced
        /// outline the two coincide.
        /// </summary>
        private static PointXY Centroid(IReadOnlyList<PointXY> pts)
            => new(pts.Average(q => q.X), pts.Average(q => q.Y));
    }
}
