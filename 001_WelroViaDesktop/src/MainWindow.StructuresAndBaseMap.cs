/*
 * Turns traces drawn on the map into project records: plant area outlines, hedges, greenhouses and
 * shade structures. It also manages the base map image and the review of planting rows. Traced
 * points arrive as plan coordinates in metres, are rounded and stored, then the project is marked
 * dirty and the views refreshed. Dialogs stand between each trace and the project, so cancelling
 * one leaves the project as it was. Fields shared across calls carry a step to its finish:
 * _outlinePlant for outline editing, _structureKind for the building menu, _pendingRows for row
 * review, and the cached preview for the own image.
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
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;

namespace WelroVia.Desktop
{
    public sealed partial class MainWindow : IPlantEditor
    {
        /// <summary>Opens the change-in-place outline editor for a selected area.</summary>
        public void EditOutline(int plantId)
        {
            // Only plants with an area boundary of at least three corners can be edited; plants
            // without one, or with a degenerate ring, are ignored.
            var p = _state.Project.Plants.FirstOrDefault(x => x.Id == plantId);
            if (p?.AreaBoundary == null || p.AreaBoundary.Count < 3) return;
            if (_show3D) Show3D(false);                      // the editor is 2D only
            // Remembered so that FinishFieldOutline knows which plant the finished outline belongs
            // to.
            _outlinePlant = plantId;
            _outlineLine = null;
            SetMode("outline", "Drag the corners of " + p.Label
                       + ". Click a midpoint to add a corner, right-click a corner to remove it, then Finish.");
            // The boundary is converted to latitude and longitude and passed to the page as a JSON
            // array inside the script call.
            Script("cz.editOutline(" + JsonSerializer.Serialize(LatLngs(p.AreaBoundary)) + ")");
        }

        private void FinishFieldOutline(List<PointXY> outline)
        {
            // The plant is looked up before _outlinePlant is cleared. The mode is then reset even
            // when the outline is rejected, so outline editing always ends here.
            var p = _state.Project.Plants.FirstOrDefault(x => x.Id == _outlinePlant);
            _outlinePlant = null;
            SetMode("select");
            if (p == null || outline == null || outline.Count < 3) return;
            // Corners are stored as two-element [x, y] arrays rounded to millimetres, e.g.
            // 12.34567 becomes 12.346.
            p.AreaBoundary = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList();
            var c = Centroid(outline); p.XMeters = c.X; p.YMeters = c.Y;   // keep the marker with the area
            _state.Dirty = true;
            RefreshAll(false);
            _status.Text = p.Label + ": new outline, " + ProjectPanel.AreaWords(p.AreaBoundary) + ".";
        }

        // ---- hedges: a traced line with its height and its width ----

        private void AddHedge(List<PointXY> path, double height, double width)
        {
            var p = _state.Project;
            // The next id is one above the current largest, e.g. ids 1, 2 and 5 give 6, or 1 when
            // there are no hedges yet.
            int id = p.Hedges.Count == 0 ? 1 : p.Hedges.Max(h => h.Id) + 1;
            // The name number starts one past the count of distinct labels, and the loop then
            // skips numbers already taken. For example, labels "Hedge 1" and "Hedge 3" give n = 3,
            // which is taken, so n becomes 4.
            int n = p.Hedges.Select(h => h.Label).Distinct().Count() + 1;
            while (p.Hedges.Any(h => h.Label == "Hedge " + n)) n++;
            string name = "Hedge " + n;
            // Each straight segment of the trace becomes its own record with the shared label and
            // consecutive ids, so a path of k points adds k − 1 records.
            for (int i = 1; i < path.Count; i++)
                p.Hedges.Add(new ProjectHedge
                {
                    Id = id++, Label = name,
                    X0Meters = path[i - 1].X, Y0Meters = path[i - 1].Y,
                    X1Meters = path[i].X, Y1Meters = path[i].Y,
                    HeightMeters = height, WidthMeters = width
                });
            _state.Dirty = true;
            RefreshAll(false);
            // The length is the sum of straight segment lengths, e.g. (0,0), (3,4), (3,10) gives 5
            // + 6 = 11 m.
            double len = Enumerable.Range(1, path.Count - 1).Sum(i =>
                Math.Sqrt(Math.Pow(path[i].X - path[i - 1].X, 2) + Math.Pow(path[i].Y - path[i - 1].Y, 2)));
            _status.Text = name + ": " + len.ToString("#,##0.#") + " m, " + height.ToString("0.#")
                           + " m high, " + width.ToString("0.#") + " m wide.";
        }

        private void EditHedge(int id)
        {
            var h = _state.Project.Hedges.FirstOrDefault(x => x.Id == id);
            if (h == null) return;
            // A hedge is the group of segments sharing a label, so the dialog edits or deletes all
            // of them together.
            var part = _state.Project.Hedges.Where(x => x.Label == h.Label).ToList();   // its segments
            var dlg = new HedgeDialog(h.Label, h.HeightMeters, h.WidthMeters, part.Count) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Removing from Hedges inside this loop is possible because part is a separate list
            // made by ToList.
            foreach (var s in part)
                if (dlg.Deleted) _state.Project.Hedges.Remove(s);
                else { s.Label = dlg.HedgeName; s.HeightMeters = dlg.HeightMeters; s.WidthMeters = dlg.WidthMeters; }
            _state.Dirty = true;
            RefreshAll(false);
        }

        // ---- greenhouses and shade structures: each a traced footprint, with the canopy it makes ----

        // The house button asks which kind of building this is before drawing.
        void StructureMenu()
        {
            // The kind is chosen from a menu opened to the right of the structure tool button.
            var menu = new ContextMenu { PlacementTarget = _tools["structure"], Placement = PlacementMode.Right };
            foreach (var (kind, label) in new[]
            {
                (StructureKind.Greenhouse, "Greenhouse"),
                (StructureKind.ShadeStructure, "Shade structure (net, shade house, pergola)")
            })
            {
                var item = new MenuItem { Header = label };
                // Picking an item stores the kind for AddStructure to read when the trace is
                // finished.
                item.Click += (s, e) =>
                {
                    _structureKind = kind;
                    SetMode("structure", "Click the corners of the " + (kind == StructureKind.Greenhouse ? "greenhouse" : "shade structure")
                                        + ", then Finish. Esc to cancel.");
                };
                menu.Items.Add(item);
            }
            // If the menu closes without a choice, the tool display returns to the current mode,
            // undoing the SyncTools call below.
            menu.Closed += (s, e) => { if (_mode != "structure") SyncTools(_mode); };
            menu.IsOpen = true;
            SyncTools("structure");
        }

        // Finishing the trace sets up the new building the way the pond and the well are set up.
        void AddStructure(List<PointXY> outline)
        {
            // Select mode is restored first, so a short or cancelled trace still leaves structure
            // mode.
            SetMode("select");
            if (outline == null || outline.Count < 3) return;
            var p = _state.Project;
            bool greenhouse = _structureKind == StructureKind.Greenhouse;
            // The suggested name is numbered from the count of that kind, e.g. two greenhouses
            // give "Greenhouse 3".
            int count = greenhouse ? p.Greenhouses.Count : p.ShadeStructures.Count;
            var d = new StructureSetupDialog(_structureKind, (greenhouse ? "Greenhouse " : "Shade ") + (count + 1),
                                             false, null, null, true, false)
            {
                Owner = this
            };
            if (d.ShowDialog() != true) return;
            var ring = outline.Select(q => new[] { Math.Round(q.X, 3), Math.Round(q.Y, 3) }).ToList();
            // Ids are drawn from greenhouses and shade structures together, so a new building's id
            // is above every existing one of either kind. The first building gets 1 through
            // DefaultIfEmpty(0).
            int id = p.Greenhouses.Select(g => g.Id).Concat(p.ShadeStructures.Select(s => s.Id))
                                .DefaultIfEmpty(0).Max() + 1;
            // Apply returns the same instance it fills, which lets the new record be built and
            // added in one expression.
            if (greenhouse) p.Greenhouses.Add(Apply(new ProjectGreenhouse { Id = id, Footprint = ring }, d));
            else p.ShadeStructures.Add(Apply(new ProjectShadeStructure { Id = id, Footprint = ring }, d));
            _state.Dirty = true;
            RefreshAll(false);
            _status.Text = d.StructureName + ": " + ProjectPanel.AreaWords(ring)
                           + ". The plants inside follow its conditions in every analysis.";
        }

        // Clicking a traced building in Project edits it the same way.
        void EditStructure(string kind, int id)
        {
            // Any kind other than "greenhouse" is treated as a shade structure.
            var p = _state.Project;
            if (kind == "greenhouse")
            {
                var t = p.Greenhouses.FirstOrDefault(x => x.Id == id);
                if (t == null) return;
                // The stored [x, y] arrays become points again. Optional settings missing from the
                // record fall back to 70 % inside ET0, 0.5 m/s air speed and "none" pollination.
                var def = new GreenhouseDef(t.Id, t.Name, t.Footprint.Select(l => new PointXY(l[0], l[1])).ToList())
                {
                    HeightMeters = t.HeightMeters, TempMinSetpointC = t.TempMinSetpointC, TempMaxSetpointC = t.TempMaxSetpointC,
                    HumidityMinPercent = t.HumidityMinPercent, HumidityMaxPercent = t.HumidityMaxPercent,
                    GlazingTransmittance = t.GlazingTransmittance, InternalShadingPercent = t.InternalShadingPercent,
                    InsideEt0Percent = t.InsideEt0Percent ?? 70, InsideAirSpeedMs = t.InsideAirSpeedMs ?? 0.5,
                    PollinationMode = t.PollinationMode ?? "none"
                };
                var d = new StructureSetupDialog(StructureKind.Greenhouse, t.Name, true, def, null, false, true) { Owner = this };
                if (d.ShowDialog() != true) return;
                // Editing changes the existing record in place; deleting removes it from its list.
                if (d.Deleted) p.Greenhouses.Remove(t); else Apply(t, d);
            }
            else
            {
                var t = p.ShadeStructures.FirstOrDefault(x => x.Id == id);
                if (t == null) return;
                var def = new ShadeStructureDef(t.Id, t.Name, t.Footprint.Select(l => new PointXY(l[0], l[1])).ToList())
                {
                    // A missing type is shown as "Shade net".
                    HeightMeters = t.HeightMeters, ShadingPercent = t.ShadingPercent, Type = t.Type ?? "Shade net",
                    CoveredFromRain = t.CoveredFromRain
                };
                var d = new StructureSetupDialog(StructureKind.ShadeStructure, t.Name, true, null, def, false, true) { Owner = this };
                if (d.ShowDialog() != true) return;
                if (d.Deleted) p.ShadeStructures.Remove(t); else Apply(t, d);
            }
            _state.Dirty = true;
            RefreshAll(false);
        }

        static ProjectGreenhouse Apply(ProjectGreenhouse g, StructureSetupDialog d)
        {
            // Every setting is overwritten from the dialog, including values the designer left
            // unchanged.
            g.Name = d.StructureName;
            g.HeightMeters = d.HeightMeters;
            g.TempMinSetpointC = d.TempMinC; g.TempMaxSetpointC = d.TempMaxC;
            g.HumidityMinPercent = d.HumidityMinPercent; g.HumidityMaxPercent = d.HumidityMaxPercent;
            g.GlazingTransmittance = d.GlazingTransmittance; g.InternalShadingPercent = d.InternalShadingPercent;
            g.InsideEt0Percent = d.InsideEt0Percent; g.InsideAirSpeedMs = d.InsideAirSpeedMs;
            g.PollinationMode = d.PollinationMode;
            return g;
        }

        static ProjectShadeStructure Apply(ProjectShadeStructure s, StructureSetupDialog d)
        {
            // Same copying as the greenhouse overload, for the shade fields.
            s.Name = d.StructureName;
            s.HeightMeters = d.HeightMeters;
            s.ShadingPercent = d.ShadingPercent;
            s.Type = d.ShadeType;
            s.CoveredFromRain = d.CoveredFromRain;
            return s;
        }

        // ---------------- base map imagery ----------------

        bool HasOwnImage => _state.Project.BaseMap?.Credit == OwnImageCredit;

        // Show whatever this site's image source is, without writing the choice down:
        // an uploaded image is remembered per site, and a site that has never been set
        // shows satellite until the designer actually chooses something.
        void RestoreBasemap()
        {
            // An uploaded image always wins. Otherwise streets is kept only if it is already
            // showing, and anything else becomes satellite.
            string wants = HasOwnImage ? "image" : _basemapKind == "streets" ? "streets" : "satellite";
            if (wants == _basemapKind)
            {
                // When the kind is unchanged, the overlay is redrawn or cleared directly instead
                // of switching layers.
                if (wants == "image") ShowOwnImage(); else Script("cz.image(null)");
            }
            else _layers.SetBasemap(wants);
        }

        // Satellite, map or her own picture: one choice, shown honestly.
        void BasemapChanged(string kind)
        {
            // A non-image kind removes the overlay and switches the tiles.
            _basemapKind = kind;
            if (kind != "image")
            {
                Script("cz.image(null)");
                Script("cz.tiles('" + kind + "')");
                return;
            }
            // Satellite tiles lie under the own image. If there is none yet, the chooser is
            // started without waiting for it.
            Script("cz.tiles('satellite')");
            if (!HasOwnImage) { ChooseOwnImage(); return; }
            _layers.SetImageWidth(_state.Project.BaseMap.WidthM);
            ShowOwnImage();
        }

        /// <summary>
        /// "choose" and "opacity" work whether or not an own image exists. The other actions need
        /// one.
        /// </summary>
        async void ImageAction(string action, double value)
        {
            var bm = _state.Project.BaseMap;
            switch (action)
            {
                case "choose":
                    await ChooseOwnImage();
                    return;
                case "opacity":
                    // The opacity is kept so that later redraws in ShowOwnImage pass it along.
                    _imageOpacity = value;
                    Script("cz.imageOpacity(" + value.ToString(CultureInfo.InvariantCulture) + ")");
                    return;
            }
            if (!HasOwnImage) return;
            if (action == "width" && value > 0)
            {
                // Changing the width keeps the aspect ratio, e.g. 200 × 150 m set to 300 m wide
                // gives a ratio of 0.75 and a height of 225 m. The tiny floor avoids dividing by a
                // zero width.
                double ratio = bm.HeightM / Math.Max(0.000001, bm.WidthM);
                bm.WidthM = value;
                bm.HeightM = value * ratio;
            }
            else if (action == "centre")
            {
                // The image is re-centred on the current centre of the map view.
                var c = await MapCentre();
                bm.CenterX = c.X;
                bm.CenterY = c.Y;
            }
            // Any other action that reaches this point still marks the project changed and redraws
            // the image.
            _state.Dirty = true;
            ShowOwnImage();
            Refresh3DSoon();
            UpdateTitle();
        }

        async Task<(double X, double Y)> MapCentre()
        {
            // ExecuteScriptAsync returns the script's value as JSON. Here that value is itself a
            // JSON string, so it is decoded once to a string and then parsed for lat and lon.
            var raw = await _web.CoreWebView2.ExecuteScriptAsync("cz.center()");
            using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(raw));
            var p = doc.RootElement;
            return SiteGeo.FromLatLon(_state.Project.Site,
                p.GetProperty("lat").GetDouble(), p.GetProperty("lon").GetDouble());
        }

        // Her own picture becomes the base map. It is placed in the plan's frame of reference, so
        // the plantation, its shadows and the measurements keep their true place on it, and it is
        // saved with the project, so the plan is the same wherever it is opened.
        async Task ChooseOwnImage()
        {
            // An own image needs the site origin, because its position is stored in plan metres.
            if (!HasOrigin) { _status.Text = "Set the site origin first."; _layers.SetBasemap("satellite"); return; }
            // The image is placed unrotated, with bounds built from plan axes, so a site turned to
            // true north is refused and satellite is restored.
            if (Math.Abs(_state.Project.Site.TrueNorthRad) > 0.000001)
            {
                _status.Text = "This site is turned to true north: place its image in Revit (Satellite Base Map, your own image).";
                _layers.SetBasemap("satellite");
                return;
            }
            var dlg = new OpenFileDialog
            {
                Title = "Your own base map image",
                Filter = "Images (*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp)|*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp"
            };
            // Cancelling falls back to satellite only when no earlier own image exists.
            if (dlg.ShowDialog(this) != true)
            {
                if (!HasOwnImage) _layers.SetBasemap("satellite");
                return;
            }
            int pw, ph;
            try
            {
                // Only the first frame is opened, to read the pixel size. An unreadable file
                // aborts with its error shown.
                var frame = BitmapDecoder.Create(new Uri(dlg.FileName), BitmapCreateOptions.DelayCreation,
                                                 BitmapCacheOption.None).Frames[0];
                pw = frame.PixelWidth; ph = frame.PixelHeight;
            }
            catch (Exception ex) { _status.Text = "That image cannot be read: " + ex.Message; return; }
            var file = dlg.FileName;
            var ext = Path.GetExtension(file).ToLowerInvariant();
            // && binds tighter than ||, so a copy is made for any extension other than jpg, jpeg
            // or png, or when the longer side exceeds 8192 pixels.
            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" || Math.Max(pw, ph) > 8192)
            {
                try { file = WebCopy(file, pw, ph); }
                catch (Exception ex) { _status.Text = "That image cannot be prepared: " + ex.Message; return; }
            }
            // The suggested width is the current image's width, or 200 m for a first image.
            double width = HasOwnImage ? _state.Project.BaseMap.WidthM : 200;
            var ask = Prompt.Ask(this, "Your own image",
                "Its real width on the ground, in metres (you can change it later in the Map panel)",
                width.ToString("0", CultureInfo.InvariantCulture));
            // A comma is accepted as the decimal sign. A blank, unreadable, zero or negative
            // answer cancels.
            if (ask == null || !double.TryParse(ask.Replace(',', '.'), NumberStyles.Float,
                                                CultureInfo.InvariantCulture, out width) || width <= 0)
            {
                if (!HasOwnImage) _layers.SetBasemap("satellite");
                return;
            }
            var mid = await MapCentre();
            _state.Project.BaseMap = new ProjectBaseMap
            {
                ImageFile = file, CenterX = mid.X, CenterY = mid.Y, WidthM = width,
                HeightM = width * ph / Math.Max(1, pw), Rotation = 0, Credit = OwnImageCredit
            };
            _state.Dirty = true;
            _layers.SetImageWidth(width);
            ShowOwnImage();
            Refresh3DSoon();
            UpdateTitle();
            _status.Text = "Your image is placed at the middle of the map. Move the map over the right spot " +
                           "and press Move to the map centre, and set its real width.";
        }

        // An image that is very large or in a format the web page cannot show gets a JPEG
        // copy for display: the original file, name and frame are never altered.
        static string WebCopy(string path, int pw, int ph)
        {
            // The longer side is capped at 8192 pixels, e.g. 10000 × 5000 gives a scale of 0.8192.
            // Only DecodePixelWidth is set, so the height follows the aspect.
            double scale = Math.Min(1, 8192d / Math.Max(pw, ph));
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads the whole image during EndInit.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(path);
            if (scale < 1) source.DecodePixelWidth = (int)(pw * scale);
            source.EndInit();
            string folder = Path.Combine(AppState.DataFolder, "Base maps");
            Directory.CreateDirectory(folder);
            // The copy is named after the source with "-web.jpg", so preparing the same name again
            // replaces the earlier copy.
            string copy = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "-web.jpg");
            var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
            // JPEG has no alpha, so the pixels are converted to 24-bit BGR first.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(source,
                                  System.Windows.Media.PixelFormats.Bgr24, null, 0)));
            using (var stream = File.Create(copy)) encoder.Save(stream);
            return copy;
        }

        // The picture as a small picture inside the page itself. A `file://` reference would tell
        // the web page to read that file from wherever it happens to live, which the page is
        // not allowed to do.
        static string PreviewDataUri(string path)
        {
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(path);
            source.EndInit();
            BitmapSource img = source;
            // The preview's longer side is capped at 4096 pixels, with both axes scaled equally to
            // keep the shape.
            double scale = Math.Min(1, 4096d / Math.Max(source.PixelWidth, source.PixelHeight));
            if (scale < 1) img = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(img,
                                    System.Windows.Media.PixelFormats.Bgr24, null, 0)));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            // The whole JPEG is embedded as base64 in the returned data URI.
            return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
        }

        void ShowOwnImage()
        {
            var bm = _state.Project.BaseMap;
            string file = bm?.ImageFile;
            // A missing file, or a base map that is not the own image, clears the overlay instead.
            if (!HasOwnImage || file == null || !File.Exists(file)) { Script("cz.image(null)"); return; }
            // The cache key joins the path and the last write time. An image edited on disk is
            // therefore encoded again, and an unchanged one reuses the stored preview.
            string key = file + "|" + File.GetLastWriteTimeUtc(file).Ticks;
            if (_imagePreviewKey != key)
            {
                // On failure the key is left unchanged, so the next call tries again.
                try { _imagePreview = PreviewDataUri(file); }
                catch (Exception ex) { _status.Text = "Your image cannot be shown: " + ex.Message; return; }
                _imagePreviewKey = key;
            }
            string url = _imagePreview;
            var site = _state.Project.Site;
            // The south-west and north-east corners are the centre minus and plus half the size.
            // This holds only for an unrotated site, which ChooseOwnImage requires.
            var sw = SiteGeo.ToLatLon(site, bm.CenterX - bm.WidthM / 2, bm.CenterY - bm.HeightM / 2);
            var ne = SiteGeo.ToLatLon(site, bm.CenterX + bm.WidthM / 2, bm.CenterY + bm.HeightM / 2);
            // The page receives the URL, the two corners as two-element arrays in the order
            // ToLatLon returns them, and the opacity.
            Script("cz.image(" + JsonSerializer.Serialize(new { url, bounds = new[]
            {
                new[] { sw.Item1, sw.Item2 }, new[] { ne.Item1, ne.Item2 }
            }, opacity = _imageOpacity }) + ")");
        }

        /// <summary>
        /// The site's true-north angle, converted from radians to degrees.
        /// </summary>
        double TrueNorthDeg => _state.Project.Site.TrueNorthRad * 180 / Math.PI;

        // The bearing of a line, from plan coordinates whose compass is true north.
        double BearingOf(PointXY a, PointXY b) =>
            RowPlanting.Normalize(Math.Atan2(b.X - a.X, b.Y - a.Y) * 180 / Math.PI + TrueNorthDeg);

        // ---- planting in rows ----

        // The designer reviews the rows on the map itself at their first guess; she can
        // turn them and change the spacing before they are planted.
        void ReviewRows(List<PointXY> outline)
        {
            // Rows need a chosen plant and an outline of at least three points.
            if (CurrentPlant() == null || outline == null || outline.Count < 3) return;
            _pendingRows = outline;
            // The first guess follows the outline's longest edge. True north is added to turn it
            // into a compass bearing, rounded to whole degrees.
            _speciesPicker.Options.BearingDeg = Math.Round(
                RowPlanting.Normalize(RowPlanting.LongestEdgeBearingDeg(outline) + TrueNorthDeg));
            ShowRowsReview();
        }

        void ShowRowsReview()
        {
            SetMode("select", "Check the rows on the map: change the direction or the spacing, then Plant. Esc to cancel.");
            var species = (_species.SelectedItem as ComboBoxItem)?.Tag as string;
            // An unreadable age leaves age at 0, since TryParse sets its output to zero on
            // failure.
            double.TryParse(_age.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double age);
            _speciesPicker.Reviewing = true;
            // Reviewing is set before Show.
            _speciesPicker.Show(_toolsPill, _state.Library, species, age, "rows", Tr.T("Plant the trees"));
            PreviewRows();
        }

        // The points exactly as planting will receive them, with any offset applied.
        List<PointXY> PendingPoints()
        {
            // True north is subtracted here, undoing the addition in ReviewRows, so the grid is
            // built in plan coordinates.
            var o = _speciesPicker.Options;
            return RowPlanting.Grid(_pendingRows, o.RowSpacing, o.TreeSpacing,
                                    o.BearingDeg - TrueNorthDeg, o.Offset, -1);
        }
    }
}
