/*
 * Builds a collapsible WPF panel that switches a crop health map layer on and off, lets the user
 * pick one of three indices and a month, and lists each zone's value for that choice. Show stores
 * a CloudHealth result, derives the month list from every zone's series, resets the month slider
 * and picks a status message. Render then redraws the date, range labels, chart, alert cards and
 * zone rows from that stored result. MapItems reads the same state to give the map one item per
 * outlined zone. Render and MapItems do nothing until Show has supplied at least one month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelroVia.Desktop.Cloud;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell
{
    // The crop health control. It shows greenness, leaf vigour and canopy moisture per zone,
    // per month, read from satellite images of the farm. It is a layer: with it off the map
    // is given nothing to colour.
    //
    // The numbers are a comparison between your own zones, and with the same month a year
    // earlier.
    public sealed class CropHealthPanel : StackPanel
    {
        private readonly CheckBox _on;
        private readonly StackPanel _body;
        private readonly StackPanel _view;
        private readonly TextBlock _message;
        private readonly StackPanel _alerts;
        private readonly CzSegmented _index;
        private readonly TextBlock _indexName;
        private readonly Slider _month;
        private readonly TextBlock _date;
        private readonly TextBlock _low;
        private readonly TextBlock _high;
        private readonly CropHealthChart _chart;
        private readonly StackPanel _rows;
        private readonly TextBlock _note;
        /// <summary>
        /// Null until the first Show; Show also uses that null to tell the first picture from a
        /// later one.
        /// </summary>
        private CloudHealth _health;
        /// <summary>
        /// Index-aligned with the slider: slider value n stands for _months[n]. It starts empty, so
        /// Month returns null before Show.
        /// </summary>
        private List<string> _months;
        /// <summary>
        /// True only while Show adjusts the slider, so its ValueChanged handler neither renders nor
        /// raises ViewChanged halfway through an update.
        /// </summary>
        private bool _quiet;

        /// <summary>
        /// Indices, IndexNames and the segments of _index share one order, so a single
        /// SelectedIndex picks both the key and its label.
        /// </summary>
        public static readonly string[] Indices = { "ndvi", "ndre", "ndmi" };
        public static readonly string[] IndexNames = { "Greenness (NDVI)", "Leaf vigour (NDRE)", "Canopy moisture (NDMI)" };

        /// <summary>
        /// What a zone's month reads as, by kind: clear (no change flagged), up or down (a change
        /// against the other zones or the year before). Markers are the symbols written beside
        /// the value, Badges the word on its chip.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Markers = new Dictionary<string, string>
        {
            ["clear"] = "●", ["up"] = "▲", ["down"] = "▼",
        };
        /// <summary>
        /// Uses the same three kind keys as Markers.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Badges = new Dictionary<string, string>
        {
            ["clear"] = "Steady", ["up"] = "Greener", ["down"] = "Check it",
        };

        public CropHealthPanel()
        {
            _on = new CheckBox { Content = "Crop health (satellite)", ToolTip = "Colours the zones by what the satellite images show. Needs the project saved to a farm." };
            _body = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            _view = new StackPanel();
            _message = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 0, 0, 8) };
            _alerts = new StackPanel();
            _index = new CzSegmented(new[] { "NDVI", "NDRE", "NDMI" });
            _indexName = new TextBlock { FontSize = 13, Margin = new Thickness(0, 6, 0, 8) };
            // Snapping to whole ticks from 0 keeps the value a usable index into _months. Show
            // sets Maximum.
            _month = new Slider { Minimum = 0, IsSnapToTickEnabled = true, TickFrequency = 1, FlowDirection = FlowDirection.LeftToRight };
            _date = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold };
            _low = new TextBlock { FontSize = 12 };
            _high = new TextBlock { FontSize = 12 };
            _chart = new CropHealthChart { Height = 130, Margin = new Thickness(0, 8, 0, 8) };
            _rows = new StackPanel();
            _note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 8, 0, 0) };
            _months = new List<string>();

            _on.SetResourceReference(StyleProperty, "CZ.Toggle");
            _on.Margin = new Thickness(0, 4, 0, 4);
            // Swaps the plain string for a labelled version, so the text set above only supplies
            // the label.
            _on.Content = LayersPanel.Labeled("plant", (string)_on.Content);
            // Click fires only on user clicks, so TurnOn setting IsChecked does not raise Toggled.
            _on.Click += (s, e) => { _body.Visibility = IsOn ? Visibility.Visible : Visibility.Collapsed; Toggled?.Invoke(IsOn); };
            Children.Add(_on);
            Children.Add(_body);

            foreach (var t in new[] { _message, _indexName, _low, _high, _note })
                t.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            _date.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
            _body.Children.Add(_message);
            _body.Children.Add(_view);

            _view.Children.Add(_alerts);
            _index.SelectionChanged += (s, e) => { Render(); ViewChanged?.Invoke(); };
            _view.Children.Add(_index);
            _view.Children.Add(_indexName);
            _view.Children.Add(_date);
            _month.SetResourceReference(StyleProperty, "CZ.Slider");
            _month.Margin = new Thickness(0, 2, 0, 6);
            // Month moves made by Show are skipped here, because Show renders once itself when it
            // is done.
            _month.ValueChanged += (s, e) => { if (_quiet) return; Render(); ViewChanged?.Invoke(); };
            _view.Children.Add(_month);

            var strip = new UniformGrid { Rows = 1, Height = 12, Margin = new Thickness(0, 0, 0, 3) };
            // One equal-width cell per Ramp colour. MapItems colours zones from the same Ramp, so
            // this strip is the legend for the map.
            foreach (var hex in CropHealthScale.Ramp)
                strip.Children.Add(new Border { Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)) });
            // Forced left-to-right so the ramp and its low and high labels keep their order in a
            // right-to-left layout.
            _view.Children.Add(new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = strip, FlowDirection = FlowDirection.LeftToRight });
            var range = new DockPanel { FlowDirection = FlowDirection.LeftToRight };
            // _high is docked right and added first; _low, as the last child, fills the remaining
            // space from the left.
            DockPanel.SetDock(_high, Dock.Right);
            range.Children.Add(_high);
            range.Children.Add(_low);
            _view.Children.Add(range);
            // A month picked on the chart moves the slider, and the rest follows.
            _chart.MonthPicked += m => _month.Value = m;
            _view.Children.Add(_chart);
            _view.Children.Add(_rows);
            _view.Children.Add(_note);

            // Added to _body rather than _view, so it stays usable while a message has collapsed
            // the view.
            var refresh = new Button { Content = "Get new images", Height = 32, FontSize = 13, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            refresh.SetResourceReference(StyleProperty, "CZ.Button.App");
            refresh.Click += (s, e) => RefreshRequested?.Invoke();
            _body.Children.Add(refresh);
        }

        public event Action<bool> Toggled;
        public event Action ViewChanged;
        public event Action RefreshRequested;

        /// <summary>
        /// IsChecked is nullable; only an explicit true counts as on.
        /// </summary>
        public bool IsOn => _on.IsChecked == true;
        public string Index => Indices[_index.SelectedIndex];
        /// <summary>
        /// Clamps the slider to the last month: with 5 months and the slider at 7, this gives
        /// _months[4].
        /// </summary>
        public string Month => _months.Count == 0 ? null : _months[Math.Min(_months.Count - 1, (int)_month.Value)];

        /// <summary>
        /// Sets the visibility directly because no Click runs, and so Toggled is not raised.
        /// </summary>
        public void TurnOn()
        {
            _on.IsChecked = true;
            _body.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Slider assignments are not quiet here, so this can render more than once; WPF coerces a
        /// month above Maximum down to it.
        /// </summary>
        public void SetView(int index, int month)
        {
            _index.SelectedIndex = index;
            _month.Value = month;
            Render();
        }

        /// <summary>
        /// With keepView true, the chart and rows stay visible under the message.
        /// </summary>
        public void ShowMessage(string text, bool keepView = false)
        {
            _message.Text = Tr.T(text);
            _message.Visibility = Visibility.Visible;
            if (!keepView) _view.Visibility = Visibility.Collapsed;
        }

        public void Show(CloudHealth health)
        {
            var wasEmpty = _health == null;
            _health = health;
            // Dates from every zone's series feed the list, so a month appears if any zone has a
            // point in it.
            _months = CropHealthScale.Months(health.Zones.SelectMany(z => z.Series).Select(p => p.Date));
            // Stay at the month being looked at, unless this is the first picture or the
            // latest month was shown.
            var month = wasEmpty || (int)_month.Value >= (int)_month.Maximum;
            // Worked example: at month 3 of 0..5 with 8 months arriving, Maximum becomes 7 and the
            // value stays 3. At 5, the latest, it jumps to 7. With only 2 months arriving, it
            // drops to 1.
            _quiet = true;
            _month.Maximum = Math.Max(0, _months.Count - 1);
            if (month || _month.Value > _month.Maximum) _month.Value = _month.Maximum;
            _quiet = false;
            // With zero or one month there is nothing to slide between.
            _month.IsEnabled = _months.Count > 1;
            _message.Visibility = Visibility.Collapsed;
            // The checks below are exclusive, and a failure wins over a running job. The first two
            // keep the view; the last two collapse it again.
            _view.Visibility = _months.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (health.Failed) ShowMessage("The satellite service could not be read. Try again later.", true);
            else if (health.Status == "running") ShowMessage("Reading the images. This takes a few minutes the first time.", true);
            else if (health.Zones.Count == 0) ShowMessage("Draw the zones, set the site on the map, then sync with the phones: the satellite view needs their outlines.");
            else if (_months.Count == 0) ShowMessage("No clear image yet.");
            // The attribution is appended as given, without translation.
            _note.Text = Tr.T("Colours compare zones and months on this farm only, not single trees.") + " " + health.Attribution + ".";
            Render();
        }

        private void Render()
        {
            if (_health == null || _months.Count == 0) return;
            var index = Index;
            var month = Month;
            _indexName.Text = Tr.T(IndexNames[_index.SelectedIndex]);

            // Shows the first zone's actual image date for this month, falling back to the month
            // key when no zone has a point there.
            var shown = _health.Zones.Select(z => z.At(month)?.Date).FirstOrDefault(d => d != null);
            _date.Text = shown ?? month;

            // Computed over all months of all zones, not just the current one, so low, high and
            // colours stay comparable as the slider moves.
            var range = Range(index);
            _low.Text = range.HasValue ? CropHealthScale.Format(range.Value.Low) : "";
            _high.Text = range.HasValue ? CropHealthScale.Format(range.Value.High) : "";

            _chart.Show(_health.Zones, _months, index, _months.IndexOf(month));

            _alerts.Children.Clear();
            // Cards are rebuilt on each render, and only alerts with status "new" get one.
            foreach (var a in _health.Alerts.Where(x => x.Status == "new"))
            {
                var card = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8) };
                card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
                card.Child = new TextBlock { Text = Tr.T("Satellite: check {0}").Replace("{0}", a.Zone), TextWrapping = TextWrapping.Wrap, FontSize = 13, FontWeight = FontWeights.SemiBold };
                _alerts.Children.Add(card);
            }

            _rows.Children.Clear();
            // Each dot's colour comes from the zone's position i in Zones.
            for (var i = 0; i < _health.Zones.Count; i++)
            {
                var z = _health.Zones[i];
                var v = z.At(month)?.Of(index);

                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // A dash when the zone has no point for the month or no value for this index.
                var number = ShellUi.Text(v == null ? "-" : CropHealthScale.Format(v.Value), 13, FontWeights.SemiBold);
                number.FlowDirection = FlowDirection.LeftToRight;
                DockPanel.SetDock(number, Dock.Right);
                row.Children.Add(number);
                var dot = ShellUi.Dot(CropHealthChart.ZoneColor(i));
                dot.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(dot);
                row.Children.Add(ShellUi.Text(z.Name, 13));
                _rows.Children.Add(row);
            }
        }

        /// <summary>
        /// Pools every value of the index across all zones and months; callers treat a null result
        /// as no range, leaving the labels blank and the zones uncoloured.
        /// </summary>
        private (double Low, double High)? Range(string index)
        {
            var values = _health.Zones.SelectMany(z => z.Series).Select(p => p.Of(index)).Where(v => v != null).Select(v => v.Value);
            return CropHealthScale.Range(values);
        }

        // What the map is asked to paint: the zones with their outlines, each with its value
        // and colour, and the zones marked for checking. Returns null when the layer is off
        // or there is nothing to colour.
        public object MapItems()
        {
            if (!IsOn || _health == null || _months.Count == 0) return null;
            var index = Index;
            var month = Month;
            var range = Range(index);
            // Alerts are matched to zones by ZoneId here, while Render's cards show the alert's
            // Zone text.
            var alerts = new HashSet<string>(_health.Alerts.Where(a => a.Status == "new").Select(a => a.ZoneId));
            // Zones without an outline of at least three points are left out, since fewer cannot
            // enclose an area.
            return _health.Zones.Where(z => z.Ring != null && z.Ring.Count >= 3)
                .Select(z =>
                {
                    var v = z.At(month)?.Of(index);
                    return new
                    {
                        Ring = z.Ring,
                        Name = z.Name,
                        Value = v == null ? null : CropHealthScale.Format(v.Value),
                        Color = v == null || range == null ? null : CropHealthScale.Ramp[CropHealthScale.Step(v.Value, range.Value)],
                        Alert = alerts.Contains(z.Id)
                    };
                }).ToList();
        }

        /// <summary>
        /// An index key not found in Indices gives -1, which Math.Max turns into the first name.
        /// Kind "zones" gets the comparison with other zones; any other kind gets the year-ago
        /// sentence, with a null month left blank.
        /// </summary>
        public static string ReasonText(CloudHealthReason r)
        {
            string N(double v) => CropHealthScale.Format(v);
            var name = Tr.T(IndexNames[Math.Max(0, Array.IndexOf(Indices, r.Index))]);
            return Tr.T(r.Kind == "zones"
                ? "{0} is lower than the other zones: {1} here, {2} on average."
                : "{0} is lower than a year ago: {1} now, {2} in {3}.")
                .Replace("{0}", name).Replace("{1}", N(r.Value)).Replace("{2}", N(r.Reference))
                .Replace("{3}", r.Month ?? "");
        }
    }
}
