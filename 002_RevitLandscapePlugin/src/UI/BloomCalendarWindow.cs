/*
 * Builds a modeless WPF window that shows a twelve-month colour grid for each plant species,
 * followed by a text list of pollinizer pairs. ShowFor groups the incoming species by Id, hands
 * (species, count) tuples to BloomCalendar.Build, and passes the result to the private
 * constructor. The constructor adds its sections in order: hint, legend, grid (or a notice), pair
 * lines, then a Close button. All instances share the static brushes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>The bloom calendar. For every plant species of
/// the project, one bar over the twelve months of the year: blue where the
/// species sheds pollen, pink where it is receptive, green where the receptive
/// part overlaps a compatible pollinizer of the project that sheds at the same
/// time. The pairing itself lives in
/// <see cref="RevitLandscapePlugin.Core.Pollination.BloomCalendar"/>; below the
/// bars the analysis follows as plain text, mismatches marked.</summary>
public sealed class BloomCalendarWindow : CzAnalysisResultsWindow
{
    /// <summary>
    /// The abbreviated-name list holds thirteen entries, and Take(12) drops the last. Index 0 is
    /// January, so a 1-based month m is read as Months[m - 1].
    /// </summary>
    private static readonly string[] Months =
        CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames
            .Take(12).ToArray();

    private BloomCalendarWindow(BloomCalendarData data)
        : base("Bloom calendar", left: 240, top: 200, CzDialogSize.Large)
    {
        AddSection(CzText.Hint(
            "Blue = male sheds pollen, pink = female flowers receptive, green = receptive while a "
            + "compatible pollinizer of the project sheds. Months come from the library pollination "
            + "fields (or the flowering period text, marked *).", false), 12);

        AddSection(ClassTable.Legend(("#1e6fd9", "Shedding"), ("#d6457a", "Receptive"),
                                     ("#2e9e44", "Receptive with a pollinizer shedding"),
                                     ("#c5221f", "No overlap with any pollinizer")), 8);

        // Column 0 is a fixed 210 px for species names, and the twelve star columns share the
        // remaining width equally; the auto-height row 0 holds the month captions.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        for (int m = 0; m < 12; m++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int m = 0; m < 12; m++)
        {
            var head = CzText.Caption(Months[m]);
            head.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(head, m + 1);
            grid.Children.Add(head);
        }

        // Species rows start at 1 because row 0 is taken by the headers.
        int row = 1;
        foreach (var bar in data.Bars)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });

            // Only pairs in which this species is the receiver count. Their overlap months are
            // merged, so a month is green if any one pair overlaps it.
            var pairs = data.Pairs.Where(p => p.ReceiverId == bar.SpeciesId).ToList();
            var overlap = new HashSet<int>(pairs.SelectMany(p => p.OverlapMonths));
            // A species is flagged red only when it has at least one pair and every pair is a
            // mismatch; a species with no pairs is never red.
            bool mismatch = pairs.Count > 0 && pairs.All(p => p.Mismatch);

            var name = CzText.Body($"{bar.Name}{(bar.FromFlowering ? " *" : string.Empty)}"
                                   + $"  ({bar.Role}, {bar.Plants})", false);
            name.VerticalAlignment = VerticalAlignment.Center;
            if (mismatch) name.Foreground = Red;
            Grid.SetRow(name, row);
            grid.Children.Add(name);

            for (int m = 1; m <= 12; m++)
            {
                bool shed = bar.Shedding.Contains(m);
                bool recv = bar.Receptive.Contains(m);
                Brush brush = Empty;
                // Precedence for a receptive month is green if overlapped, else red if mismatched,
                // else pink. Example: shedding {4,5}, receptive {5,6}, overlap {6} gives April
                // blue, May pink with a blue underline, and June green.
                if (recv) brush = overlap.Contains(m) ? Overlap : mismatch ? Red : Receptive;
                // Blue fills a cell only for shedding outside the receptive months, so receptive
                // colours are never overwritten.
                if (shed && !recv) brush = Shed;

                var cell = new Border
                {
                    Background = brush,
                    Margin = new Thickness(1, 3, 1, 3),
                    CornerRadius = new CornerRadius(2),
                };
                if (shed && recv) cell.BorderBrush = Shed;     // shedding while receptive
                if (shed && recv) cell.BorderThickness = new Thickness(0, 0, 0, 4);
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, m);
                grid.Children.Add(cell);
            }
            row++;
        }

        // The grid is only shown when there is at least one bar; otherwise a single notice
        // replaces it.
        AddSection(data.Bars.Count == 0
            ? CzText.Body("No cultivar of the project has bloom months in the library.", true)
            : grid, 12);

        AddSection(CzText.Section("Pollinizer pairs"), 4);
        if (data.Pairs.Count == 0)
            AddSection(CzText.Hint("No compatible male / pollinizer pair in the project.", false), 12);
        foreach (var pair in data.Pairs)
        {
            // Overlap months are 1-based like the bar months, hence m - 1.
            string months = pair.OverlapMonths.Count == 0
                ? "none" : string.Join(", ", pair.OverlapMonths.Select(m => Months[m - 1]));
            // A non-null Warning replaces the composed text entirely. Overlap is a fraction
            // printed as a whole percent, so 0.5 gives "50 %".
            string line = pair.Warning
                ?? $"{pair.SourceName} -> {pair.ReceiverName}: "
                   + $"overlap {pair.Overlap * 100d:0} % of the receptive months ({months}).";
            AddSection(pair.Mismatch ? CzText.Hint(line, true) : CzText.Body(line, true), 4);
        }

        var ok = CzButtons.Primary("Close");
        ok.Click += (_, _) => Close();
        AddButtonRow(ok);
    }

    /// <summary>
    /// These static fields are initialized before any instance is constructed, so the constructor
    /// can use them even though they are declared after it.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    private static readonly Brush Shed = Brush("#1e6fd9");
    private static readonly Brush Receptive = Brush("#d6457a");
    private static readonly Brush Overlap = Brush("#2e9e44");
    private static readonly Brush Empty = Brush("#eef0f2");
    private static readonly Brush Red = Brush("#c5221f");

    /// <summary>Opens the window for one snapshot of the distinct plant species.</summary>
    public static void ShowFor(IEnumerable<PlantSpeciesData> plantSpecies, Window? owner = null)
    {
        // Null entries are skipped and repeated Ids collapse into one entry: three items with the
        // same Id become (first item, 3).
        var entries = plantSpecies.Where(s => s != null)
            .GroupBy(s => s.Id)
            .Select(g => (species: g.First(),
                          count: g.Count()))
            .ToList();
        var window = new BloomCalendarWindow(BloomCalendar.Build(entries));
        if (owner != null) window.Owner = owner;
        // Show is modeless, so ShowFor returns without waiting for the window to close.
        window.Show();
    }
}
