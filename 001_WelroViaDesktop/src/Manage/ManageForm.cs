/*
 * Builds a modal data-entry dialog in which callers add labelled rows one at a time and get back,
 * for each row, a getter that reads the control's current value whenever it is called. All rows
 * share one scrolling form grid. Number and date rows also add validation functions to a shared
 * list, and callers can add their own through Validate. On Save the checks run in the order they
 * were added, and the first message returned is shown in red, which keeps the dialog open. A
 * warnings panel above that error line can be refilled from management warnings at any time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage
{
    public sealed class ManageForm : CzDialogWindow
    {
        readonly Grid _grid;
        readonly StackPanel _warnings;
        /// <summary>
        /// Each function returns null when its input is acceptable or a message when it is not;
        /// only the first failing one, by insertion order, is ever shown.
        /// </summary>
        readonly List<Func<string>> _checks;
        readonly TextBlock _error;

        public ManageForm(Window owner, string title, string subtitle, string saveText = "Save")
            : base(title, subtitle, CzDialogSize.Large)
        {
            _grid = CzFormGrid.Create();
            _warnings = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            _checks = new List<Func<string>>();
            // Starts empty so no error line is visible until a save fails.
            _error = CzText.Hint(string.Empty, false);
            Owner = owner;

            // Long forms scroll inside this 520-pixel area instead of growing the dialog.
            var scroll = new ScrollViewer { Content = _grid, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            AddBodySection(scroll);
            AddBodySection(_warnings);
            _error.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Danger600");
            AddBodySection(_error);

            var save = CzButtons.Primary(saveText);
            save.IsDefault = true;
            save.Click += (s, e) =>
            {
                // Select is lazy and FirstOrDefault stops at the first non-null message, so checks
                // after a failing one do not run.
                var problem = _checks.Select(c => c()).FirstOrDefault(p => p != null);
                // The message stays until the next failed save replaces it; setting DialogResult
                // closes the dialog only when every check returned null.
                if (problem != null) { _error.Text = problem; return; }
                DialogResult = true;
            };
            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            SetFooterButtons(cancel, save);
        }

        public Func<string> Text(string label, string value = null, string unit = null)
        {
            var box = CzFormGrid.AddTextRow(_grid, label, value ?? string.Empty, unit);
            // Whitespace-only input yields null; otherwise the text is trimmed, so "  Oak " gives
            // "Oak". No check is registered for this row.
            return () => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
        }

        /// <summary>Returns a getter for the number, or null when empty or not a number. Validation reports bad input.</summary>
        public Func<double?> Number(string label, double? value, string unit = null, bool required = false, string hint = null,
            string note = null, string help = null, double? min = null, double? max = null)
        {
            // Callers name the line under the box hint, note or help; the named one wins.
            hint = note ?? help ?? hint;
            // The initial value is written with at most three decimals in invariant culture: 3
            // shows as "3" and 1.23456 as "1.235".
            var box = CzFormGrid.AddNumericRow(_grid, label, unit, value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, hint);
            _checks.Add(() =>
            {
                // An empty box passes unless required is set.
                if (string.IsNullOrWhiteSpace(box.Text)) return required ? label + ": enter a value." : null;
                var number = TryParse(box.Text);
                if (number == null) return label + ": not a number.";
                // The bounds are inclusive: with 1 and 31, both 1 and 31 pass.
                string B(double? bound) => bound?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A comparison with a null bound is false, so a missing bound never fails; with
                // min 1 and no max, 0 fails with "at least 1".
                if (number < min || number > max)
                    return label + ": " + (max == null ? "at least " + B(min) : min == null ? "at most " + B(max) : "between " + B(min) + " and " + B(max)) + ".";
                return null;
            });
            // Empty and unparsable text both give null, so callers rely on the check to tell them
            // apart.
            return () => TryParse(box.Text);
        }

        static double? TryParse(string text)
        {
            // Commas become dots, so "2,5" reads as 2.5; Float also accepts a sign, surrounding
            // spaces and an exponent such as "1e3".
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var number)
                ? number
                : (double?)null;
        }

        /// <param name="required">Starts empty rather than on today's date, and must be filled in.</param>
        public Func<string> Date(string label, string value = null, bool allowEmpty = false, bool required = false)
        {
            // Without a given value the box starts on today's date, formatted by
            // ManagementDates.Of, unless allowEmpty or required asks for an empty start.
            var box = CzFormGrid.AddTextRow(_grid, label, value ?? (allowEmpty || required ? string.Empty : ManagementDates.Of(DateTime.Today)), "yyyy-mm-dd");
            _checks.Add(() =>
            {
                // The required flag is not consulted here; an empty box fails unless allowEmpty is
                // set.
                if (string.IsNullOrWhiteSpace(box.Text)) return allowEmpty ? null : label + ": enter a date.";
                return ManagementDates.Parse(box.Text.Trim()) == null ? label + ": write the date as 2026-11-03." : null;
            });
            // Parses and reformats the text into ManagementDates' form, taking .Value of the parse
            // result, so it expects text that passed the date check.
            return () => string.IsNullOrWhiteSpace(box.Text) ? null : ManagementDates.Of(ManagementDates.Parse(box.Text.Trim()).Value);
        }

        /// <summary>A dropdown of label/value pairs; the getter returns the chosen value (or null).</summary>
        public Func<string> Choice(string label, IEnumerable<(string value, string label)> options, string value, bool allowEmpty = false)
        {
            var combo = new ComboBox { Height = 32, MinWidth = 260 };
            // The "-" entry carries a null tag, so choosing it makes the getter return null.
            if (allowEmpty) combo.Items.Add(new ComboBoxItem { Content = "-", Tag = null });
            foreach (var (v, l) in options) combo.Items.Add(new ComboBoxItem { Content = l, Tag = v });
            // If no tag equals value, the first item is selected, which is "-" when allowEmpty is
            // set. With no options and no "-", nothing is selected and the getter returns null.
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value) ?? (combo.Items.Count > 0 ? (object)combo.Items[0] : null);
            CzFormGrid.AddControlRow(_grid, label, combo);
            return () => (combo.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        /// <summary>Checkboxes for a chosen set; the getter returns the checked values.</summary>
        public Func<List<string>> Several(string label, IEnumerable<(string value, string label)> options, IEnumerable<string> selected)
        {
            // A null selection counts as nothing checked; matching against options is by exact
            // value.
            var chosen = new HashSet<string>(selected ?? Enumerable.Empty<string>());
            var panel = new WrapPanel();
            var boxes = new List<(CheckBox box, string value)>();
            foreach (var (v, l) in options)
            {
                var box = new CheckBox { Content = l, IsChecked = chosen.Contains(v), Margin = new Thickness(0, 4, 14, 4) };
                boxes.Add((box, v));
                panel.Children.Add(box);
            }
            // With no options a muted "None yet" line stands in, and the getter returns an empty
            // list.
            if (boxes.Count == 0) panel.Children.Add(ShellUi.Text("None yet", 13, null, "CZ.Brush.InkMuted", false));
            CzFormGrid.AddControlRow(_grid, label, panel);
            // Values come back in option order, not in the order they were passed as selected.
            return () => boxes.Where(b => b.box.IsChecked == true).Select(b => b.value).ToList();
        }

        public Func<bool> Check(string label, string text, bool value = false)
        {
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
            CzFormGrid.AddControlRow(_grid, label, box);
            // IsChecked is nullable; only an explicit true counts as checked.
            return () => box.IsChecked == true;
        }

        public Func<string> Notes(string label, string value)
        {
            var box = new TextBox
            {
                Text = value ?? string.Empty, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                MinHeight = 64, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            CzFormGrid.AddControlRow(_grid, label, box);
            return () => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
        }

        public void Row(string label, UIElement control) => CzFormGrid.AddControlRow(_grid, label, control);

        /// <summary>A control that should span the whole body rather than the label/field columns.</summary>
        public void Wide(UIElement control)
        {
            // The new row index equals the current row count, so the control goes below every
            // existing row.
            var row = _grid.RowDefinitions.Count;
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (control is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(control, row);
            // Spans all columns; Math.Max keeps the span at 1 when the grid defines no columns and
            // has only its implicit one.
            Grid.SetColumnSpan(control, Math.Max(1, _grid.ColumnDefinitions.Count));
            _grid.Children.Add(control);
        }

        /// <summary>
        /// The check should return null to pass or a message to block saving; it runs after every
        /// check added before it.
        /// </summary>
        public void Validate(Func<string> check) => _checks.Add(check);

        public void ShowWarnings(IEnumerable<ManagementWarning> warnings)
        {
            // Clearing first makes each call replace the shown warnings rather than append to
            // them.
            _warnings.Children.Clear();
            foreach (var w in warnings ?? Enumerable.Empty<ManagementWarning>())
            {
                // Risk and higher get a warning sign and the danger brush, Watch gets a bullet in
                // the warning brush, and anything lower gets a muted bullet.
                var line = ShellUi.Text((w.Severity >= ManagementSeverity.Risk ? "⚠ " : "• ") + w.Text, 13, null,
                    w.Severity >= ManagementSeverity.Risk ? "CZ.Brush.Danger600" : (w.Severity == ManagementSeverity.Watch ? "CZ.Brush.Warning700" : "CZ.Brush.InkMuted"),
                    true);
                line.Margin = new Thickness(0, 2, 0, 2);
                _warnings.Children.Add(line);
            }
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            var problem = _checks.Select(c => c()).FirstOrDefault(p => p != null);
            if (problem != null) { _error.Text = problem; return; }
            DialogResult = true;
        }
    }
}
