using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// A small, non-modal window that shows the full site report's progress: the
    /// analyses it runs itself, then the numbers and maps it hands to the report writer.
    /// "Hide" lets the designer keep working while the report finishes; "Cancel" stops
    /// it cleanly between steps.
    /// </summary>
    public sealed class ReportProgressWindow : Window
    {
        // The labels mirror the report's progress messages.
        private static readonly string[] Steps =
        {
            "Reading the design", "Plant collision", "Light and shade", "Irrigation design",
            "Water (52 weeks)", "Nutrients", "Tolerance", "Maintenance", "Wind and pollination",
            "Salinity simulation", "Production forecast", "Budget", "Drawing the plan",
            "Rendering the maps", "Building the pages"
        };

        private readonly System.Collections.Generic.List<(Ellipse Dot, TextBlock Label, TextBlock Sub)> _rows
            = new System.Collections.Generic.List<(Ellipse, TextBlock, TextBlock)>();
        private readonly ProgressBar _bar;
        private readonly TextBlock _percent;
        /// <summary>
        /// Started at construction, so the estimate counts time before the first step too.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// -1 means no step has arrived yet.
        /// </summary>
        private int _current = -1;
        private bool _done;

        /// <summary>True once the designer presses Cancel.</summary>
        public bool IsCancelled { get; private set; }

        /// <summary>True once the designer presses Hide to let the report finish on its own.</summary>
        public bool KeepWorking { get; private set; }

        public ReportProgressWindow()
        {
            Title = "Creating the full report";
            Width = 460;
            SizeToContent = SizeToContent.Height; // a content change (a sub-line appears) grows it
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SetResourceReference(StyleProperty, "CZ.Window");
            Closing += OnClosing;

            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            root.Children.Add(new TextBlock { Text = "Creating the full report", FontSize = 18, FontWeight = FontWeights.SemiBold });
            var hint = new TextBlock
            {
                Text = "Every analysis is run for you - about 40 seconds for a site like the sample.",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            root.Children.Add(hint);

            // The 52-week water simulation takes nearly all of the wall time, so the bar is
            // overall progress - done / (done + doing), counting the current step as half.
            _bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 10, 0, 4) };
            _bar.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy600");
            root.Children.Add(_bar);
            _percent = new TextBlock { FontSize = 13 };
            _percent.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            root.Children.Add(_percent);

            var steps = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (string name in Steps)
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var dot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Top, StrokeThickness = 1.5 };
                dot.SetResourceReference(Shape.StrokeProperty, "CZ.Brush.BorderControl");
                row.Children.Add(dot);
                var text = new StackPanel();
                var label = new TextBlock { Text = name, FontSize = 13 };
                label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
                var sub = new TextBlock { FontSize = 12, Visibility = Visibility.Collapsed };
                sub.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Canopy700");
                text.Children.Add(label);
                text.Children.Add(sub);
                row.Children.Add(text);
                steps.Children.Add(row);
                _rows.Add((dot, label, sub));
            }
            root.Children.Add(steps);

            // Hide / Cancel - sized and spaced like the window's own action row. Hide leaves
            // the job running; Cancel stops it at the next step.
            var actions = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            var hide = new Button { Content = "Hide - tell me when done", Height = 38, Padding = new Thickness(14, 0, 14, 0) };
            hide.SetResourceReference(StyleProperty, "CZ.Button.App");
            // Hide keeps the window alive, so SetText keeps running on it and Finish can still
            // close it and raise the toast.
            hide.Click += (s, e) => { KeepWorking = true; Hide(); };
            DockPanel.SetDock(hide, Dock.Right);
            actions.Children.Add(hide);
            var cancel = new Button { Content = "Cancel", Height = 38, Padding = new Thickness(14, 0, 14, 0), HorizontalAlignment = HorizontalAlignment.Left };
            cancel.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
            // The button only sets the flag and disables itself; the work stops when SetText next
            // runs.
            cancel.Click += (s, e) => { IsCancelled = true; cancel.IsEnabled = false; cancel.Content = "Stopping..."; };
            actions.Children.Add(cancel);
            root.Children.Add(actions);
            Content = root;
        }

        /// <summary>The worker's progress sink: marks the step as it arrives and pumps the UI.</summary>
        public void SetText(string text)
        {
            // A cancel already seen throws before any display change; the check after the pump
            // catches a Cancel click handled during it.
            if (IsCancelled) throw new OperationCanceledException("The report was cancelled.");
            // Trailing dots and spaces are dropped so "Budget..." still matches "Budget".
            string trimmed = (text ?? string.Empty).TrimEnd('.', ' ');
            // "Water (52 weeks): week n" names both the row and its live week.
            string sub = null;
            int idx;
            if (trimmed.Contains(":"))
            {
                string head = trimmed.Substring(0, trimmed.IndexOf(':'));
                // Only the text before the first ':' picks the row, by prefix, so "Water: week 12"
                // finds "Water (52 weeks)".
                idx = Array.FindIndex(Steps, s => s.StartsWith(head, StringComparison.OrdinalIgnoreCase));
                sub = trimmed.Substring(trimmed.IndexOf(':') + 1).Trim();
            }
            else
            {
                // Matching both ways accepts a shortened label and a longer message that begins
                // with the label; the first row in Steps order wins.
                idx = Array.FindIndex(Steps, s => s.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
                                               || trimmed.StartsWith(s, StringComparison.OrdinalIgnoreCase));
            }
            // "Done" points one past the last row, so every row turns done, none is current, and
            // no sub-line is written.
            if (trimmed.Equals("Done", StringComparison.OrdinalIgnoreCase)) idx = Steps.Length;
            // An unrecognised message (-1) or a repeat of the current step leaves the rows as they
            // are and only refreshes the bar.
            if (idx >= 0 && idx != _current) SetCurrent(idx);
            if (sub != null && _current >= 0 && _current < _rows.Count)
            {
                _rows[_current].Sub.Text = sub;
                _rows[_current].Sub.Visibility = Visibility.Visible;
            }
            // Pump the dispatcher (the progress ticks come off a background task), so the
            // window repaints while the report runs - and so Cancel, which enqueues on the
            // UI thread, gets its chance to fire at the next step boundary.
            double overall = Math.Min(1.0, Math.Max(0, (_current + 0.5) / Steps.Length));
            // Overall is (current + 0.5) / 15, clamped to 0..1: none yet (-1) shows 0, "Water" (4)
            // shows 4.5 / 15 = 0.30, and "Done" (15) shows 1.
            _bar.Value = overall;
            // Remaining time assumes the rest runs at the average pace so far: 20 s elapsed at
            // 0.50 overall gives 20 / 0.50 × 0.50 = 20 s left. It is withheld until 5% and 3 s,
            // when early estimates swing widely.
            TimeSpan? left = overall > 0.05 && _clock.Elapsed.TotalSeconds > 3
                ? TimeSpan.FromSeconds(_clock.Elapsed.TotalSeconds / overall * (1 - overall))
                : (TimeSpan?)null;
            // Seconds never round down to 0 while an estimate is shown.
            _percent.Text = $"{overall:P0}" + (left.HasValue ? $" · about {Math.Max(1, Math.Round(left.Value.TotalSeconds)):0} s left" : string.Empty);
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            if (IsCancelled) throw new OperationCanceledException("The report was cancelled.");
        }

        /// <summary>Finished: close, and if the window was hidden, a toast offers to open the report.</summary>
        public void Finish(string message, Action open)
        {
            // Set before Close so OnClosing lets this close through instead of turning it into a
            // cancel.
            _done = true;
            bool hidden = KeepWorking;
            Close();
            if (hidden) CzToast.Show(message, CzToastKind.Done, "Open", open);
        }

        /// <summary>An export failure (the command reports the error itself).</summary>
        public void Stop()
        {
            // Same as Finish: _done first, or the close would be refused and counted as a cancel.
            _done = true;
            Close();
        }

        // The report ticks a done / busy / rest palette, so rows keep their place.
        private void SetCurrent(int idx)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                // With idx equal to the row count, every row is done and none is current.
                bool done = i < idx, now = i == idx;
                _rows[i].Dot.SetResourceReference(Shape.FillProperty, done ? "CZ.Brush.Canopy600" : "CZ.Brush.Surface");
                _rows[i].Dot.SetResourceReference(Shape.StrokeProperty, done || now ? "CZ.Brush.Canopy600" : "CZ.Brush.BorderControl");
                _rows[i].Label.SetResourceReference(TextBlock.ForegroundProperty, done || now ? "CZ.Brush.Ink" : "CZ.Brush.InkMuted");
                _rows[i].Label.FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal;
                // Only the current row keeps a visible sub-line; earlier live lines collapse when
                // the step moves on.
                if (!now) _rows[i].Sub.Visibility = Visibility.Collapsed;
            }
            _current = idx;
        }

        // Closing the window by any other means (Alt+F4) is a cancel, not a leak.
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_done)
            {
                // The window stays open; the worker meets the flag at its next SetText call and
                // stops there.
                e.Cancel = true;
                IsCancelled = true;
            }
        }
    }
}
