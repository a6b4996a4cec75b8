using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Solar;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Takes the inputs the host plugin measures from the model and the site files, and
    /// works out the content of the report: the sheets, the tables, and the plain-English
    /// text around them. It only computes and lays out content; it writes no files.
    /// </summary>
    public sealed partial class ReportAssembler
    {
        // Mark colours for the issues list.
        private const string MarkProblem = "#c5221f";
        private const string MarkCaution = "#e8710a";
        private const string MarkMarginal = "#f2c94c";

        private const string FlagUnder = "#c5221f";
        private const string FlagOver = "#e8710a";
        private const string FlagMarginal = "#f2c94c";

        // A print page cannot be split, so each part of a list is judged by its height in
        // pixels: a line that takes two lines to print has to be counted as two lines.
        private const double SingleLineRowPx = 21d;
        private const double LinePx = 17d;
        private const double CellPadPx = 20d;

        // Average glyph widths for the report text, so a cell is only given more lines than
        // it needs when its text cannot fit on one.
        private const double CharPx = 7d;

        // A four-column table fits 24 rows to a sheet; one with many columns carries fewer,
        // so what prints fits what is counted.
        private const int A4Rows = 24;
        private const int A3Rows = 35;

        // The rows the A3 matrix budgets for itself, which a table on the same sheet shifts.
        private const int A4MatrixRows = 7;
        private const int A3MatrixRows = 13;

        // Plants read down a page of the Plants to check, which therefore carries fewer
        // problems than one the reader only skims.
        private const int A4Reasons = 20;
        private const int A3Reasons = 34;

        private readonly ReportInputs _in;
        private readonly bool _a3;
        private readonly Dictionary<int, Models.PlantInstanceDefinition> _byId;
        private readonly bool _combine;
        private const string CombinedNote = "Plants of one species with the same results are combined into one row: the count and the plant numbers are in the first column, and a number shown as a range (10–12) is the lowest and highest in that group.";

        private readonly Dictionary<int, Models.PlantInstanceDefinition> _contextById;
        private Dict _contentsSheet;
        private const int CardsPerSheet = 12;

        public const string IrrigationDisclaimer =
            "Design brief only. Hydraulic design must be done by a qualified irrigation engineer.";

        private bool? _orchardOn;
        private Dictionary<int, TreeCode> _treeCodes;
        private List<RowBlock> _rowBlocks;
        private const string NotProvided = "Not provided";

        private Dict _summarySheet;
        private List<Dict> _coverTiles;

        // Sheets that carry no result still get a page, which says outright that the
        // check was not run.
        private void NotRun(ReportText.SectionDef section)
        {
            Sheet(section, "notRun", false, null);
        }

        /// <summary>The rows one table sheet of this kind carries without being asked.</summary>
        private int TableBudget => _a3 ? A3Rows : A4Rows;

        // How old one tree is, for the tables that print the plants under it.
        private string AgeText(int instanceId)
        {
            // A plant that is not in the model list gets an empty age cell.
            if (!_byId.TryGetValue(instanceId, out var p))
                return string.Empty;

            // A negative age is shown as 0.
            return Num(Math.Max(0, p.AgeAt(_in.YearOffset)), "0.#");
        }

        // Tells the reader, on the first sheet of a table, that rows were combined.
        private void NoteCombined(List<Dict> sheets)
        {
            if (!_combine || sheets.Count == 0) return;
            var bars = InfoBars(("info", "Combined rows", CombinedNote));
            // Notes already on the first sheet are kept, and the combined note is added after
            // them.
            if (sheets[0].TryGetValue("tableNotes", out var existing)
                && existing is List<Dict> list) list.AddRange(bars);
            else sheets[0]["tableNotes"] = bars;
        }

        private List<Dict> TableSheets(
            ReportText.SectionDef section,
            List<Dict> columns,
            List<Dict> rows,
            string subtitle,
            string emptyTitle,
            string emptyText = null,
            int? budget = null,
            int firstSheetExtraRows = 0)
        {
            var pages = new List<Dict>();
            // Combined tables hold back 3 rows on the first sheet for the note NoteCombined puts
            // there.
            var chunks = ChunkByHeight(columns, rows, budget ?? TableBudget,
                (_combine ? 3 : 0) + firstSheetExtraRows);
            Dict first = null;
            for (var i = 0; i < chunks.Count; i++)
            {
                var sheet = Sheet(section, "table", true,
                    i == 0 ? subtitle : subtitle + " · continued");
                sheet["columns"] = columns;
                sheet["rows"] = chunks[i];
                sheet["emptyTitle"] = emptyTitle;
                sheet["emptyText"] = emptyText;

                // Each sheet after the first is paired with the sheet before it, not with the
                // first one.
                if (first != null) _continuations.Add((first, sheet));
                first = sheet;
                pages.Add(sheet);
            }
            return pages;
        }

        private static string CellText(Dict cell)
        {
            // A badge is measured as its label plus two characters, not by any text the cell
            // holds.
            if (cell.TryGetValue("badge", out var b) && b is Dict badge && badge.TryGetValue("label", out var badgeLabel))
                return "xx" + (badgeLabel as string ?? string.Empty);
            return cell.TryGetValue("text", out var t) ? t as string ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Cuts a table of cells into runs whose printed height fits a page.
        ///
        /// The columns are sized the way the sheet sizes them — widths in pixels are taken
        /// as they are, the rest share what is left — and a cell's text is then given a
        /// character budget, so a wrapped cell is counted at every line it will print.
        /// </summary>
        private List<List<Dict>> ChunkByHeight(List<Dict> columns, List<Dict> rows, int budgetRows, int firstSheetHeldRows = 0)
        {
            // The first sheet holds back the rows its title block takes, but never drops
            // below four rows; continued sheets get the whole budget.
            var budgetPx = budgetRows * SingleLineRowPx;
            // Example: a 24-row budget is 504 px; holding back 3 rows leaves 441 px on the first
            // sheet. The floor of 84 px (four rows) still applies when the held rows exceed the
            // budget.
            var firstBudgetPx = Math.Max(SingleLineRowPx * 4,
                budgetPx - firstSheetHeldRows * SingleLineRowPx);
            var pageWidth = _a3 ? 1420d : 1000d;

            var n = columns.Count;
            var cells = rows
                .Select(r => r.TryGetValue("cells", out var c) ? c as List<Dict> : null)
                .ToList();

            // A row without cells, or with a cell count that differs from the columns, cannot be
            // measured, so the whole table falls back to counting rows.
            if (n == 0 || cells.Any(c => c == null || c.Count != n))
                return Chunk(rows, budgetRows);

            var fixedWidth = new double[n];
            var weight = new double[n];
            for (var i = 0; i < n; i++)
            {
                if (columns[i].TryGetValue("width", out var w)
                    && w is string ws
                    && ws.EndsWith("px", StringComparison.Ordinal)
                    && double.TryParse(ws.Substring(0, ws.Length - 2), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var px))
                {
                    fixedWidth[i] = px;
                    continue;
                }

                var longest = (columns[i]["label"] as string ?? string.Empty)
                    .Split(' ').Select(s => s.Length).DefaultIfEmpty(0).Max();
                var typical = cells.Select(r => CellText(r[i]).Length).DefaultIfEmpty(0).Max();
                // The weight is at least the longest word of the label, so a header is not
                // squeezed below one word a line. Cell text counts only up to 38 characters, so
                // one long cell cannot take the whole width. It never drops below 4.
                weight[i] = Math.Max(4, Math.Max(longest, Math.Min(typical, 38)));
            }

            // Padding for every column comes off the page first, and at least 120 px is always
            // left to share. Example: A4 with four unfixed columns leaves 1000 - 80 = 920 px.
            var remaining = Math.Max(120, pageWidth - fixedWidth.Sum() - CellPadPx * n);
            var weightSum = Math.Max(1, weight.Sum());

            var charsPerLine = new double[n];
            for (var i = 0; i < n; i++)
            {
                // A fixed pixel width already includes its padding. A shared column gets its
                // padding added back, so both kinds lose the same 20 px below.
                var width = fixedWidth[i] > 0 ? fixedWidth[i] : remaining * weight[i] / weightSum + CellPadPx;
                // Example: four equal weights on A4 give 230 + 20 = 250 px, so (250 - 20) / 7 is
                // about 32.9 characters a line. A 70-character cell then prints on 3 lines. No
                // column counts fewer than 3 characters a line.
                charsPerLine[i] = Math.Max(3, (width - CellPadPx) / CharPx);
            }

            var chunks = new List<List<Dict>>();
            var current = new List<Dict>();
            double currentPx = 0;
            for (var r = 0; r < rows.Count; r++)
            {
                var lines = 1;
                for (var i = 0; i < n; i++)
                    lines = Math.Max(lines, (int)Math.Ceiling(
                        CellText(cells[r][i]).Length / charsPerLine[i]));

                // Wrapped rows are measured by their lines, not by the single-row height. Example:
                // 3 lines take 3 × 17 + 6 = 57 px against 21 px for one.
                var rowPx = lines == 1 ? SingleLineRowPx : lines * LinePx + 6;

                // A page is only closed when it already holds a row. A single row taller than the
                // budget still gets a page of its own rather than looping.
                if (current.Count > 0 && currentPx + rowPx
                    > (chunks.Count == 0 ? firstBudgetPx : budgetPx))
                {
                    chunks.Add(current);
                    current = new List<Dict>();
                    currentPx = 0;
                }

                current.Add(rows[r]);
                currentPx += rowPx;
            }
            // The last run is always added, even when empty. A table with no rows therefore still
            // yields one sheet, which shows its empty title and text.
            chunks.Add(current);

            return chunks;
        }

        // Maps go two to a sheet; one left over gets a sheet of its own.
        private void MapSheets(
            ReportText.SectionDef section,
            List<ReportImage> images,
            string subtitle,
            Func<int, List<ReportImage>, Dict> side)
        {
            var chunks = Chunk(images, 2);
            for (var i = 0; i < chunks.Count; i++)
            {
                // A sheet holding two maps and a sheet holding a single map use different layouts.
                var sheet = Sheet(section, chunks[i].Count == 2 ? "maps2" : "maps", true,
                    i == 0 ? subtitle : subtitle + " · continued");
                sheet["maps"] = chunks[i].Select(MapDict).ToList();
                foreach (var pair in side(i, chunks[i])) sheet[pair.Key] = pair.Value;

                // The note about making a check is the same for every plot, so it is said
                // once rather than on each sheet.
                if (chunks[i].Count == 2)
                {
                    // This runs after the side values are copied in, so it overrides any explain
                    // they set. Only the first sheet of pairs keeps it.
                    if (i > 0) sheet["explain"] = null;
                    // An empty HowTo counts as its own method. One map with text and one without
                    // therefore set howToEach rather than sharing the text.
                    var methods = chunks[i].Select(m => m.HowTo ?? string.Empty).Distinct().ToList();
                    sheet["howTo"] = methods.Count == 1 && methods[0].Length > 0 ? methods[0] : null;
                    sheet["howToEach"] = methods.Count > 1;
                }
            }
        }

        private List<ReportImage> Present(params string[] keys)
        {
            // Keys with no image are dropped. The rest keep the order they were asked in.
            return keys.Select(Image).Where(i => i != null).ToList();
        }

        private List<ReportImage> PresentPrefix(string prefix)
        {
            // Keys are sorted without regard to case, so the maps print in the same order each
            // time.
            return _in.Images
                .Where(kv => kv.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => kv.Value)
                .ToList();
        }

        private void BuildCollision()
        {
            var section = ReportText.Collision;
            if (_in.Collision == null)
            {
                NotRun(section);
                return;
            }

            // Collisions the model is carrying now rank above ones still a way off; what
            // remains in each group is ordered by where it comes first.
            var all = _in.Collision
                .Where(r => r.CollidesAtSelectedYear || r.CollidesWithinHorizon)
                .OrderByDescending(r => r.CollidesAtSelectedYear)
                .ThenBy(r => r.FirstCollisionYearOffsetFromNow ?? 99)
                .ToList();

            var rootNow = all.Count(r => r.Type == CollisionType.Root && r.CollidesAtSelectedYear);
            var foliageNow = all.Count(r => r.Type == CollisionType.Foliage && r.CollidesAtSelectedYear);
            var later = all.Count(r => !r.CollidesAtSelectedYear);

            // NaN stands for no dated future collision. It is shown as a dash and leaves the
            // warning note out.
            var during = all.Where(r => !r.CollidesAtSelectedYear && r.FirstCollisionYearOffsetFromNow.HasValue)
                .Select(r => r.FirstCollisionYearOffsetFromNow.Value)
                .DefaultIfEmpty(double.NaN)
                .Min();

            // Only pairs colliding at the selected year become issues. Later ones appear only in
            // the table and the counts.
            foreach (var r in all.Where(r => r.CollidesAtSelectedYear))
            {
                var a = LabelOf(r.InstanceAId);
                var bLabel = LabelOf(r.InstanceBId);
                var isRoot = r.Type == CollisionType.Root;

                _issues.Add(new Issue
                {
                    Priority = isRoot && r.Rating <= RootCollisionRating.Yellow ? 35 : 20,
                    Plant = a + " / " + bLabel,
                    Status = isRoot && r.Rating >= RootCollisionRating.Red ? "problem" : "caution",
                    Label = isRoot ? "Root collision" : "Foliage collision",
                    Why = isRoot
                        ? "Their root zones overlap underground: " + Num(r.OverlapPercent, "0")
                          + " % of the smaller root volume is shared (" + RootOverlap.Label(r.Rating).ToLowerInvariant()
                          + "), trunks " + Num(r.DistanceMeters, "0.#") + " m apart."
                        : "Their canopies overlap.",
                    Todo = isRoot
                        ? "Increase the spacing or change one of the two species, then re-run the collision check."
                        : "Increase the spacing, plan regular pruning, or choose a narrower species.",
                    Mark = isRoot && r.Rating >= RootCollisionRating.Red ? MarkProblem : MarkCaution,
                });
            }

            // The maps come first, so they print on their own sheet and the list follows
            // rather than beginning underneath them.
            var plan = Image("collision");

            var stats = Stats(
                (rootNow.ToString(CultureInfo.InvariantCulture), null, "Root collisions now",
                    rootNow > 0 ? "problem" : null),
                (foliageNow.ToString(CultureInfo.InvariantCulture), null, "Foliage collisions now",
                    foliageNow > 0 ? "problem" : null),
                (later.ToString(CultureInfo.InvariantCulture), null, "More expected later", null),
                (double.IsNaN(during) ? "—" : "+" + Num(during, "0.#"), double.IsNaN(during) ? null : "y",
                    "First future collision", null));

            var notes = new List<(string, string, string)>();
            if (all.Count == 0)
                notes.Add(("ok", "No collisions", "No two plants overlap now or within the checked horizon."));
            else if (!double.IsNaN(during))
                notes.Add(("warn", "Collisions that will happen",
                    "The first one that is not colliding today appears " + Num(during, "0.#") + " years from now, as the plants grow."));

            if (plan != null)
                MapSheets(section, new List<ReportImage> { plan }, "Plan with colliding plants",
                    (i, ms) => new Dict
                    {
                        ["stats"] = stats,
                        ["notes"] = notes
                            .Select(n => new Dict { ["status"] = n.Item1, ["label"] = n.Item2, ["text"] = n.Item3 }).ToList(),
                        ["explain"] = ReportText.CollisionExplain,
                    });

            var columns = new List<Dict>
            {
                Col("Plant A"), Col("Plant B"), Col("Type"),
                Col("Distance (m)", numeric: true), Col("Root overlap", numeric: true), Col("Status"),
            };

            // One row a group, where several plants of one kind share the same kind of
            // collision: a number shown as a range (10–12) covers the whole group.
            var rows = GroupedRows(all,
                result => result.Type + "\u0001" + LabelOf(result.InstanceAId) + "\u0001" + LabelOf(result.InstanceBId),
                members =>
                {
                    var first = members[0];
                    return new Dict
                    {
                        ["cells"] = new List<Dict>
                        {
                            Cell(Count(members.Count) + Numbers(members.Select(m => m.InstanceAId)), "numbers"),
                            Cell(LabelOf(first.InstanceBId)),
                            Cell(first.Type == CollisionType.Root ? "root" : "foliage"),
                            members.Count > 1
                                ? RangeCell(members.Select(m => m.DistanceMeters).ToList(), "0.#", "sites.distance", "m")
                                : Cell(Num(first.DistanceMeters, "0.#"), "sites.distance", "m"),
                            first.Type == CollisionType.Root
                                ? (members.Count > 1
                                    ? RangeCell(members.Select(m => m.OverlapPercent).ToList(), "0", "sites.collisionRoot", "%")
                                    : Cell(Num(first.OverlapPercent, "0"), "sites.collisionRoot", "%"))
                                : Cell("—"),
                            Cell(members.Any(m => m.CollidesAtSelectedYear)
                                    ? "Colliding now"
                                    : "Colliding after " + Num(members.Select(m => m.FirstCollisionYearOffsetFromNow).Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).Min(), "0.#") + " y",
                                "collision" + Slug(members.Any(m => m.CollidesAtSelectedYear) ? "now" : "future")),
                        },
                        ["status"] = members.Any(m => m.CollidesAtSelectedYear)
                            ? members.Any(m => m.Rating >= RootCollisionRating.Red) ? "bad" : "caution"
                            : "later",
                    };
                });

            // A taller cell is not a longer row: the chunker already holds a chunk back
            // when its tallest cell wraps.
            var pages = TableSheets(section, columns, rows,
                "Colliding pairs",
                "No collisions",
                "No pair of plants overlaps now or within the horizon.",
                null);
            NoteCombined(pages);

            // Without a plan the stats would have no sheet, so they go on the first table sheet
            // instead.
            if (plan == null && pages.Count > 0) pages[0]["stats"] = stats;
        }

        /// <summary>
        /// One word for how shaded a plant is, from the whole day.
        /// </summary>
        private static (string status, string label) LightStatus(UnderShadedResult r)
        {
            // Over-exposure is checked first, so a plant flagged both ways reads as over-exposed.
            if (r.IsOverExposed)
                return ("overexposed", "Over-exposed");
            // Any one of the three under-light signals is enough.
            if (r.IsUnderShaded || r.IsLightDeficientByDli || r.Verdict == LightVerdict.Unsuitable)
                return ("undershaded", "Under-shaded");
            if (r.Verdict == LightVerdict.Marginal)
                return ("marginal", "Marginal");
            return ("suitable", "Suitable");
        }

        private static (string status, string label) VerdictBadge(LightVerdict v)
        {
            // Any other verdict value is shown as n/a.
            return v switch
            {
                LightVerdict.Suitable => ("suitable", "Suitable"),
                LightVerdict.Marginal => ("marginal", "Marginal"),
                LightVerdict.Unsuitable => ("unsuitable", "Unsuitable"),
                _ => ("nodata", "n/a"),
            };
        }
    }
}
