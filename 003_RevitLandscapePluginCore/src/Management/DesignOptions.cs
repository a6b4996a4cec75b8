using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The layout you built, frozen - the shapes and the plants, which is what the maps and the
    /// area already come from, and the irrigation settings. Nothing else of the project is in it:
    /// settings, species, mapping, clouds, the wet-weather agreement and the measurements stay
    /// where they are, because they explain the place and the work rather than the design.
    /// </summary>
    public sealed class DesignSnapshot
    {
        public List<ProjectZone> Zones { get; set; }
        public List<ProjectPlant> Plants { get; set; }
        public List<ProjectHedge> Hedges { get; set; }
        public List<ProjectHedgeRow> HedgeRows { get; set; }
        public List<ProjectGreenhouse> Greenhouses { get; set; }
        public List<ProjectShadeStructure> ShadeStructures { get; set; }
        public List<ProjectCrop> Crops { get; set; }
        public IrrigationSettings Irrigation { get; set; }
    }

    /// <summary>
    /// What the place would cost, by years - written down with the figures so a year that cannot
    /// be computed (unit needs and costs entered, nothing else) still says what it knows.
    /// </summary>
    public sealed class DesignYear
    {
        public int YearsAhead { get; set; }
        public double? WaterM3 { get; set; }
        public double? NKg { get; set; }
        public double? YieldKg { get; set; }
    }

    public sealed class DesignMetrics
    {
        public int Trees { get; set; }
        public double? AreaHa { get; set; }

        /// <summary>The risks said again, so this option compares with the others on its own.</summary>
        public List<ReviewMessage> Notes { get; set; } = new List<ReviewMessage>();
        public List<string> Species { get; set; } = new List<string>();
        public double? EstablishmentCost { get; set; }
        public double? RunningCostYear1 { get; set; }
        public int? PaybackYear { get; set; }
        public double? Npv { get; set; }
        public double? IrrPct { get; set; }
        public double? PeakFunding { get; set; }
        public List<DesignYear> Years { get; set; } = new List<DesignYear>();
        public string Currency { get; set; }
        public double? BudgetCompletePct { get; set; }
    }

    public sealed class DesignOption
    {
        public string Id { get; set; } = Worker.NewId();
        public string Name { get; set; }
        public string SavedOn { get; set; }
        public string AppVersion { get; set; }

        /// <summary>The snapshot, gzip then base64 - it has to be carried by the cloud envelope.</summary>
        public string DesignGz { get; set; }
        public DesignMetrics Metrics { get; set; } = new DesignMetrics();
    }

    public static class DesignOptions
    {
        /// <summary>
        /// Rows are built only for these years. Entries in DesignYear with any other YearsAhead
        /// never appear in the comparison.
        /// </summary>
        public static readonly int[] YearsAhead = { 1, 5, 10, 20 };

        public const int MaxOptions = 6;

        // ---- the snapshot

        public static string Capture(WelroViaProject p)
        {
            // The snapshot holds the project's own lists, but they are serialized straight away,
            // so later edits to the project do not reach the returned string.
            var snap = new DesignSnapshot
            {
                Zones = p.Zones, Plants = p.Plants, Hedges = p.Hedges, HedgeRows = p.HedgeRows,
                Greenhouses = p.Greenhouses, ShadeStructures = p.ShadeStructures, Crops = p.Crops,
                Irrigation = p.Irrigation
            };
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(snap);
            using (var output = new MemoryStream())
            {
                // The gzip stream has to be closed before ToArray so its last block and footer are
                // written. Reading the buffer inside this using would give a truncated archive.
                // MemoryStream.ToArray still works after the stream is closed.
                using (var gz = new GZipStream(output, CompressionLevel.Optimal))
                    gz.Write(json, 0, json.Length);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Bad base64, a broken gzip stream or unreadable JSON all end in an exception here.
        /// Nothing is caught.
        /// </summary>
        public static DesignSnapshot Read(string designGz)
        {
            using (var input = new MemoryStream(Convert.FromBase64String(designGz)))
            using (var gz = new GZipStream(input, CompressionMode.Decompress))
            using (var json = new MemoryStream())
            {
                gz.CopyTo(json);
                return JsonSerializer.Deserialize<DesignSnapshot>(json.ToArray());
            }
        }

        public static void Restore(WelroViaProject p, DesignOption option)
        {
            DesignSnapshot snap = Read(option.DesignGz);
            // Lists the snapshot lacks come back as empty lists, so the project never holds a null
            // list after a restore.
            p.Zones = snap.Zones ?? new List<ProjectZone>();
            p.Plants = snap.Plants ?? new List<ProjectPlant>();
            p.Hedges = snap.Hedges ?? new List<ProjectHedge>();
            p.HedgeRows = snap.HedgeRows ?? new List<ProjectHedgeRow>();
            p.Greenhouses = snap.Greenhouses ?? new List<ProjectGreenhouse>();
            p.ShadeStructures = snap.ShadeStructures ?? new List<ProjectShadeStructure>();
            p.Crops = snap.Crops ?? new List<ProjectCrop>();
            // An option saved without irrigation settings keeps the project's current ones.
            if (snap.Irrigation != null)
                p.Irrigation = snap.Irrigation;
        }

        // ---- the comparison

        /// <summary>
        /// One sentence or a number per cell - the column holds the value and, next to it, how far
        /// it is from the first column, because that is what a comparison is for.
        /// </summary>
        private static string Number(double? v, string unit)
        {
            // A plain count, "%" and three-letter codes that start with a capital, such as a
            // currency, get invariant grouping here, for example "1,250 EUR". Every other unit
            // goes through Units.Text; hectares keep two decimals, so a small farm is not "0 ha".
            if (unit != null && unit != "%" && !(unit.Length == 3 && unit != "m³/h" && char.IsUpper(unit[0])))
                return Units.Text(v, unit, unit == "ha" ? "#,0.##" : "#,0");
            return v == null ? "–" : v.Value.ToString("#,0", CultureInfo.InvariantCulture) + (unit != null ? " " + unit : string.Empty);
        }

        private static string Against(double? v, double? first, string unit)
        {
            string value = Number(v, unit);
            // No percentage is shown when either value is missing, when the first is zero (it is
            // the divisor) or when the two are equal.
            if (v == null || first == null || first.Value == 0 || v.Value == first.Value) return value;
            // Example: a first value of 200 and this one of 250 show "(+25%)", and 150 shows
            // "(−25%)". Whole percent only, so a very small difference can read "+0%".
            double pct = (v.Value - first.Value) / first.Value * 100;
            return value + " (" + (pct > 0 ? "+" : "−") + Math.Abs(pct).ToString("0", CultureInfo.InvariantCulture) + "%)";
        }

        /// <summary>
        /// The rows, in order, each with its label and one value per option - built here once so
        /// the screen, the CSV and the archive say it the same way.
        /// </summary>
        public static List<(string, int?, string[])> Rows(IReadOnlyList<DesignOption> options)
        {
            var rows = new List<(string, int?, string[])>();
            // With no options there are no rows, and the CSV is just its header line.
            if (options.Count == 0) return rows;
            DesignMetrics first = options[0].Metrics;
            string[] Cell(Func<DesignMetrics, double?> get, string unit) => options.Select((o, i) =>
                i == 0 ? Number(get(o.Metrics), unit) : Against(get(o.Metrics), get(first), unit)).ToArray();
            void Add(string label, int? year, Func<DesignMetrics, double?> get, string unit)
            {
                // A row is dropped only when no option has the value. Trees is never null, so its
                // row is always there.
                if (options.All(o => get(o.Metrics) == null)) return;
                rows.Add((label, year, Cell(get, unit)));
            }

            Add("Trees", null, m => m.Trees, null);
            Add("Area", null, m => m.AreaHa, "ha");
            // Species and payback go in as text for every option, with no difference against the
            // first one.
            rows.Add(("Species", null, options.Select(o => string.Join(", ", o.Metrics.Species)).ToArray()));
            foreach (int y in YearsAhead)
                Add("Water in year {0}", y, m => m.Years.FirstOrDefault(x => x.YearsAhead == y)?.WaterM3, "m³");
            foreach (int y in YearsAhead)
                Add("Nitrogen in year {0}", y, m => m.Years.FirstOrDefault(x => x.YearsAhead == y)?.NKg, "kg");
            foreach (int y in YearsAhead)
                Add("Yield in year {0}", y, m => m.Years.FirstOrDefault(x => x.YearsAhead == y)?.YieldKg, "kg");
            // The first currency found labels the money rows of every option.
            string currency = options.Select(o => o.Metrics.Currency).FirstOrDefault(c => c != null);
            Add("Cost to establish", null, m => m.EstablishmentCost, currency);
            Add("Running cost, first year", null, m => m.RunningCostYear1, currency);
            Add("Budget lines with a price", null, m => m.BudgetCompletePct, "%");
            Add("Value today", null, m => m.Npv, currency);
            Add("Yearly return", null, m => m.IrrPct, "%");
            Add("Money needed at most", null, m => m.PeakFunding, currency);
            rows.Add(("Pays back in", null, options.Select(o => o.Metrics.PaybackYear?.ToString(CultureInfo.InvariantCulture) ?? "–").ToArray()));
            return rows;
        }

        public static string LabelOf((string, int?, string[]) row, Func<string, string> t)
        {
            string label = t != null ? t(row.Item1) : row.Item1;
            // The label is translated first and the year put in afterwards, so translated keys
            // must keep "{0}". Replace is used instead of string.Format, so other braces in a
            // translation do no harm.
            return row.Item2 == null ? label : label.Replace("{0}", row.Item2.Value.ToString(CultureInfo.InvariantCulture));
        }

        public static string Csv(IReadOnlyList<DesignOption> options)
        {
            // Labels go out untranslated so the CSV reads the same in any language. Every field is
            // quoted.
            var sb = new StringBuilder("measure," + string.Join(",", options.Select(o => Esc(o.Name))) + "\n");
            foreach (var row in Rows(options))
                sb.Append(Esc(LabelOf(row, null))).Append(',').Append(string.Join(",", row.Item3.Select(Esc))).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// CSV quoting: the field is wrapped in quotes, inner quotes are doubled, and null becomes
        /// an empty quoted field.
        /// </summary>
        internal static string Esc(string s) => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// The comparison on its own page, so it can be printed and taken to an adviser or a bank
        /// instead of the project. Every string through <paramref name="t"/>.
        /// </summary>
        public static string Html(IReadOnlyList<DesignOption> options, string projectName,
            Func<string, string> t = null, bool rtl = false, string lang = "en")
        {
            Func<string, string> T = t ?? (x => x);
            string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
            var sb = new StringBuilder("<!doctype html><html lang=\"" + E(lang) + "\" dir=\"" + (rtl ? "rtl" : "ltr") + "\"><head><meta charset=\"utf-8\">");
            sb.Append("<title>" + E(T("Design options")) + "</title><style>");
            sb.Append("@page{size:A4 landscape;margin:14mm}body{font:12.5px/1.5 'Segoe UI',Tahoma,Arial,sans-serif;color:#1a1a1a;margin:0}");
            sb.Append("h1{font-size:21px;color:#1f6b3a;margin:0}table{width:100%;border-collapse:collapse;margin-top:12px}");
            sb.Append("th{background:#eef3ef;text-align:start;padding:6px;font-size:12px}td{padding:6px;border-bottom:1px solid #ddd}td.n{white-space:nowrap}");
            sb.Append(".muted{color:#555;font-size:12px}");
            sb.Append("</style></head><body>");
            sb.Append("<h1>" + E(T("Design options")) + "</h1><div class=\"muted\">" + E(projectName) + "</div>");
            sb.Append("<table><thead><tr><th>" + E(T("Measure")) + "</th>");
            foreach (DesignOption o in options) sb.Append("<th>" + E(o.Name) + "</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (var row in Rows(options))
            {
                sb.Append("<tr><td>" + E(LabelOf(row, T)) + "</td>");
                // Numbers and their signs stay left to right inside an rtl page.
                foreach (string cell in row.Item3) sb.Append("<td class=\"n\"><bdi dir=\"ltr\">" + E(cell) + "</bdi></td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");
            sb.Append("<p class=\"muted\">" + E(T("Estimates from the models and the prices entered, for comparing options against the first one. Each option is as it was on the day it was saved.")) + "</p>");
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
