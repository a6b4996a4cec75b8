/*
 * Drives an embedded WebView2 3D viewer of the project and holds shared tables and small helpers
 * for the main window. Load3D builds a scene and hashes its JSON with the start year zeroed. On a
 * matching hash it only pushes the year and colours to the loaded page; otherwise Reload3D writes
 * a new HTML file under a per-process folder and navigates to it. After3DLoaded wires the page's
 * year slider to post messages back, restores the camera that Reload3D captured, and sets the sun
 * month, while On3DMessage turns those messages into a new analysis year or an animal click.
 * EnsureGround downloads a satellite ground image when none covers the site, then rebuilds the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Viewer3D;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop
{
    public sealed partial class MainWindow : Window, IPlantEditor
    {
        private void Load3D()
        {
            // Returns before any scene is built when the web view is not ready or 3D is
            // unavailable.
            if (!_web3dReady || !Can3D) return;
            var scene = Scene3D.Build(_state, _host.LastSalinityRun, 30);
            Scene3D.AddStudyLayers(scene, _state);
            // The year is pushed to the page live, so it must not change the scene's key.
            double offset = scene.StartOffsetYears;
            scene.StartOffsetYears = 0;
            string key;
            using (var sha = SHA256.Create())
                key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Viewer3DExport.ToJson(scene))));
            // Restored after hashing so the page written by Reload3D still opens at the chosen
            // year.
            scene.StartOffsetYears = offset;
            if (key == _scene3DKey)
            {
                // Same key means the loaded page already shows this scene, so only the year goes
                // over, formatted with the invariant culture so 2.5 is sent as "2.5" and not
                // "2,5"; no navigation happens.
                _web3d.CoreWebView2.ExecuteScriptAsync("window.welrovia && welrovia.setYear(" + offset.ToString(CultureInfo.InvariantCulture) + ")");
                Push3DColors();
                return;
            }
            // Fire-and-forget: Load3D returns at once and the reload finishes asynchronously.
            _ = Reload3D(scene, key);
        }

        /// <summary>
        /// Returns View3D/&lt;process id&gt; under the data folder and creates it. Scene files left
        /// directly in View3D and every subfolder whose name is not a running process id are
        /// deleted. I/O and access errors are ignored so a locked file never stops this copy from
        /// getting its folder.
        /// </summary>
        private static string Scene3DFolder()
        {
            string root = Path.Combine(AppState.DataFolder, "View3D");
            string mine = Path.Combine(root, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(mine);
            try
            {
                foreach (var old in Directory.GetFiles(root, "scene-*.html")) File.Delete(old);
                // Folders of copies that are no longer running.
                var alive = new HashSet<string>(Process.GetProcesses().Select(p => p.Id.ToString(CultureInfo.InvariantCulture)));
                foreach (var dir in Directory.GetDirectories(root))
                    if (!alive.Contains(Path.GetFileName(dir))) Directory.Delete(dir, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return mine;
        }

        private async Task Reload3D(Viewer3DScene scene, string key)
        {
            if (_scene3DKey != null)
            {
                // The camera is read only when a scene was loaded before, and before navigating,
                // because navigation discards the page state. The result is the JSON text returned
                // by ExecuteScriptAsync, or null on failure.
                try { _camera3D = await _web3d.CoreWebView2.ExecuteScriptAsync("window.welrovia ? JSON.stringify({p: welrovia.camera.position.toArray(), t: welrovia.controls.target.toArray()}) : null"); }
                catch (Exception) { _camera3D = null; }
            }
            _scene3DKey = key;
            string folder = Scene3DFolder();
            // Older scene files in this process's folder are removed; a file still in use is left
            // behind.
            foreach (var old in Directory.GetFiles(folder, "scene-*.html"))
            {
                try { File.Delete(old); } catch (IOException) { }
            }
            // The counter gives each reload a new file name, so the third reload writes
            // scene-3.html and the browser does not reuse the previous page.
            string path = Path.Combine(folder, $"scene-{++_scene3DVersion}.html");
            Viewer3DExport.WriteHtml(scene, path);
            _web3d.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
        }

        private void Push3DMonth(int month)
        {
            // Ignored outside 1 to 12, when the month equals the last one pushed, or when the view
            // is not ready.
            if (month < 1 || month > 12 || month == _month3D || !_web3dReady || _web3d?.CoreWebView2 == null) return;
            _month3D = month;
            // Mid-month day of a non-leap year, for example March gives 31 + 28 + 15 = 74.
            int dayOfYear = new DateTime(2001, month, 15).DayOfYear;
            // Polls every 200 ms, up to 150 tries or about 30 seconds, until welrovia.setSun
            // exists, since the page may still be loading.
            _web3d.CoreWebView2.ExecuteScriptAsync("(function (d) { var n = 0, t = setInterval(function () { if (window.welrovia && welrovia.setSun) { clearInterval(t); welrovia.setSun(d, null); } else if (++n > 150) clearInterval(t); }, 200); })(" + dayOfYear.ToString(CultureInfo.InvariantCulture) + ")");
        }

        private async Task After3DLoaded()
        {
            // Debounces the year slider: a 'year' message is posted 300 ms after the last input.
            // The __cz flag keeps a second run on the same page from adding another listener.
            await _web3d.CoreWebView2.ExecuteScriptAsync("(function () {\r\n"
                + "  var y = document.getElementById('year'); if (!y || y.__cz) return; y.__cz = 1; var t;\r\n"
                + "  y.addEventListener('input', function () { clearTimeout(t); t = setTimeout(function () { chrome.webview.postMessage({ type: 'year', value: +y.value }); }, 300); });\r\n"
                + "})();");
            Push3DColors();
            Push3DTheme();
            // Moves the readouts panel from the bottom to the top of the page.
            await _web3d.CoreWebView2.ExecuteScriptAsync("(function () { var r = document.getElementById('readouts'); if (r) { r.style.bottom = 'auto'; r.style.top = '14px'; } })();");
            // Reset so Push3DMonth does not skip the current month on the freshly loaded page.
            _month3D = 0;
            Push3DMonth(_state.Project.CurrentAnalysisMonth);
            // "null" is what the capture script returns when the viewer object was missing.
            if (!string.IsNullOrEmpty(_camera3D) && _camera3D != "null")
            {
                // _camera3D holds a JSON string literal whose content is itself JSON.
                // Deserializing unwraps it into an object literal like {p:[...],t:[...]}, which is
                // spliced into the script as its argument.
                string camera = JsonSerializer.Deserialize<string>(_camera3D);
                await _web3d.CoreWebView2.ExecuteScriptAsync("(function (c) { if (!window.welrovia || !c) return; welrovia.camera.position.fromArray(c.p); welrovia.controls.target.fromArray(c.t); welrovia.controls.update(); welrovia.render(); })(" + camera + ")");
            }
        }

        /// <summary>
        /// GetProperty throws when "type" is missing, so every message must carry it.
        /// </summary>
        private void On3DMessage(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.GetProperty("type").GetString() == "animal")
            {
                // A group or tag that is absent or not a string becomes null; the click is handled
                // later on the UI dispatcher.
                string group = root.TryGetProperty("group", out var g) && g.ValueKind == JsonValueKind.String ? g.GetString() : null;
                string tag = root.TryGetProperty("tag", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                Dispatcher.BeginInvoke(new Action(() => AnimalClicked(group, tag)));
                return;
            }
            if (root.GetProperty("type").GetString() != "year") return;
            double years = root.GetProperty("value").GetDouble();
            // A project month below 1 falls back to today's month.
            int month = _state.Project.CurrentAnalysisMonth < 1 ? DateTime.Today.Month : _state.Project.CurrentAnalysisMonth;
            // Failures reported through the first callback are dropped; an exception only shows
            // its message in the status bar.
            _host.SetAnalysisYear(years, month, failures => { }, ex => _status.Text = ex.Message);
            _timeline?.SyncToCurrentModel();
            _yearBar.Set(years, _state.Project.CurrentAnalysisMonth);
            LayerAfterChange();
            ShowLegend();
            // With years = 2.5 the label reads "+2.5 y" and the year shown is the current calendar
            // year plus 2.
            _status.Text = $"Analysis year +{years:0.#} y ({DateTime.Today.Year + (int)Math.Floor(years)}).";
        }

        private async Task EnsureGround()
        {
            var p = _state.Project;
            // Skipped while a download runs, without 3D, or when the site has a true-north
            // rotation beyond 1e-6 rad.
            if (_groundBusy || !Can3D || Math.Abs(p.Site.TrueNorthRad) > 1e-6) return;
            var pts = p.Plants.Select(x => (x: x.XMeters, y: x.YMeters))
                .Concat(p.Zones.Where(z => z.Boundary != null).SelectMany(z => z.Boundary.Select(b => (x: b[0], y: b[1]))))
                .ToList();
            // The area to cover is the box around all plants and zone boundary vertices, padded 25
            // m on each side.
            double x0 = pts.Min(q => q.x) - 25, x1 = pts.Max(q => q.x) + 25;
            double y0 = pts.Min(q => q.y) - 25, y1 = pts.Max(q => q.y) + 25;
            string current = p.BaseMapPath(_state.Path ?? string.Empty);
            if (current != null && File.Exists(current))
            {
                var bm = p.BaseMap;
                bool covers = bm.CenterX - bm.WidthM / 2 <= x0 && bm.CenterX + bm.WidthM / 2 >= x1
                    && bm.CenterY - bm.HeightM / 2 <= y0 && bm.CenterY + bm.HeightM / 2 >= y1;
                // A ground the user chose stays; a downloaded one stays while it still covers the site.
                if (!current.StartsWith(BaseMapService.OutputFolder(), StringComparison.OrdinalIgnoreCase) || covers && bm.NoStampedCredit) return;
            }
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            // Each side is at least 80 m, so a 60 m wide site is still requested 80 m wide.
            double w = Math.Max(80, x1 - x0), h = Math.Max(80, y1 - y0);
            BaseMapProvider provider = MapTiles.Imagery();
            var (lat, lon) = SiteGeo.ToLatLon(p.Site, cx, cy);
            TilePlan plan = WebMercator.Plan(lat, lon, w, h, provider.TileSize, provider.MaxZoom, 4096, 1200);
            // No tile plan means no download and no message.
            if (plan == null) return;
            // Set only once a download will start, and cleared in finally so a failed download
            // allows a later try.
            _groundBusy = true;
            _status.Text = "Downloading the satellite ground for the 3D view...";
            try
            {
                var img = await BaseMapService.DownloadAsync(plan, provider, provider.UrlTemplate, (string)null, new Progress<string>(t => _status.Text = t), CancellationToken.None, false);
                // The new ground is centred on the padded box, with the size reported by the
                // downloaded image. The project is marked changed, and Load3D runs again so the
                // scene is rebuilt with it.
                p.BaseMap = new ProjectBaseMap { ImageFile = img.Path, CenterX = cx, CenterY = cy, WidthM = img.WidthM, HeightM = img.HeightM, Rotation = 0, Credit = provider.Attribution, NoStampedCredit = true };
                _state.Dirty = true;
                UpdateTitle();
                _status.Text = "Satellite ground ready" + (string.IsNullOrEmpty(img.Note) ? "." : " - " + img.Note);
                Load3D();
            }
            catch (Exception ex) { _status.Text = "No satellite ground (the 3D view works without it): " + ex.Message; }
            finally { _groundBusy = false; }
        }

        public async Task SelfTestShow3D(bool on)
        {
            await Show3D(on);
            // Waits 6 s after showing so the page has time to render before a capture.
            if (on) await Task.Delay(6000);
        }

        public async Task SelfTestCapture3D(string path)
        {
            // Creates or overwrites the file with a PNG of what the web view currently shows.
            using (var file = File.Create(path))
                await _web3d.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
        }

        private void PushWindArrows()
        {
            var wind = _state.Project.WindClimate;
            // Arrows are cleared unless the wind layer is shown, a wind climate and origin exist,
            // and there is at least one plant.
            if (_layerResult?.Layer != "wind" || wind == null || !HasOrigin || _state.Project.Plants.Count == 0) { Script("cz.windArrows(null)"); return; }
            int month = _state.Project.CurrentAnalysisMonth;
            // The chosen month's frequencies are used only when they exist and sum above zero;
            // otherwise the whole-year sector frequencies are used.
            bool monthly = month >= 1 && month <= 12 && wind.MonthlyFrequency?[month - 1]?.Sum() > 0;
            double[] freq = monthly ? wind.MonthlyFrequency[month - 1] : wind.SectorFrequency;
            if (freq == null || freq.Sum() <= 0) { Script("cz.windArrows(null)"); return; }
            // The two most frequent of the 16 sectors, keeping only those above zero; at least one
            // is guaranteed because the sum is positive.
            var top = Enumerable.Range(0, 16).OrderByDescending(i => freq[i]).Take(2).Where(i => freq[i] > 0).ToList();
            int main = top[0];
            double total = freq.Sum();
            string when = month >= 1 && month <= 12 ? CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month) : "All year";
            // Share is the sector's frequency over the total, so 30 out of 120 reads "25 %".
            string text = $"{when}: mostly from the {WindClimate.SectorName(main)}, {freq[main] / total * 100:0} % of hours, {wind.SectorMeanSpeed[main]:0.#} m/s";
            if (top.Count > 1) text += $" · then {WindClimate.SectorName(top[1])} ({freq[top[1]] / total * 100:0} %)";
            // Sectors are 22.5° apart, so sector 4 points from 90°. The second direction is null
            // when only one sector has any frequency.
            double? then = top.Count > 1 ? top[1] * 22.5 : null;
            Script("cz.windArrows(" + JsonSerializer.Serialize(new { from = main * 22.5, then, label = Tr.T(text) }) + ")");
        }

        private static readonly string ProblemOrange = Hex(MapPalette.Class("orange"));
        private static readonly string ProblemRed = Hex(MapPalette.Class("red"));

        /// <summary>
        /// Each guide step pairs a title with a time estimate shown as its lead.
        /// </summary>
        private static readonly (string Title, string Lead)[] GuideSteps =
        {
            ("Find your site", "1 min"),
            ("Choose climate data", "1 min"),
            ("Plant your trees", "2-5 min"),
            ("Check your trees", "≈ 1 min"),
            ("Get the full report", "≈ 40 s"),
        };

        /// <summary>
        /// Each tool group has a key, icon, tooltip and either sub-tools or null for a single tool.
        /// A sub-tool's shortcut is null when it has none.
        /// </summary>
        private static readonly (string Key, string Icon, string Tip, (string Key, string Icon, string Label, string Shortcut)[])[] ToolGroups =
        {
            ("plant", "place-tree", "Plant: trees, rows, a line or hedge, a planted area, a crop field", new (string, string, string, string)[]
            {
                ("place", "place-tree", "Place trees", "T"),
                ("rows", "rows", "Plant rows in an outline", "R"),
                ("line", "windbreak", "Line of trees or hedge", "L"),
                ("field", "planted-area", "Planted area: ground cover, shrubs", "F"),
                ("crop", "crop-field", "Crop field or vegetable beds", "C"),
                ("cad", "download", "Import plants from CAD (DXF)", null),
            }),
            ("areas", "zone", "Areas: soil and water zones, greenhouses, animal places, the site origin", new (string, string, string, string)[]
            {
                ("zone", "zone", "Soil and water zone", "Z"),
                ("structure", "greenhouse", "Greenhouse or shade structure", "G"),
                ("animal", "animal", "Animal building, yard or fence", "A"),
                ("origin", "origin", "Site origin", "O"),
            }),
            ("detect", "detect-tree", "Detect trees: find the existing trees in the satellite image (D)", null),
            ("measure", "measure", "Measure a distance or an area (M)", null),
            ("select", "select", "Select (V)", null),
            ("pan", "pan", "Pan (H)", null),
        };

        /// <summary>
        /// One client is shared by all windows for the life of the process.
        /// </summary>
        private static readonly HttpClient Geocoder = CreateGeocoder();

        /// <summary>
        /// Key, title and subtitle for each optional use of the program.
        /// </summary>
        internal static readonly (string Key, string Title, string Subtitle)[] UseChoices =
        {
            ("crops", "Field crops", "Crop field tool, crop costs and labour"),
            ("greenhouses", "Greenhouses and shade", "Greenhouse tool and inside conditions"),
            ("animals", "Animals", "Animals window, animal places on the map"),
            ("sensors", "Sensors", "Sensors page, measured readings on the phones"),
            ("processing", "Olive mill or processing", "Processing page, lots and traceability codes"),
            ("salt", "Salt or poor water", "Salinity check and its simulation"),
            ("team", "A team paid by the day or piece", "Team and pay page, attendance on the phones"),
        };

        /// <summary>
        /// Open ring of four corners starting at (x, y); with positive w and h it runs
        /// counter-clockwise in y-up coordinates. The first point is not repeated at the end.
        /// </summary>
        internal static List<double[]> RectRing(double x, double y, double w, double h)
        {
            return new List<double[]> { new[] { x, y }, new[] { x + w, y }, new[] { x + w, y + h }, new[] { x, y + h } };
        }

        private string ZoneIdAt(WelroViaProject project, string name, double x, double y)
        {
            // An exact name match on the first zone with that name wins; otherwise the zone under
            // the point is used, and null comes back when there is neither.
            string id = name == null ? null : project.Zones.FirstOrDefault(z => z.Name == name)?.Id;
            if (id == null)
            {
                var zone = _state.ZoneAt(x, y);
                if (zone == null) return null;
                id = zone.Id;
            }
            return id;
        }

        internal static string ReadResource(string name)
        {
            // The name must be the full manifest resource name; an unknown name gives a null
            // stream, and the StreamReader then throws.
            using (var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private static double MirrorX(double x, double w, double width, bool rtl)
        {
            // In right-to-left layout x is measured from the other edge, so x = 10, w = 30, width
            // = 200 gives 160.
            return rtl ? width - x - w : x;
        }

        private void StartDetect()
        {
            // The picked outline goes to DetectTrees; the tool state is set after PickArea and
            // shown as the area tool.
            PickArea("Click the corners of the parcel to search, then Finish. Esc to cancel.", DetectTrees);
            _pickTool = "detect";
            SyncTools("area");
        }

        private static void AppendReportLog(List<string> log, string folder, string text)
        {
            log.Add(text);
            // The whole log is rewritten on each call, so farmreport.txt always matches the list,
            // including every earlier line.
            File.WriteAllLines(Path.Combine(folder, "farmreport.txt"), log);
        }

        internal static List<double[]> BoxRing(double x0, double y0, double x1, double y1)
        {
            return new List<double[]> { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };
        }

        internal static IEnumerable<ComboBox> ComboBoxesIn(DependencyObject d)
        {
            // Depth-first over the logical tree only, yielding the element itself before the combo
            // boxes nested under it.
            if (d is ComboBox c) yield return c;
            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                foreach (var box in ComboBoxesIn(child))
                    yield return box;
        }

        private bool NotRunYet((string, string, Action, string, string) c)
        {
            // Only the first item is used as the key into _ran.
            return !_ran.ContainsKey(c.Item1);
        }

        private static PointXY AlongRow(double x0, double y0, double angle, double u, double v)
        {
            // u runs along the row and v across it, with the angle measured from +y toward +x. At
            // 90°, u = 1 gives (x0 + 1, y0) and v = 1 gives (x0, y0 - 1).
            return new PointXY(x0 + u * Math.Sin(angle) + v * Math.Cos(angle), y0 + u * Math.Cos(angle) - v * Math.Sin(angle));
        }

        private void ChoosePlace()
        {
            ChooseTool("place");
        }

        internal static string MapClickScript((double, double) ll)
        {
            // Fires a Leaflet click at the given latitude and longitude; the invariant culture
            // keeps '.' as the decimal separator inside the script.
            return $"czMap.fire('click', {{ latlng: L.latLng({ll.Item1.ToString(CultureInfo.InvariantCulture)}, {ll.Item2.ToString(CultureInfo.InvariantCulture)}) }});";
        }

        /// <summary>
        /// One entry of the analysis list: its group, key, label, icon, question, search keywords
        /// and the action that opens it.
        /// </summary>
        private sealed class AnalysisItem
        {
            public string Group;
            public string Key;
            public string Label;
            public string Icon;
            public string Question;
            public string Keywords;
            public Action Open;
        }
    }
}
