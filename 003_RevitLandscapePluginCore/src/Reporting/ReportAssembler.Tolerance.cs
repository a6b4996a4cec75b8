/*
 * Builds the tolerance section of the report from `_in.Tolerance`. Rows with the same species,
 * zone, overall level and per-factor levels (with their estimated marks) are merged into one
 * matrix row. The matrix rows are split into pages, and each non-green factor of a group becomes a
 * row in a reasons table and an entry in `_issues`. Consecutive pages are recorded in
 * `_continuations`. A thermal shock table follows, but only when a plant exceeds its swing limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        // --- reasons tables -----------------------------------------------------

        private void BuildTolerance()
        {
            var section = ReportText.Tolerance;
            var tol = _in.Tolerance;
            // With no tolerance input or no rows, the section is marked as not run and the thermal
            // shock table is skipped as well.
            if (tol == null || tol.Rows.Count == 0) { NotRun(section); return; }

            var factors = tol.Factors;
            // For example, a row might give the key "acer|North|2|0,3*": species, zone, overall
            // level, then one level per factor in `factors` order, with * when that factor is
            // uncertain. Rows that differ only in `InstanceId` fall into the same group.
            var cv = tol.Rows
                .GroupBy(row => row.SpeciesId + "|" + row.ZoneName + "|"
                                + ((int)row.Result.Overall) + "|"
                                + string.Join(",", factors.Select(f => ((int)row.Result.LevelOf(f.Key)) + (row.Result.UncertainFactors.Contains(f.Key) ? "*" : ""))))
                .OrderBy(g => CommonName(g.First().SpeciesId), StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(g => (int)g.First().Result.Overall)
                .ToList();

            // The second tuple item holds the group's reason rows, not its matrix cells.
            var groups = new List<(Dictionary<string, object> Head, List<Dictionary<string, object>> Cells)>();
            foreach (var g in cv)
            {
                var first = g.First();
                // Because the group was formed on identical results, the first row stands for the
                // whole group.
                var ids = CompactIds(g.Select(r => r.InstanceId).OrderBy(id => id).ToList(), 4);
                var cells = factors.Select(f =>
                {
                    var level = first.Result.LevelOf(f.Key);
                    var lb = LevelBadge(level);
                    // A factor is marked as estimated only when it is uncertain and still has a
                    // level; a NoData cell never shows as estimated.
                    return D("status", lb.Status, "label", lb.Label, "estimated", first.Result.UncertainFactors.Contains(f.Key) && level != ToleranceLevel.NoData);
                }).ToList();
                var ol = LevelBadge(first.Result.Overall);
                var head = D("species", D("common", CommonName(first.SpeciesId), "scientific", Scientific(first.SpeciesId)),
                             "plantIds", ids, "cells", cells, "overall", D("status", ol.Status, "label", ol.Label));
                var reasons = new List<Dictionary<string, object>>();
                foreach (var f in factors)
                {
                    var level = first.Result.LevelOf(f.Key);
                    // Green and NoData factors produce neither a reason row nor an issue, and
                    // neither does a factor without an entry in `Reasons`.
                    if (level == ToleranceLevel.Green || level == ToleranceLevel.NoData) continue;
                    string why;
                    if (!first.Result.Reasons.TryGetValue(f.Key, out why)) continue;
                    var lb = LevelBadge(level);
                    reasons.Add(D("status", lb.Status, "label", lb.Label, "plant", CommonName(first.SpeciesId) + " " + ids,
                                  "factor", f.DisplayName, "text", why));
                    // Priority is 10 for Red, 30 for Orange and 70 for any other non-green level,
                    // so worse ratings get lower numbers. `Ids` lists every instance in the group
                    // rather than the compacted text. `Why` is prefixed with the factor name
                    // unless the reason already starts with it.
                    _issues.Add(new Issue
                    {
                        Priority = level == ToleranceLevel.Red ? 10 : level == ToleranceLevel.Orange ? 30 : 70,
                        Plant = CommonName(first.SpeciesId) + " " + ids, Species = CommonName(first.SpeciesId),
                        Ids = g.Select(r => r.InstanceId).ToList(), Status = lb.Status, Label = lb.Label,
                        Why = why.StartsWith(f.DisplayName, StringComparison.OrdinalIgnoreCase) ? why : f.DisplayName + ": " + why,
                        Todo = ReportText.TodoForToleranceFactor(f.Key),
                        Mark = level == ToleranceLevel.Red ? "#c5221f" : level == ToleranceLevel.Orange ? "#e8710a" : "#f2c94c"
                    });
                }
                groups.Add((head, reasons));
            }

            // The matrix page(s): 13 plant rows per A3 page, 7 on A4.
            int matrixRows = _a3 ? A3MatrixRows : A4MatrixRows;
            // For example, 20 groups on A4 (7 per page) give three matrix pages holding 7, 7 and 6
            // rows.
            var matrixChunks = Chunk(groups, matrixRows);
            // This ends each pass holding the page just built. Each continuation
            // page is therefore linked to the page before it.
            Dictionary<string, object> previousMatrix = null;
            for (int c = 0; c < matrixChunks.Count; c++)
            {
                // Only the first page has the plain title; later pages are titled as continued.
                var sheet = Sheet(section, "matrix", true, c == 0 ? "Plants against the site" : "Plants against the site · continued");
                sheet["factors"] = factors
                    .Select(f => f.DisplayName.Replace("Minimum ", "Min. ").Replace("Maximum ", "Max. ")).ToList();
                sheet["matrixRows"] = matrixChunks[c].Select(m => m.Head).ToList();
                var notes = new List<(string, string, string)>();
                if (c == 0)
                {
                    // A factor is listed here only if every tolerance row, not just the rows on
                    // this page, lacks data for it.
                    var noData = factors.Where(f => tol.Rows.All(r => r.Result.LevelOf(f.Key) == ToleranceLevel.NoData))
                        .Select(f => f.DisplayName).ToList();
                    if (noData.Count > 0)
                        notes.Add(("warn", "No data for some factors", string.Join(", ", noData) + ": no plant has data for this factor. Enter it in the Site Soil & Water Profile or the species' tolerance data."));
                    // At most three notes and two library problems are shown, and only on the
                    // first matrix page.
                    foreach (var n in tol.Notes.Take(3)) notes.Add(("info", "Note", n));
                    foreach (var p in tol.LibraryProblems.Take(2)) notes.Add(("warn", "Library data", p));
                }
                sheet["notes"] = InfoBars(notes);
                // Each page after the first is linked to the page before it.
                if (previousMatrix != null) _continuations.Add((previousMatrix, sheet));
                previousMatrix = sheet;
            }

            // Reason rows are flattened in group order, so they follow the order of the matrix
            // rows.
            var reasonsRows = groups.SelectMany(m => m.Cells).ToList();
            if (reasonsRows.Count > 0)
            {
                var rcols = new List<Dictionary<string, object>> { Col("Rating"), Col("Plants"), Col("Factor"), Col("Why") };
                // The "Why" column has no fixed width and takes the remaining space.
                rcols[0]["width"] = "92px"; rcols[1]["width"] = "210px"; rcols[2]["width"] = "130px";
                var rrows = reasonsRows.Select(r => D("cells", new List<Dictionary<string, object>>
                {
                    Badge((string)r["status"], (string)r["label"]), Cell((string)r["plant"]), Cell((string)r["factor"]), Cell((string)r["text"])
                })).ToList();
                // The table is split into pages of `A3Reasons` or `A4Reasons` rows, depending on
                // the paper size.
                var reasonsSheets = TableSheets(section, rcols, rrows, "Why a cell is not OK", "Nothing to explain", "Every cell is OK.", _a3 ? A3Reasons : A4Reasons);
                reasonsSheets[0]["tableNotes"] = InfoBars(new (string, string, string)[] { ("info", "How to read it", "Each row explains one cell that is not green in the matrix. * on a value means it is estimated, not measured.") });
                // The first reasons page continues from the last matrix page.
                if (previousMatrix != null) _continuations.Add((previousMatrix, reasonsSheets[0]));
            }

            // Thermal shock runs even when no reasons table was built.
            BuildThermalShock(section, tol);
        }

        /// <summary>
        /// Table on a tolerance page: plants whose day/night swing at the site exceeds their
        /// tolerance (a rapid day/night temperature change).
        /// </summary>
        private void BuildThermalShock(ReportText.SectionDef section, ReportToleranceInput tol)
        {
            // Only rows whose instance is in `_byId` and that carry thermal shock data are
            // considered.
            var plants = tol.Rows.Where(r => _byId.ContainsKey(r.InstanceId) && r.Result.ThermalShock != null).ToList();
            var over = plants.Where(r => r.Result.ThermalShock.OverLimit.Any()).ToList();
            // When no plant exceeds its limit, no thermal shock table or notes are added at all.
            if (over.Count == 0) return; // nothing to report on this page

            var cols = new List<Dictionary<string, object>>
            {
                Col("Plants"), Col("Rating"), Col("Tolerated swing (°C)", rightAlign: true),
                Col("Months over the limit (°C over, sensitive stage)"), Col("Largest swing (°C)", rightAlign: true)
            };
            // Rows are sorted worst thermal shock level first, then by species. Rows share a table
            // row when species, level and over-limit text all match.
            var rows = GroupedRows(over.OrderByDescending(r => (int)r.Result.LevelOf("thermal_shock")).ThenBy(r => r.SpeciesId),
                r => r.SpeciesId, r => r.SpeciesId + "|" + r.Result.LevelOf("thermal_shock") + "|" + ThermalShock.OverText(r.Result.ThermalShock),
                g =>
                {
                    // Every row in a group has the same key, so the first row's data stands for
                    // all of them.
                    var a = g[0].Result.ThermalShock;
                    var lb = LevelBadge(g[0].Result.LevelOf("thermal_shock"));
                    return new List<Dictionary<string, object>>
                    {
                        Cell(GroupName(g.Select(x => x.InstanceId).ToList())), Badge(lb.Status, lb.Label),
                        Cell(Num(a.LimitC, "0.#") + (a.LimitFromClass ? " *" : string.Empty), rightAlign: true),
                        Cell(ThermalShock.OverText(a)),
                        Cell(Num(a.Months.Max(design => design.SwingC), "0.#"), rightAlign: true)
                    };
                });

            var sheets = TableSheets(section, cols, rows, "Thermal shock: plants at risk",
                "No plant at risk", "The day/night swing stays within every plant's limit.");
            var notes = new List<(string, string, string)>
            {
                ("info", "How to read it", "The site's largest day/night swing of each month is compared with the swing each plant tolerates. Over by up to 3 °C is tolerated, up to 6 °C stressed, more is beyond the limit; a month when the plant is flowering, setting fruit or still young counts one class worse. * = tolerated swing estimated from the plant's tolerance class."),
                ("warn", "What helps", "A windbreak hedge (Place › Hedge Rows) cuts the night radiation loss and the wind chill; a shade net (Place › Structures › Shade Structure) lowers the day peak; a greenhouse (Place › Structures › Greenhouse) holds the air between its setpoints; 5-10 cm of mulch buffers the root zone.")
            };
            // This check covers every plant with thermal data, not only the plants over their
            // limit.
            if (plants.Any(r => r.Result.ThermalShock.SwingFromMeans))
                notes.Add(("warn", "Mean swings only", "Some months only have the mean daily swing (no daily data): the real extremes are larger. Download the climate for the site or enter the largest swings in Climate Data."));
            // The reading notes are attached only to the first thermal shock page.
            sheets[0]["tableNotes"] = InfoBars(notes);
            NoteCombined(sheets);
        }
    }
}
