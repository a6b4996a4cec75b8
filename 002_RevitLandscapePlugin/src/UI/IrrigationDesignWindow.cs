/*
 * Shows one irrigation run as a result sheet and lets the user change its inputs and export it.
 * The constructor stores the run and a recompute delegate, adds the settings, zone and export
 * buttons, then calls Render. Render clears the sheet and rebuilds it from the run's design: the
 * verdict, the stats, the issue notices, the zone table and a Schedule tab. Both edit dialogs end
 * in Rerun, which replaces the stored run through the delegate and renders again. The exports and
 * the schedule picker read the design held at that moment, so after a rerun they use the new one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Result sheet of the irrigation design brief: the zones, the valves,
    /// the monthly programs, the design issues and the export buttons.
    /// Every edit of the zones or the settings recalculates and re-renders.
    /// This is a design brief, not a stamped hydraulic design: the sheet
    /// states that a qualified engineer must do the calculation.
    /// </summary>
    public sealed class IrrigationDesignWindow : Controls.CzResultsSheet
    {
        /// <summary>
        /// Called on every rerun to build a fresh run from the current project state and settings;
        /// the window cannot recompute the design itself.
        /// </summary>
        private readonly System.Func<IrrigationRun> _rerun;
        private readonly string _projectName;
        /// <summary>
        /// Same control as the base sheet's StatusLabel; Rerun and Export write their outcome
        /// messages here.
        /// </summary>
        private readonly TextBlock _status;
        private readonly StackPanel _content = new StackPanel();
        /// <summary>
        /// Replaced by each successful Rerun; Render, Export and EditZones read the design from
        /// whichever run is current.
        /// </summary>
        private IrrigationRun _run;

        public IrrigationDesignWindow(IrrigationRun run, System.Func<IrrigationRun> rerun, string projectName)
            : base("Irrigation design brief", "irrigation")
        {
            _run = run;
            _rerun = rerun;
            _projectName = projectName;
            _status = StatusLabel;

            var settings = CzButtons.Secondary("Settings...");
            settings.Click += (s, e) => EditSettings();
            var zones = CzButtons.Secondary("Edit zones...");
            zones.Click += (s, e) => EditZones();
            AddButtonRow(new UIElement[] { settings, zones });
            AddExport("Workbook (XLSX)", () => Export(true));
            AddExport("Drawing (DXF)", () => Export(false));
            // Runs last, after the button row and export entries are added, so the first sheet
            // appears with its controls in place.
            Render();
        }

        /// <summary>
        /// If the delegate throws, the old run and the old sheet stay on screen and only the status
        /// shows the error. On success the status message is set after Render, which calls
        /// ClearSheet.
        /// </summary>
        private void Rerun(string message)
        {
            Cursor = Cursors.Wait;
            try
            {
                _run = _rerun();
                Render();
                _status.Text = message;
            }
            catch (System.Exception ex)
            {
                _status.Text = "Could not recalculate: " + ex.Message;
            }
            finally
            {
                // In finally so the wait cursor is reset whether the recalculation succeeds or
                // fails.
                Cursor = null;
            }
        }

        private void EditSettings()
        {
            var dialog = new IrrigationSettingsDialog(IrrigationService.Settings) { Owner = OwnerWindow };
            // A cancelled or closed settings dialog returns without a rerun, so the sheet stays as
            // it was.
            if (dialog.ShowDialog() != true)
                return;
            Rerun("Settings saved with the project and applied.");
        }

        private void EditZones()
        {
            var dialog = new HydrozoneEditorDialog(_run.Design, IrrigationService.Settings)
            {
                Owner = OwnerWindow
            };
            // The dialog result is not checked here, so closing the zone editor always triggers a
            // rerun, even when nothing was changed.
            dialog.ShowDialog();
            Rerun("Zone edits are kept with the project and survive re-runs.");
        }

        private void Export(bool xlsx)
        {
            // The default file name falls back to "Project" when the project name is blank. For
            // example, an empty name with xlsx true gives "Project_irrigation.xlsx".
            var dialog = new SaveFileDialog
            {
                Title = xlsx ? "Save the irrigation workbook" : "Save the irrigation DXF",
                Filter = xlsx ? "Excel workbook (*.xlsx)|*.xlsx" : "AutoCAD DXF (*.dxf)|*.dxf",
                FileName = (string.IsNullOrWhiteSpace(_projectName) ? "Project" : _projectName)
                    + "_irrigation" + (xlsx ? ".xlsx" : ".dxf"),
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)
            };
            // A cancelled save dialog returns before any file is written.
            if (dialog.ShowDialog(OwnerWindow) != true)
                return;
            try
            {
                if (xlsx)
                {
                    IrrigationExport.WriteXlsx(dialog.FileName, _run.Design);
                    _status.Text = "Workbook saved: " + dialog.FileName;
                }
                else
                {
                    IrrigationExport.WriteDxf(dialog.FileName, _run.Design);
                    // The file just written is read back, and its points are counted per layer, so
                    // the status reports what is in the saved DXF.
                    var counts = IrrigationExport.DxfPointCounts(File.ReadAllText(dialog.FileName));
                    int emitters;
                    // If the counts have no emitter layer, TryGetValue leaves emitters at 0, and
                    // the status then reports 0 emitters.
                    counts.TryGetValue("CZ-IRR-EMITTERS", out emitters);
                    _status.Text = "DXF saved (" + emitters + " emitters; layers " +
                        "CZ-IRR-ZONES, CZ-IRR-EMITTERS, CZ-IRR-RINGS, CZ-IRR-PLANTS; " +
                        "meters, project internal origin): " + dialog.FileName;
                }
            }
            catch (System.Exception ex)
            {
                _status.Text = "Export failed: " + ex.Message;
            }
        }

        private void Render()
        {
            // Clears first because Render runs again after every rerun, and the new content would
            // otherwise be added after the old content.
            ClearSheet();
            var design = _run.Design;
            var summary = design.System;

            AddChip("Design brief - a qualified irrigation engineer does the hydraulic design", null, false);
            if (!string.IsNullOrEmpty(design.ClimateName))
                AddChip(design.ClimateName, "climate", false);

            // Each group carries one severity. Red groups count as blockers and Warning groups as
            // warnings; any other severity adds to neither count.
            var groups = IrrigationIssueGroups.Group(design);
            int blockers = 0, warnings = 0;
            foreach (var g in groups)
            {
                if (g.Severity == IssueSeverity.Red) blockers++;
                else if (g.Severity == IssueSeverity.Warning) warnings++;
            }
            // Blockers take precedence over warnings. With 0 red and 3 warning groups the title
            // reads "Brief ready - 3 things to check before you buy". With 1 red group it reads "1
            // problem to solve", whatever the warnings are. Only with neither does it show the
            // zone, valve and volume totals.
            SetVerdict(blockers > 0
                ? new Controls.CzVerdictInfo(Controls.CzVerdictKind.Bad,
                    "The design does not work yet - " + blockers + " problem" + (blockers == 1 ? "" : "s") +
                        " to solve",
                    "See the red cards: change the method, the emitters or the watering window.")
                : warnings > 0
                    ? new Controls.CzVerdictInfo(Controls.CzVerdictKind.Warn,
                        "Brief ready - " + warnings + " thing" + (warnings == 1 ? "" : "s") +
                            " to check before you buy",
                        "Design brief only: a qualified irrigation engineer must do the hydraulic design.")
                    : new Controls.CzVerdictInfo(Controls.CzVerdictKind.Ok,
                        "Brief ready",
                        design.Zones.Count + " hydrozones, " + summary.ValveCount + " valves, " +
                            (summary.PeakDayLiters / 1000.0).ToString("#,##0.#") +
                            " m³ on the peak day."));

            // Peak-day volume is in liters and divided by 1000 for m³. For example, 12345 L
            // becomes 12.345 and is shown as "12.3". The tank subtitle falls back to "tank not
            // sized" when TankLiters is null.
            SetStats(new[]
            {
                new Controls.CzStatV2(design.Zones.Count.ToString(CultureInfo.InvariantCulture),
                    "Hydrozones", null, "groups watered alike"),
                new Controls.CzStatV2(summary.ValveCount.ToString(CultureInfo.InvariantCulture), "Valves", null,
                    summary.FitsWindow
                        ? "run one after another"
                        : summary.ConcurrentValves + " at the same time"),
                new Controls.CzStatV2((summary.PeakDayLiters / 1000.0).ToString("#,##0.#", CultureInfo.InvariantCulture),
                    "Peak-day volume", "m³",
                    summary.TankLiters != null
                        ? "tank " + (summary.TankLiters.Value / 1000.0).ToString("#,##0.#") + " m³"
                        : "tank not sized"),
                new Controls.CzStatV2(summary.PeakSourceFlowM3h.ToString("#,##0.##", CultureInfo.InvariantCulture),
                    "Peak source flow", "m³/h", "your pump must give this")
            });

            var notices = new System.Collections.Generic.List<Controls.CzNotice>();
            // One notice per issue group. A group with more than one plant is shown as a tree
            // count with its Detail as title. Any other group is shown as one case with its Text.
            // Math.Max keeps the count at 1 even when the group lists no plants.
            foreach (var group in groups)
                notices.Add(new Controls.CzNotice
                {
                    Code = (group.Species ?? string.Empty) + "|" + group.Detail,
                    Severity = group.Severity == IssueSeverity.Red ? Controls.CzNoticeSeverity.Error
                        : group.Severity == IssueSeverity.Warning ? Controls.CzNoticeSeverity.Warning
                        : Controls.CzNoticeSeverity.Info,
                    Title = group.PlantIds.Count > 1 ? group.Detail : group.Text,
                    Count = System.Math.Max(1, group.PlantIds.Count),
                    CountUnit = group.PlantIds.Count > 1 ? "trees" : "case",
                    Subject = group.PlantIds.Count > 1
                        ? group.Species + " " + ReportAssemblerIds(group.PlantIds)
                        : null,
                    PlantIds = group.PlantIds.Count > 0 ? group.PlantIds : null,
                    Fixes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Action>>
                    {
                        new System.Collections.Generic.KeyValuePair<string, Action>("Edit zones", EditZones),
                        new System.Collections.Generic.KeyValuePair<string, Action>("Settings", EditSettings)
                    }
                });
            // Always added, whatever the issue groups are; its detail follows the same FitsWindow
            // choice as the valve stat.
            notices.Add(new Controls.CzNotice
            {
                Code = "window",
                Severity = Controls.CzNoticeSeverity.Info,
                Title = summary.TotalValveHoursOnPeakDay.ToString("0.#") +
                    " valve-hours on the peak day in a " + summary.WateringWindowH.ToString("0.#") + " h window",
                Detail = summary.FitsWindow
                    ? "the zones fit one after another"
                    : summary.ConcurrentValves + " valves must run at the same time"
            });
            // Added only when no tank size was computed. Its fix opens the settings dialog, where
            // the source capacity is entered.
            if (summary.TankLiters == null)
                notices.Add(new Controls.CzNotice
                {
                    Code = "tank",
                    Severity = Controls.CzNoticeSeverity.Info,
                    Title = "Tank not sized",
                    Detail = "no water source capacity entered",
                    Fixes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Action>>
                    {
                        new System.Collections.Generic.KeyValuePair<string, Action>("Enter source capacity", EditSettings)
                    }
                });
            if (!string.IsNullOrWhiteSpace(summary.FiltrationNote))
                notices.Add(new Controls.CzNotice { Code = "filter", Severity = Controls.CzNoticeSeverity.Info, Title = summary.FiltrationNote });
            SetNotices(notices, 2);

            // Fractions are shown as percents. For example, a leaching requirement of 0.15 shows
            // "15". Annual liters are divided by 1000, so 84500 L shows "84.5". Manual zones get "
            // (yours)" and zones with MethodForced get " *", which the method column header
            // explains.
            var rows = design.Zones.Select(z => new
            {
                Zone = z.Id,
                Name = z.Name + (z.Manual ? " (yours)" : string.Empty),
                Method = IrrigationMethods.Display(z.Method) + (z.MethodForced ? " *" : string.Empty),
                Plants = z.PlantIds.Count.ToString(CultureInfo.InvariantCulture),
                Area = z.AreaM2.ToString("0", CultureInfo.InvariantCulture),
                Lr = (z.LeachingRequirement * 100).ToString("0", CultureInfo.InvariantCulture),
                Eff = (z.Efficiency * 100).ToString("0", CultureInfo.InvariantCulture),
                Peak = z.PeakWeekGrossLiters.ToString("0", CultureInfo.InvariantCulture),
                Annual = (z.AnnualGrossLiters / 1000.0).ToString("0.0", CultureInfo.InvariantCulture),
                Flow = z.FlowM3h.ToString("0.00", CultureInfo.InvariantCulture),
                Valves = z.Valves.ToString(CultureInfo.InvariantCulture)
            }).ToList();

            var zoneGrid = CzResultsTable.Create();
            zoneGrid.MaxHeight = 300;
            zoneGrid.ItemsSource = rows;
            zoneGrid.Columns.Add(new DataGridTextColumn { Header = "Zone", Binding = new System.Windows.Data.Binding("Zone") });
            zoneGrid.Columns.Add(new DataGridTextColumn { Header = "Hydrozone", Binding = new System.Windows.Data.Binding("Name") });
            zoneGrid.Columns.Add(new DataGridTextColumn { Header = "Method (* = chosen)", Binding = new System.Windows.Data.Binding("Method") });
            // The rest of the columns come from the CzResultsTable.TextColumn helper, with a
            // header and a bound property name; the first three are built directly as
            // DataGridTextColumn.
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Plants", "Plants", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Area (m2)", "Area", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("LR (%)", "Lr", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Efficiency (%)", "Eff", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Peak week (L)", "Peak", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Year (m3)", "Annual", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Flow (m3/h)", "Flow", true));
            zoneGrid.Columns.Add(CzResultsTable.TextColumn("Valves", "Valves", true));
            AddSummary(zoneGrid, 12);

            var picker = new ComboBox { Margin = new Thickness(0, 0, 0, 6), MaxWidth = 460, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Each item's Tag holds the zone id, which RenderProgram uses to find the matching
            // schedule and zone.
            foreach (var z in design.Zones)
                picker.Items.Add(new ComboBoxItem { Content = "Monthly program - " + z.Id + " " + z.Name, Tag = z.Id });
            var program = new StackPanel();
            // Subscribed before the first selection is made, so that setting SelectedIndex below
            // already renders the first zone's program. The handler keeps the design of this
            // render.
            picker.SelectionChanged += (s, e) => RenderProgram(design, picker, program);

            var scheduleView = new StackPanel();
            scheduleView.Children.Add(picker);
            scheduleView.Children.Add(program);
            AddTab("Schedule", scheduleView, design.Schedules.Count);
            // The Crops tab is added only when the design has crop zones.
            if (design.CropZones.Count > 0)
                AddTab("Crops", CropTabs.Irrigation(design.CropZones), design.CropZones.Count);
            // With no zones the picker stays empty and the program panel stays blank.
            if (picker.Items.Count > 0)
                picker.SelectedIndex = 0;
        }

        private static string ReportAssemblerIds(System.Collections.Generic.List<int> ids)
        {
            // Passes the ids and the fixed argument 4 to ReportAssembler.CompactIds and returns
            // its text, which follows the species name in the notice subject.
            return RevitLandscapePlugin.Core.Reporting.ReportAssembler.CompactIds(ids, 4);
        }

        private static void RenderProgram(IrrigationDesign design, ComboBox picker, StackPanel host)
        {
            // Cleared first, so a new selection replaces the previous program instead of adding
            // below it.
            host.Children.Clear();
            // The id comes from the selected item's Tag. With no selection, or a Tag that is not a
            // string, the id is null.
            var id = (picker.SelectedItem as ComboBoxItem)?.Tag as string;
            var schedule = design.Schedules.FirstOrDefault(s => s.ZoneId == id);
            var zone = design.Zones.FirstOrDefault(z => z.Id == id);
            // Returns with an empty host unless both a schedule and a zone match the id.
            if (schedule == null || zone == null)
                return;
            // Month names come from the invariant culture, so month 7 shows "Jul", with " (peak)"
            // added for the peak month. A month with no interval shows "none", and dashes for
            // minutes and cycles. A soak or nitrogen value of zero or less shows "-".
            var rows = schedule.Months.Select(m => new
            {
                Month = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m.Month) + (m.IsPeak ? " (peak)" : string.Empty),
                Etc = m.EtcMmPerDay.ToString("0.0", CultureInfo.InvariantCulture),
                Interval = m.IntervalDays?.ToString(CultureInfo.InvariantCulture) ?? "none",
                Minutes = m.IntervalDays != null
                    ? m.MinutesPerEvent.ToString("0", CultureInfo.InvariantCulture) : "-",
                Cycles = m.IntervalDays != null
                    ? m.Cycles.ToString(CultureInfo.InvariantCulture) : "-",
                Soak = m.SoakMinutes > 0 ? m.SoakMinutes.ToString("0", CultureInfo.InvariantCulture) : "-",
                Nitrogen = m.GramsNitrogenPerEvent > 0
                    ? m.GramsNitrogenPerEvent.ToString("0", CultureInfo.InvariantCulture) : "-"
            }).ToList();

            var grid = CzResultsTable.Create();
            grid.MaxHeight = 280;
            grid.ItemsSource = rows;
            grid.Columns.Add(new DataGridTextColumn { Header = "Month", Binding = new System.Windows.Data.Binding("Month") });
            grid.Columns.Add(CzResultsTable.TextColumn("ETc (mm/day)", "Etc", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Interval (days)", "Interval", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Minutes per event", "Minutes", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Cycles", "Cycles", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Soak (min)", "Soak", true));
            grid.Columns.Add(CzResultsTable.TextColumn("N per event (g)", "Nitrogen", true));
            host.Children.Add(grid);
            // The soil note is marked as estimated when either the available water or the
            // infiltration value is a texture default.
            host.Children.Add(CzText.Hint(
                "Start suggestion " + schedule.StartTime +
                ". Zone depth Zr " + zone.ZrM.ToString("0.##") +
                " m, available water " + schedule.TawMm.ToString("0") + " mm" +
                (zone.AwcEstimated || zone.InfiltrationEstimated ? " (soil values are texture defaults, estimated)." : "."), false));
        }

        /// <summary>
        /// Gives an element a 10 dp bottom margin.
        /// </summary>
        private static FrameworkElement Spaced(FrameworkElement element)
        {
            // The whole margin is replaced, so any left, top or right margin the element already
            // had is set to zero.
            element.Margin = new Thickness(0, 0, 0, 10);
            return element;
        }
    }
}
