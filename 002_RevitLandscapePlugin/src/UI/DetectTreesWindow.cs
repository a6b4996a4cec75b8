using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitLandscapePlugin.Core.Cad;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Reviews the trees found in a satellite image: choose the species and the age class you
    /// expect (they set the crown sizes looked for), run the detection, click a wrong mark to
    /// leave it out, then place the rest. The trees come back in model metres with an age read
    /// from their crown width on the species' growth curve.
    /// </summary>
    public sealed class DetectTreesWindow : CzDialogWindow
    {
        private readonly DetectionRaster _raster;
        private readonly ComboBox _species = new() { MinWidth = 220 };
        private readonly CzSegmented _age = new("Young", "Adult", "Old") { SelectedIndex = 1 };
        private readonly Slider _sensitivity = new() { Minimum = 0, Maximum = 1, Value = 0.5, Width = 180, TickFrequency = 0.1, IsSnapToTickEnabled = true };
        private readonly CheckBox _rows = new() { Content = "The trees stand in regular rows (fill the gaps of the rows)", IsChecked = true };
        private readonly ComboBox _zone = new() { MinWidth = 220 };
        private readonly Canvas _marks;
        private readonly TextBlock _summary = CzText.Body(string.Empty, muted: true);
        private readonly Button _place = CzButtons.Primary("Place the trees");
        private readonly List<(DetectedTree Tree, Ellipse Mark, bool Keep)> _found = new();
        private int _run;
        private string _headline;

        /// <summary>The species the trees are placed as.</summary>
        public PlantSpeciesData Species { get; private set; }

        /// <summary>The zone the trees join, or null for none.</summary>
        public string ZoneId { get; private set; }

        /// <summary>The kept trees: model X and Y (m), crown diameter (m), age (years) and a label
        /// for marks that filled a gap of the rows or stand off them (else null).</summary>
        public List<(double X, double Y, double CrownM, double Age, string Label)> Trees { get; } = new();

        public DetectTreesWindow(DetectionRaster raster, IEnumerable<PlantSpeciesData> species, IEnumerable<SiteZone> zones,
            string zoneId, string speciesId)
            : base("Find the trees in the image", "The trees already standing in the outline. Click a wrong mark to leave it out, then place the others.", CzDialogSize.Large)
        {
            _raster = raster;
            foreach (var s in species.OrderBy(s => s.CommonName ?? s.Id, StringComparer.CurrentCultureIgnoreCase))
            {
                var item = new ComboBoxItem { Content = (s.CommonName ?? s.Id) + (string.IsNullOrEmpty(s.Variety) ? string.Empty : " '" + s.Variety + "'"), Tag = s };
                _species.Items.Add(item);
                if (s.Id == speciesId) _species.SelectedItem = item;
            }
            if (_species.SelectedItem == null && _species.Items.Count > 0) _species.SelectedIndex = 0;
            _zone.Items.Add(new ComboBoxItem { Content = "(no zone)" });
            foreach (var z in zones)
            {
                var item = new ComboBoxItem { Content = z.Name ?? z.Id, Tag = z.Id };
                _zone.Items.Add(item);
                if (z.Id == zoneId) _zone.SelectedItem = item;
            }
            if (_zone.SelectedItem == null) _zone.SelectedIndex = 0;

            var form = CzFormGrid.Create();
            CzFormGrid.AddControlRow(form, "Species", _species);
            CzFormGrid.AddControlRow(form, "Age of the trees", _age);
            CzFormGrid.AddControlRow(form, "Sensitivity (more finds more)", _sensitivity);
            CzFormGrid.AddControlRow(form, "Zone", _zone);
            AddBodySection(form);
            AddBodySection(_rows);

            // The image at its own pixel size, with the marks on top, scaled to fit the dialog.
            var image = new Image { Source = raster.ToBitmap(), Width = raster.Width, Height = raster.Height };
            _marks = new Canvas { Width = raster.Width, Height = raster.Height };
            var layers = new Grid { FlowDirection = FlowDirection.LeftToRight };
            layers.Children.Add(image);
            layers.Children.Add(_marks);
            AddBodySection(new Viewbox { Child = layers, Height = 440, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
            AddBodySection(_summary);

            var detect = CzButtons.Secondary("Find again");
            detect.Click += (_, _) => Detect();
            SetFooterLeft(detect);
            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            _place.IsDefault = true;
            _place.IsEnabled = false;
            _place.Click += (_, _) => Accept();
            SetFooterButtons(cancel, _place);

            Loaded += (_, _) => Detect();
        }

        private PlantSpeciesData Chosen => (_species.SelectedItem as ComboBoxItem)?.Tag as PlantSpeciesData;

        private TreeAgeClass AgeClass => (TreeAgeClass)Math.Max(0, _age.SelectedIndex);

        /// <summary>Runs the detection off the UI thread with the crown window of the chosen
        /// species and age; a later run replaces an earlier one still going.</summary>
        private void Detect()
        {
            var (min, max) = TreeDetectionPresets.CrownRange(Chosen, AgeClass);
            var options = new TreeDetectionOptions { MinDiameterM = min, MaxDiameterM = max, Sensitivity = _sensitivity.Value };
            bool rows = _rows.IsChecked == true;
            int run = ++_run;
            _place.IsEnabled = false;
            _summary.Text = "Looking for crowns " + min.ToString("0.#") + " to " + max.ToString("0.#") + " m wide...";
            Task.Run(() => TreeDetectionService.Detect(_raster, options, rows)).ContinueWith(t => Dispatcher.Invoke(() =>
            {
                if (run != _run) return;
                if (t.IsFaulted) { _summary.Text = "Detection failed: " + t.Exception?.GetBaseException().Message; return; }
                Show(t.Result.trees, t.Result.orchard, t.Result.note);
            }));
        }

        private void Show(List<DetectedTree> trees, OrchardLayout orchard, string note)
        {
            _marks.Children.Clear();
            _found.Clear();
            _headline = null;
            double thickness = Math.Max(1.5, _raster.Width / 400.0);
            foreach (var tree in trees)
            {
                // A crown the rows expect but nobody found gets a minimum size so it can be seen.
                double r = Math.Max(tree.RadiusPx, 2.0 / _raster.MetersPerPixel);
                var mark = new Ellipse
                {
                    Width = 2 * r, Height = 2 * r, StrokeThickness = thickness,
                    Stroke = tree.Missing ? Brushes.Orange : tree.FromGrid ? Brushes.Cyan : Brushes.Yellow,
                    Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 0)),
                    ToolTip = tree.Missing ? "A gap in the rows: no tree here" : tree.FromGrid ? "Fills a gap of the rows" : "Found",
                };
                if (tree.Missing) mark.StrokeDashArray = new DoubleCollection { 2, 2 };
                Canvas.SetLeft(mark, tree.X - r);
                Canvas.SetTop(mark, tree.Y - r);
                int index = _found.Count;
                _found.Add((tree, mark, !tree.Missing));
                if (!tree.Missing) mark.MouseLeftButtonUp += (_, _) => Toggle(index);
                _marks.Children.Add(mark);
            }
            Count(orchard, note);
        }

        /// <summary>A click leaves a mark out, a second one takes it back.</summary>
        private void Toggle(int index)
        {
            var (tree, mark, keep) = _found[index];
            _found[index] = (tree, mark, !keep);
            mark.Opacity = keep ? 0.3 : 1.0;
            Count(null, null);
        }

        /// <summary>What the run found, then how many marks are kept to place.</summary>
        private void Count(OrchardLayout orchard, string note)
        {
            if (orchard != null || note != null || _headline == null)
                _headline = $"{_found.Count(f => !f.Tree.Missing && !f.Tree.FromGrid)} crowns found"
                    + (orchard == null ? string.Empty
                        : $", rows {orchard.SpacingAlongM:0.#} x {orchard.SpacingAcrossM:0.#} m ({orchard.Filled} gaps filled, {orchard.Missing} left empty)")
                    + (string.IsNullOrEmpty(note) ? "." : ". " + note);
            int kept = _found.Count(f => f.Keep);
            _place.IsEnabled = kept > 0 && Chosen != null;
            _place.Content = kept == 1 ? "Place 1 tree" : $"Place {kept} trees";
            _summary.Text = _headline + $" {kept} marked to place.";
        }

        private void Accept()
        {
            var species = Chosen;
            if (species == null) return;
            var (minAge, maxAge) = TreeDetectionPresets.AgeRange(species, AgeClass);
            var kept = _found.Where(f => f.Keep).Select(f => f.Tree).ToList();
            // The age follows the crown width, kept inside the chosen age class.
            double AgeOf(double crownM) => Math.Round(Math.Max(minAge, Math.Min(maxAge, CadSpeciesMatcher.AgeFromCanopyWidth(species, crownM))), 1);
            var measured = kept.Where(t => !t.FromGrid).Select(t => 2 * t.RadiusPx * _raster.MetersPerPixel).OrderBy(d => d).ToList();
            // A tree the rows filled in has no crown of its own: it takes the middle crown width.
            double typical = measured.Count > 0 ? measured[measured.Count / 2] : TreeDetectionPresets.CrownRange(species, AgeClass).MinSqM;
            Trees.Clear();
            foreach (var tree in kept)
            {
                var (x, y) = _raster.ToModel(tree.X, tree.Y);
                double crown = tree.FromGrid ? typical : 2 * tree.RadiusPx * _raster.MetersPerPixel;
                Trees.Add((x, y, crown, AgeOf(crown), tree.FromGrid ? "(fills a row gap)" : tree.OffGrid ? "(off the row)" : null));
            }
            Species = species;
            ZoneId = (_zone.SelectedItem as ComboBoxItem)?.Tag as string;
            DialogResult = true;
        }
    }
}
