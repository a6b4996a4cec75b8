/*
 * Shows the live weather and local clock for one site, fetched through SiteWeather. SetSite sets
 * the coordinates, shows or hides the card and starts two timers: a 20-second tick that redraws
 * only the time line, and a 15-minute tick that fetches again. Render rebuilds the whole content
 * from the last result or error message. Each fetch remembers the coordinates it was started for
 * and is dropped if the site changed while it ran.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell
{
    /// <summary>
    /// Live weather and local time AT the crew's site: going to work, you want to know
    /// what is happening there right now.
    /// </summary>
    public sealed class WeatherCard : Border
    {
        /// <summary>
        /// Both timers run on the UI dispatcher, so their handlers may touch the visual tree
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        private readonly DispatcherTimer _refresh = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        private readonly TextBlock _time = ShellUi.Text(string.Empty, 12, FontWeights.SemiBold, "CZ.Brush.InkMuted");
        private readonly StackPanel _body = new StackPanel();

        private SiteWeather _now;
        /// <summary>The conditions last fetched for the current site, or null until/unless they arrive.</summary>
        public SiteWeather Now => _now;
        /// <summary>
        /// Either a result or an error message marks the current coordinates as already answered,
        /// which SetSite uses to skip a new fetch.
        /// </summary>
        private double? _lat, _lon;
        private string _problem;

        public WeatherCard()
        {
            CornerRadius = new CornerRadius(12);
            BorderThickness = new Thickness(1);
            Padding = new Thickness(12, 10, 12, 10);
            Margin = new Thickness(0, 10, 0, 0);
            SetResourceReference(BorderBrushProperty, "CZ.Brush.Border");
            SetResourceReference(BackgroundProperty, "CZ.Brush.SurfaceSunken");
            Child = _body;

            _clock.Tick += (s, e) => ShowTime();
            // The refresh tick only fetches; the clock tick does not redraw weather, only the time
            // text.
            _refresh.Tick += async (s, e) => await Load();
        }

        /// <summary>Point the card at the crew's site (null = no site: the card hides, no clock, no weather).</summary>
        public async void SetSite(double? lat, double? lon)
        {
            // Calling again with the same coordinates after a result or error only redraws; if a
            // first fetch is still running, neither is set yet, so a second fetch starts.
            if (lat == _lat && lon == _lon && (_now != null || _problem != null)) { Render(); return; }
            _lat = lat; _lon = lon; _now = null; _problem = null;

            // No site, no card.
            Visibility = lat.HasValue ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Without a site both timers stop, so a hidden card makes no network calls and keeps
            // no clock running.
            if (!lat.HasValue) { _clock.Stop(); _refresh.Stop(); return; }

            Render();
            // The timers start only after the first fetch completes, whether it succeeded or
            // failed, so the first refresh comes 15 minutes after that.
            await Load();
            _clock.Start();
            _refresh.Start();
        }

        private async System.Threading.Tasks.Task Load()
        {
            if (!_lat.HasValue || !_lon.HasValue) return;
            var lat = _lat.Value; var lon = _lon.Value;
            try
            {
                var now = await SiteWeather.FetchAsync(lat, lon);
                // If SetSite moved the card while the request ran, this result belongs to the old
                // site and is discarded without redrawing.
                if (_lat != lat || _lon != lon) return;
                _now = now;
                _problem = null;
            }
            catch (Exception ex)
            {
                if (_lat != lat || _lon != lon) return;
                // Render shows this message only while no result is held: a failed 15-minute
                // refresh after a success keeps showing the older conditions.
                _problem = "Live weather needs the internet (" + ex.Message + ").";
            }
            Render();
        }

        //The clock ticks every 20 seconds; the network is refreshed every 15 minutes.
        private void ShowTime()
        {
            if (_now == null) { _time.Text = "NOW AT THE SITE"; return; }
            // Site time is the current UTC time shifted by the offset from the last fetch; with
            // -18000 seconds, 15:30 UTC shows as 10:30.
            var local = DateTime.UtcNow.AddSeconds(_now.UtcOffsetSeconds);
            var zone = TimeSpan.FromSeconds(_now.UtcOffsetSeconds);
            // TimeSpan's custom "hh:mm" format drops the sign, so it is added by hand: -18000
            // seconds prints "UTC-05:00" and a zero offset prints "UTC+00:00".
            _time.Text = $"NOW AT THE SITE · {local:HH:mm} " +
                         $"(UTC{(zone < TimeSpan.Zero ? "-" : "+")}{zone:hh\\:mm})";
        }

        private void Render()
        {
            // Clearing first detaches the reused _time block, which must have no parent before it
            // is added again.
            _body.Children.Clear();
            ShowTime();
            _body.Children.Add(_time);

            if (_now == null)
            {
                // Before any result, the text is the error if one is held, otherwise the loading
                // message.
                _body.Children.Add(ShellUi.Text(_problem ?? "Getting the weather...", 13,
                    foreground: "CZ.Brush.InkMuted", wrap: true));
                return;
            }

            var w = _now;

            // Icon + temperature + feels like
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
            var icon = CzIcons.Create(w.Icon, 30);
            icon.Margin = new Thickness(0, 0, 10, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
            var temp = ShellUi.Text($"{w.TemperatureC:0}°", 30, FontWeights.SemiBold);
            temp.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(temp);
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            words.Children.Add(ShellUi.Text(w.Words, 14, FontWeights.SemiBold));
            words.Children.Add(ShellUi.Text($"Feels like {w.FeelsLikeC:0}°", 12, foreground: "CZ.Brush.InkMuted"));
            row.Children.Add(words);
            _body.Children.Add(row);

            // The practical facts: humidity and wind
            var grid = new FactGrid();
            grid.Add("water", $"{w.HumidityPercent:0} %", "Humidity");
            // The wind value pairs speed with the compass point it blows from, and the label
            // carries the gust speed.
            grid.Add("wind", $"{w.WindKmh:0} km/h {w.WindFrom}", $"Wind · gusts {w.GustKmh:0}");
            _body.Children.Add(grid);

            // The one useful call, in the same voice as the weather line
            if (w.Advice != null)
            {
                var line = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var warn = CzIcons.Create("warning", 15);
                warn.Margin = new Thickness(0, 1, 6, 0);
                warn.VerticalAlignment = VerticalAlignment.Top;
                warn.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.ClassOrange");
                line.Children.Add(warn);
                line.Children.Add(ShellUi.Text(w.Advice, 13, FontWeights.SemiBold, wrap: true));
                _body.Children.Add(line);
            }

            // The update time is the fetch moment shifted by the site offset, so it reads in site
            // time like the clock above.
            var when = ShellUi.Text(
                $"Open-Meteo · updated {w.FetchedUtc.AddSeconds(w.UtcOffsetSeconds):HH:mm} site time",
                11, foreground: "CZ.Brush.InkMuted");
            when.Margin = new Thickness(0, 6, 0, 0);
            _body.Children.Add(when);
        }

        //Two cells side by side, the height tracks the content.
        private sealed class FactGrid : System.Windows.Controls.Primitives.UniformGrid
        {
            /// <summary>
            /// Two fixed columns, so the two Add calls in Render fill one row and a third would
            /// start a second row.
            /// </summary>
            public FactGrid() { Columns = 2; }

            public void Add(string icon, string value, string label)
            {
                var cell = new DockPanel();
                var glyph = CzIcons.Create(icon, 16);
                glyph.Margin = new Thickness(0, 2, 8, 0);
                glyph.VerticalAlignment = VerticalAlignment.Top;
                glyph.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.InkMuted");
                cell.Children.Add(glyph);
                var text = new StackPanel();
                text.Children.Add(ShellUi.Text(value, 14, FontWeights.SemiBold));
                text.Children.Add(ShellUi.Text(label, 11, foreground: "CZ.Brush.InkMuted"));
                cell.Children.Add(text);
                Children.Add(cell);
            }
        }
    }
}
