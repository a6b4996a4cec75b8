/*
 * Builds the irrigation part of the report from the irrigation design in the input. Red salinity
 * issues and an overfull watering window become report issues. The section is laid out as a
 * hydrozone map sheet (only when its image exists), then tables for hydrozones, emitters per
 * plant, the monthly controller program, a system card and warnings. All tables go through
 * TableSheets. The shared notes list feeds both the map and the hydrozone table. The orchard
 * decision is cached in _orchardOn, and row numbering is computed on first use and kept in
 * _treeCodes and _rowBlocks, so TreeCodeOf numbers the rows at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        /// <summary>
        /// With no irrigation design the section is marked as not run and nothing else is built.
        /// Otherwise issues are added first, then each sheet is requested in the order written
        /// below.
        /// </summary>
        private void BuildIrrigation()
        {
            var d = _in.Irrigation;
            var def = ReportText.Irrigation;
            if (d == null) { NotRun(def); return; }

            var sys = d.System;
            // The red issues are materialised once because they are walked twice: once for the
            // report issues and once for the map notes.
            var idRed = d.Issues.Where(i => i.Severity == IssueSeverity.Red).ToList();

            // Every red issue gets the same label and advice with priority 12. The Plant column
            // falls back to "Irrigation" when the zone id is null or empty.
            foreach (var hz in idRed)
                _issues.Add(new Issue
                {
                    Priority = 12, Plant = string.IsNullOrEmpty(hz.ZoneId) ? "Irrigation" : hz.ZoneId,
                    Status = "problem", Label = "Water too saline",
                    Why = hz.Text,
                    Todo = "Use better water, a more salt-tolerant planting, or accept that leaching cannot compensate.", Mark = "#c5221f"
                });
            // A system that cannot fit the watering window adds one caution with priority 45,
            // quoting how many valves must run together.
            if (!sys.FitsWindow)
                _issues.Add(new Issue
                {
                    Priority = 45, Plant = "Irrigation", Status = "caution",
                    Label = "Does not fit the watering window",
                    Why = string.Format("{0} valves must run at the same time on the peak day (peak source flow {1} m³/h).", sys.ConcurrentValves, Num(sys.PeakSourceFlowM3h, "0.##")),
                    Todo = "Check the source can supply that flow, lengthen the watering window, or split the load.", Mark = "#e8710a"
                });

            // Each tuple is value, unit, label and flag. Only peak source flow is flagged
            // "problem", and only when the window does not fit. Peak-day litres become m³ with one
            // decimal, so 12 345 L shows as "12.3".
            var stats = Stats(
                (d.Zones.Count.ToString(CultureInfo.InvariantCulture), null, "Hydrozones", null),
                (sys.ValveCount.ToString(CultureInfo.InvariantCulture), null, "Valves", null),
                (Num(sys.PeakDayLiters / 1000.0, "0.#"), "m³", "Peak-day volume", null),
                (Num(sys.PeakSourceFlowM3h, "0.##"), "m³/h", "Peak source flow", sys.FitsWindow ? null : "problem"));

            // Notes are (level, title, text). The map and hydrozone table show only the first
            // three, so order matters. With a partial scope and climate data present, the saline
            // and window notes fall outside those three.
            var notes = new List<(string, string, string)>
            {
                ("info", "Design brief only", IrrigationDisclaimer)
            };
            if (_in.Scope != null && _in.Scope.IsPartial)
                notes.Add(("info", "Whole-site system",
                    "Hydrozones, controller programs and system sizing are for the whole site (one hydraulic system); the emitter table lists the plants in this report only."));
            if (_in.Climate != null)
                notes.Add((_in.Climate.Warnings.Count > 0 ? "warn" : "info", "Climate data", _in.Climate.Describe()));
            foreach (var hz in idRed)
                notes.Add(("error", "Water too saline", hz.Text));
            if (!sys.FitsWindow)
                notes.Add(("warn", "Watering window", "The zones need " + Num(sys.TotalValveHoursOnPeakDay, "0.#") + " valve-hours on the peak day; the window is " + Num(sys.WateringWindowH, "0.#") + " h."));

            // ---- Plan sheets ----
            var zImg = Image("irrigation_zones");
            // The layout delegate ignores its two arguments and returns the same content for the
            // single map image. The caption's second argument is true only when the image reports
            // placed metres above zero.
            if (zImg != null)
                MapSheets(def, new List<ReportImage> { zImg }, "Hydrozone map", (i, c) => D(
                    ("image", zImg),
                    ("figure", ReportText.Caption(true, zImg.PlacedMeters > 0, ZE(d))),
                    ("standfirst", def.LeadIn),
                    ("notes", InfoBars(notes.Take(3))),
                    ("stats", stats)));

            // ---- Hydrozone table ----
            var zCols = new List<Dictionary<string, object>>
            {
                Col("Zone", false), Col("Hydrozone", false), Col("Method", false), Col("Plants", true),
                Col("Area (m²)", true), Col("Kc", true), Col("LR (%)", true), Col("Efficiency (%)", true),
                Col("Peak week (L)", true), Col("Year (m³)", true), Col("Flow (m³/h)", true), Col("Valves", true)
            };
            // Kc shows one value when max and min differ by less than 0.005, so 0.80 and 0.803
            // give "0.80", while 0.5 and 0.8 give "0.50–0.80". A too-saline zone shows a badge
            // instead of the LR percent. Efficiency 0.9 prints as "90".
            var zRows = d.Zones.Select(z => D(
                ("cells", new List<Dictionary<string, object>>
                {
                    Cell(z.Id), Cell(z.Name + (z.Manual ? " (yours)" : string.Empty)),
                    Cell(IrrigationMethods.Display(z.Method) + (z.MethodForced ? " *" : string.Empty)),
                    Cell(z.PlantIds.Count.ToString(CultureInfo.InvariantCulture), true), Cell(Group(z.AreaM2), true),
                    Cell(Math.Abs(z.KcMax - z.KcMin) < 0.005 ? Num(z.KcMin, "0.00") : Num(z.KcMin, "0.00") + "–" + Num(z.KcMax, "0.00"), true),
                    z.LeachingStatus == LeachingStatus.TooSaline ? Badge("problem", "too saline") : Cell(Num(z.LeachingRequirement * 100.0, "0"), true),
                    Cell(Num(z.Efficiency * 100.0, "0"), true), Cell(Group(z.PeakWeekGrossLiters), true),
                    Cell(Num(z.AnnualGrossLiters / 1000.0, "0.0"), true), Cell(Num(z.FlowM3h, "0.00"), true),
                    Cell(z.Valves.ToString(CultureInfo.InvariantCulture), true)
                }))).ToList();
            // Indexing [0] relies on TableSheets returning at least one sheet even when there are
            // no rows.
            var zSheets = TableSheets(def, zCols, zRows, "Hydrozones", "No hydrozones", "There are no plantings to irrigate.");
            // When the map sheet exists it already carries the stats and first notes, so the table
            // gets no stats and only a reading key. Without a map, the table takes the stats and
            // the first three notes.
            zSheets[0]["tableStats"] = zImg == null ? stats : null;
            zSheets[0]["tableNotes"] = InfoBars(zImg != null
                ? new[] { ("info", "How to read it", "Method with * = chosen by you. LR = leaching requirement (extra water to flush salts). Volumes are gross: they include rain credit, leaching and the efficiency of the method.") }
                : notes.Take(3));

            // ---- Per-plant table ----
            var iCols = new List<Dictionary<string, object>>
            {
                Col("Plant", false), Col("Zone", false), Col("Emitters now × L/h", true), Col("Emitters planting / year 5 / maturity", true),
                Col("Ring radius (m) planting / year 5 / maturity", true), Col("Wetted now (%)", true), Col("Peak day (L)", true),
                Col("Run time (min)", true), Col("Notes", false)
            };
            // Plants without a current emitter set are left out. Sorting by zone and then plant id
            // keeps each zone's plants together, so grouping by ZoneId sees contiguous runs.
            var iRows = GroupedRows<PlantIrrigation>(
                d.Plants.Where(p => p.Now != null).OrderBy(p => p.ZoneId).ThenBy(p => p.PlantId),
                p => p.ZoneId,
                g => g.Select(p => new Dictionary<string, object>
                {
                    ["cells"] = new List<Dictionary<string, object>>
                    {
                        Cell(PlantLink(p.PlantId)),
                        Cell(p.ZoneId),
                        Cell(p.Now.EmitterCount + " × " + Num(p.Now.FlowLph, "0.0"), true),
                        // Drip can be a future pipe: show what THIS set needs planned, and the
                        // watering plan for the grown-out set apart.
                        Cell(p.Planned != null && p.Future != null
                             ? (p.Planned.EmitterCount + " / " + p.Future.YearFive.EmitterCount + " / " + p.Future.Maturity.EmitterCount)
                             : (p.Future != null ? (p.Now.EmitterCount + " / " + p.Future.YearFive.EmitterCount + " / " + p.Future.Maturity.EmitterCount) : string.Empty), true),
                        Cell(p.Now.RingDiameterM != null && p.Future != null
                             ? Num(p.Now.RingDiameterM.Value / 2.0) + " / "
                               + Num(p.Future.YearFive.RingDiameterM.GetValueOrDefault() / 2.0) + " / "
                               + Num(p.Future.Maturity.RingDiameterM.GetValueOrDefault() / 2.0)
                             : string.Empty, true),
                        Cell(p.Now.WettedFraction == null ? "not held in water" : Num(p.Now.WettedFraction.Value * 100.0), true),
                        Cell(Group(p.PeakDayLiters), true), Cell(Num(p.RunMinutes, "0"), true),
                        Cell(p.Note ?? string.Empty)
                    }
                }).ToList());

            // The whole per-plant table is skipped when no plant produced a row.
            if (iRows.Count > 0)
            {
                var iSheets = TableSheets(def, iCols, iRows, "Emitters per plant", "No drip plants", "No plant is watered by drip emitters.");
                NoteCombined(iSheets);
                // Detail files are mentioned only when some were written and a sheet exists. The
                // mention goes on the first sheet of the table.
                if (_in.DetailFiles != null && _in.DetailFiles.Count > 0 && iSheets.Count > 0)
                {
                    var linkRow = InfoBars(new[] { ("info", "Every plant",
                        "Every plant on its own line: " + string.Join(", ", _in.DetailFiles) + ", saved next to this report.") });
                    // Merge into existing notes rather than replace them.
                    if (iSheets[0].TryGetValue("tableNotes", out var existing) && existing is List<Dictionary<string, object>> rows)
                        rows.AddRange(linkRow);
                    else iSheets[0]["tableNotes"] = linkRow;
                }
            }

            // ---- Schedule, figures and assumptions, then the warnings ----
            var mCols = new List<Dictionary<string, object>>
            {
                Col("Zone", false), Col("Method", false)
            };
            // Twelve month columns follow Zone and Method, one per entry of ShortMonths.
            mCols.AddRange(ShortMonths.Select(m => Col(m, true)));
            var mRows = d.Schedules.Select(z => D(
                ("cells", new List<Dictionary<string, object>> { Cell(z.ZoneId), Cell(IrrigationMethods.Display(z.Method)) }
                    .Concat(Enumerable.Range(0, 12).Select(i =>
                    {
                        // Months are numbered 1 to 12 while the column index i runs 0 to 11.
                        var m = Cell(ScheduleCell(z, i + 1));
                        // A month is marked as peak when its litres are positive and equal the
                        // zone's maximum. Tied months are all marked, and a zone with no demand
                        // marks none. Indexes 0 to 11 require MonthlyLiters to hold at least
                        // twelve values.
                        if (z.MonthlyLiters[i] > 0 && z.MonthlyLiters[i] == z.MonthlyLiters.Max()) m["bad"] = true;
                        return m;
                    })).ToList())))
                .ToList();
            // Only the first sheet of the schedule table gets the reading key.
            TableSheets(def, mCols, mRows, "Monthly controller program", "No schedule", "No zone has a schedule.")[0]["tableNotes"] = InfoBars(new[]
            {
                ("info", "How to read it", "Each cell: days between irrigations · minutes per event (× cycles when the soil needs cycle-and-soak). ▲ marks the peak month. Start time suggestion per zone is in the workbook. Drip zones are limited to the interval cap; \"none\" means rain and soil water cover the need.")
            });

            var kvCols = new List<Dictionary<string, object>> { Col("Item", false), Col("Value", false) };
            var kv = new List<Dictionary<string, object>>();
            // Each call appends one two-cell row to kv in call order, so the system card lists
            // items in the order of the calls below.
            void Row(string k, string v) => kv.Add(D(("cells", new List<Dictionary<string, object>> { Cell(k), Cell(v) })));
            Row("Peak-day volume", Group(sys.PeakDayLiters) + " L");
            // When the window fits, the flow is described as one valve at a time; otherwise the
            // concurrent valve count is shown.
            Row("Peak source flow", Num(sys.PeakSourceFlowM3h, "0.##") + " m³/h" + (sys.FitsWindow ? " (one valve at a time)" : string.Format(" ({0} valves at once)", sys.ConcurrentValves)));
            Row("Valves", sys.ValveCount.ToString(CultureInfo.InvariantCulture));
            Row("Watering window used", Num(sys.TotalValveHoursOnPeakDay, "0.#") + " h of " + Num(sys.WateringWindowH, "0.#") + " h");
            // There are three cases. A computed tank is shown with the source capacity, printed as
            // 0 when capacity is null. Without it, a reference volume is shown as two days of peak
            // demand. Without either, the tank is "not computed". For example, 24 000 L prints as
            // "24" m³.
            Row("Storage tank", sys.TankLiters == null
                ? (sys.TankReferenceLiters == null
                    ? "not computed (no source capacity entered)"
                    : "Reference only: " + Num(sys.TankReferenceLiters.Value / 1000.0, "0.#") + " m³, two days of peak-day demand (no source capacity entered). The irrigation engineer gives the accurate capacity.")
                : "Reference: " + Num(sys.TankLiters.Value / 1000.0, "0.#") + " m³ for a source of " + Num(sys.SourceCapacityM3h ?? 0, "0.##") + " m³/h. The irrigation engineer gives the accurate capacity.");
            // Filtration gets a row only when its note has visible text.
            if (!string.IsNullOrWhiteSpace(sys.FiltrationNote)) Row("Filtration", sys.FiltrationNote);
            // Assumptions follow the fixed rows, in the order the collection yields them.
            foreach (var a in d.Assumptions) Row(a.Key, a.Value);
            // A3 sheets take 22 rows; other sizes 12.
            TableSheets(def, kvCols, kv, "System card, data sources and assumptions", "Nothing to show", "No system data.", _a3 ? 22 : 12)[0]["tableNotes"] = InfoBars(new[]
            {
                ("info", "Design brief only", IrrigationDisclaimer + " Values marked estimated are typical screening figures: replace them with soil-test or manufacturer values when you have them.")
            });

            // ---- Warnings and notes ----
            var wCols = new List<Dictionary<string, object>> { Col("Level", false), Col("What to know", false) };
            // Severities are sorted by their enum number, highest first. OrderByDescending is
            // stable, so equal severities keep the grouped order. Red maps to a "problem" badge,
            // Warning to "caution", and anything else to a "Note" with "attention".
            var wRows = IrrigationIssueGroups.Group(d)
                .Select(i => (i.Severity, i.Text)).ToList()
                .OrderByDescending(i => (int)i.Severity)
                .Select(i => D(
                    ("cells", new List<Dictionary<string, object>> {
                        Badge(i.Severity == IssueSeverity.Red ? "problem" : i.Severity == IssueSeverity.Warning ? "caution" : "attention",
                              i.Severity == IssueSeverity.Red ? "Red" : i.Severity == IssueSeverity.Warning ? "Warning" : "Note"),
                        Cell(i.Text)
                    })))
                .ToList();
            // The sheets returned here get no notes, so the result is discarded.
            TableSheets(def, wCols, wRows, "Warnings and notes", "No warnings", "Nothing to flag.");
        }

        /// <summary>"4 hydrozones, 310 emitters": what the hydrozone map shows.</summary>
        private static string ZE(IrrigationDesign d)
            => Plural(d.Zones.Count, "hydrozone") + ", " + Plural(d.Zones.Sum(z => z.EmittersTotal), "emitter");

        /// <summary>The plant a row is about, by its label in the plan.</summary>
        private string PlantLink(int plantId) => LabelOf(plantId);

        /// <summary>
        /// One month of a zone's controller program: days between irrigations · minutes per event,
        /// × cycles for cycle-and-soak; "none" when rain and soil water cover the month.
        /// </summary>
        private static string ScheduleCell(ZoneSchedule z, int month)
        {
            // The first entry for the month is used. A missing month or a missing interval reads
            // "none". Interval 3, 12.4 minutes and 2 cycles gives "3 d · 12 min × 2", and one
            // cycle drops the "× n" part.
            var m = z.Months.FirstOrDefault(p => p.Month == month);
            if (m == null || m.IntervalDays == null) return "none";
            return m.IntervalDays.Value.ToString(CultureInfo.InvariantCulture) + " d · " + Num(m.MinutesPerEvent, "0") + " min"
                   + (m.Cycles > 1 ? " × " + m.Cycles.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        /// <summary>Orchard treatment: either a real orchard build from the schedule (≥100 plants,
        /// ≥70% of one species) or explicitly asked for with the orchard profile; the landscape
        /// profile always turns it off.</summary>
        private bool Orchard
        {
            get
            {
                // The answer is cached after the first read, so later changes to plants or profile
                // do not alter it.
                if (_orchardOn != null) return _orchardOn.Value;
                // An explicit profile decides before any counting.
                if (_in.Profile == ReportProfile.Orchard) return (_orchardOn = true).Value;
                if (_in.Profile == ReportProfile.Landscape) return (_orchardOn = false).Value;
                // Species are grouped ignoring case. DefaultIfEmpty keeps Max from throwing when
                // there are no plants, and the count test then yields false.
                var all = Plants.ToList();
                var top = all.GroupBy(p => p.SpeciesId, StringComparer.OrdinalIgnoreCase)
                             .Select(g => g.Count()).DefaultIfEmpty(0).Max();
                // With 120 plants and 84 of one species, 84 ≥ 0.7 × 120 = 84, so orchard treatment
                // is on. With 99 plants it is off whatever the mix.
                return (_orchardOn = all.Count >= 100 && top >= 0.7 * all.Count).Value;
            }
        }

        /// <summary>
        /// An explicit RowNumbers setting wins, and only null falls back to the orchard decision,
        /// which may count plants on first use.
        /// </summary>
        private bool RowNumbersOn => _in.RowNumbers ?? Orchard;

        /// <summary>Numbers the rows once, shared by both report kinds, and remembers the
        /// row blocks.</summary>
        private void EnsureRows()
        {
            // A non-null code map means numbering has already run. Both fields are set together
            // below, so checking one is enough.
            if (_treeCodes != null) return;
            // Area drawings are never trees: they must not take a place in a row.
            var (codes, blocks) = Site.RowNumbering.Assign(_contextById.Values
                .Where(i => !IsArea(i.Id))
                .Select(i => (i.Id, i.XMeters, i.YMeters, BlockName(i))));
            _treeCodes = codes;
            _rowBlocks = blocks;
        }

        /// <summary>What the grower calls the spot: zone name plus species, so a row legend
        /// reads like the job card, not an opaque id.</summary>
        private string BlockName(PlantInstanceDefinition i)
        {
            // ZoneNameOf is optional. A null delegate, or a blank zone name, leaves only the
            // common name; otherwise the label reads zone, " - ", then the common name.
            var zone = _in.ZoneNameOf?.Invoke(i);
            var what = CommonName(i.SpeciesId);
            return string.IsNullOrWhiteSpace(zone) ? what : zone + " - " + what;
        }

        /// <summary>"3-12" style row-and-position code; null when row numbers are off or the
        /// plant has no code.</summary>
        private string TreeCodeOf(int id)
        {
            // Returning before EnsureRows means row numbering is never computed while it is
            // switched off.
            if (!RowNumbersOn) return null;
            EnsureRows();
            // Plants not placed by the numbering, such as area drawings, get null.
            return _treeCodes.TryGetValue(id, out var c) ? c.Full : null;
        }
    }
}
