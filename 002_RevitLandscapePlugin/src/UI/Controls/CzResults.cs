/*
 * Builds the WPF pieces of a results page: a verdict card, grouped notice cards, an info card, a
 * row-styled data grid and a segmented toggle. Brushes and styles are attached by "CZ.*" resource
 * keys through SetResourceReference, so they follow the application's resource dictionaries and a
 * missing key leaves the property at its default rather than throwing. Notices go through Group
 * first, which merges and orders them, and each result is then passed to Card with its position.
 * "Show them" buttons appear only if CzResultsSheet.SelectPlants is non-null when the card is
 * built, and the click reads the delegate again at that time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>A figure with the number's weight lifted out of it.</summary>
public readonly struct CzStatV2
{
    /// <summary>
    /// Stores the four values as given with no checks; a default(CzStatV2) leaves Value and Label
    /// null despite their non-nullable types.
    /// </summary>
    public CzStatV2(string value, string label, string? unit = null, string? meaning = null)
    {
        Value = value;
        Label = label;
        Unit = unit;
        Meaning = meaning;
    }

    public string Value { get; }
    public string Label { get; }
    public string? Unit { get; }
    public string? Meaning { get; }
}

/// <summary>
/// The page's one verdict. Green/blue/red has to arrive as a sentence, not as
/// a tally to be read.
/// </summary>
public static class CzVerdict
{
    /// <summary>
    /// Lays out a rounded card with a round tinted glyph docked left and the title, plus any
    /// detail, filling the rest of the DockPanel.
    /// </summary>
    public static FrameworkElement Create(CzVerdictInfo v)
    {
        // Any kind other than Warn or Bad falls through to the green check look, including
        // values outside the enum.
        var (bgKey, borderKey, glyphKey, icon) = v.Kind switch
        {
            CzVerdictKind.Warn   => ("CZ.Brush.Warning100", "CZ.Brush.Warning700", "CZ.Brush.Warning700", "warning"),
            CzVerdictKind.Bad    => ("CZ.Brush.Danger100", "CZ.Brush.Danger600", "CZ.Brush.Danger600", "warning"),
            _                    => ("CZ.Brush.Canopy50",  "CZ.Brush.Canopy100", "CZ.Brush.Canopy600",  "check"),
        };

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
        };
        card.SetResourceReference(Border.BackgroundProperty, bgKey);
        card.SetResourceReference(Border.BorderBrushProperty, borderKey);

        var dock = new DockPanel();

        var glyph = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = CzIcons.Create(icon, 20),
        };
        glyph.SetResourceReference(Border.BackgroundProperty, glyphKey);
        // Foreground is an inherited property, so setting white on the glyph Border passes it down
        // to the icon element inside.
        TextElement.SetForeground(glyph, Brushes.White);
        ((FrameworkElement)glyph.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)glyph.Child).VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(glyph);

        // Centring keeps a one-line title level with the 40px glyph instead of pinned to its top
        // edge.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = v.Title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        // With no detail, nothing is added, so a title-only verdict has no empty second line.
        if (!string.IsNullOrEmpty(v.Detail))
        {
            var detail = new TextBlock
            {
                Text = v.Detail,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            text.Children.Add(detail);
        }
        dock.Children.Add(text);

        card.Child = dock;
        return card;
    }
}

/// <summary>
/// QA notices collapsed to one card per reason with its own button, so a later
/// input need not remove all of them at once.
/// </summary>
public static class CzGroupedNotices
{
    /// <summary>
    /// Notices are grouped by Code, or by Title when Code is null, together with Severity, so the
    /// same code at two severities stays as two cards. Groups are ordered error, warning, info,
    /// then by descending summed Count. Ties keep first-appearance order because OrderBy is stable.
    /// A severity missing from the order array gets IndexOf -1 and sorts ahead of errors.
    /// </summary>
    public static List<CzNotice> Group(IEnumerable<CzNotice> notices)
    {
        // error then warning then info
        var order = new[] { CzNoticeSeverity.Error, CzNoticeSeverity.Warning, CzNoticeSeverity.Info };
        // A null sequence is treated as empty and yields an empty list.
        return (notices ?? Enumerable.Empty<CzNotice>())
            .GroupBy(n => (n.Code ?? n.Title, n.Severity))
            .Select(g =>
            {
                var first = g.First();
                // Plant ids are the distinct union across the group; notices with null PlantIds
                // add nothing, and PlantIds ends up null when the union is empty.
                var ids = g.Where(n => n.PlantIds != null)
                           .SelectMany(n => n.PlantIds).Distinct().ToList();
                // Subjects keep only distinct non-empty values in first-seen order, and only three
                // are shown, e.g. A, B, C, D, E becomes "A · B · C and 2 more".
                var subjects = g.Select(n => n.Subject).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
                // Code, Title, Detail, CountUnit and Fixes come from the first notice only; the
                // others' Fixes are dropped. A null Fixes becomes an empty list, so Card can
                // iterate it.
                return new CzNotice
                {
                    Code = first.Code,
                    Severity = first.Severity,
                    Title = first.Title,
                    Detail = first.Detail,
                    Count = g.Sum(n => n.Count),
                    CountUnit = first.CountUnit,
                    Subject = subjects.Count == 0
                        ? null
                        : string.Join(" · ", subjects.Take(3)) + (subjects.Count > 3 ? $" and {subjects.Count - 3} more" : string.Empty),
                    PlantIds = ids.Count > 0 ? ids : null,
                    Fixes = first.Fixes ?? new List<KeyValuePair<string, Action>>(),
                };
            })
            .OrderBy(n => Array.IndexOf(order, n.Severity))
            .ThenByDescending(n => n.Count)
            .ToList();
    }

    /// <summary>
    /// index and of are shown as "{index} of {of}", so callers pass a 1-based position. Only Error
    /// gets danger colours; every other severity gets warning colours. n.Fixes must be non-null,
    /// which Group's output ensures.
    /// </summary>
    public static UIElement Card(CzNotice n, int index, int of)
    {
        var isError = n.Severity == CzNoticeSeverity.Error;

        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 12, 0, 0),
        };
        card.SetResourceReference(Border.BackgroundProperty, isError ? "CZ.Brush.Danger100" : "CZ.Brush.Warning100");
        card.SetResourceReference(Border.BorderBrushProperty, isError ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700");

        var dock = new DockPanel();
        var glyph = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = CzIcons.Create("warning", 18),
        };
        glyph.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        glyph.SetResourceReference(TextElement.ForegroundProperty, isError ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700");
        ((FrameworkElement)glyph.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)glyph.Child).VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(glyph);

        var text = new StackPanel();
        var header = new DockPanel();

        // "1 of 3" sits at the right of the title; a lone notice keeps the layout.
        if (of > 1)
        {
            var pos = new TextBlock { Text = $"{index} of {of}", FontSize = 12 };
            pos.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            // The position is added before the title and docked right, so the title, as
            // DockPanel's last child, fills the remaining width and wraps there.
            DockPanel.SetDock(pos, Dock.Right);
            header.Children.Add(pos);
        }

        // Sentence capitalises only the first letter of the title.
        header.Children.Add(new TextBlock
        {
            Text = Sentence(n.Title),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(header);

        if (!string.IsNullOrEmpty(n.Detail))
        {
            text.Children.Add(new TextBlock
            {
                Text = n.Detail,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        // The count and the specimens it covers. A number with nothing behind
        // it cannot be traced back to a mark.
        if (n.Count > 1 || n.Subject != null)
        {
            var detailLine = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            // Count is formatted with the current culture's grouping, e.g. 1234 becomes "1,234"
            // followed by CountUnit. These Run brushes come from a one-time TryFindResource
            // lookup, so unlike the card's resource references they do not follow later dictionary
            // changes.
            detailLine.Inlines.Add(new Run($"{n.Count:#,##0} {n.CountUnit}")
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.TryFindResource(isError ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700"),
            });
            if (n.Subject != null)
            {
                detailLine.Inlines.Add(new Run("   " + n.Subject)
                {
                    Foreground = (Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted"),
                });
            }
            text.Children.Add(detailLine);
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // At most three Fixes entries become buttons; any beyond the third get no button.
        foreach (var fix in n.Fixes.Take(3))
        {
            var btn = new Button { Content = fix.Key, Height = 32 };
            btn.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            btn.Padding = new Thickness(12, 0, 12, 0);
            btn.Margin = new Thickness(0, 0, 8, 0);
            var act = fix.Value;
            btn.Click += (_, _) => act();
            actions.Children.Add(btn);
        }

        // Every notice with a mark behind it can reveal the marks; without
        // this the listed marks can only be found by scrolling.
        if (n.PlantIds is { Count: > 0 } && CzResultsSheet.SelectPlants != null && actions.Children.Count < 3)
        {
            // The reveal button is added only when fewer than three action buttons exist, keeping
            // a card to three buttons at most.
            var reveal = new Button { Content = "Show them", Height = 32 };
            reveal.Padding = new Thickness(12, 0, 12, 0);
            reveal.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            // The delegate is read again at click time, so the current SelectPlants receives the
            // card's merged id list.
            var ids = n.PlantIds;
            reveal.Click += (_, _) => CzResultsSheet.SelectPlants(ids);
            actions.Children.Add(reveal);
        }
        // The actions panel is added only when it holds a button, so a card with none has no empty
        // 8px band.
        if (actions.Children.Count > 0) text.Children.Add(actions);

        dock.Children.Add(text);
        card.Child = dock;
        return card;
    }

    /// <summary>
    /// Null or empty text is returned unchanged. Otherwise only the first character goes through
    /// ToUpperInvariant, e.g. "trees missing" becomes "Trees missing".
    /// </summary>
    private static string Sentence(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Lowercase by intent; only the leading letter changes.
        return char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// Informational notes, set apart. They say what the software did about
    /// something rather than what is wrong with it, so they are a lead-in to
    /// the readings rather than a second set of warnings beneath them.
    /// </summary>
    public static UIElement InfoCard(IEnumerable<CzNotice> notes)
    {
        // One water-tinted card holds every note as its own line, with no grouping or sorting.
        // Here Fixes may be null, and only the first entry is used.
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 12, 0, 0),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Water100");
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Water600");

        var dock = new DockPanel();
        var glyph = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = CzIcons.Create("info", 16),
        };
        glyph.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        glyph.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Water700");
        ((FrameworkElement)glyph.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)glyph.Child).VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(glyph);

        var text = new StackPanel();
        foreach (var n in notes)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };

            // A note that says "the 18 excluded marks are at Level 1" is only
            // half the sentence if it cannot be acted on.
            if (n.Fixes?.FirstOrDefault() is { Value: not null } fix)
            {
                // The button text gets a trailing " ›". It is docked right before the text is
                // added, so the text wraps in the width left over.
                var reveal = new Button { Content = fix.Key + "  ›", Height = 26, FontSize = 13 };
                reveal.Padding = new Thickness(6, 0, 6, 0);
                reveal.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
                reveal.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
                var act = fix.Value;
                reveal.Click += (_, _) => act();
                DockPanel.SetDock(reveal, Dock.Right);
                line.Children.Add(reveal);
            }

            // Title and detail join with " - ", e.g. "levels merged" and "3 plans" become "Levels
            // merged - 3 plans"; an empty detail leaves the title alone.
            line.Children.Add(new TextBlock
            {
                Text = Sentence(n.Title) + (string.IsNullOrEmpty(n.Detail) ? string.Empty : " - " + n.Detail),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            text.Children.Add(line);
        }
        dock.Children.Add(text);
        card.Child = dock;
        return card;
    }
}

/// <summary>
/// The data grid drawn as rows rather than a bordered table: no outer frame
/// and no vertical divider, a one-pixel rule under the header, and figures
/// right-aligned in the mono stack.
/// </summary>
public static class CzResultsTable
{
    /// <summary>
    /// The grid carries only the shared style; callers add the columns, e.g. from TextColumn.
    /// </summary>
    public static DataGrid Create()
    {
        var g = new DataGrid();
        g.SetResourceReference(FrameworkElement.StyleProperty, "CZ.DataGrid");
        return g;
    }

    /// <summary>
    /// The column binds bindingPath on each row item. numeric right-aligns the display TextBlock
    /// and adds a 12px right margin; ElementStyle does not apply while a cell is being edited.
    /// </summary>
    public static DataGridTextColumn TextColumn(string header, string bindingPath, bool numeric = false)
    {
        var col = new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(bindingPath),
        };

        if (numeric)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0)));
            col.ElementStyle = style;
        }
        return col;
    }
}

/// <summary>A row of mutually exclusive toggle segments.</summary>
public sealed class CzSegmented : Border
{
    /// <summary>
    /// A single-row UniformGrid gives every segment the same width.
    /// </summary>
    private readonly System.Windows.Controls.Primitives.UniformGrid _segments = new() { Rows = 1 };
    private readonly List<System.Windows.Controls.Primitives.ToggleButton> _buttons = new();
    /// <summary>
    /// -1 means no segment is selected, the state of a control with no labels.
    /// </summary>
    private int _selected = -1;

    public CzSegmented(params string[] labels)
    {
        SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(3);
        Child = _segments;
        foreach (var l in labels) Add(l);
        // Selecting the first segment here does not raise SelectionChanged, because the setter
        // never raises it.
        if (_buttons.Count > 0) SelectedIndex = 0;
    }

    public event EventHandler SelectionChanged;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // The value is clamped to the valid range, e.g. with 3 buttons 7 becomes 2 and -5
            // becomes -1; with no buttons any value becomes -1. Only clicks raise
            // SelectionChanged.
            _selected = Math.Max(-1, Math.Min(_buttons.Count - 1, value));
            for (var i = 0; i < _buttons.Count; i++) _buttons[i].IsChecked = i == _selected;
        }
    }

    /// <summary>
    /// The cast holds because Add always sets Content to the label string.
    /// </summary>
    public string SelectedLabel => _selected >= 0 ? (string)_buttons[_selected].Content : null;

    public void Add(string label)
    {
        var t = new System.Windows.Controls.Primitives.ToggleButton
        {
            Content = label,
            Margin = new Thickness(1, 0, 1, 0),
        };
        t.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Segment");
        // The captured index is the button's position at add time; buttons are never removed, so
        // it stays valid.
        var index = _buttons.Count;
        t.Click += (_, _) =>
        {
            // A ToggleButton flips its own IsChecked on click, so re-running the setter re-checks
            // a clicked selected segment rather than leaving it unchecked. The event fires only
            // when the index changed.
            var changed = index != _selected;
            SelectedIndex = index;
            if (changed) SelectionChanged?.Invoke(this, EventArgs.Empty);
        };
        _buttons.Add(t);
        _segments.Children.Add(t);
    }

    /// <summary>
    /// A new list is built on each read, so callers cannot change the buttons through it.
    /// </summary>
    public IReadOnlyList<string> Labels => _buttons.Select(b => (string)b.Content).ToList();
}
