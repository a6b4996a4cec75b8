using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Turns the engine's results into the dictionary the HTML report template reads. Every number and
    /// heading the report carries is assembled here, so the template only lays out what it is handed.
    /// </summary>
    public sealed partial class ReportAssembler
    {
        private readonly List<Dictionary<string, object>> _sheets = new List<Dictionary<string, object>>();
        private readonly List<(Dictionary<string, object> Row, string Section)> _statusPages = new List<(Dictionary<string, object> Row, string Section)>();
        private readonly List<(Dictionary<string, object> Then, Dictionary<string, object> Continued)> _continuations = new List<(Dictionary<string, object> Then, Dictionary<string, object> Continued)>();
        private readonly List<Issue> _issues = new List<Issue>();
        private readonly List<Dictionary<string, object>> _contentsMore = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _mapListSheets = new List<Dictionary<string, object>>();

        private ReportAssembler(ReportInputs inputs)
        {
            _in = inputs;
            _a3 = inputs.Paper == ReportPaper.A3;
            // Grouping before ToDictionary keeps the first instance of a repeated id instead of
            // throwing on the duplicate key.
            _byId = inputs.Instances.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
            // Labels come from the context set when one is given, else from the instances
            // themselves, so a label can exist for an id that _byId lacks.
            _contextById = (inputs.ContextInstances ?? inputs.Instances).GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
            // Plants reads _in, so _in must be assigned above this line. When the caller leaves
            // the choice open, rows combine only above 60 real plants; area boundaries do not
            // count towards that.
            _combine = inputs.CombineIdenticalRows ?? Plants.Count() > 60;
        }

        #region Tables and captions
        // ───────────────────────────────────────────────────────────────────────────────────────────
        //  Tables and captions
        // ───────────────────────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Rows that repeat — the same plant, the same bed — collapsed into one row per distinct
        /// values. A garden of a thousand plants becomes a printable document instead of a telephone
        /// book; nothing is lost, and the keys and map place each instance anyway.
        /// </summary>
        private List<Dictionary<string, object>> GroupedRows<T>(IEnumerable<T> items,
            Func<T, string> species, Func<T, string> key, Func<List<T>, List<Dictionary<string, object>>> cells)
            // Rows of different species never share a group, whatever the rest of the key says.
            => GroupedRows(items, i => species(i) + "\u0001" + key(i), cells);

        private List<Dictionary<string, object>> GroupedRows<T>(IEnumerable<T> items,
            Func<T, string> key, Func<List<T>, List<Dictionary<string, object>>> cells)
            => GroupedRows(items, key, g => D(("cells", cells(g))));

        /// <summary>The same grouping, with row building the whole row of a group rather than its cells.</summary>
        private List<Dictionary<string, object>> GroupedRows<T>(IEnumerable<T> items,
            Func<T, string> key, Func<List<T>, Dictionary<string, object>> row)
        {
            var list = items.ToList();
            // With combining off, every item is its own row, and row still receives a
            // one-element list so both paths share one row builder.
            if (!_combine) return list.Select(i => row(new List<T> { i })).ToList();

            var result = new List<Dictionary<string, object>>();
            var byKey = new Dictionary<string, List<T>>(StringComparer.Ordinal);
            var groups = new List<List<T>>();
            foreach (var item in list)
            {
                string k = key(item);
                // A null key never merges: that item always gets a group of its own.
                if (k == null) { groups.Add(new List<T> { item }); continue; }
                // A new bucket is added to groups when it is created, so groups keep the order in
                // which each key first appears and later items join the same list.
                if (!byKey.TryGetValue(k, out var bucket)) { byKey[k] = bucket = new List<T>(); groups.Add(bucket); }
                bucket.Add(item);
            }
            foreach (var g in groups)
                result.Add(row(g));
            return result;
        }

        /// <summary>"Birch × 420 · 2-350, 2-351, 2-352" — the species and how the group is numbered.</summary>
        private string GroupName(IReadOnlyCollection<int> ids)
        {
            // Duplicate ids count once. With one id left, the group takes the instance's full
            // label. Otherwise the name comes from the lowest id's species, and it is empty when
            // that id is not a known instance.
            var sorted = ids.Distinct().OrderBy(i => i).ToList();
            if (sorted.Count == 1) return LabelOf(sorted[0]);
            string name = _byId.TryGetValue(sorted[0], out var p) ? CommonName(p.SpeciesId) : string.Empty;
            return $"{name} ×{sorted.Count} · {CompactIds(sorted, 4)}";
        }

        private static string Range(IEnumerable<double> values, Func<double, string> format)
        {
            var list = values.ToList();
            // An empty set prints a dash, since Min and Max would throw.
            if (list.Count == 0) return "—";
            string lo = format(list.Min()), hi = format(list.Max());
            // Bounds that format alike collapse: 1.02 and 1.04 with "0.#" both give "1", not
            // "1–1".
            return lo == hi ? lo : lo + "–" + hi;
        }

        private string SpeciesOf(int instanceId) => _byId.TryGetValue(instanceId, out var p) ? p.SpeciesId : string.Empty;
        #endregion

        #region Assembly

        public static Dictionary<string, object> Build(ReportInputs inputs)
        {
            // The constructor is private, so Build is the only way to produce a report.
            var report = new ReportAssembler(inputs).Assemble();
            // The translator for the chosen language, if there is one, rewrites the finished tree.
            ReportTranslator.For(inputs.Language ?? ReportLanguage.English)?.TranslateTree(report);
            // Translation runs after assembly so that it reaches every string the assembler has
            // placed in the tree; a language without a translator leaves the English text.
            return report;
        }
        #endregion

        #region Helpers

        // ───────────────────────────────────────────────────────────────────────────────────────────
        //  Helpers
        // ───────────────────────────────────────────────────────────────────────────────────────────

        private static Dictionary<string, object> D(params (string Key, object Value)[] pairs)
        {
            var d = new Dictionary<string, object>();
            foreach (var (k, v) in pairs) d[k] = v;
            return d;
        }

        /// <summary>The same dictionary from keys and values in turn: D("k1", v1, "k2", v2).</summary>
        private static Dictionary<string, object> D(params object[] keysAndValues)
        {
            var d = new Dictionary<string, object>();
            // A key without a value after it is left out.
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2) d[(string)keysAndValues[i]] = keysAndValues[i + 1];
            return d;
        }

        /// <summary>One key and value, for D.</summary>
        private static (string Key, object Value) F(string key, object value) => (key, value);

        /// <summary>
        /// The invariant culture keeps a decimal point whatever the machine's locale.
        /// </summary>
        private static string Num(double value, string format = "0.#") =>
            value.ToString(format, CultureInfo.InvariantCulture);

        /// <summary>"5 trees" / "1 tree" — counted nouns, not a fixed plural.</summary>
        private static string Plural(int count, string singular, string? plural = null)
            => count + " " + (count == 1 ? singular : plural ?? singular + "s");

        /// <summary>"19,700" — the thousands grouping, for budget lines.</summary>
        private static string Group(double value) =>
            Math.Round(value).ToString("#,##0", CultureInfo.InvariantCulture);

        /// <summary>True for the ids that are area boundaries, not plants.</summary>
        private bool IsArea(int id) => _in.AreaBoundaries.ContainsKey(id);

        /// <summary>The real plants — area boundaries left out.</summary>
        private IEnumerable<PlantInstanceDefinition> Plants => _in.Instances.Where(i => !IsArea(i.Id));

        /// <summary>The library's common name, or the species id itself when none is given.</summary>
        private string CommonName(string speciesId) =>
            _in.Library != null && _in.Library.Contains(speciesId) && !string.IsNullOrWhiteSpace(_in.Library.Get(speciesId).CommonName)
                ? _in.Library.Get(speciesId).CommonName!
                : speciesId;

        /// <summary>
        /// This is empty, not the id, when there is no library, the species is unknown, or no
        /// scientific name is set.
        /// </summary>
        private string Scientific(string speciesId) =>
            _in.Library != null && _in.Library.Contains(speciesId) ? _in.Library.Get(speciesId).ScientificName ?? string.Empty : string.Empty;

        private string LabelOf(int instanceId)
        {
            // Ids outside the context set print as "#" and the id.
            string label = _contextById.TryGetValue(instanceId, out var p)
                ? CleanLabel(p.Label)
                : $"#{instanceId}";
            string? code = TreeCodeOf(instanceId);
            // The tree code is appended only when one exists.
            return code == null ? label : label + " · " + code;
        }

        /// <summary>Model labels may carry a "(placed)" suffix; the report does not repeat it.</summary>
        private static string CleanLabel(string label) => (label ?? string.Empty).Replace(" (placed)", string.Empty).Trim();

        /// <summary>A plant's identity in the viewer — its colours, or neutral ones when none are given.</summary>
        private ReportSpecies SpeciesStyle(string speciesId) =>
            _in.Species.TryGetValue(speciesId, out var style) ? style
                : new ReportSpecies { SpeciesId = speciesId, Code = speciesId, FillHex = "#5b6270", RingHex = "#1f2328" };
        #endregion
        #region Crops and farming

        // ───────────────────────────────────────────────────────────────────────────────────────────
        //  Crops and farming
        // ───────────────────────────────────────────────────────────────────────────────────────────

        /// <summary>"Crops and farming": the crop fields, and their water, harvest, nutrients and work.</summary>
        private void BuildCrops()
        {
            var fields = _in.Crops;
            // With no crop fields there is no section and no salinity issue at all.
            if (fields == null || fields.Count == 0) return;

            var section = ReportText.Crops;
            // 25,000 m² summed over the fields gives 2.5 ha.
            double ha = fields.Sum(f => f.AreaM2) / 10000.0;
            double m3 = fields.Sum(f => f.GrossM3);

            // The month with the most irrigation.
            var byMonth = Enumerable.Range(0, 12).Select(m => fields.Sum(f => f.GrossM3ByMonth[m])).ToArray();
            // OrderByDescending is stable, so a tie picks the earliest month, and a year with no
            // irrigation names January.
            int top = Enumerable.Range(0, 12).OrderByDescending(m => byMonth[m]).First();
            // AbbreviatedMonthNames has a thirteenth, empty entry; Take(12) drops it so indexes
            // 0–11 line up with the monthly arrays.
            var months = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames.Take(12).ToList();

            // Only fields losing more than 10 % of yield raise an issue; the table badge below
            // starts at 0.1 %. So a factor of 0.95 shows a 5 % caution badge but no issue. A
            // factor of 0.8 gives a caution reading "20 % of the yield lost", and below 0.75 it
            // becomes a problem.
            foreach (var f in fields.Where(f => f.SaltFactor < 0.9))
                _issues.Add(new Issue { Priority = 42, Plant = f.Name, Species = f.Crop.Name, Ids = new List<int>(),
                    Status = f.SaltFactor < .75 ? "problem" : "caution", Label = "Crop salinity",
                    Why = "Root-zone salinity " + Num(f.RootZoneEce) + " dS/m is above what " + f.Crop.Name + " tolerates (" + Num(f.Crop.SaltThreshold) + " dS/m): " + Num((1 - f.SaltFactor) * 100, "0") + " % of the yield lost.",
                    Todo = "Use fresher water, leach before sowing, or choose a more tolerant crop.",
                    Mark = f.SaltFactor < .75 ? "#c5221f" : "#e8710a" });

            var dash = Sheet(section, "charts", true, "Water and harvest of the crop fields");
            dash["stats"] = Stats(
                (fields.Count.ToString(CultureInfo.InvariantCulture), null, "Crop fields", null),
                (Num(ha, "0.##"), "ha", "Area", null),
                (Num(m3, "#,##0"), "m³", "Irrigation in the year", null),
                (Num(fields.Sum(f => f.YieldT), "#,##0.#"), "t", "Harvest", null),
                (Num(fields.Sum(f => f.NApplyKg), "#,##0"), "kg", "Nitrogen to apply", null),
                (Num(fields.Sum(f => f.LabourHours), "#,##0"), "h", "Field work", null));
            dash["charts"] = new List<Dictionary<string, object>>
            {
                D(("title", "Crop irrigation by month (peak " + months[top] + ": " + Num(byMonth[top], "#,##0") + " m³)"),
                  ("unit", "m³"), ("svg", SvgCharts.Lines(months, new List<double[]> { byMonth }, new List<string> { "#1565c0" })),
                  ("key", new List<Dictionary<string, object>> { D(("color", "#1565c0"), ("label", "All crop fields")) })),
            };
            dash["noTable"] = true;
            dash["tableNotes"] = InfoBars(new List<(string, string, string)> { ("info", "How it was worked out",
                "FAO-56 crop coefficients by growth stage x ET₀, less effective rain, then irrigation "
                + "efficiency and leaching. Yields are typical values unless entered on the field. "
                + "This water is already in the Water section's site totals.") });

            var cols = new List<Dictionary<string, object>>
            {
                Col("Field"), Col("Crop"), Col("Area (ha)", true), Col("Irrigation"), Col("Water (m³)", true),
                Col("Harvest (t)", true), Col("Root zone ECe (dS/m)", true), Col("Yield lost to salt", true),
            };
            var rows = fields.Select(f => D(
                ("cells", new List<Dictionary<string, object>>
                {
                    Cell(f.Name), Cell(f.Crop.Name), Cell(Num(f.AreaM2 / 10000.0, "0.##"), true), Cell(IrrigationMethodText(f.Irrigation)), Cell(Num(f.GrossM3, "#,##0"), true),
                    Cell(Num(f.YieldT, "#,##0.#"), true), Cell(Num(f.RootZoneEce, "0.#"), true),
                    f.SaltFactor < .999 ? Badge(f.SaltFactor < .75 ? "problem" : "caution", Num((1 - f.SaltFactor) * 100, "0") + " %")
                                        : Badge("ok", "none"),
                })))
                .ToList();
            TableSheets(section, cols, rows, "Per field results", "No crop fields");

            // The fertiliser plan.
            var plan = new List<Dictionary<string, object>>
            {
                Col("Field"), Col("Taken away N / P₂O₅ / K₂O (kg)", true), Col("To apply N / P₂O₅ / K₂O (kg)", true),
                Col("Nitrogen by month (kg)"),
            };
            var planRows = fields.Select(f => D(("cells", new List<Dictionary<string, object>>
            {
                Cell(f.Name),
                Cell(Num(f.NRemovedKg, "#,##0") + " / " + Num(f.P2O5RemovedKg, "#,##0") + " / " + Num(f.K2ORemovedKg, "#,##0"), true),
                Cell(Num(f.NApplyKg, "#,##0") + " / " + Num(f.P2O5ApplyKg, "#,##0") + " / " + Num(f.K2OApplyKg, "#,##0"), true),
                Cell(string.Join(", ", Enumerable.Range(0, 12).Where(m => f.NApplyKgByMonth[m] >= .5).Select(m => months[m] + " " + Num(f.NApplyKgByMonth[m], "#,##0")))),
            }))).ToList();
            var rm = TableSheets(section, plan, planRows, "Fertiliser plan", "No crop fields");
            // The note goes only on the first sheet of the table, and only if the table produced
            // any sheet.
            if (rm.Count > 0) rm[0]["tableNotes"] = InfoBars(new List<(string, string, string)> { ("info", "An estimate",
                "What the harvest takes away, divided by what a crop recovers of what is applied "
                + "(N 60 %, P₂O₅ 40 %, K₂O 75 %). Adjust it with a soil test. Nitrogen is split 25 % at "
                + "sowing, 45 % in development, 30 % mid-season.") });

            // Field work and machines — the hours the Budget is costed on, so what one plans to do
            // is visible as work, as well as money.
            var work = new List<Dictionary<string, object>>
            {
                Col("Field"), Col("Crop"), Col("Field work (h)", true), Col("Per hectare (h/ha)", true),
                Col("Machine (h)", true), Col("Hours by month"),
            };
            var workRows = fields.Select(f => D(("cells", new List<Dictionary<string, object>>
            {
                Cell(f.Name), Cell(f.Crop.Name),
                Cell(Num(f.LabourHours, "#,##0"), true),
                Cell(f.AreaM2 > 0 ? Num(f.LabourHours / (f.AreaM2 / 10000.0), "#,##0") : "-", true),
                Cell(Num(f.MachineHours, "#,##0"), true),
                Cell(string.Join(", ", Enumerable.Range(0, 12).Where(m => f.LabourHoursByMonth[m] >= .5)
                    .Select(m => months[m] + " " + Num(f.LabourHoursByMonth[m], "#,##0")))),
            }))).ToList();
            var wk = TableSheets(section, work, workRows, "Field work and machine hours", "No crop fields");
            if (wk.Count > 0) wk[0]["tableNotes"] = InfoBars(new List<(string, string, string)> { ("info", "An estimate",
                "Typical hours for each crop, to review for your farm: the labour of a field can be "
                + "changed in its settings. They are costed in the Budget.") });

            // The valves that irrigate the crop fields, and each one's flow and run times.
            if ((_in.Irrigation?.CropZones?.Count ?? 0) > 0)
            {
                // The count check above guarantees that Irrigation and CropZones are not null
                // here.
                var zones = _in.Irrigation.CropZones;
                var z = new List<Dictionary<string, object>>
                {
                    Col("Valve"), Col("Field"), Col("Method"), Col("Flow (m³/h)", true),
                    Col("Peak day (m³)", true), Col("Hours, peak day", true), Col("Year (m³)", true),
                };
                var zRows = zones.Select(c => D(("cells", new List<Dictionary<string, object>>
                {
                    Cell(c.Id), Cell(c.Name), Cell(IrrigationMethodText(c.Method)),
                    Cell(Num(c.FlowM3h, "0.##"), true), Cell(Num(c.PeakDayLiters / 1000.0, "0.#"), true),
                    Cell(Num(c.RunHoursOnPeakDay, "0.#"), true), Cell(Num(c.AnnualM3, "#,##0"), true),
                }))).ToList();
                TableSheets(section, z, zRows, "Irrigation valves of the crop fields", "No irrigated field");
            }
        }
        #endregion
    }
}
