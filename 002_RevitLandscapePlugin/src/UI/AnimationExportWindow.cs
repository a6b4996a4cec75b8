/*
 * Builds a settings dialog for exporting an analysis animation and turns the chosen options into
 * an AnimationRequest with a nested AnimationJob. In the Plan 2D view, Export reads the model
 * through AnimationService.Prepare inside the host's Run call, then computes and encodes the
 * frames on a Task.Run worker. In the Revit 3D view, the frames come from Capture3DHook and are
 * encoded inside the Run call itself. Every path ends in Done, which restores the buttons and
 * progress bar. Because Encode and Done can run off the UI thread, they touch controls only
 * through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>Exports a time-based analysis as an animated GIF, MP4 or WebP.
    /// The frames are prepared through <see cref="AnimationService.Prepare"/> and
    /// then computed and encoded on a background thread that reports its own progress.</summary>
    public sealed class AnimationExportWindow : CzAnalysisResultsWindow
    {
        private readonly ComboBox _kind;
        private readonly ComboBox _format;
        private readonly ComboBox _view;
        private readonly ComboBox _step;
        private readonly ComboBox _pollenStep;
        private readonly ComboBox _size;
        private readonly TextBox _date;
        private readonly TextBox _yearFrom;
        private readonly TextBox _yearTo;
        private readonly TextBox _yearStep;
        private readonly TextBox _fps;
        private readonly TextBox _ffmpeg;
        private readonly TextBox _title;
        private readonly CheckBox _loop;
        private readonly CheckBox _mark;
        private readonly FrameworkElement _dateRow;
        private readonly FrameworkElement _yearsRow;
        private readonly FrameworkElement _pollenRow;
        private readonly ProgressBar _bar;
        private readonly Button _export;
        private readonly Button _cancel;
        /// <summary>
        /// Replaced on each export so that the Cancel and Close buttons signal only the running
        /// job's token.
        /// </summary>
        private CancellationTokenSource _cts;

        public AnimationExportWindow()
            : base("Export animation", 220, 140, CzDialogSize.Medium)
        {
            AddSection(CzText.Hint("Animates a time-based analysis as GIF (shares anywhere), MP4 or WebP (smaller, better colours - need FFmpeg). " +
                "Frames are computed first, then drawn with a fixed title, time stamp, legend, scale bar and north arrow."), 12);

            var form = CzFormGrid.Create();
            _kind = new ComboBox();
            // Lists every AnimationKind in enum declaration order, so the first declared kind is
            // the default selection.
            foreach (AnimationKind kind in Enum.GetValues(typeof(AnimationKind)))
                _kind.Items.Add(new ComboBoxItem { Content = AnimationRequest.Label(kind), Tag = kind });
            _kind.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so it does not fire while
            // _dateRow and the other rows are still null; UpdateRows at the end of the constructor
            // applies the first layout instead.
            _kind.SelectionChanged += delegate { UpdateRows(); };
            CzFormGrid.AddControlRow(form, "Animation", _kind);
            _title = CzFormGrid.AddTextRow(form, "Title (empty = automatic)", string.Empty);
            AddSection(form, 4);

            var time = CzFormGrid.Create();
            // The default is 21 June of the current year, written in invariant yyyy-MM-dd form so
            // that Export's invariant DateTime.TryParse reads it back unchanged.
            _date = CzFormGrid.AddTextRow(time, "Date", new DateTime(DateTime.Today.Year, 6, 21)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            _step = new ComboBox();
            // Tags are boxed doubles because Export unboxes them with a (double) cast; an int tag
            // here would throw InvalidCastException.
            _step.Items.Add(new ComboBoxItem { Content = "every 15 min", Tag = 15.0 });
            _step.Items.Add(new ComboBoxItem { Content = "every 30 min", Tag = 30.0 });
            _step.Items.Add(new ComboBoxItem { Content = "every hour", Tag = 60.0 });
            _step.SelectedIndex = 1;
            CzFormGrid.AddControlRow(time, "Frames", _step);
            _dateRow = time;
            AddSection(time, 4);

            var years = CzFormGrid.Create();
            _yearFrom = CzFormGrid.AddNumericRow(years, "From year", "(0 = Timeline year)", "0");
            _yearTo = CzFormGrid.AddNumericRow(years, "To year", string.Empty, "20");
            _yearStep = CzFormGrid.AddNumericRow(years, "Every", "years", "1");
            _yearsRow = years;
            AddSection(years, 4);

            var pollen = CzFormGrid.Create();
            _pollenStep = new ComboBox();
            // Tag 0 selects one frame per bloom day and 3 selects a frame every three daytime
            // hours; Export unboxes these as int.
            _pollenStep.Items.Add(new ComboBoxItem { Content = "one frame per bloom day", Tag = 0 });
            _pollenStep.Items.Add(new ComboBoxItem { Content = "one frame per 3 daytime hours", Tag = 3 });
            _pollenStep.SelectedIndex = 0;
            CzFormGrid.AddControlRow(pollen, "Frames", _pollenStep);
            _pollenRow = pollen;
            AddSection(pollen, 4);

            var output = CzFormGrid.Create();
            _view = new ComboBox();
            _view.Items.Add(new ComboBoxItem { Content = "Plan 2D (analysis colours)", Tag = AnimationView.Plan2D });
            // The 3D choice appears only when a capture hook is registered; otherwise Plan2D is
            // the only item.
            if (AnimationService.Capture3DHook != null)
                _view.Items.Add(new ComboBoxItem { Content = "The active Revit 3D view", Tag = AnimationView.Revit3D });
            _view.SelectedIndex = 0;
            CzFormGrid.AddControlRow(output, "View", _view);
            _format = new ComboBox();
            _format.Items.Add(new ComboBoxItem { Content = "GIF", Tag = AnimationFormat.Gif });
            _format.Items.Add(new ComboBoxItem { Content = "MP4 (FFmpeg)", Tag = AnimationFormat.Mp4 });
            _format.Items.Add(new ComboBoxItem { Content = "WebP (FFmpeg)", Tag = AnimationFormat.WebP });
            _format.SelectedIndex = 0;
            CzFormGrid.AddControlRow(output, "Format", _format);
            _size = new ComboBox();
            // Tags are unboxed as int both for WidthPx and for the GIF width check in
            // UpdateFormatLimits.
            _size.Items.Add(new ComboBoxItem { Content = "1200 px - web, email", Tag = 1200 });
            _size.Items.Add(new ComboBoxItem { Content = "1920 px - Full HD", Tag = 1920 });
            _size.Items.Add(new ComboBoxItem { Content = "2560 px - 2K (MP4 / WebP)", Tag = 2560 });
            _size.Items.Add(new ComboBoxItem { Content = "3840 px - 4K (MP4 / WebP)", Tag = 3840 });
            _size.SelectedIndex = 0;
            CzFormGrid.AddControlRow(output, "Size", _size);
            // Wired only after _size is filled, because UpdateFormatLimits walks its items; the
            // direct call applies the limits for the default GIF format.
            _format.SelectionChanged += delegate { UpdateFormatLimits(); };
            UpdateFormatLimits();
            _fps = CzFormGrid.AddNumericRow(output, "Speed", "frames / s", "8");
            // Pre-filled with whatever FfmpegEncoder.Find(null) locates, or left blank when it
            // finds nothing.
            _ffmpeg = CzFormGrid.AddTextRow(output, "FFmpeg (empty = on the PATH)", FfmpegEncoder.Find(null) ?? string.Empty);
            _loop = new CheckBox { Content = "Loop", IsChecked = true };
            CzFormGrid.AddControlRow(output, string.Empty, _loop);
            _mark = new CheckBox { Content = "WelroVia / Garrafen Labs mark", IsChecked = true };
            CzFormGrid.AddControlRow(output, string.Empty, _mark);
            AddSection(CzGroup.Create("Output", output), 12);

            _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 12, Visibility = Visibility.Collapsed };
            AddSection(_bar, 6);
            _export = CzButtons.Primary("Export...");
            _export.Click += delegate { Export(); };
            _cancel = CzButtons.Secondary("Cancel");
            _cancel.IsEnabled = false;
            // Cancel only signals the token; the buttons and bar are reset later by Done once the
            // worker stops.
            _cancel.Click += delegate { if (_cts != null) _cts.Cancel(); };
            var close = CzButtons.Secondary("Close");
            // Signals any running export before closing the window.
            close.Click += delegate { if (_cts != null) _cts.Cancel(); Close(); };
            AddButtonRow(_export, _cancel, close);
            UpdateRows();
        }

        private AnimationKind Kind
        {
            get { return (AnimationKind)((ComboBoxItem)_kind.SelectedItem).Tag; }
        }

        private void UpdateRows()
        {
            AnimationKind kind = Kind;
            // The date row is shown for both shadow kinds, but the date is editable only for
            // ShadowDay, because Export overwrites the date of ShadowCompare.
            _dateRow.Visibility = kind == AnimationKind.ShadowDay || kind == AnimationKind.ShadowCompare
                ? Visibility.Visible : Visibility.Collapsed;
            _date.IsEnabled = kind == AnimationKind.ShadowDay;
            _yearsRow.Visibility = kind == AnimationKind.Growth || kind == AnimationKind.Collisions || kind == AnimationKind.WindRiskAges
                ? Visibility.Visible : Visibility.Collapsed;
            _pollenRow.Visibility = kind == AnimationKind.Pollination ? Visibility.Visible : Visibility.Collapsed;
            // When the kind cannot use 3D, the view falls back to index 0 (Plan2D) so that a
            // hidden 3D choice cannot carry into Export.
            _view.IsEnabled = AnimationRequest.Supports3D(kind);
            if (!_view.IsEnabled) _view.SelectedIndex = 0;
        }

        /// <summary>
        /// Parses with the invariant culture, so "2.5" reads as 2.5 while "2,5", an empty box or
        /// any other unparsable text returns the fallback.
        /// </summary>
        private static double Num(TextBox box, double fallback)
        {
            double value;
            return double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private void Export()
        {
            AnimationFormat format = (AnimationFormat)((ComboBoxItem)_format.SelectedItem).Tag;
            string ext = format == AnimationFormat.Mp4 ? ".mp4" : format == AnimationFormat.Gif ? ".gif" : ".webp";
            // GIF needs no external encoder, so only MP4 and WebP check the FFmpeg path before the
            // save dialog opens.
            if (format != AnimationFormat.Gif && FfmpegEncoder.Find(_ffmpeg.Text.Trim()) == null)
            {
                StatusLabel.Text = "MP4 and WebP need FFmpeg: install it (an LGPL build is fine), add it to the PATH or " +
                    "enter its path. GIF works without it.";
                return;
            }
            var dialog = new SaveFileDialog
            {
                Filter = format + " animation|*" + ext,
                FileName = "welrovia_" + Kind.ToString().ToLowerInvariant() + ext,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // Returning on a cancelled dialog leaves the buttons untouched, since nothing has been
            // disabled yet.
            if (dialog.ShowDialog(this) != true) return;
            string target = dialog.FileName;

            DateTime date;
            // Invalid entries fall back to the form's own defaults: 21 June, years 0 to 20, and a
            // step of 1.
            var request = new AnimationRequest
            {
                Kind = Kind,
                Date = DateTime.TryParse(_date.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? date : new DateTime(DateTime.Today.Year, 6, 21),
                StepMinutes = (double)((ComboBoxItem)_step.SelectedItem).Tag,
                YearFrom = Num(_yearFrom, 0),
                YearTo = Num(_yearTo, 20),
                YearStep = Math.Max(1, Num(_yearStep, 1)),
                PollinationStepHours = (int)((ComboBoxItem)_pollenStep.SelectedItem).Tag,
                Job = new AnimationJob
                {
                    Title = string.IsNullOrWhiteSpace(_title.Text) ? null : _title.Text.Trim(),
                    Format = format,
                    WidthPx = (int)((ComboBoxItem)_size.SelectedItem).Tag,
                    Fps = (int)Math.Max(1, Math.Min(30, Num(_fps, 8))),
                    Loop = _loop.IsChecked == true,
                    ShowMark = _mark.IsChecked == true,
                    FfmpegPath = _ffmpeg.Text.Trim(),
                    View = (AnimationView)((ComboBoxItem)_view.SelectedItem).Tag,
                    AnalysisType = Kind.ToString()
                }
            };
            // ShadowCompare always uses 21 June of the current year, whatever the date box holds.
            if (request.Kind == AnimationKind.ShadowCompare) request.Date = new DateTime(DateTime.Today.Year, 6, 21);

            _cts = new CancellationTokenSource();
            CancellationToken cancel = _cts.Token;
            // Progress is constructed on the UI thread, so its callback runs there and may set the
            // bar and label directly. A Total of 0 still gives a Maximum of 1.
            var progress = new Progress<AnimationProgress>(p =>
            {
                _bar.Maximum = Math.Max(1, p.Total);
                _bar.Value = p.Done;
                StatusLabel.Text = p.Stage + "... " + p.Done + " / " + p.Total;
            });
            _export.IsEnabled = false;
            _cancel.IsEnabled = true;
            _bar.Visibility = Visibility.Visible;
            StatusLabel.Text = "Reading the model...";

            // The second delegate passes to Done any error that Run reports outside the inner try
            // block.
            WelroViaHost.Current.Run(delegate
            {
                try
                {
                    if (request.Job.View == AnimationView.Revit3D)
                    {
                        // The 3D path sets its default title here: a dated shadow title for
                        // ShadowDay, and "Growth over the years" for every other kind.
                        request.Job.Title = request.Job.Title ?? (request.Kind == AnimationKind.ShadowDay
                            ? "Shadows - " + request.Date.ToString("d MMMM", CultureInfo.InvariantCulture)
                            : "Growth over the years");
                        List<AnimationFrame> frames = AnimationService.Capture3DHook(request, progress, cancel);
                        // Capture and encoding both run inside the Run call, so no separate
                        // compute time is measured and TimeSpan.Zero is passed.
                        Encode(request, frames, target, progress, cancel, TimeSpan.Zero);
                    }
                    else
                    {
                        // Prepare runs inside the Run call, and only the returned FrameWork
                        // delegate is executed on the worker thread.
                        AnimationService.FrameWork work = AnimationService.Prepare(request);
                        Task.Run(delegate
                        {
                            var stopwatch = Stopwatch.StartNew();
                            List<AnimationFrame> frames = work(progress, cancel);
                            Encode(request, frames, target, progress, cancel, stopwatch.Elapsed);
                        }, cancel).ContinueWith(task => Done(task.Exception == null ? null : task.Exception.GetBaseException()));
                        // Returning here stops Done(null) from running as well, because the
                        // continuation already calls Done once the task finishes.
                        return;
                    }
                    Done(null);
                }
                catch (Exception ex)
                {
                    Done(ex);
                }
            }, ex => Done(ex));
        }

        /// <summary>
        /// The Plan 2D path calls this on a worker thread, so every label update goes through
        /// Dispatcher.Invoke.
        /// </summary>
        private void Encode(AnimationRequest request, List<AnimationFrame> frames, string path,
            IProgress<AnimationProgress> progress, CancellationToken cancel, TimeSpan compute)
        {
            // Too many frames does not stop the export; it only triggers a notice on the status
            // label.
            if (frames.Count > AnimationJob.WarnFrames)
            {
                Dispatcher.Invoke(() => StatusLabel.Text = frames.Count + " frames (above " + AnimationJob.WarnFrames +
                    ") - encoding anyway; use a longer step for a smaller file.");
            }
            AnimationResult result = AnimationExporter.Export(request.Job, frames, path, progress, cancel);
            // The compute time is set on the result after AnimationExporter.Export returns, and
            // before Describe builds the status text.
            result.ComputeTime = compute;
            Dispatcher.Invoke(delegate
            {
                // Any warnings are joined with spaces after the description.
                StatusLabel.Text = "Saved " + path + " - " + result.Describe()
                    + (result.Warnings.Count > 0 ? ". " + string.Join(" ", result.Warnings) : ".");
                ClassTable.Open(path);
            });
        }

        private void Done(Exception error)
        {
            // Done can be called from the task continuation, so the UI reset is marshalled onto
            // the dispatcher. A null error leaves the status that Encode last wrote.
            Dispatcher.Invoke(delegate
            {
                _export.IsEnabled = true;
                _cancel.IsEnabled = false;
                _bar.Visibility = Visibility.Collapsed;
                if (error is OperationCanceledException || error is TaskCanceledException) StatusLabel.Text = "Cancelled - nothing was saved.";
                else if (error != null) StatusLabel.Text = "The animation failed: " + error.Message;
            });
        }

        private void UpdateFormatLimits()
        {
            bool gif = (AnimationFormat)((ComboBoxItem)_format.SelectedItem).Tag == AnimationFormat.Gif;
            // For GIF, sizes wider than AnimationJob.MaxGifWidth are disabled. For MP4 and WebP,
            // every size is enabled.
            foreach (ComboBoxItem item in _size.Items) item.IsEnabled = !gif || (int)item.Tag <= AnimationJob.MaxGifWidth;
            // If the current size has just been disabled, the selection falls back to index 1, the
            // 1920 px entry.
            if (!((ComboBoxItem)_size.SelectedItem).IsEnabled) _size.SelectedIndex = 1;
        }
    }
}
