/*
 * Builds the crop-production pages of the report as WPF panels, each a hint line above a table.
 * Every public method maps a list of crop fields, or of irrigation zones, to string rows. It
 * formats numbers and month names with the invariant culture, so the text does not change with the
 * user's locale. The rows go through the shared Table builder, and a predicate on the column index
 * picks which columns are right-aligned as numbers. Panel then puts the table under its hint text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    // The crop-production pages of the report: one reader per crop concern. Each builds display text,
    // culture invariant, from a CropFieldYear.
    public static class CropTabs
    {
        /// <summary>
        /// Formats with thousands separators and no decimals unless another pattern is given,
        /// always with the invariant culture.
        /// </summary>
        static string N(double v, string f = "#,##0") =>
            v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

        // Month names in ONE culture (invariant).
        static string Month(int m) =>
            System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m);

        // The irrigation method as it is said in English.
        static string Method(string m)
        {
            // Any value other than the three listed, including null, is shown as Drip.
            switch (m)
            {
                case "none": return "Rain-fed";
                case "sprinkler": return "Sprinkler";
                case "furrow": return "Furrow";
                default: return "Drip";
            }
        }

        // A table: header row, then rows, each with a rule below. Numbers right, text left.
        static Grid Table(string[] headers, IEnumerable<string[]> rows, Func<int, bool> number)
        {
            // Only the first row's values and a rule under each row are styled here; the grid has
            // no cell borders of its own.
            var t = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            foreach (string h in headers)
            {
                // Each header makes one auto-sized column of at least 70 units, so the header
                // array fixes the column count for every row.
                t.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = GridLength.Auto, MinWidth = 70 });
            }
            // The first column takes all remaining width, so long field names wrap there while the
            // figures keep their natural width.
            t.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);

            // Row index shared by the local Row function through its closure; each call places its
            // cells and rule at r and then advances it.
            int r = 0;
            void Row(IReadOnlyList<string> cells, bool head)
            {
                t.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < cells.Count; c++)
                {
                    var tb = new TextBlock
                    {
                        Text = cells[c],
                        Margin = new Thickness(c == 0 ? 0 : 14, 5, 0, 5),
                        FontSize = head ? 12 : 13,
                        FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = number(c) ? TextAlignment.Right : TextAlignment.Left,
                    };
                    // Resource references rather than fixed brushes let the header and rule
                    // colours follow a theme change at runtime.
                    if (head) tb.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
                    Grid.SetRow(tb, r);
                    Grid.SetColumn(tb, c);
                    t.Children.Add(tb);
                }
                // Hit testing is off so the rule, which overlays the row's cells, does not take
                // their mouse events.
                var rule = new Border { BorderThickness = new Thickness(0, 0, 0, 1), IsHitTestVisible = false };
                rule.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
                Grid.SetRow(rule, r);
                // The rule spans only as many columns as this row has cells, so a shorter row gets
                // a shorter line.
                Grid.SetColumnSpan(rule, cells.Count);
                t.Children.Add(rule);
                r++;
            }
            // The header always goes in row 0; with no data rows the table is just the header and
            // its rule.
            Row(headers, true);
            foreach (string[] row in rows) Row(row, false);
            return t;
        }

        // Panel with the hint above.
        static StackPanel Panel(string hint, UIElement table)
        {
            var p = new StackPanel();
            p.Children.Add(CzText.Hint(hint, false));
            p.Children.Add(table);
            return p;
        }

        // Irrigation: how much each field takes from the source, this week and over the year, in m³.
        public static UIElement Water(List<CropFieldYear> fields, int week, int year)
        {
            // Clamps the 1-based week to a 0–51 index: week 0 gives 0, week 10 gives 9, week 53
            // gives 51.
            int idx = Math.Max(0, Math.Min(51, week - 1));
            return Panel("Crop fields use the crop model: FAO-56 crop coefficient x ET₀, less effective rain, then irrigation efficiency and leaching. Their water is in the site total.", Table(
                new[] { "Field", "Crop", "Area (ha)", "Irrigation", "This week (m³)", "Peak month", "Year (m³)" },
                fields.Select(f =>
                {
                    // Finds the month with the largest gross use; OrderByDescending is stable, so
                    // on a tie the earliest month wins. The array needs at least 12 entries.
                    int peak = Enumerable.Range(0, 12).OrderByDescending(m => f.GrossM3ByMonth[m]).First();
                    // Area is converted from m² to hectares (25,000 m² gives 2.5) and litres to
                    // m³. A field with no yearly water shows "-" for its peak month.
                    return new[]
                    {
                        f.Name, f.Crop.Name, N(f.AreaM2 / 10000, "0.##"), Method(f.Irrigation),
                        N(f.LitersInWeek(idx, year) / 1000, "#,##0.#"),
                        f.GrossM3 > 0 ? Month(peak + 1) + ": " + N(f.GrossM3ByMonth[peak]) : "-",
                        N(f.GrossM3)
                    };
                }), c => c == 2 || c == 4 || c >= 6));
        }

        // Irrigation hardware: one row per valve, with its flow, peak day, watering hours and yearly water.
        public static UIElement Irrigation(IEnumerable<CropIrrigationZone> zones)
        {
            // Columns from the area onward (index 4 and up) are numeric and right-aligned.
            // Peak-day litres are divided by 1000 to give m³.
            return Panel("Each irrigated crop field is one valve, counted in the peak day, the source flow and the watering window. Application rates are typical values for the method.", Table(
                new[] { "Valve", "Field", "Crop", "Method", "Area (ha)", "Flow (m³/h)",
                    "Peak day (m³)", "Hours, peak day", "Year (m³)" },
                zones.Select(z => new[]
                {
                    z.Id, z.Name, z.CropName, Method(z.Method), N(z.AreaM2 / 10000, "0.##"),
                    N(z.FlowM3h, "0.##"), N(z.PeakDayLiters / 1000, "0.#"),
                    N(z.RunHoursOnPeakDay, "0.#"), N(z.AnnualM3)
                }), c => c >= 4));
        }

        // Nutrients, both in the amounts: what the harvest takes away (replace this) and what the crop
        // recovers, so what must be applied grows with the efficiency.
        public static UIElement Nutrients(List<CropFieldYear> fields)
        {
            // Both local helpers pack three nutrients into one cell as "N / P₂O₅ / K₂O", so each
            // cell holds three numbers instead of spanning three columns.
            string Removed(CropFieldYear f) => N(f.NRemovedKg) + " / " + N(f.P2O5RemovedKg) + " / " + N(f.K2ORemovedKg);
            string ToApply(CropFieldYear f) => N(f.NApplyKg) + " / " + N(f.P2O5ApplyKg) + " / " + N(f.K2OApplyKg);
            // The month list leaves out months under 0.5 kg, which would otherwise print as 0. It
            // is left-aligned as text because only columns 2 to 4 count as numbers.
            return Panel(
                "Fertiliser plan: what the harvest takes away, divided by what a crop recovers of what is applied (N "
                + "60 %, P₂O₅ 40 %, K₂O 75 %). An estimate: adjust it with a soil test. Nitrogen is split 25 % at sowing, 45 % "
                + "in development, 30 % mid-season.",
                Table(
                    new[] { "Field", "Crop", "Harvest (t)", "Taken away N / P₂O₅ / K₂O (kg)",
                        "To apply N / P₂O₅ / K₂O (kg)", "Nitrogen by month" },
                    fields.Select(f => new[]
                    {
                        f.Name, f.Crop.Name,
                        N(f.YieldT, "#,##0.#"),
                        Removed(f), ToApply(f),
                        string.Join(", ", Enumerable.Range(0, 12).Where(m => f.NApplyKgByMonth[m] >= 0.5)
                            .Select(m => Month(m + 1) + " " + N(f.NApplyKgByMonth[m])))
                    }), c => c >= 2 && c <= 4));
        }

        // Maintenance hours: field and machine work, spread by month.
        public static UIElement Maintenance(List<CropFieldYear> fields)
        {
            // Hours per hectare divide by the area in hectares: 30 h on 20,000 m² gives 15 h/ha. A
            // zero-area field shows "-" so it never divides by zero.
            return Panel("Typical hours for each crop, to review for your farm: the labour of a field can be changed in its settings. They are costed in the Budget.", Table(
                new[] { "Field", "Crop", "Area (ha)", "Field work (h)", "Per hectare (h/ha)",
                    "Machine (h)", "Hours by month" },
                fields.Select(f => new[]
                {
                    f.Name, f.Crop.Name, N(f.AreaM2 / 10000, "0.##"), N(f.LabourHours),
                    f.AreaM2 > 0 ? N(f.LabourHours / (f.AreaM2 / 10000)) : "-", N(f.MachineHours),
                    string.Join(", ", Enumerable.Range(0, 12).Where(m => f.LabourHoursByMonth[m] >= 0.5)
                        .Select(m => Month(m + 1) + " " + N(f.LabourHoursByMonth[m])))
                }), c => c >= 2 && c <= 5));
        }

        // Production and quality: yields and the losses they carry, in one table.
        public static UIElement Production(List<CropFieldYear> fields)
        {
            // A factor is shown as a percentage loss: 0.85 prints "−15 %". Factors of 0.999 or
            // more count as "no loss", so rounding noise just under 1 is not reported.
            return Panel("Harvest of the seasons that end in the analysis year: the typical or entered yield, less the salt and rain-fed water losses. Crop harvests are not added to the trees' forecast (different products).", Table(
                new[] { "Field", "Crop", "Area (ha)", "Yield (t/ha)", "Harvest (t)", "Salt", "Water" },
                fields.Select(f => new[]
                {
                    f.Name, f.Crop.Name, N(f.AreaM2 / 10000, "0.##"),
                    f.AreaM2 > 0 ? N(f.YieldT / (f.AreaM2 / 10000), "0.#") : "-",
                    N(f.YieldT, "#,##0.#"),
                    f.SaltFactor < 0.999 ? "−" + N((1 - f.SaltFactor) * 100, "0") + " %" : "no loss",
                    f.WaterFactor < 0.999 ? "−" + N((1 - f.WaterFactor) * 100, "0") + " %" : "no loss"
                }), c => c >= 2));
        }

        // Soil quality: the estimate behind each field.
        public static UIElement Salinity(List<CropFieldYear> fields)
        {
            // The crop name is marked when its salt tolerance is estimated. The leaching fraction
            // shows as a percentage (0.12 gives "12 %"), and "-" when it is zero or below.
            return Panel("Steady season estimate for each crop field: the soil test, and for irrigated crops at least 1.5 x the water's salinity, against the crop's FAO-29 tolerance. The multi-year simulation in the other tabs is for trees.", Table(
                new[] { "Field", "Crop", "Root zone ECe (dS/m)", "Crop tolerates (dS/m)",
                    "Yield lost", "Extra water to leach" },
                fields.Select(f => new[]
                {
                    f.Name, f.Crop.Name + (f.Crop.SaltEstimated ? " (estimate)" : string.Empty),
                    N(f.RootZoneEce, "0.#"), N(f.Crop.SaltThreshold, "0.#"),
                    f.SaltFactor < 0.999 ? N((1 - f.SaltFactor) * 100, "0") + " %" : "none",
                    f.Season.LeachingFraction > 0 ? N(f.Season.LeachingFraction * 100, "0") + " %" : "-"
                }), c => c >= 2));
        }
    }
}
