/*
 * Handlers for a partial management window: the processing batch editor, the chain editor, the
 * season report menu, and the season export. EditBatch lets the user pick a chain or hand off to
 * EditChain for a new one. It then builds a ManageForm whose fields come back as getter delegates,
 * reads them only after the dialog closes, and writes them into the batch, adding it to
 * _data.Batches when new. EditChain edits a custom chain in place, or edits a JSON round-trip copy
 * of a bundled chain that then replaces any chain with the same id. The season menu and
 * WriteSeason both build their data through Season, which adds livestock figures to the report
 * summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// The chain library and the batch editor: a batch says what was processed
/// into what; the chain supplies the rest (shares, usual ratios, grades).
/// </summary>
public sealed partial class ManagementWindow
{
    /// <summary>
    /// A null batch means adding one; chains are the farm's crop chains, listed before the rest.
    /// </summary>
    private void EditBatch(ProcessingBatch? batch, List<ProcessingChain> chains)
    {
        var isNew = batch is null;
        var id = batch?.ChainId;
        if (isNew)
        {
            // A crop the farm kept its own chain for comes first; the rest follow
            var own = ProcessingEngine.AllChains(_data).Where(c => !c.Custom && !chains.Contains(c));
            var pick = new ManageForm(this, "Add a batch",
                "Which processing? Your crops' chains come first, then all the others; or make your own.",
                "Next");
            // The "__new" entry is a sentinel id placed last; the first passed chain is
            // preselected, or nothing when the list is empty.
            var chainBox = pick.Choice("Chain", chains.Concat(own).Select(c => (c.Id, c.Name))
                .Append(("__new", "+ New chain...")), chains.FirstOrDefault()?.Id);
            if (pick.ShowDialog() != true) return;
            id = chainBox();
            // The new-chain path ends here, so no batch is created in this call even if the chain
            // is saved.
            if (id == "__new") { EditChain(null); return; }
        }
        // For an existing batch the id is its ChainId; if that no longer resolves, the edit
        // quietly ends.
        var chain = ProcessingEngine.Chain(_data, id!);
        if (chain is null) return;
        // New batches start on today's date with the chain's usual processor.
        batch ??= new ProcessingBatch
        {
            ChainId = chain.Id,
            Date = ManagementDates.Of(DateTime.Today),
            Processor = chain.Processor,
        };
        var form = new ManageForm(this, chain.Name,
            "From the processor's ticket. " + (chain.Source ?? string.Empty), "Save");
        var date = form.Date("Date", batch.Date);
        // The field is labelled with the chain's processor and prefilled only when the batch names
        // a different one; an empty field falls back to the chain's processor on save.
        var processor = form.Text(chain.Processor, batch.Processor == chain.Processor ? null : batch.Processor);
        var lots = form.Text("Harvest lots", string.Join(", ", batch.LotNos),
            "comma separated");
        var zones = form.Several("Zones", ZoneOptions(), batch.ZoneIds);
        // Zero or negative input shows as an empty field rather than 0.
        var input = form.Number(chain.Input, batch.InputQuantity > 0 ? batch.InputQuantity : null,
            chain.InputUnit);
        // One number field per chain output, prefilled from batch.Outputs by output id; each tuple
        // keeps the output with its getter.
        var outputs = chain.Outputs.Select(o => (o, form.Number("Output " + o.Name.ToLowerInvariant(),
            batch.Outputs.TryGetValue(o.Id, out var v) ? v : null,
            o.Unit))).ToList();
        // The litres field appears only when the main output has a LitreKg value, and it always
        // starts empty.
        var litres = chain.Main?.LitreKg is { } lk
            ? form.Number("or " + chain.Main.Name.ToLowerInvariant(), null, "litres") : null;
        var measures = chain.Measures.Select(m => (m, form.Number(m.Name,
            batch.Measures.TryGetValue(m.Key, out var v) ? v : null, m.Unit))).ToList();
        var price = form.Number("Price", batch.Price,
            $"{_data.Settings.Currency} per {chain.Main?.Unit} of {chain.Main?.Name.ToLowerInvariant()}");
        var fee = form.Number("Processing fee", batch.FeePerInputUnit, _data.Settings.Currency
            + " per " + chain.InputUnit);
        var note = form.Notes("Notes", batch.Note);
        // Check builds a draft from the current field values without touching the batch, and shows
        // only the first finding.
        form.Row(string.Empty, Small("Check", () =>
        {
            var draft = DraftOf(chain, date, processor, lots, zones, input, outputs, litres, measures, price, fee, note);
            CzToast.Show(ProcessingEngine.Check(chain, draft).FirstOrDefault()?.Text ?? "Nothing odd",
                CzToastKind.Info);
        }));
        if (!isNew)
        {
            var delete = CzButtons.Danger("Delete");
            delete.Click += (_, _) =>
            {
                // Closing with DialogResult false makes ShowDialog return false below, so the save
                // steps are skipped after a delete.
                _data.Batches.Remove(batch); form.DialogResult = false; Changed();
            };
            form.Row(string.Empty, delete);
        }
        if (form.ShowDialog() != true) return;
        // Input quantity and outputs are taken from the draft, so whatever DraftOf derives from
        // the litres field reaches the batch; the other fields are read directly.
        var saved = DraftOf(chain, date, processor, lots, zones, input, outputs, litres, measures, price, fee, note);
        batch.Date = date();
        batch.Processor = processor() ?? chain.Processor;
        // Lots text " A12, ,B3 " becomes ["A12", "B3"]; empty pieces are dropped.
        batch.LotNos = (lots() ?? string.Empty).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        batch.ZoneIds = zones();
        batch.InputQuantity = saved.InputQuantity;
        batch.Outputs = saved.Outputs;
        // The measures dictionary is rebuilt from the fields, so a cleared value removes its key.
        batch.Measures = measures.Where(m => m.Item2() is not null)
            .ToDictionary(m => m.m.Key, m => m.Item2()!.Value);
        batch.Price = price();
        batch.FeePerInputUnit = fee();
        batch.Note = note();
        if (isNew) _data.Batches.Add(batch);
        // This check only informs: the batch is already saved whatever it finds.
        if (ProcessingEngine.Check(chain, batch).FirstOrDefault() is { } w)
            CzToast.Show(w.Text, CzToastKind.Info);
        Changed();
    }

    private void EditChain(ProcessingChain? chain)
    {
        // A bundled chain is not edited in place: a copy (same id, custom) is
        // the farm's own chain from then on.
        var edit = chain is null
            ? new ProcessingChain()
            {
                Id = "own_" + Guid.NewGuid().ToString("N")[..8], Custom = true,
                Crops = { "*" },
                Outputs = { new ProcessingOutput { Id = "main", Name = "Product", Main = true } },
            }
            : chain.Custom ? chain
            : System.Text.Json.JsonSerializer.Deserialize<ProcessingChain>(
                System.Text.Json.JsonSerializer.Serialize(chain))!;
        // The serialized copy carries the source's Custom flag, so it is set here; the copy keeps
        // the bundled id so it takes that chain's place for this farm.
        if (chain is not null && !chain.Custom)
        {
            edit.Custom = true;
            edit.Name = chain.Name;
        }
        var form = new ManageForm(this, chain is null ? "New processing chain"
            : chain.Custom ? chain.Name : "Your copy of " + chain.Name,
            chain is not null && !chain.Custom ? "The bundled chain stays as it is; your copy (same id) is used for this farm."
            : "For a product the library does not have (shea butter, vanilla, honey...).", "Save");
        var name = form.Text("Name", edit.Name);
        var crops = form.Text("Crops", string.Join(", ", edit.Crops), "scientific names or genera, * = any");
        var input = form.Text("Input", edit.Input);
        var inputUnit = form.Text("Input unit", edit.InputUnit);
        var processor = form.Text("Processor", edit.Processor);
        // A new main output is not yet in Outputs; it is inserted first on save.
        var main = edit.Main ?? new ProcessingOutput { Id = "main", Main = true };
        var outName = form.Text("Main output", main.Name);
        var unit = form.Text("Its unit", main.Unit);
        // Ratio holds fractions of the input as low, middle, high; the form shows the two ends as
        // percentages and reads them only when all three entries exist.
        var from = form.Number("Usual from", main.Ratio?.Length >= 3 ? main.Ratio![0] * 100 : null,
            "% of the input");
        var to = form.Number("Usual to", main.Ratio?.Length >= 3 ? main.Ratio![2] * 100 : null,
            "% of the input");
        // Exactly three measure slots are offered, and edit.Measures is replaced on save by what
        // these slots hold.
        var measures = Enumerable.Range(0, 3).Select(k =>
        {
            var m = k < edit.Measures.Count ? edit.Measures[k] : null;
            var n = (k + 1).ToString();
            // Grades are shown in the syntax the save parser reads back: "Label <= max", "Label >=
            // min", or the bare label.
            var grades = m?.Grades is null ? null : string.Join("; ", m.Grades.Select(g =>
                g.UpTo is { } up ? g.Label + " <= " + N(up, "0.##") : g.Label
                + (g.AtLeast is { } min ? " >= " + N(min, "0.##") : string.Empty)));
            return (m?.Key, Name: form.Text("Measure " + n, m?.Name),
                Unit: form.Text("Unit " + n, m?.Unit),
                Grades: form.Text("Grades " + n, grades, "Grade I <= 3; Grade II <= 4; Rest"));
        }).ToList();
        // Saving is blocked while the chain name or the main output name is blank, which is why
        // both are later read with the null-forgiving operator.
        form.Validate(() => string.IsNullOrWhiteSpace(name()) || string.IsNullOrWhiteSpace(outName())
            ? "Give the chain and its main output a name." : null);
        if (chain is not null && chain.Custom)
        {
            var remove = CzButtons.Danger("Delete");
            remove.Click += (_, _) =>
            {
                // Deletion is refused only when batches use this id and no bundled chain has the
                // same id; otherwise the bundled chain with that id still exists.
                if (_data.Batches.Any(b => b.ChainId == chain.Id)
                    && ProcessingLibrary.Default.Find(chain.Id) is null)
                {
                    CzToast.Show("Batches use this chain: it stays.", CzToastKind.Warning);
                    return;
                }
                _data.Chains.Remove(chain);
                form.DialogResult = false;
                Changed();
            };
            form.Row(string.Empty, remove);
        }
        if (form.ShowDialog() != true) return;
        edit.Name = name()!;
        // An empty crops field becomes "*".
        edit.Crops = (crops() ?? "*").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        edit.Input = input() ?? "Harvest";
        edit.InputUnit = inputUnit() ?? "kg";
        edit.Processor = processor() ?? "Processor";
        main.Name = outName()!;
        main.Unit = unit() ?? "kg";
        // Both ends are needed, otherwise the old ratio stays; 20 and 30 give [0.2, 0.25, 0.3].
        if (from() is double a && to() is double b)
            main.Ratio = [a / 100, (a + b) / 200, b / 100];
        if (!edit.Outputs.Contains(main)) edit.Outputs.Insert(0, main);
        var kept = new List<ProcessingMeasure>();
        foreach (var (key, measureName, measureUnit, grades) in measures)
        {
            // A blank name drops the slot. For new keys: with existing m1 and m2 kept, a third
            // slot searches from m3 over five candidates and takes m3.
            if (measureName() is null) continue;
            // Existing measures keep their key so the values already stored in batches still
            // match; new ones get the next m1, m2... key that no measure has used.
            var m = new ProcessingMeasure { Key = key ?? Enumerable.Range(kept.Count + 1, edit.Measures.Count + kept.Count + 1)
                .Select(i => $"m{i}").First(c => edit.Measures.All(x => x.Key != c) && kept.All(x => x.Key != c)),
                Name = measureName()!, Unit = measureUnit()! };
            // Grades are split on ';'. "<=" is tried before ">=", a comma decimal is accepted, and
            // "Grade II <= 4,5" gives UpTo 4.5.
            foreach (var part in (grades() ?? string.Empty).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                // A part with no operator, or with the operator twice, gives a split length other
                // than 2 and is kept as a label-only grade.
                var bits = part.Split("<=");
                var ats = part.Split(">=");
                if (bits.Length == 2 && double.TryParse(bits[1].Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var top))
                    m.Grades.Add(new ProcessingGrade { Label = bits[0].Trim(), UpTo = top });
                else if (ats.Length == 2 && double.TryParse(ats[1].Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var floor))
                    m.Grades.Add(new ProcessingGrade { Label = ats[0].Trim(), AtLeast = floor });
                else m.Grades.Add(new ProcessingGrade { Label = part });
            }
            kept.Add(m);
        }
        edit.Measures = kept;
        // An in-place custom edit is already listed; a new chain or a copy replaces any chain with
        // the same id before being added.
        if (!_data.Chains.Contains(edit))
        {
            _data.Chains.RemoveAll(x => x.Id == edit.Id);
            _data.Chains.Add(edit);
        }
        Changed();
    }

    /// <summary>
    /// Years come from harvests, treatments, and tasks (done date, otherwise due date); dates that
    /// do not parse are left out.
    /// </summary>
    private void SeasonReportMenu(Button anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        var years = _production.Harvests.Select(h => ManagementDates.Parse(h.Date)?.Year)
            .Concat(_data.Treatments.Select(t => ManagementDates.Parse(t.Date)?.Year))
            .Concat(_data.Tasks.Select(t => ManagementDates.Parse(t.DoneOn ?? t.Due)?.Year))
            .Where(y => y is not null).Select(y => y!.Value);
        // The current year is always offered; the newest six years are listed, with three items
        // each.
        foreach (var year in years.Append(DateTime.Today.Year).Distinct().OrderByDescending(y => y).Take(6))
        {
            var item = new MenuItem { Header = $"Season {year}: PDF report" };
            item.Click += async (_, _) => await SaveSeasonReport(year);
            menu.Items.Add(item);
            var send = new MenuItem { Header = $"Season {year}: send to the farm" };
            send.Click += async (_, _) => await SendSeasonReport(year);
            menu.Items.Add(send);
            var wordItem = new MenuItem { Header = $"Season {year}: copy the owner summary" };
            wordItem.Click += (_, _) =>
            {
                // The summary and translator are built at click time, so they reflect the data and
                // language as they are then.
                var season = Season(year);
                var translate = Translator();
                System.Windows.Clipboard.SetText(SeasonReport.OwnerText(season, translate));
                CzToast.Show("Owner summary copied: paste it in WhatsApp or an email.", CzToastKind.Done);
            };
            menu.Items.Add(wordItem);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The seasons of record as HTML (the summary page) and as text (the
    /// files an owner pastes into WhatsApp or an email).
    /// </summary>
    public void WriteSeason(int year, string folder)
    {
        // Both files are UTF-8 without a byte order mark and overwrite any earlier ones; the HTML
        // is requested in English and the text untranslated.
        var season = Season(year);
        File.WriteAllText(Path.Combine(folder, $"season-{year}.html"),
            SeasonReport.Html(season, _data, _site, null, false, "en"), new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(folder, $"season-{year}.txt"),
            SeasonReport.OwnerText(season, null), new UTF8Encoding(false));
    }

    /// <summary>
    /// Livestock figures for the year are appended after Summarise builds the rest of the summary.
    /// </summary>
    private SeasonSummary Season(int year)
    {
        var season = SeasonReport.Summarise(_data, _site, _production.Harvests,
            _state.Project.Zones.Select(z => (z.Id, z.Name)), year, _state.Project.Name);
        season.Animals.AddRange(RevitLandscapePlugin.Core.Livestock.LivestockFarm.Season(_state.Project.Livestock, year));
        return season;
    }

    /// <summary>
    /// The record's own page in the app's language (French, Arabic or
    /// Spanish), or null to keep it English.
    /// </summary>
    private static Func<string, string>? Translator()
    {
        // Any language code other than these three returns null, which keeps the page in English.
        var code = RevitLandscapePlugin.Services.UiSettingsService.GetLanguage();
        return code is "fr" or "ar" or "es"
            ? RevitLandscapePlugin.Core.Reporting.ReportTranslator.For(
                RevitLandscapePlugin.Core.Reporting.ReportLanguages.FromCode(code)).Translate : null;
    }
}
