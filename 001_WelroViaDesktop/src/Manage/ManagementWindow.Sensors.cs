/*
 * Builds the sensor part of the management window: a list of imported sensor series grouped by
 * zone, a file import flow, and a dialog for cloud keys that let outside apps send readings.
 * RenderSensors draws one row per series from _data.Sensors, and each row opens OpenSeries, which
 * charts a daily summary and then edits or deletes that series in place. ImportSensorFile reads a
 * table and merges a guessed column profile with one remembered in _data.Settings.SensorImports
 * under the same signature. After the user corrects it, the readings go into _data.Sensors and the
 * profile is stored back. Both local edits end with Changed(), while ConnectedApps and StopKey
 * only call CloudClient.Current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using static WelroVia.Desktop.Shell.ShellUi;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow
{
    /// <summary>Sensor apps that send readings by themselves with a key.</summary>
    private async Task ConnectedApps()
    {
        // CloudReady supplies the site id; when it returns false nothing is fetched and no dialog
        // opens.
        if (!CloudReady(out var siteId)) return;
        List<CloudSensorKey> keys;
        // Any failure to load the keys ends here with an error toast, before any form is built.
        try { keys = await CloudClient.Current.SensorKeysAsync(siteId); }
        catch (Exception ex) { CzToast.Show("No connection to the cloud: " + ex.Message, CzToastKind.Error); return; }
        var guide = CloudClient.Current.SensorGuideUrl;

        var form = new ManageForm(this, Tx("Connected apps"),
            Tx("A sensor or irrigation app sends its readings to this farm with a key. WelroVia only reads them: it never controls sensors or valves."),
            "Connect an app");
        var lines = new StackPanel();
        // Revoked keys are hidden, so the list shows only keys that can still send readings.
        foreach (var key in keys.Where(k => !k.Revoked))
        {
            // LastUsedAt is cut to its first 16 characters: a 20-character value keeps 16, a
            // 10-character one stays whole, and Math.Min keeps the range from going past the end.
            var last = string.IsNullOrEmpty(key.LastUsedAt) ? Tx("not used yet")
                : Tr.F("last reading {0}", key.LastUsedAt[..Math.Min(16, key.LastUsedAt.Length)]);
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The foreach variable is fresh on each pass, so each Stop button revokes its own key.
            var stop = Small("Stop", () => StopKey(siteId, key), false);
            // The dock must be set before adding, so Stop sits on the right and the text, added
            // last, fills the remaining width.
            DockPanel.SetDock(stop, Dock.Right);
            line.Children.Add(stop);
            line.Children.Add(Text($"{key.Name} · {key.Hint} · {last} · {Tr.F("{0} readings", key.Readings)}", 12.5, null, null, true));
            lines.Children.Add(line);
        }
        // With no active keys, a muted placeholder line takes the place of the list.
        if (lines.Children.Count == 0) lines.Children.Add(Text(Tx("No app connected yet."), 12.5, null, "CZ.Brush.InkMuted", true));
        form.Row("", lines);
        var name = form.Text("App or sensor", "");
        form.Row("", Text(Tr.F("The app's makers find how to send readings here: {0}", guide), 12, null, "CZ.Brush.InkMuted", true));
        // The validator returns a message to block the dialog or null to allow it; a blank or
        // whitespace-only name blocks it.
        form.Validate(() => string.IsNullOrWhiteSpace(name()) ? Tx("Give the name of the app or sensor.") : null);
        if (form.ShowDialog() != true) return;

        CloudSensorKey created;
        try { created = await CloudClient.Current.CreateSensorKeyAsync(siteId, name().Trim()); }
        catch (Exception ex) { CzToast.Show(ex.Message, CzToastKind.Error); return; }
        var text = $"{Tx("Key")}: {created.Key}\n{Tx("Guide")}: {guide}";
        // A clipboard failure is ignored, so the key is still shown in the next form.
        try { System.Windows.Clipboard.SetText(text); } catch (Exception) { }
        // Key and guide appear in text fields so they can be copied by hand; how this form is
        // closed does not matter.
        var shown = new ManageForm(this, Tr.F("Key for {0}", created.Name),
            Tx("Send this key and the guide to the app's makers. It is shown only now (copied to the clipboard): keep it like a password. You can stop it here at any time."),
            "Done");
        shown.Text("Key", created.Key);
        shown.Text("Guide", guide);
        shown.ShowDialog();
    }

    /// <summary>
    /// Asks first and changes nothing on Cancel; a failed revoke is reported as a toast, not
    /// thrown.
    /// </summary>
    private async Task StopKey(string siteId, CloudSensorKey key)
    {
        if (!CzAsk.Confirm(this, Tx("Stop this app?"),
                Tr.F("{0} will no longer be able to send readings. The readings already received stay.", key.Name),
                Tx("Stop"), Tx("Cancel"), danger: true)) return;
        try { await CloudClient.Current.RevokeSensorKeyAsync(siteId, key.Id); CzToast.Show(Tx("Stopped.")); }
        catch (Exception ex) { CzToast.Show(ex.Message, CzToastKind.Error); }
    }

    private void RenderSensors(StackPanel body)
    {
        body.Children.Add(Toolbar(
            "Readings from your sensors and sensor apps (Ezzayra, IREY, Smart Farm...): export a file from the app (CSV or Excel) and import it here, or connect the app so it sends its readings by itself. Each reading keeps the app's name and is shown as measured.",
            Small("Import a file", ImportSensorFile, true),
            Small("Connected apps", () => ConnectedApps(), false),
            Small("Get new readings", () => GetSensorReadings(), false)));

        // A null sensor list is treated as empty here and is not created.
        var list = _data.Sensors ?? new List<SensorSeries>();
        if (list.Count == 0)
        {
            body.Children.Add(Empty("No sensor readings yet. Most sensor apps can export their data as a CSV or Excel file."));
            return;
        }
        // The sort key puts the group with no zone (whole farm) first; OrderBy is stable, so other
        // zones keep the order in which they first appear.
        foreach (var zone in list.GroupBy(s => s.ZoneId).OrderBy(g => g.Key != null ? 1 : 0))
        {
            body.Children.Add(Section(zone.Key == null ? Tx("Whole farm") : _site.ZoneName(zone.Key)));
            // Series follow their kind's position in SensorKinds.All, with -1 for an unlisted
            // kind, so those come first; then depth, counting a missing depth as 0.
            foreach (var s in zone.OrderBy(s => Array.IndexOf(SensorKinds.All, s.Kind)).ThenBy(s => s.DepthCm ?? 0))
            {
                var name = Tx(SensorKinds.Label(s.Kind)) + (s.DepthCm.HasValue ? $" · {s.DepthCm:0} cm" : "");
                // Uses the newest value V[^1]; an empty series gives null, which the filter below
                // drops.
                var unit = s.V.Count > 0 ? $"{Tx("last")} {Num(s.V[^1])} {SensorKinds.Unit(s.Kind)}" : null;
                // Null or empty parts are dropped so no doubled " · " separators appear.
                var detail = string.Join(" · ", new[] { s.Source, s.Name, Tr.F("{0} readings", s.T.Count),
                    $"{s.First:yyyy-MM-dd} → {s.Last:yyyy-MM-dd}", unit }.Where(x => !string.IsNullOrEmpty(x)));
                var series = s;
                body.Children.Add(Row(name, detail,
                    new List<UIElement> { Chip("Measured", "ok") }, () => OpenSeries(series)));
            }
        }
    }

    /// <summary>
    /// Values of 100 or more lose their decimals, others keep at most one: 123.6 gives "124", 12.34
    /// gives "12.3", 5.0 gives "5". Invariant culture always writes a dot.
    /// </summary>
    private static string Num(double v) =>
        v.ToString(Math.Abs(v) >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture);

    // Pick the file and keep its table of {rows × columns} in memory, then
    // describe once (sensor, columns, dates) and import; the same mix is
    // remembered so the next file from this sensor arrives ready.
    private void ImportSensorFile()
    {
        var dialog = new OpenFileDialog { Filter = Tx("Sensor data") + "|*.csv;*.txt;*.xlsx" };
        if (dialog.ShowDialog(this) != true) return;

        List<string[]> table;
        try { table = SensorImport.ReadTable(dialog.FileName); }
        catch (Exception ex) { CzAsk.Tell(this, Tx("Not read"), Tr.F("This file could not be read: {0}", ex.Message)); return; }
        // Fewer than two rows cannot hold both a header and a reading.
        if (table.Count < 2) { CzAsk.Tell(this, Tx("Not read"), Tx("The file has no table of readings.")); return; }

        // Guess returns the header row's index and a profile whose Signature identifies this file
        // layout.
        var (header, guess) = SensorImport.Guess(table);
        var remembered = _data.Settings.SensorImports.FirstOrDefault(x => x.Signature == guess.Signature);
        var profile = remembered ?? guess;   // new columns keep their guessed kind
        var names = table[header];
        // The preview shows at most three data rows after the header, with cells joined by pipes.
        var sample = string.Join("\n", table.Skip(header + 1).Take(3).Select(r => string.Join("  |  ", r)));

        var form = new ManageForm(this, Tx("Import sensor readings"),
            Path.GetFileName(dialog.FileName) + " · " + Tr.F("{0} rows", table.Count - header - 1), "Import");
        form.Row("", Text(sample, 11.5, null, "CZ.Brush.InkMuted", true));
        var source = form.Text("App or sensor", remembered?.Source
            ?? Path.GetFileNameWithoutExtension(dialog.FileName));
        var zone = form.Choice("Zone", ZoneOptions(), null, true);
        // Each picker's value is the column index as text; a blank header name is shown as its
        // 1-based position, such as "#3".
        var columnPickers = Enumerable.Range(0, names.Length)
            .Select(i => (i.ToString(CultureInfo.InvariantCulture), string.IsNullOrWhiteSpace(names[i]) ? $"#{i + 1}" : names[i])).ToList();
        var time = form.Choice("Date and time", columnPickers, profile.TimeColumn.ToString(CultureInfo.InvariantCulture), false);
        var timeOfDay = form.Choice("Time of day (if apart)", columnPickers,
            profile.TimeOfDayColumn?.ToString(CultureInfo.InvariantCulture), true);
        var monthFirst = form.Choice("Dates are written",
            new[] { ("day", "Day first (31/03/2027)"), ("month", "Month first (03/31/2027)") },
            profile.MonthFirst ? "month" : "day", false);

        var kinds = new[] { ("skip", Tx("Not imported")) }
            .Concat(SensorKinds.All.Select(k => (k, Tx(SensorKinds.Label(k)) + " (" + SensorKinds.Unit(k) + ")")))
            .ToList();
        // One kind picker and one depth box are made for each guessed column; saved settings are
        // matched by column index.
        var picks = guess.Columns.Select(c =>
        {
            var saved = profile.Columns.FirstOrDefault(x => x.Index == c.Index) ?? c;
            // A column with no kind starts as "skip" (not imported).
            var kind = form.Choice(c.Name, kinds, saved.Kind ?? "skip", false);
            var depth = form.Number(c.Name + " · " + Tx("depth"), saved.DepthCm, "cm", false, "soil sensors only");
            return (Col: c, Kind: kind, Depth: (Func<double?>)depth);
        }).ToList();
        // At least one column must be given a kind, or the form will not accept.
        form.Validate(() => picks.All(x => x.Kind() == "skip") ? Tx("Choose what at least one column measures.") : null);
        if (form.ShowDialog() != true) return;

        // A blank source becomes "Sensor", and a missing time choice falls back to column 0.
        var plan = new SensorImportProfile
        {
            Source = string.IsNullOrWhiteSpace(source()) ? "Sensor" : source().Trim(),
            Signature = guess.Signature,
            MonthFirst = monthFirst() == "month",
            TimeColumn = int.Parse(time() ?? "0", CultureInfo.InvariantCulture),
            TimeOfDayColumn = string.IsNullOrEmpty(timeOfDay()) ? null : int.Parse(timeOfDay()!, CultureInfo.InvariantCulture),
        };
        // Skipped columns are left out, and depth is kept only for soil kinds.
        foreach (var p in picks)
            if (p.Kind() != "skip")
                plan.Columns.Add(new SensorColumn { Index = p.Col.Index, Name = p.Col.Name, Kind = p.Kind(),
                    DepthCm = SensorKinds.IsSoil(p.Kind()) ? p.Depth() : null });

        // ??= creates and stores the list when null so the import has somewhere to add; an empty
        // zone choice means the whole farm.
        var result = SensorImport.Run(_data.Sensors ??= new List<SensorSeries>(), table, header, plan,
            plan.Source, string.IsNullOrEmpty(zone()) ? null : zone(), DateTime.Today);
        // Removing first keeps one profile per signature, so the next file with this layout opens
        // with these choices.
        _data.Settings.SensorImports.RemoveAll(x => x.Signature == plan.Signature);
        _data.Settings.SensorImports.Add(plan);
        Changed();
        // When there is no first or last time, the dates are shown as "-".
        CzAsk.Tell(this, Tx("Readings imported"),
            Tr.F("{0} readings added, {1} already there (replaced), {2} left out as impossible values, {3} rows without a readable date. From {4} to {5}.",
                result.Added, result.Replaced, result.Rejected, result.RowsWithoutTime,
                result.From?.ToString("yyyy-MM-dd HH:mm") ?? "-", result.To?.ToString("yyyy-MM-dd HH:mm") ?? "-"));
    }

    /// <summary>Chart and edit one imported series. The chart is the reassuring
    /// part: the user sees the shape of his own data before trusting it.</summary>
    private void OpenSeries(SensorSeries s)
    {
        // The chart ends on the day of the last reading, or today when the series has none.
        var to = (s.Last ?? DateTime.Today).Date;
        var from = Start(s, to);
        var perDay = SensorImport.Daily(s, from, to);

        var form = new ManageForm(this, Tx(SensorKinds.Label(s.Kind)) + (s.DepthCm.HasValue ? $" · {s.DepthCm:0} cm" : ""),
            s.Source + " · " + s.Name + " · " + Tr.F("{0} readings", s.T.Count)
            + " · " + Tx(SensorKinds.Sums(s.Kind) ? "a bar per day (total)" : "a line per day (mean, with the day's low and high)"), "Save");
        form.Row("", DailyChart(perDay, s.Kind, from, to));
        var name = form.Text("Name", s.Name);
        var source = form.Text("App or sensor", s.Source);
        var zone = form.Choice("Zone", ZoneOptions(), s.ZoneId, true);
        var kind = form.Choice("Measures",
            SensorKinds.All.Select(k => (k, Tx(SensorKinds.Label(k)))), s.Kind, false);
        var depth = form.Number("Depth", s.DepthCm, "cm", false, "soil sensors only");
        var delete = form.Check("", "Delete these readings", false);
        if (form.ShowDialog() != true) return;

        // Deleting removes the whole series; otherwise the same object is edited in place.
        if (delete())
            _data.Sensors.Remove(s);
        else
        {
            s.Name = name();
            s.Source = source();
            s.ZoneId = string.IsNullOrEmpty(zone()) ? null : zone();
            // When no kind is picked, the old kind is kept.
            s.Kind = kind() ?? s.Kind;
            // Depth is kept only when the final kind is a soil kind, so switching to another kind
            // clears it.
            s.DepthCm = SensorKinds.IsSoil(s.Kind) ? depth() : null;
        }
        Changed();
    }

    /// <summary>Last year instead of the whole history.</summary>
    internal static System.Windows.FrameworkElement SensorChartFor(SensorSeries s)
    {
        // Uses the same window as OpenSeries, so both charts match for the same series.
        var to = (s.Last ?? DateTime.Today).Date;
        return DailyChart(SensorImport.Daily(s, Start(s, to), to), s.Kind, Start(s, to), to);
    }

    /// <summary>
    /// Returns whichever is later: 364 days before the end, or 3 days before the first reading. For
    /// example, a first reading 10 days before the end starts the chart 13 days back, while a
    /// two-year history starts 364 days back, giving 365 days when both ends are counted.
    /// </summary>
    private static DateTime Start(SensorSeries s, DateTime to)
    {
        var oneYear = to.AddDays(-364);
        var notBefore = (s.First ?? to).Date.AddDays(-3);   // a little before the first reading
        return notBefore > oneYear ? notBefore : oneYear;
    }
}
