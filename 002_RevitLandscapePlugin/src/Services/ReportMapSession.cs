using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// How a report's maps reach the viewer: while a session is open, each map builder registers
    /// what it drew - title, units, colour ramp, range, ticks and the files - and the report
    /// collects the lot when the session ends.
    /// </summary>
    public static class ReportMapSession
    {
        /// <summary>
        /// Thread-static: a session is seen only by the thread that began it. A map drawn on
        /// another thread finds no session and is not registered.
        /// </summary>
        [ThreadStatic] private static Dictionary<string, Entry>? _entries;

        /// <summary>The crop the report concluded from - the trees' bounding box plus the
        /// margin the canopy needs from the map's edge. Null while nothing is collecting.</summary>
        [ThreadStatic] private static (double X0, double Y0, double X1, double Y1)? _crop;

        public static bool IsActive => _entries != null;
        public static (double X0, double Y0, double X1, double Y1)? Crop
        {
            // Reads null whenever no session is open, even if a crop was set earlier; the setter
            // stores regardless.
            get { return _entries == null ? null : _crop; }
            set { _crop = value; }
        }

        /// <summary>
        /// Beginning again discards anything collected so far. Keys compare ignoring case.
        /// </summary>
        public static void Begin() { _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase); }
        public static Dictionary<string, Entry> End()
        {
            // Ending without a session yields an empty set.
            var done = _entries ?? new Dictionary<string, Entry>();
            _entries = null;
            return done;
        }

        /// <summary>Called from each map builder right after its PNG lands.</summary>
        internal static void RegisterPng(
            string key, string title, string units, IReadOnlyList<Color> colorScale, bool useLogScale,
            double scaleMax, double? logMin, double? logMax, SpatialHeatMapRenderer.MapStats? stats,
            double labelStepMeters, string caption, string pngPath)
        {
            if (_entries == null) return;
            // An existing entry is updated in place, so an SVG path registered first survives.
            var entry = _entries.TryGetValue(key, out var e) && e != null ? e : new Entry { Key = key };
            entry.Title = title;
            entry.Units = units;
            entry.Ramp = RampName(colorScale);
            entry.Min = stats?.Min;
            entry.Max = stats?.Max;
            entry.Average = stats?.Average;
            entry.LabelStepMeters = labelStepMeters;
            entry.HowTo = HowTo(caption);
            entry.PngPath = pngPath;
            // These are the numbers ON THE PNG: log maps tick whole base-ten decades, linear
            // maps the maximum, two thirds, one third and zero.
            entry.Ticks = useLogScale && logMin.HasValue && logMax.HasValue
                ? LogTicks(logMin.Value, logMax.Value)
                : LinearTicks(scaleMax);
            _entries[key] = entry;
        }

        internal static void RegisterSvg(string key, string svgPath)
        {
            if (_entries == null) return;
            // The SVG may register before its PNG; the entry is created so the PNG can fill it
            // later.
            if (!_entries.TryGetValue(key, out var entry))
            {
                entry = new Entry { Key = key };
                _entries[key] = entry;
            }
            entry.SvgPath = svgPath;
        }

        private static string RampName(IReadOnlyList<Color> scale)
        {
            // Matched by reference, so a copied palette with the same colours reports "heat".
            if (ReferenceEquals(scale, MapPalette.SunScale)) return "sun";
            if (ReferenceEquals(scale, MapPalette.WaterScale)) return "water";
            if (ReferenceEquals(scale, MapPalette.ShadeScale)) return "shade";
            return "heat";
        }

        /// <summary>The measurement sentence of a caption, without the range dump - which the
        /// reader is already given as Max/Average beside the map.</summary>
        public static string HowTo(string caption)
        {
            if (string.IsNullOrWhiteSpace(caption)) return string.Empty;
            // Drops the "Range on this map: {stats}" sentence, then any stray placeholder and line
            // breaks, and collapses repeated spaces.
            var text = Regex.Replace(caption, @"\s*Range on this map:\s*\{stats\}\.?", "");
            text = Regex.Replace(text.Replace("{stats}", "").Replace("\n", " "), @"\s{2,}", " ");
            return text.Trim();
        }

        private static List<string> LinearTicks(double max)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Decimals shrink as the maximum grows: 4.9 gives 4.9, 3.27, 1.63, 0.
            string F(double v) => max >= 100 ? v.ToString("0", inv) : max >= 10 ? v.ToString("0.#", inv) : v.ToString("0.##", inv);
            return new List<string> { F(max), F(max * 2.0 / 3.0), F(max / 3.0), "0" };
        }

        private static List<string> LogTicks(double min, double max)
        {
            var ticks = new List<string>();
            // Exponents are rounded, so min 0.5 and max 120 give 100, 10, 1. The 1e-9 slack keeps
            // the last decade despite rounding error, and min above max gives no ticks.
            for (double e = Math.Round(Math.Log10(max)); e >= Math.Round(Math.Log10(min)) - 1e-9; e -= 1)
                ticks.Add(Math.Pow(10, e).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return ticks;
        }

        /// <summary>One map for the report: its title, units, colour ramp, range, scale ticks
        /// and the files it was drawn to.</summary>
        public sealed class Entry
        {
            public string? Key;
            public string? Title;
            public string? Units;
            /// <summary>heat | sun | water | shade.</summary>
            public string? Ramp;
            public double? Min;
            public double? Max;
            public double? Average;
            public double LabelStepMeters;
            public string? HowTo;
            public List<string> Ticks = new List<string>();
            /// <summary>The map as drawn, as a PNG.</summary>
            public string? PngPath;
            public string? SvgPath;
        }
    }
}
