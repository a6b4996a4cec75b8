/*
 * Shows a fixed set of row objects in a read-only WPF DataGrid whose lines are rebuilt from
 * scratch on every change: typing in the find box, picking a grouping, clicking a column header,
 * or clicking a group or "show more" line. Callers describe the table through Column and Grouping
 * delegates that read text, numbers and group keys off each row object. Rebuild turns the rows
 * into flat Line objects, including group header and "show more" lines, and the cell templates
 * built by MakeColumn bind to those lines. The search text, grouping index, sort column and
 * direction, and two sets of group keys persist between rebuilds. Selecting a plant line passes
 * its id to CzResultsSheet.SelectPlants; selecting any other line changes the view instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitLandscapePlugin.Services;

namespace RevitLandscapePlugin.UI.Controls
{
    /// <summary>A plant inventory as one table: grouped by a chosen attribute, every column
    /// sortable, and large groups trimmed out of the way.</summary>
    public sealed class CzGroupedTable : DockPanel
    {
        /// <summary>
        /// Describes one column through delegates over a row object. Columns are addressed by
        /// position, and position 0 is special: it carries the indent, the group swatch and the
        /// group header's label.
        /// </summary>
        public sealed class Column
        {
            public string Header { get; set; }
            /// <summary>The value as it reads, never the number: "47°F", not "47".</summary>
            public Func<object, string> Text { get; set; }
            /// <summary>The number it sorts and means by; null for a text-only column.</summary>
            public Func<object, double?> Number { get; set; }
            /// <summary>sum | avg — how a group's value totals on its header line.</summary>
            public string Aggregate { get; set; }
            /// <summary>How the number displays when aggregated on the group's header line.</summary>
            public string Format { get; set; } = "#,##0.#";
            /// <summary>The one column that becomes the spatial tell — rendered as a value bar.</summary>
            public bool Bar { get; set; }
            /// <summary>
            /// Column 0 left at NaN takes star width and fills the remaining space; every other NaN
            /// column is Auto. A set value is used as a fixed width.
            /// </summary>
            public double Width { get; set; } = double.NaN; // NaN: size to content
        }

        /// <summary>
        /// Key maps a row to its group name; rows whose key is null share one group named "-".
        /// </summary>
        public sealed class Grouping
        {
            public string Label { get; set; }
            public Func<object, string> Key { get; set; }
            /// <summary>The group's color, where the table carries one. Applied to the header line only —
            /// never to the plant rows.</summary>
            public Func<string, Color?> Swatch { get; set; }
        }

        /// <summary>
        /// The flat item the grid binds to: one per plant, one per group header and one per "show
        /// more" link, told apart by IsGroup and IsMore.
        /// </summary>
        public sealed class Line
        {
            /// <summary>
            /// One display string per column, bound as Cells[i]. On a group line, columns without
            /// numbers or an aggregate stay null; a "show more" line has text only in the first
            /// cell.
            /// </summary>
            public string[] Cells { get; set; }
            /// <summary>
            /// Fraction of the largest bar-column value among the filtered rows; only plant lines
            /// draw it.
            /// </summary>
            public double Bar { get; set; } // 0..1
            public bool IsGroup { get; set; }
            public bool IsMore { get; set; }
            public bool IsPlant => !IsGroup && !IsMore;
            /// <summary>
            /// Set only on group and "show more" lines, and used as the key into the collapsed and
            /// show-all sets.
            /// </summary>
            public string GroupKey { get; set; }
            /// <summary>
            /// Null on group and "show more" lines, and on plants whose id delegate returns null;
            /// such plants forward nothing when clicked.
            /// </summary>
            public int? PlantId { get; set; }
            /// <summary>The group's hex, painted as this line's own leading swatch.</summary>
            public Brush Swatch { get; set; }
            public Visibility SwatchVisibility => Swatch == null ? Visibility.Collapsed : Visibility.Visible;
            public Visibility BarVisibility => IsPlant ? Visibility.Visible : Visibility.Collapsed;
            public FontWeight Weight => IsGroup ? FontWeights.SemiBold : FontWeights.Normal;
            /// <summary>
            /// Plant and "show more" lines shift 24 px right to sit under their header; only column
            /// 0's panel binds this margin.
            /// </summary>
            public Thickness Indent => IsGroup ? new Thickness(0) : new Thickness(24, 0, 0, 0);
        }

        private sealed class BarWidth : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Always visible, however small: a real value never collapses to an
                // indistinguishable nothing the way a raw binding maps 0 to zero pixels.
                double fraction = value is double d ? d : 0;
                // Full scale is 36 px with a 2 px floor: a fraction of 0.5 gives 18 px, 0.01 gives
                // 2 px.
                return Math.Max(2, 36 * fraction);
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
            public static readonly BarWidth Instance = new BarWidth();
        }

        /// <summary>
        /// Materialized once in the constructor; every filter and sort starts again from this list,
        /// so later changes to the caller's sequence are not seen.
        /// </summary>
        private readonly List<object> _rows;
        private readonly Func<object, int?> _plantId;
        private readonly Func<object, string> _name;
        private readonly Func<object, string> _zone;
        private readonly IReadOnlyList<Column> _columns;
        private readonly IReadOnlyList<Grouping> _groupings;
        private readonly DataGrid _grid = new DataGrid();
        private readonly TextBox _search = new TextBox { Height = 34, Width = 220,
                                                         VerticalContentAlignment = VerticalAlignment.Center };
        private readonly TextBlock _count = new TextBlock { FontSize = 12,
                                                            VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Keys of groups showing only their header line, toggled by clicking that line. Cleared
        /// when the grouping changes, because keys from one grouping mean nothing under another.
        /// </summary>
        private readonly HashSet<string> _collapsed = new HashSet<string>();
        /// <summary>
        /// Keys of groups whose "show more" line was clicked; only added to until the grouping
        /// changes.
        /// </summary>
        private readonly HashSet<string> _showAll = new HashSet<string>();
        /// <summary>
        /// Index into _groupings; a value equal to its count is the "None" option, which Rebuild
        /// shows as a flat list.
        /// </summary>
        private int _grouping;
        private int _sortColumn;
        /// <summary>
        /// Starts descending so a numeric default sort column opens with its highest values first.
        /// </summary>
        private bool _descending = true;
        /// <summary>
        /// True while Rebuild swaps ItemsSource and clears the selection, so the SelectionChanged
        /// handler ignores the events those steps raise.
        /// </summary>
        private bool _building;

        public CzGroupedTable(IEnumerable<object> rows, Func<object, int?> plantId, Func<object, string> name,
                              IReadOnlyList<Column> columns, IReadOnlyList<Grouping> groupings,
                              Func<object, string> zone = null, int sortColumn = 1)
        {
            _rows = rows.ToList();
            _plantId = plantId;
            _name = name;
            _zone = zone;
            _columns = columns;
            _groupings = groupings ?? new List<Grouping>();
            // Clamped into the column range, so an out-of-range request falls back to the first or
            // last column.
            _sortColumn = Math.Max(0, Math.Min(columns.Count - 1, sortColumn));

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            _count.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            DockPanel.SetDock(_count, Dock.Right);
            header.Children.Add(_count);
            // Overlays the text box in the same Grid cell. It is not hit-testable, so clicks reach
            // the box.
            var placeholder = new TextBlock { Text = "Find a tree...", IsHitTestVisible = false,
                                              VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            _search.Padding = new Thickness(6, 0, 6, 0);
            _search.TextChanged += (s, e) =>
            {
                placeholder.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Every keystroke rebuilds the whole line list from _rows.
                Rebuild();
            };
            // The find box holds a short word, so it stops at 220 px instead of
            // running its column to the grouping controls' own edge.
            var searchSlot = new Grid { Width = 220, Margin = new Thickness(0, 0, 10, 0) };
            searchSlot.Children.Add(_search);
            searchSlot.Children.Add(placeholder);
            header.Children.Add(searchSlot);
            if (_groupings.Count > 0)
            {
                // Options are the grouping labels followed by "None", whose index equals
                // _groupings.Count.
                var by = new CzSegmented(_groupings.Select(g => g.Label).Concat(new[] { "None" }).ToArray())
                {
                    MinWidth = 90 * (_groupings.Count + 1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                by.SelectionChanged += (s, e) => { _grouping = by.SelectedIndex; _collapsed.Clear(); _showAll.Clear(); Rebuild(); };
                header.Children.Add(by);
            }
            else { header.Children.Add(new Border()); }
            DockPanel.SetDock(header, Dock.Top);
            Children.Add(header);

            _grid.SetResourceReference(FrameworkElement.StyleProperty, "CZ.DataGrid");
            _grid.AutoGenerateColumns = false;
            _grid.CanUserAddRows = false;
            _grid.IsReadOnly = true;
            _grid.SelectionMode = DataGridSelectionMode.Single;
            _grid.HeadersVisibility = DataGridHeadersVisibility.Column;
            _grid.MinHeight = 160;
            for (int i = 0; i < columns.Count; i++)
                _grid.Columns.Add(MakeColumn(i));
            _grid.Sorting += (s, e) =>
            {
                // Handling the event stops the DataGrid from sorting its items itself. Order comes
                // only from Rebuild, which keeps each group's members beneath their header.
                e.Handled = true;
                int i = _grid.Columns.IndexOf(e.Column);
                // Clicking the current sort column flips the direction. A new column starts
                // descending if numeric, ascending if text.
                _descending = i == _sortColumn ? !_descending
                                                : _columns[i].Number != null; // numbers start high
                _sortColumn = i;
                Rebuild();
            };
            _grid.SelectionChanged += (s, e) =>
            {
                // Group and "show more" lines act as buttons. Rebuild clears the selection
                // afterwards, so the same header can be clicked again to toggle it back.
                if (_building || !(_grid.SelectedItem is Line l)) return;
                // Remove's result decides the toggle: if the key was there, the group reopens;
                // otherwise it is added and the group closes.
                if (l.IsGroup) { if (!_collapsed.Remove(l.GroupKey)) _collapsed.Add(l.GroupKey); Rebuild(); }
                else if (l.IsMore) { _showAll.Add(l.GroupKey); Rebuild(); }
                else if (l.PlantId.HasValue) CzResultsSheet.SelectPlants?.Invoke(new[] { l.PlantId.Value });
            };
            // Based on the resource's DataGridRow style, so group and "show more" lines keep the
            // theme and change only background or foreground.
            var groupStyle = new Style(typeof(DataGridRow), (Style)TryFindResource(typeof(DataGridRow)));
            var winterTrigger = new DataTrigger { Binding = new Binding("IsGroup"), Value = true };
            winterTrigger.Setters.Add(new Setter(Panel.BackgroundProperty,
                new DynamicResourceExtension("CZ.Brush.SurfaceSunken")));
            groupStyle.Triggers.Add(winterTrigger);
            // The "show all" line is a living link, not a read-only total: Canopy, not ink.
            var moreTrigger = new DataTrigger { Binding = new Binding("IsMore"), Value = true };
            moreTrigger.Setters.Add(new Setter(Control.ForegroundProperty,
                new DynamicResourceExtension("CZ.Brush.Canopy700")));
            groupStyle.Triggers.Add(moreTrigger);
            _grid.RowStyle = groupStyle;
            Children.Add(_grid);
            Rebuild();
        }

        private DataGridColumn MakeColumn(int i)
        {
            var column = _columns[i];
            // Column 0 never right-aligns, even when numeric, because it holds the label and group
            // header text.
            var right = column.Number != null && i > 0; // totals read right-to-left
            var cell = new DataTemplate();
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.SetValue(DockPanel.LastChildFillProperty, true);
            // Only column 0 gets the indent binding and the swatch dot. The dot collapses on any
            // line without a Swatch brush, which includes every plant and "show more" line.
            if (i == 0)
            {
                panel.SetBinding(MarginProperty, new Binding("Indent"));
                var swatch = new FrameworkElementFactory(typeof(Ellipse));
                swatch.SetValue(WidthProperty, 10.0);
                swatch.SetValue(HeightProperty, 10.0);
                swatch.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
                swatch.SetBinding(Shape.FillProperty, new Binding("Swatch"));
                swatch.SetBinding(VisibilityProperty, new Binding("SwatchVisibility"));
                panel.AppendChild(swatch);
            }
            // The bar docks right and is added before the text, so the text, as the last child,
            // fills what remains of the cell.
            if (column.Bar)
            {
                var bar = new FrameworkElementFactory(typeof(Rectangle));
                bar.SetValue(DockPanel.DockProperty, Dock.Right);
                bar.SetValue(HeightProperty, 5.0);
                bar.SetValue(Rectangle.RadiusXProperty, 2.5);
                bar.SetValue(Rectangle.RadiusYProperty, 2.5);
                bar.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
                bar.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
                bar.SetBinding(WidthProperty, new Binding("Bar") { Converter = BarWidth.Instance });
                bar.SetBinding(VisibilityProperty, new Binding("BarVisibility"));
                bar.SetResourceReference(Shape.FillProperty, "CZ.Brush.Water600");
                panel.AppendChild(bar);
            }
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding($"Cells[{i}]"));
            text.SetBinding(TextBlock.FontWeightProperty, new Binding("Weight"));
            text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            if (right)
            {
                // Numbers stack: a total's digits and the rows above it read
                // from one straight edge.
                text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                text.SetValue(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
            }
            panel.AppendChild(text);
            cell.VisualTree = panel;
            // A non-empty SortMemberPath lets the DataGrid treat a template column as sortable and
            // raise Sorting; the path is never resolved, because the handler marks the event
            // handled.
            return new DataGridTemplateColumn
            {
                Header = column.Header,
                CellTemplate = cell,
                SortMemberPath = "x",
                Width = double.IsNaN(column.Width)
                    ? (i == 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto)
                    : new DataGridLength(column.Width),
            };
        }

        private void Rebuild()
        {
            _building = true;
            string q = _search.Text.Trim();
            // A row matches when its name contains the query in any case, or its id equals the
            // query with leading '#' removed: "#12" finds id 12 but not 120.
            var rows = q.Length == 0 ? _rows
                : _rows.Where(r => (_name(r) ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                   || _plantId(r)?.ToString(CultureInfo.InvariantCulture) == q.TrimStart('#')).ToList();
            var col = _columns[_sortColumn];

            // Column order is meaning, so sorting never re-seats a column: a value stays with
            // its heading. The row's bar is sized from the table's own greatest value.
            var barColumn = _columns.FirstOrDefault(c => c.Bar);
            // Missing values count as 0, and the 1e-9 floor keeps the division finite when all are
            // zero; with no bar column or no rows the divisor is 1. Values 10 and 40 give
            // fractions 0.25 and 1.
            double barMax = barColumn == null || rows.Count == 0 ? 1 : Math.Max(1e-9, rows.Max(r => barColumn.Number(r) ?? 0));
            // Text columns compare Text strings with the default string comparer. Numeric columns
            // keep missing values last in both directions, through MinValue when descending and
            // MaxValue when ascending.
            IEnumerable<object> Order(IEnumerable<object> list) => col.Number == null
                ? (_descending ? list.OrderByDescending(r => col.Text(r)) : list.OrderBy(r => col.Text(r)))
                : (_descending ? list.OrderByDescending(r => col.Number(r) ?? double.MinValue)
                               : list.OrderBy(r => col.Number(r) ?? double.MaxValue));

            var lines = new List<Line>();
            var grouping = _grouping < _groupings.Count ? _groupings[_grouping] : null;
            if (grouping == null)
            {
                lines.AddRange(Order(rows).Select(r => new Line
                {
                    Cells = _columns.Select(c => c.Text(r)).ToArray(),
                    PlantId = _plantId(r),
                    Bar = barColumn == null ? 0 : (barColumn.Number(r) ?? 0) / barMax,
                }));
                _count.Text = $"{rows.Count:#,##0} plants";
            }
            else
            {
                // With a numeric sort column, groups order by their members' average, with missing
                // values counted as 0, following the direction. With a text sort column, the
                // largest groups come first whatever the direction.
                var groups = (col.Number != null
                        ? (_descending ? rows.GroupBy(r => grouping.Key(r) ?? "-").OrderByDescending(g => g.Average(r => col.Number(r) ?? 0))
                                       : rows.GroupBy(r => grouping.Key(r) ?? "-").OrderBy(g => g.Average(r => col.Number(r) ?? 0)))
                        : rows.GroupBy(r => grouping.Key(r) ?? "-").OrderByDescending(g => g.Count()))
                    .ToList();
                foreach (var g in groups)
                {
                    var members = Order(g).ToList();
                    // The id span shows the smallest and largest id, whether or not the ids
                    // between them are contiguous.
                    var ids = members.Select(_plantId).Where(i => i.HasValue).Select(i => i.Value).ToList();
                    var zones = _zone == null ? new List<string>() : members.Select(_zone).Where(z => !string.IsNullOrEmpty(z)).Distinct().ToList();
                    // The header line IS the group's total: name, count, id span, then each value
                    // summed or averaged under its own heading.
                    string tag = zones.Count == 1 ? "  · " + zones[0] : string.Empty;
                    string span = ids.Count > 1 ? $"  #{ids.Min()}–#{ids.Max()}"
                                : ids.Count == 1 ? $"  #{ids[0]}" : string.Empty;
                    var cells = new string[_columns.Count];
                    // For example, an expanded group of twelve with ids 3 to 40 reads "▾ Oak  ×12
                    // #3–#40"; the triangle turns to ▸ while the group is collapsed.
                    cells[0] = $"{(_collapsed.Contains(g.Key) ? "▸ " : "▾ ")}{g.Key}  ×{members.Count:#,##0}{span}{tag}";
                    for (int i = 1; i < _columns.Count; i++)
                    {
                        var c = _columns[i];
                        // Starts at 1 because column 0 holds the label; columns without numbers or
                        // an aggregate stay blank on the header line.
                        if (c.Number == null || c.Aggregate == null) continue;
                        var nums = members.Select(c.Number).Where(v => v.HasValue).Select(v => v.Value).ToList();
                        if (nums.Count > 0)
                            cells[i] = c.Aggregate == "sum" ? nums.Sum().ToString(c.Format, CultureInfo.InvariantCulture)
                                                            : Tr.F("avg {0}", nums.Average().ToString(c.Format, CultureInfo.InvariantCulture));
                    }
                    Color? hex = grouping.Swatch?.Invoke(g.Key);
                    lines.Add(new Line { Cells = cells, IsGroup = true, GroupKey = g.Key,
                        Swatch = hex.HasValue ? new SolidColorBrush(hex.Value) : null });
                    // A collapsed group contributes only its header line.
                    if (_collapsed.Contains(g.Key)) continue;
                    // Groups over 20 show their first four sorted members and a "show more" line.
                    // A click on that line or any search text shows them all: 25 members give 4
                    // rows and "Show 21 more Oak".
                    bool expanded = members.Count <= 20 || _showAll.Contains(g.Key) || q.Length > 0;
                    lines.AddRange((expanded ? (IEnumerable<object>)members : members.Take(4)).Select(r => new Line
                    {
                        Cells = _columns.Select(c => c.Text(r)).ToArray(),
                        PlantId = _plantId(r),
                        Bar = barColumn == null ? 0 : (barColumn.Number(r) ?? 0) / barMax,
                    }));
                    if (!expanded)
                        lines.Add(new Line { Cells = new[] { $"Show {members.Count - 4:#,##0} more {g.Key}" }.Concat(Enumerable.Repeat(string.Empty, _columns.Count - 1)).ToArray(),
                                             IsMore = true, GroupKey = g.Key });
                }
                // Counts the filtered rows, not the lines shown, so plants in collapsed or trimmed
                // groups still count.
                _count.Text = $"{rows.Count:#,##0} plants · {groups.Count} group{(groups.Count == 1 ? string.Empty : "s")}";
            }
            _grid.ItemsSource = lines;
            // Clears every glyph first so only the current sort column shows an arrow.
            foreach (DataGridColumn c in _grid.Columns) c.SortDirection = null;
            _grid.Columns[_sortColumn].SortDirection = _descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            // Clearing the selection after each rebuild lets a header or "show more" line be
            // clicked again.
            _grid.SelectedItem = null;
            _building = false;
        }
    }
}
