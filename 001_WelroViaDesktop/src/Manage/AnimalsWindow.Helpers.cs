/*
 * Helpers for the animals dialog that lay out text cells in a grid, parse loosely written numbers
 * and build a price form. Each cell helper creates a styled text block, places it at the given row
 * and column, and adds it to the grid carried by its host struct. The price helper seeds each
 * numeric field from stored prices or a default. It then appends the field's reader to the form
 * host's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage
{
    public sealed partial class AnimalsWindow : CzDialogWindow
    {
        private sealed class UniformGrid : System.Windows.Controls.Primitives.UniformGrid
        {
            public UniformGrid(int columns)
            {
                Columns = columns;
                Margin = new Thickness(0, 0, 0, 6);
            }
        }

        private static void Cell(int row, int col, string text, bool bold, ref CellHost host)
        {
            // Bold cells use the ink brush and all others the muted brush; the total-row overload
            // below takes its brush from the caller.
            var t = ShellUi.Text(text, 12, bold ? FontWeights.SemiBold : FontWeights.Normal, bold ? "CZ.Brush.Ink" : "CZ.Brush.InkMuted");
            t.Margin = new Thickness(4, 3, 4, 3);
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
            host.grid.Children.Add(t);
        }

        private struct CellHost { public Grid grid; }

        internal static double? Num(string s)
        {
            // Trims and turns commas into dots before an invariant-culture parse, so " 1,5 "
            // yields 1.5, while null, empty or unparsable text yields null.
            return double.TryParse((s ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }

        private static void Cell(int row, int col, string text, bool bold, string brush, ref TotalCellHost host)
        {
            var t = ShellUi.Text(text, 12.5, bold ? FontWeights.SemiBold : FontWeights.Normal, brush);
            t.Margin = new Thickness(4, 3, 4, 3);
            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
            host.grid.Children.Add(t);
        }

        private struct TotalCellHost { public Grid grid; }

        private double Price(string key, double d, ref PricesForm host)
        {
            // Falls back to the default d when no price map exists or the key is absent; host is
            // not read here.
            return _data.Prices != null && _data.Prices.TryGetValue(key, out var v) ? v : d;
        }

        private void P(string key, string label, double d, string unit, ref PricesForm host)
        {
            var read = host.f.Number(label, Price(key, d, ref host), unit);
            // host.readers must already be a list; each entry keeps the key and default beside its
            // reader.
            host.readers.Add((key, read, d));
        }

        private struct PricesForm
        {
            public AnimalsWindow wi;
            public ManageForm f;
            public List<(string key, Func<double?> read, double def)> readers;
        }
    }
}
