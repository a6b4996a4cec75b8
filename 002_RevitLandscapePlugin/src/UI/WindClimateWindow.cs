/*
 * A modal dialog lets the user pick the wind climate used by the plugin's wind modules and two
 * related settings: the terrain roughness around the site and a windbreak hint species. A climate
 * can come from three sources: an online download for the project coordinates, an imported EPW or
 * hourly CSV file, or a simple rose typed into the form. Each source replaces ResultClimate and
 * calls Render, which rebuilds the rose drawing, the fact list and the per-sector table. The
 * roughness and species choices are written back only when Save is pressed, and the caller reads
 * ResultClimate and ResultWindbreakSpeciesId after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Wind tab: the data source, the ground around the site, and the project's shelter hint
    /// species.
    /// </summary>
    public sealed class WindClimateWindow : CzDialogWindow
    {
        /// <summary>
        /// The terrain choices shown in the roughness combo, in display order. The combo index is
        /// used directly as an index into this array, so the two must stay in the same order.
        /// </summary>
        private static readonly (string Name, double Roughness)[] Roughness =
        {
            ("Open bare ground (0.03 m)", 0.03),
            ("Low crops, grass (0.1 m)", 0.1),
            ("Scattered shrubs and trees (0.25 m)", 0.25),
            ("Suburbs, orchards around (0.5 m)", 0.5)
        };

        /// <summary>
        /// The project coordinates are fixed for the life of the dialog and are only read by
        /// DownloadAsync.
        /// </summary>
        private readonly double _siteLat, _siteLon;
        /// <summary>
        /// The container that Render clears and refills each time the climate changes.
        /// </summary>
        private readonly StackPanel _content = new StackPanel();
        private readonly TextBlock _status;
        private readonly Button _downloadButton, _importButton, _simpleButton;
        private readonly ComboBox _roughnessCombo, _windbreakCombo, _simpleDirection;
        private readonly TextBox _simpleMean, _simpleGust;

        /// <summary>
        /// Starts as the climate passed in, which may be null. It is replaced by a successful
        /// download, import or typed rose, and the caller reads it after the dialog closes.
        /// </summary>
        public WindClimate ResultClimate { get; private set; }
        /// <summary>
        /// Null means the default hedge was chosen, because that item's Tag is null.
        /// </summary>
        public string ResultWindbreakSpeciesId { get; private set; }

        public WindClimateWindow(double siteLatitude, double siteLongitude, WindClimate current,
            string windbreakSpeciesId, IEnumerable<Core.Models.PlantSpeciesData> species)
            : base("Wind climate", "The hourly wind both wind modules read: wind risk to trees and wind pollination.", CzDialogSize.Large)
        {
            _siteLat = siteLatitude;
            _siteLon = siteLongitude;
            ResultClimate = current;
            ResultWindbreakSpeciesId = windbreakSpeciesId;

            AddBodySection(CzText.Body($"Project location: {siteLatitude:0.0000}° N, {siteLongitude:0.0000}° E. Directions use the model's plan axes (Y up = north).", wrap: true));
            AddBodySection(_content);

            // Settings: the terrain around the site and the shelter hint species
            Grid settings = CzFormGrid.Create();
            _roughnessCombo = new ComboBox();
            foreach (var r in Roughness) _roughnessCombo.Items.Add(r.Name);
            _roughnessCombo.SelectedIndex = 0;
            if (current != null)
            {
                // Matches the saved roughness to a preset within 1e-6. A value that matches no
                // preset (for example 0.3) gives -1, and the combo falls back to the first entry.
                int existing = Array.FindIndex(Roughness, r => Math.Abs(r.Roughness - current.TerrainRoughness) < 1e-6);
                _roughnessCombo.SelectedIndex = existing >= 0 ? existing : 0;
            }
            _roughnessCombo.ToolTip = "The ground around the planting, for the wind's height profile. Trees inside the design are counted by the shelter rays, not here.";
            CzFormGrid.AddControlRow(settings, "Terrain around the site", _roughnessCombo);

            _windbreakCombo = new ComboBox();
            _windbreakCombo.Items.Add(new ComboBoxItem { Content = "Default dense hedge, 8 m", Tag = null });
            // Groundcover species are left out of the windbreak list, compared without regard to
            // case, and the rest are sorted by common name.
            foreach (var s in species.Where(s => !string.Equals(s.Type, "groundcover", StringComparison.OrdinalIgnoreCase))
                                     .OrderBy(s => s.CommonName))
            {
                var item = new ComboBoxItem { Content = s.CommonName, Tag = s.Id };
                _windbreakCombo.Items.Add(item);
                // Only an exact Id match preselects an item. If the match fails or the saved id is
                // null, SelectedIndex stays -1 and the next line selects the default hedge.
                if (s.Id == windbreakSpeciesId) _windbreakCombo.SelectedItem = item;
            }
            if (_windbreakCombo.SelectedIndex < 0) _windbreakCombo.SelectedIndex = 0;
            CzFormGrid.AddControlRow(settings, "Windbreak hint species", _windbreakCombo);
            AddBodySection(CzGroup.Create("Settings", settings));

            // Fallback: a typed simple rose (approximate, labelled as such everywhere it appears)
            Grid formGrid = CzFormGrid.Create();
            _simpleDirection = new ComboBox();
            for (int s = 0; s < WindClimate.SectorCount; s++) _simpleDirection.Items.Add(WindClimate.SectorName(s));
            // The default sector index; it assumes WindClimate.SectorCount is at least 15.
            _simpleDirection.SelectedIndex = 14;
            CzFormGrid.AddControlRow(formGrid, "Dominant wind from", _simpleDirection);
            // Both speed boxes are free text and are parsed only when the typed rose is applied.
            _simpleMean = CzFormGrid.AddNumericRow(formGrid, "Mean wind speed", "m/s", "4");
            _simpleGust = CzFormGrid.AddNumericRow(formGrid, "Maximum gust", "m/s", "25");
            _simpleButton = CzButtons.Secondary("Use this typed rose");
            _simpleButton.Click += (s, e) => UseSimple();
            AddBodySection(CzGroup.Create("Or type a simple rose",
                new StackPanel
                {
                    Children =
                    {
                        CzText.Hint("Without hourly data: approximate, labelled 'typed rose' in every result."),
                        formGrid,
                        _simpleButton
                    }
                }));

            _status = CzText.Hint(string.Empty);
            AddBodySection(_status);

            // Download / import
            _downloadButton = CzButtons.Primary("Download 10 years for this site (online)");
            // This handler is async void. SetBusy disables the buttons while the download runs so
            // it cannot be started twice.
            _downloadButton.Click += async (s, e) => await DownloadAsync();
            _importButton = CzButtons.Secondary("Import EPW or hourly CSV...");
            _importButton.Click += (s, e) => Import();

            var actions = new WrapPanel();
            foreach (Button b in new[] { _downloadButton, _importButton })
            {
                b.Margin = new Thickness(0, 0, 8, 8);
                actions.Children.Add(b);
            }
            AddBodySection(actions);

            Button cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            Button save = CzButtons.Primary("Save");
            save.IsDefault = true;
            // Roughness is written into whichever climate is current at Save time, so a
            // downloaded, imported or typed climate takes the combo's roughness, not its own.
            // Math.Max guards against an index of -1.
            save.Click += (s, e) =>
            {
                // Without a climate there is nothing to carry the roughness, so only the species
                // id is saved.
                if (ResultClimate != null)
                    ResultClimate.TerrainRoughness = Roughness[Math.Max(0, _roughnessCombo.SelectedIndex)].Roughness;
                ResultWindbreakSpeciesId = (_windbreakCombo.SelectedItem as ComboBoxItem)?.Tag as string;
                DialogResult = true;
            };
            SetFooterButtons(cancel, save);

            // The first render shows either the climate passed in or the warning for a missing
            // climate.
            Render();
        }

        private void Render()
        {
            // The whole view is rebuilt on every call, so Render can be repeated safely after each
            // change.
            _content.Children.Clear();
            WindClimate c = ResultClimate;
            if (c == null)
            {
                _content.Children.Add(Spaced(CzInfoBar.Create(CzInfoBarKind.Warn, "No wind climate yet",
                    "download ten years of hourly wind for the site, import an EPW weather file or an hourly CSV (time, wind_speed, wind_direction, optional wind_gust), or type a simple rose below.")));
                return;
            }

            // The rose next to the facts about it
            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement rose = DrawRose(c);
            Grid.SetColumn(rose, 0);
            columns.Children.Add(rose);

            Grid facts = CzFormGrid.Create();
            AddFact(facts, "Data", c.Name);
            AddFact(facts, "Source", c.IsSimple ? "typed rose (approximate)"
                : c.Source + (string.IsNullOrEmpty(c.Period) ? string.Empty : ", " + c.Period) + $", {c.Hours:N0} hours");
            AddFact(facts, "Dominant wind", $"from {WindClimate.SectorName(c.DominantSector)}, {c.SectorFrequency[c.DominantSector] * 100:0} % of hours");
            AddFact(facts, "Calm", $"{c.CalmFraction * 100:0} % of hours (below {0.5} m/s)");
            AddFact(facts, "Gust factor", c.GustFactor.ToString("0.00", CultureInfo.InvariantCulture)
                + (c.GustFactorMeasured ? " (measured)" : " (default - no gusts in the data)"));
            AddFact(facts, "Design gust", $"{c.DesignGust:0.#} m/s - {c.DesignGustBasis}");
            Grid.SetColumn(facts, 1);
            columns.Children.Add(facts);
            _content.Children.Add(Spaced(columns));

            // The sector table
            var rows = Enumerable.Range(0, WindClimate.SectorCount).Select(s => new
            {
                Sector = WindClimate.SectorName(s),
                Share = (c.SectorFrequency[s] * 100).ToString("0.0", CultureInfo.InvariantCulture),
                Mean = c.SectorMeanSpeed[s].ToString("0.0", CultureInfo.InvariantCulture),
                K = c.WeibullK[s].ToString("0.00", CultureInfo.InvariantCulture),
                C = c.WeibullC[s].ToString("0.0", CultureInfo.InvariantCulture),
                Above15 = (c.Exceedance(s, 15.0) * c.SectorFrequency[s] * 8760.0).ToString("0.#", CultureInfo.InvariantCulture)
            }).ToList();

            var grid = CzResultsTable.Create();
            // The height is capped so that a long sector list scrolls inside the table.
            grid.MaxHeight = 220;
            grid.ItemsSource = rows;
            grid.Columns.Add(new DataGridTextColumn { Header = "From", Binding = new Binding("Sector") });
            grid.Columns.Add(CzResultsTable.TextColumn("Hours (%)", "Share", numeric: true));
            grid.Columns.Add(CzResultsTable.TextColumn("Mean (m/s)", "Mean", numeric: true));
            grid.Columns.Add(CzResultsTable.TextColumn("Weibull k", "K", numeric: true));
            grid.Columns.Add(CzResultsTable.TextColumn("Weibull c (m/s)", "C", numeric: true));
            grid.Columns.Add(CzResultsTable.TextColumn("h/yr above 15 m/s", "Above15", numeric: true));
            _content.Children.Add(grid);
        }

        /// <summary>A wind rose: petals whose length is the share of the hours, coloured by mean speed.</summary>
        internal static FrameworkElement DrawRose(WindClimate c)
        {
            // Left-to-right flow is forced so that the compass geometry does not mirror under a
            // right-to-left UI.
            var canvas = new Canvas { Width = 210, Height = 210, Margin = new Thickness(0, 0, 12, 0), FlowDirection = FlowDirection.LeftToRight };
            const double centre = 105, maxLength = 88;

            // The reference rings sit at a third, two thirds and all of maxLength, with radii of
            // about 29, 58 and 88 px. Each ring is offset by its radius so that all three share
            // the centre point.
            foreach (double fraction in new[] { 0.33, 0.66, 1.0 })
            {
                var ring = new Ellipse { Width = maxLength * 2 * fraction, Height = maxLength * 2 * fraction, Stroke = new SolidColorBrush(Color.FromRgb(201, 206, 214)), StrokeThickness = 1 };
                Canvas.SetLeft(ring, centre - maxLength * fraction);
                Canvas.SetTop(ring, centre - maxLength * fraction);
                canvas.Children.Add(ring);
            }

            // The 1e-6 floor avoids division by zero when every sector frequency or mean speed is
            // zero.
            double top = Math.Max(1e-6, c.SectorFrequency.Max());
            double topSpeed = Math.Max(1e-6, c.SectorMeanSpeed.Max());
            for (int s = 0; s < WindClimate.SectorCount; s++)
            {
                // Lengths are scaled to the busiest sector, so that sector always reaches the
                // outer ring. With a top share of 0.2, a sector at 0.001 gets 0.44 px and is
                // skipped by the next line.
                double length = maxLength * c.SectorFrequency[s] / top;
                if (length < 0.5) continue;
                // The petal spans the 22.5° the sector covers
                double a = (WindClimate.SectorCenterDeg(s) - 11.25 + 1) * Math.PI / 180.0;
                double b = (WindClimate.SectorCenterDeg(s) + 11.25 - 1) * Math.PI / 180.0;
                double fraction = c.SectorMeanSpeed[s] / topSpeed;
                // The colour is interpolated linearly by mean speed relative to the fastest
                // sector. At fraction 0.5 the channels are 95+51=146, 163-64.5→98 and
                // 236-102.5→133, truncated to bytes.
                Color fill = Color.FromRgb((byte)(95 + 102 * fraction), (byte)(163 - 129 * fraction), (byte)(236 - 205 * fraction));
                var petal = new Polygon { Fill = new SolidColorBrush(fill), Stroke = Brushes.White, StrokeThickness = 0.8 };
                petal.Points.Add(new Point(centre, centre));
                // Compass angles are turned into canvas points with sine for x and minus cosine
                // for y, so 0° points up and angles increase clockwise, with 90° to the right.
                petal.Points.Add(new Point(centre + length * Math.Sin(a), centre - length * Math.Cos(a)));
                petal.Points.Add(new Point(centre + length * Math.Sin(b), centre - length * Math.Cos(b)));
                petal.ToolTip = $"From {WindClimate.SectorName(s)}: {c.SectorFrequency[s] * 100:0.0} % of hours, mean {c.SectorMeanSpeed[s]:0.0} m/s";
                canvas.Children.Add(petal);
            }

            foreach (var (letter, degrees) in new[] { ("N", 0.0), ("E", 90.0), ("S", 180.0), ("W", 270.0) })
            {
                var label = new TextBlock { Text = letter, FontWeight = FontWeights.Bold, FontSize = 11 };
                label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
                double angle = degrees * Math.PI / 180.0;
                // The letters sit 9 px outside the outer ring. The -4 and -8 offsets roughly
                // centre an 11 pt glyph on that point.
                Canvas.SetLeft(label, centre + (maxLength + 9) * Math.Sin(angle) - 4);
                Canvas.SetTop(label, centre - (maxLength + 9) * Math.Cos(angle) - 8);
                canvas.Children.Add(label);
            }
            return canvas;
        }

        private static FrameworkElement Spaced(FrameworkElement element)
        {
            element.Margin = new Thickness(0, 0, 0, 10);
            return element;
        }

        private static void AddFact(Grid grid, string label, string value)
        {
            CzFormGrid.AddControlRow(grid, label, CzText.Body(value, wrap: true));
        }

        private void SetBusy(bool busy, string message)
        {
            // The Save and Cancel buttons are not disabled, so the dialog can still be closed
            // during a download.
            foreach (Button b in new[] { _downloadButton, _importButton, _simpleButton }) b.IsEnabled = !busy;
            _status.Text = message ?? string.Empty;
        }

        private async System.Threading.Tasks.Task DownloadAsync()
        {
            // A location of exactly (0, 0) is treated as unset and no request is made.
            if (Math.Abs(_siteLat) < 1e-9 && Math.Abs(_siteLon) < 1e-9)
            {
                _status.Text = "The project location is not set (0, 0). Set it with Setup > Project Location first.";
                return;
            }
            SetBusy(true, "Downloading ten years of hourly wind (speed, direction, gusts) for the project coordinates - this can take a minute...");
            try
            {
                // ResultClimate is replaced only if the fetch succeeds. On failure the previous
                // climate stays, and the status shows the exception message.
                ResultClimate = await WindAnalysisService.FetchOnlineAsync(_siteLat, _siteLon);
                SetBusy(false, "Downloaded. Press Save to use it.");
            }
            catch (Exception ex)
            {
                SetBusy(false, "Download failed: " + ex.Message);
            }
            // Render runs after success or failure alike, so the view always matches
            // ResultClimate.
            Render();
        }

        private void Import()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Weather files (*.epw;*.csv)|*.epw;*.csv|All files (*.*)|*.*",
                Title = "Import hourly wind"
            };
            // ShowDialog returns a nullable bool, and only an explicit true (a chosen file) goes
            // on to the import.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Any exception from reading or parsing is turned into a status message, and the
                // earlier climate is kept.
                ResultClimate = WindAnalysisService.ImportFile(dialog.FileName);
                _status.Text = "Imported. Press Save to use it.";
            }
            catch (Exception ex)
            {
                _status.Text = "Import failed: " + ex.Message;
            }
            Render();
        }

        private void UseSimple()
        {
            // Both values are parsed with the invariant culture, so a decimal comma such as "4,5"
            // is rejected. A value of zero or below also fails, and the short-circuit means the
            // gust is read only if the mean passes.
            if (!double.TryParse(_simpleMean.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double mean) || mean <= 0
                || !double.TryParse(_simpleGust.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double gust) || gust <= 0)
            {
                _status.Text = "Enter a mean speed and a maximum gust above 0 (m/s).";
                return;
            }
            // The chosen sector is passed to the builder as its centre angle in degrees, not as
            // the sector index.
            ResultClimate = WindClimateBuilder.FromSimple(WindClimate.SectorCenterDeg(_simpleDirection.SelectedIndex), mean, gust, "Typed wind rose");
            _status.Text = "Typed rose ready. Press Save to use it.";
            Render();
        }
    }
}
