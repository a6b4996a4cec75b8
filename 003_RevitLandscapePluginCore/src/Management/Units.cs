/*
 * Converts between the metric values the model stores and the farm's display units, in both
 * directions, and labels them. Two static settings, System and Area, are shared by every caller
 * and decide each result. Areas use a per-hectare factor table. Temperatures use the Fahrenheit
 * formula. Other units use a single multiplier, applied only under the imperial system.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Show and read back: metric inside, the farm's units outside.</summary>
    public static class Units
    {
        public const string Metric = "metric";
        public const string Imperial = "imperial";
        public static readonly string[] AreaUnits = new[] { "ha", "acre", "feddan", "dunam" };

        /// <summary>
        /// Multiplicative factors from each metric unit to its imperial display unit. Keys are
        /// matched exactly, so "M" or "l" are passed through unchanged.
        /// </summary>
        private static readonly Dictionary<string, (double Factor, string Unit)> ToImperial =
            new Dictionary<string, (double, string)>
            {
                ["m"] = (3.28084, "ft"),
                ["cm"] = (0.393701, "in"),
                ["mm"] = (0.0393701, "in"),
                ["m³"] = (264.172, "gal"),
                ["m³/h"] = (264.172, "gal/h"),
                ["kg"] = (2.20462, "lb"),
                ["L"] = (0.264172, "gal"),
                ["m/s"] = (2.23694, "mph")
            };

        /// <summary>
        /// How many of each area unit make one hectare.
        /// </summary>
        private static readonly Dictionary<string, double> PerHectare = new Dictionary<string, double>
        {
            ["ha"] = 1,
            ["acre"] = 2.47105,
            ["feddan"] = 2.380952380952381,
            ["dunam"] = 10
        };

        /// <summary>
        /// Compared by exact string equality, so any value other than "imperial" behaves as metric.
        /// </summary>
        public static string System { get; set; } = Metric;
        /// <summary>The farm's unit for areas (ha/acre/feddan/dunam). Hectares stay what
        /// the model stores.</summary>
        public static string Area { get; set; } = "ha";

        /// <summary>Metric value (hectare-based for areas) → the farm's unit.</summary>
        public static double? Show(double? metric, string unit)
        {
            if (metric == null) return null;
            switch (unit)
            {
                // Areas convert whatever the System setting is. For example, 0.40 ha with Area
                // "acre" gives 0.40 × 2.47105 ≈ 0.988. An unknown Area uses factor 1.
                case "ha": return metric * (PerHectare.TryGetValue(Area, out var f) ? f : 1);
                case "°C":
                    // The offset formula rather than a factor. For example, 20 °C shows as 20 × 9
                    // / 5 + 32 = 68.
                    return System == Imperial ? (metric * 9 / 5 + 32) : metric;
            }
            // Units not in the table, or any unit under metric, come back unchanged.
            return System == Imperial && unit != null && ToImperial.TryGetValue(unit, out var t)
                ? metric * t.Factor
                : metric;
        }

        /// <summary>The number the grower typed, in the farm's unit → the metric value to
        /// store.</summary>
        public static double? ToMetric(double? shown, string unit)
        {
            if (shown == null) return null;
            switch (unit)
            {
                // The exact inverse of Show. For example, 10 dunam typed gives 10 / 10 = 1 ha
                // stored.
                case "ha": return shown / (PerHectare.TryGetValue(Area, out var f) ? f : 1);
                case "°C":
                    return System == Imperial ? ((shown - 32) * 5 / 9) : shown;
            }
            return System == Imperial && unit != null && ToImperial.TryGetValue(unit, out var t) ? shown / t.Factor : shown;
        }

        /// <summary>The farm's unit name for labels ("ha", "ft", "gal", "lb"...).</summary>
        public static string Label(string unit)
        {
            switch (unit)
            {
                case "ha": return Area;
                case "°C": return System == Imperial ? "°F" : "°C";
            }
            // Returns the same unit name that Show converted to, so a value and its label always
            // agree.
            return System == Imperial && unit != null && ToImperial.TryGetValue(unit, out var t)
                ? t.Unit
                : unit;
        }

        /// <summary>"0.40 ha" / "0.99 acre" — metric in, the farm's unit out.</summary>
        public static string Text(double? metric, string unit, string format = "#,0.##")
        {
            // A missing value prints an en dash with no unit. Otherwise, for example, 0.988 acre
            // with the default format prints "0.99 acre".
            if (metric == null) return "–";
            var label = Label(unit);
            return Show(metric, unit).Value.ToString(format, CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(label) ? string.Empty : " " + label);
        }
    }
}
