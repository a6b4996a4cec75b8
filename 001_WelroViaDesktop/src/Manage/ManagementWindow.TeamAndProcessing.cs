/*
 * Builds the team and processing pages of the management window from the shared _data model and
 * the current project state. RenderTeam shows a month switcher and one row per worker, with pay
 * from ManagementEngine.Pay over the month held in _payMonth; the CSV export uses the same range.
 * EditWorker and EditTime fill a ManageForm from a record, copy the answers back only when the
 * dialog is confirmed, add new records to _data, then call Changed. RenderProcessing offers the
 * processing chains that fit the project's species and lists recorded batches grouped by year and
 * chain, with yield, value, grades and warnings from ProcessingEngine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// The farm management screen: the team and their daily or piece-rate pay, the days they work, and the
/// processing of the harvest.
/// </summary>
public sealed partial class ManagementWindow : CzDialogWindow
{
    void RenderTeam(StackPanel body)
    {
        body.Children.Add(Toolbar(
            "The people who work on the farm, their days and their pay: daily wage, or by the kg or crate with a minimum day.",
            Small("Print the day sheet", PrintDaySheet),
            Small("Log a day", () => EditTime(null)), Small("Add a person", () => EditWorker(null), primary: true)));
        if (_data.Workers.Count == 0)
            body.Children.Add(Empty("No one yet. Add the team (the account team in the cloud is separate: it gives access to the app)."));

        // With _payMonth on 1 March, to is 1 April minus one day, so 31 March; from and to are
        // captured here, so the export button keeps this month's range.
        var from = _payMonth;
        var to = _payMonth.AddMonths(1).AddDays(-1);
        var months = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        // The arrows move _payMonth and redraw the whole page, which recomputes every worker's pay
        // for the new month.
        months.Children.Add(Small("‹", () => { _payMonth = _payMonth.AddMonths(-1); Render(); }));
        var monthLabel = ShellUi.Text(_payMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture), 14, FontWeights.SemiBold);
        monthLabel.Margin = new Thickness(10, 0, 10, 0);
        monthLabel.VerticalAlignment = VerticalAlignment.Center;
        months.Children.Add(monthLabel);
        months.Children.Add(Small("›", () => { _payMonth = _payMonth.AddMonths(1); Render(); }));
        months.Children.Add(Small("Pay sheet (CSV)", () => ExportPay(from, to)));
        body.Children.Add(months);

        // Running sum of all workers' totals for the footer line.
        double month = 0;
        // OrderByDescending on the bool puts active workers (true) before those who left, then
        // sorts by name.
        foreach (var worker in _data.Workers.OrderByDescending(w => w.Active).ThenBy(w => w.Name))
        {
            var lines = ManagementEngine.Pay(_data, worker.Id, from, to);
            var total = lines.Sum(p => p.Total);
            month += total;
            // Null or empty parts are dropped before joining, so a worker with no days this month
            // shows only role, phone and pay terms.
            var detail = string.Join(" · ", new[]
            {
                worker.Role, worker.Phone, PayText(worker),
                lines.Count == 0 ? null : $"{lines.Count} days, {N(lines.Sum(p => p.Kg), "#,0")} kg",
                lines.Sum(p => p.TopUp) > 0 ? "top-up " + Money(lines.Sum(p => p.TopUp)) : null
            }.Where(x => !string.IsNullOrEmpty(x)));
            body.Children.Add(Row((worker.Name ?? "(no name)") + (worker.Active ? string.Empty : " (left)"), detail,
                new UIElement[]
                {
                    ShellUi.Chip(Money(total), total > 0 ? "ok" : "neutral"),
                    Small("Log a day", () => EditTime(new TimeEntry { WorkerId = worker.Id, Date = ManagementDates.Of(DateTime.Today) }))
                },
                edit: () => EditWorker(worker)));
        }
        // The footer appears only when some pay was earned this month.
        if (month > 0)
            body.Children.Add(ShellUi.Text("Total for " + _payMonth.ToString("MMMM", CultureInfo.InvariantCulture) + ": " + Money(month), 13, FontWeights.SemiBold));
    }

    string PayText(Worker w)
    {
        var settings = _data.Settings;
        // A null PayMode means mixed. Each rate falls back to the farm setting when the worker has
        // none of their own.
        var mode = w.PayMode ?? "mixed";
        if (mode == "piece")
            return "by the " + settings.PieceUnit + ": " + N(w.PieceRate ?? settings.PieceRate);
        if (mode == "daily")
            return "daily: " + N(w.DailyWage ?? settings.DailyWage);
        return $"daily {N(w.DailyWage ?? settings.DailyWage)}, picking {N(w.PieceRate ?? settings.PieceRate)}/{settings.PieceUnit}";
    }

    /// <summary>One human-readable list per team and day, opened in the browser for printing. HTML rather than
    /// Word or PDF: it needs no library, prints cleanly, and the Arabic just works.</summary>
    void PrintDaySheet()
    {
        var language = UiSettingsService.GetLanguage();
        // Reports go to a fixed temp subfolder, and the file is named by today's date, so printing
        // twice on one day overwrites the same file.
        var directory = Path.Combine(Path.GetTempPath(), "WelroVia-reports");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"day-sheet-{DateTime.Today:yyyy-MM-dd}.html");
        // Written as UTF-8 without a byte-order mark. The right-to-left flag is true only when the
        // UI language is "ar".
        File.WriteAllText(path, DaySheet.Html(_data, _state.Project.Name, DateTime.Today, Translator(), language == "ar", language), new UTF8Encoding(false));
        // UseShellExecute opens the HTML file with the system's default handler.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    void EditWorker(Worker? w)
    {
        // Decided before w is replaced, so a null argument means a new worker.
        var added = w == null;
        w ??= new Worker();
        var dialog = new ManageForm(this, added ? "New team member" : w.Name!, "Pay by the day, by the piece, or both (daily on ordinary days, by the piece when picking).", "Save");
        var name = dialog.Text("Name", w.Name);
        var phone = dialog.Text("Phone", w.Phone);
        var team = dialog.Text("Team", w.Team);
        var role = dialog.Choice("Role", new[] { ("worker", "Worker"), ("supervisor", "Supervisor"), ("manager", "Manager"), ("owner", "Owner") }, value: w.Role);
        var payMode = dialog.Choice("Pay", new[] { ("mixed", "Both: daily, by the piece when picking"), ("daily", "Daily wage"), ("piece", "By the piece") }, value: w.PayMode ?? "mixed");
        // The number fields are nullable: left empty, they store null and the farm default
        // applies.
        var daily = dialog.Number("Own daily wage", w.DailyWage, _data.Settings.Currency + " (empty = farm default)");
        var rate = dialog.Number("Own piece rate", w.PieceRate, _data.Settings.Currency + " per " + _data.Settings.PieceUnit);
        var active = dialog.Check("Status", "Works on the farm", w.Active);
        // Blocks saving with a blank name.
        dialog.Validate(() => string.IsNullOrWhiteSpace(name()) ? "Give a name." : null);
        // On cancel nothing is copied, because the worker object is only written after
        // confirmation.
        if (dialog.ShowDialog() != true) return;
        // A blank team is stored as null; otherwise it is trimmed.
        w.Name = name(); w.Phone = phone(); w.Team = string.IsNullOrWhiteSpace(team()) ? null : team().Trim();
        // "mixed" is stored as null, matching the default that PayText and this form use for a
        // null mode.
        w.Role = role(); w.PayMode = payMode() == "mixed" ? null : payMode();
        w.DailyWage = daily(); w.PieceRate = rate(); w.Active = active();
        // Existing workers were edited in place; only new ones are appended.
        if (added) _data.Workers.Add(w);
        Changed();
    }

    void EditTime(TimeEntry? e)
    {
        // The Who choice needs at least one worker.
        if (_data.Workers.Count == 0) { CzToast.Show("Add the team first.", CzToastKind.Warning); return; }
        // An entry that is passed in but not yet in the list, like the pre-filled one from a
        // worker row, also counts as new.
        var added = e == null || !_data.Time.Contains(e);
        e ??= new TimeEntry { Date = ManagementDates.Of(DateTime.Today) };
        var dialog = new ManageForm(this, "Log a day", "Hours for a daily wage; kg or crates for piece work.", "Save");
        var who = dialog.Choice("Who", WorkerOptions(), value: e.WorkerId);
        var when = dialog.Date("Date", e.Date);
        var hours = dialog.Number("Hours", e.Hours, "h");
        // With no stored mode, an entry that has kg defaults to piece pay, otherwise to daily.
        var mode = dialog.Choice("Paid", new[] { ("daily", "By the day"), ("piece", "By the piece") }, value: e.PayMode ?? (e.Kg > 0 ? "piece" : "daily"));
        var kg = dialog.Number("Kg picked", e.Kg, "kg");
        var crates = dialog.Number("Crates", e.Crates, "crates");
        // Only open tasks are offered, plus the entry's own task, so a link to a closed task still
        // shows and survives saving.
        var task = dialog.Choice("Task", _data.Tasks.Where(t => t.Status == "open" || t.Id == e.TaskId).Select(t => (t.Id, t.Title)).ToArray(), value: e.TaskId, allowEmpty: true);
        if (dialog.ShowDialog() != true) return;
        // Empty hours become 8.
        e.WorkerId = who(); e.Date = when(); e.Hours = hours() ?? 8; e.PayMode = mode(); e.Kg = kg(); e.Crates = crates(); e.TaskId = task();
        if (added) _data.Time.Add(e);
        Changed();
    }

    void ExportPay(DateTime from, DateTime to)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Worker,Date,Hours,Kg,Piece,Daily,Top-up,Total,Currency");
        // Every worker is exported, including those who left, one CSV line per pay line in the
        // range; names pass through Csv.
        foreach (var w in _data.Workers)
            foreach (var line in ManagementEngine.Pay(_data, w.Id, from, to))
                csv.AppendLine(string.Join(",", Csv(w.Name!), line.Date, N(line.Hours), N(line.Kg), N(line.PieceAmount), N(line.DailyAmount), N(line.TopUp), N(line.Total), _data.Settings.Currency));
        // The file name carries the month of from, e.g. pay-2024-03.csv for March.
        SaveCsv(csv.ToString(), $"pay-{from:yyyy-MM}.csv");
    }

    /// <summary>
    /// Gathers the distinct scientific names of the species planted in the project, skipping plants
    /// whose species does not resolve, and asks for the chains that match them.
    /// </summary>
    List<ProcessingChain> ProjectChains() =>
        ProcessingEngine.ChainsFor(_data, _state.Project.Plants.Select(p => _state.Species(p.SpeciesId)?.ScientificName).Where(n => n != null)!.Distinct()!);

    void RenderProcessing(StackPanel body)
    {
        // Computed once and passed to every EditBatch call on this page.
        var chains = ProjectChains();
        body.Children.Add(Toolbar(
            "What the harvest becomes after the farm gate: oil, dried beans, green coffee, wine... The chains shown fit the project's crops; add your own for other products.",
            Small("New chain", () => EditChain(null)), Small("Add a batch", () => EditBatch(null, chains), primary: true)));
        var strip = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var chain in chains)
        {
            var button = Small(chain.Name, () => EditChain(chain));
            button.Margin = new Thickness(0, 0, 6, 6);
            // The tooltip text depends on whether the chain is Custom.
            button.ToolTip = (chain.Source ?? string.Empty) + (chain.Custom ? " (your chain - click to edit)" : " (click to make your own copy)");
            strip.Children.Add(button);
        }
        body.Children.Add(strip);
        if (_data.Batches.Count == 0) body.Children.Add(Empty("No batch recorded."));
        // Groups batches by year and chain id. Batches with an unparsable date fall into year 0,
        // which sorts last.
        foreach (var group in _data.Batches
            .GroupBy(b => (year: ManagementDates.Parse(b.Date)?.Year ?? 0, chain: b.ChainId))
            .OrderByDescending(g => g.Key.year))
        {
            var chain = ProcessingEngine.Chain(_data, group.Key.chain);
            var main = chain?.Main;
            var input = group.Sum(b => b.InputQuantity);
            // Output counts only the chain's main product; if the chain or its main product is not
            // found, output is 0.
            var output = main == null ? 0 : group.Sum(b => b.Outputs.TryGetValue(main.Id, out var v) ? v : 0);
            body.Children.Add(ShellUi.Section($"{group.Key.year} · {chain?.Name ?? group.Key.chain} · {N(input, "#,0")} {chain?.InputUnit} → {N(output, "#,0")} {main?.Unit}"
                + (input > 0 && output > 0 ? $" ({N(output / input * 100, "0.0")} %)" : string.Empty)));
            foreach (var batch in group.OrderByDescending(b => b.Date))
            {
                var yield = ProcessingEngine.Yield(chain, batch);
                var value = ProcessingEngine.Value(chain, batch);
                // Only measures that the chain defines and the batch recorded are listed, in the
                // chain's order.
                var measures = chain?.Measures.Where(m => batch.Measures.ContainsKey(m.Key)).Select(m => $"{m.Name} {N(batch.Measures[m.Key])} {m.Unit}") ?? Enumerable.Empty<string>();
                var detail = string.Join(" · ", new[] { batch.Date, batch.Processor, N(batch.InputQuantity, "#,0") + " " + chain?.InputUnit, yield == null ? null : N(yield.Value * 100, "0.0") + " %", batch.LotNos.Count > 0 ? "lots " + string.Join(", ", batch.LotNos) : null }
                    .Concat(measures).Where(x => !string.IsNullOrEmpty(x)));
                // A grade chip is "ok" when it matches the first grade label of its grading, and
                // "warn" for any other grade.
                var chips = ProcessingEngine.Grades(chain, batch).Select(x => (UIElement)ShellUi.Chip(x.Item2, x.Item1.Grades.Count > 0 && x.Item2 == x.Item1.Grades[0].Label ? "ok" : "warn")).ToList();
                if (value != null) chips.Add(ShellUi.Chip(Money(value.Value), "ok"));
                // The row is marked with severity 2 when any check result is at Watch or above.
                var problem = ProcessingEngine.Check(chain, batch).Any(w => w.Severity >= ManagementSeverity.Watch);
                // The label shows the amount of the main product when the batch recorded one;
                // otherwise it shows the chain name, or "Batch" when the chain is unknown.
                var label = main != null && batch.Outputs.TryGetValue(main.Id, out var made) ? $"{N(made, "#,0.#")} {main.Unit} {main.Name.ToLowerInvariant()}" : chain?.Name ?? "Batch";
                body.Children.Add(Row(label, detail, chips, edit: () => EditBatch(batch, chains), severity: problem ? 2 : 0));
            }
        }
    }
}
