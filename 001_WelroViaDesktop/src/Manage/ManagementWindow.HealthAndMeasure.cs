/*
 * Builds two tabs of the management window: the satellite crop-health view of a cloud site, and
 * the list of field measurements. FillHealth fetches the health data and hands it to ShowHealth.
 * ShowHealth renders alerts, info flags, an index selector, a chart and one row per zone, and a
 * local Draw closure redraws the chart and rows from a shared selected month. The alert actions
 * and RefreshHealth call the cloud and then Render to rebuild. RenderMeasure lists measurements,
 * and EditMeasurement either books a stock product as a diary spray or saves a measurement,
 * applying soil and water tests to zones through UseTest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.UI.Controls;
using RevitLandscapePlugin.Services;
using static WelroVia.Desktop.Shell.ShellUi;
using static RevitLandscapePlugin.Services.Tr;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow : CzDialogWindow
{
    /// <summary>What the satellites see on the trees, for the project site on the cloud: each zone's series and the month chosen by hand.</summary>
    private async Task FillHealth(StackPanel host, string siteId)
    {
        CloudHealth health;
        // Any exception, not only a cloud one, replaces the tab's content with its message, and
        // ShowHealth is not reached.
        try { health = await CloudClient.Current.HealthAsync(siteId); }
        catch (Exception ex) { host.Children.Clear(); host.Children.Add(Empty(ex.Message)); return; }
        ShowHealth(host, health, siteId);
    }

    /// <summary>The tab itself. Lets <see cref="SelfTestHealthTab"/> check the finished calendar without a cloud account.</summary>
    private void ShowHealth(StackPanel host, CloudHealth health, string siteId)
    {
        // Clearing first means a second fill replaces the earlier content instead of stacking
        // under it.
        host.Children.Clear();
        // The running and failed bars are independent, so both can show, and neither stops the
        // rest of the tab.
        if (health.Status == "running")
            host.Children.Add(CzInfoBar.Create(CzInfoBarKind.Info, Tx("Reading the images"),
                Tx("This takes a few minutes the first time. Choose Check again in a while.")));
        if (health.Failed)
            host.Children.Add(CzInfoBar.Create(CzInfoBarKind.Warn, Tx("The last reading failed"),
                Tx("The satellite service could not be read. Try again later.")));
        // Returning here also skips the alerts, so alerts are not shown for a site without zones.
        if (health.Zones.Count == 0)
        {
            host.Children.Add(Empty("Draw the zones, set the site on the map, then sync with the phones: the satellite view needs their outlines."));
            return;
        }

        // Alerts first.
        if (health.Alerts.Count > 0)
        {
            host.Children.Add(Section("To check"));
            foreach (var item in health.Alerts)
            {
                var alert = item;
                var actions = new List<UIElement>();
                // Only alerts with status "new" get buttons; "checked" shows a neutral "Inspection
                // done" chip and any other status a warn "Inspection planned" chip.
                if (alert.Status == "new")
                {
                    // The returned task is discarded; InspectAlert catches CloudException itself,
                    // but other exception types are not caught there.
                    actions.Add(Small("Send someone to look", () => _ = InspectAlert(siteId, alert), primary: true));
                    actions.Add(Small("Dismiss", () => _ = DismissAlert(siteId, alert)));
                }
                else
                {
                    actions.Add(Chip(Tx(alert.Status == "checked" ? "Inspection done" : "Inspection planned"), alert.Status == "checked" ? "neutral" : "warn"));
                }
                host.Children.Add(Row(alert.Zone,
                    string.Join(" ", alert.Reasons.Select(CropHealthPanel.ReasonText)),
                    actions, null, 0));
            }
            host.Children.Add(Text(Tx("This is a reason to go and look, not a diagnosis."), 12, null, "CZ.Brush.InkMuted", true));
        }

        // Only flags of severity "info" are listed in this loop; flags of other severities are not
        // shown by it.
        foreach (var flag in health.Flags.Where(x => x.Severity == "info"))
            host.Children.Add(Row(new ReviewMessage { Template = flag.Template, Args = flag.Args }.Text(Tx), flag.Zone, new List<UIElement>
            {
                Chip(Tx("Check"))
            }, null, 0));

        // Months are gathered from the dates of every zone's series, so a month appears if any
        // zone has a point in it.
        var months = CropHealthScale.Months(health.Zones.SelectMany(z => z.Series).Select(p => p.Date));
        if (months.Count == 0)
        {
            host.Children.Add(Empty("No clear image yet."));
            return;
        }

        host.Children.Add(Section("By zone"));
        var index = new CzSegmented(new[] { "NDVI", "NDRE", "NDMI" }) { HorizontalAlignment = HorizontalAlignment.Left, Width = 300 };
        var name = Text(Tx(CropHealthPanel.IndexNames[0]), 13, null, "CZ.Brush.InkMuted", false);
        name.Margin = new Thickness(0, 6, 0, 6);
        var chart = new CropHealthChart { Height = 220, Margin = new Thickness(0, 0, 0, 10) };
        var rows = new StackPanel();
        // Starts on the last entry of months; Draw reads it and MonthPicked changes it, so both
        // share this one variable.
        int selected = months.Count - 1;

        void Draw()
        {
            // The segment position indexes both Indices and IndexNames, so both must line up with
            // the three segment labels.
            string key = CropHealthPanel.Indices[index.SelectedIndex];
            name.Text = Tx(CropHealthPanel.IndexNames[index.SelectedIndex]);
            chart.Show(health.Zones, months, key, selected);
            rows.Children.Clear();
            // With 12 months or fewer, missing means are dropped; with more, they become NaN so
            // each value keeps its month position. For example, means 0.5, null, 0.7 over three
            // months give [0.5, 0.7].
            bool mean = months.Count <= 12;
            var cells = months.Select(m => CropHealthScale.Mean(health.Zones, m, key));
            var values = mean ? cells.Where(v => v != null).Select(v => v!.Value).ToList()
                              : cells.Select(v => v ?? double.NaN).ToList();
            // The summary is computed once per Draw, and every zone row uses the same figures.
            var stats = CropHealthScale.Summarise(values);
            var scale = new CropHealthScale();
            foreach (var zone in health.Zones)
            {
                // Null when the zone has no entry for the selected month or that entry has no
                // value for the index.
                var value = zone.At(months[selected])?.Value(key);
                var flag = zone.Flags.FirstOrDefault(f => f.Index == key && f.Month == months[selected]);
                // A missing flag or any kind other than "change" gives "clear", so Direction is
                // only read on a non-null flag. A change going "up" gives "up", and any other
                // direction gives "down".
                var kind = flag?.Kind != "change" ? "clear" : flag.Direction == "up" ? "up" : "down";
                // The value is formatted with the invariant culture to two decimals, e.g. 0.634
                // shows as "0.63", followed by the scale's word for it.
                var parts = new List<string> { value == null ? Tx("no clear image") : $"{value.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} · {Tx(scale.Word(value.Value, key))}" };
                // The bounds are L minus and plus 1.5 times Q3−Q1. For example, L 0.6, Q1 0.5 and
                // Q3 0.7 give 0.30 and 0.90. The words come from the summary's Min and Max.
                if (mean) parts.Add($"{Tx($"minimum {K(scale.Word(stats.Min, key))}")} {Num(stats.L - 1.5 * (stats.Q3 - stats.Q1), "0.00")} · {Tx($"maximum {K(scale.Word(stats.Max, key))}")} {Num(stats.L + 1.5 * (stats.Q3 - stats.Q1), "0.00")}");
                if (flag?.Direction == "up") parts.Add(Tx("rising"));
                if (flag?.Direction == "down") parts.Add(Tx("falling"));
                if (kind != "clear") parts.Add(Tx(CropHealthPanel.Markers[kind]));
                // A "season" flag still has kind "clear", so it adds only this text and keeps the
                // neutral badge.
                if (flag?.Kind == "season") parts.Add(Tx("for the season"));
                // The badge colour follows kind: neutral for clear, ok for up, warn for down.
                rows.Children.Add(Row(zone.Zone, string.Join(" · ", parts), new List<UIElement> { Chip(Tx(CropHealthPanel.Badges[kind]), kind == "clear" ? "neutral" : kind == "up" ? "ok" : "warn", Tx(CropHealthPanel.Markers[kind])) }, null, 0));
            }
        }

        // Handlers are attached and Draw runs once before the controls are added, so the tab opens
        // already filled.
        index.SelectionChanged += (_, _) => Draw();
        chart.MonthPicked += m => { selected = m; Draw(); };
        Draw();
        host.Children.Add(index);
        host.Children.Add(name);
        host.Children.Add(chart);
        host.Children.Add(rows);
        host.Children.Add(Text($"{Tx("Read these against other zones and other years, not as a fixed value.")} {health.Attribution}.", 12, null, "CZ.Brush.InkMuted", true));
    }

    private async Task InspectAlert(string siteId, CloudHealthAlert alert)
    {
        try
        {
            // The placeholder is replaced after translation, so the translated text must keep
            // "{0}".
            await CloudClient.Current.InspectAlertAsync(siteId, alert.Id,
                Tx("Inspect {0}").Replace("{0}", alert.Zone),
                Tx("The satellite shows this zone lower than usual.") + " " + Tx("Walk the zone, take photos and write what you see."));
            CzToast.Show(Tx("The inspection task is on the phones."), CzToastKind.Info);
            // The tab is re-rendered only after a successful call; a cloud error leaves it as it
            // was and shows a toast.
            Render();
        }
        catch (CloudException ex) { CzToast.Show(ex.Message, CzToastKind.Error); }
    }

    private async Task DismissAlert(string siteId, CloudHealthAlert alert)
    {
        try
        {
            await CloudClient.Current.DismissAlertAsync(siteId, alert.Id);
            Render();
        }
        catch (CloudException ex) { CzToast.Show(ex.Message, CzToastKind.Error); }
    }

    private async Task RefreshHealth()
    {
        var cloud = _state.Project.Cloud;
        // Both a cloud site id and a signed-in client are needed before the refresh is requested.
        if (cloud?.SiteId is null || !CloudClient.Current.SignedIn)
        {
            CzToast.Show("Sign in and save the project to the cloud first (project menu): the phones work on that farm site.", CzToastKind.Info);
            return;
        }
        try
        {
            string state = await CloudClient.Current.RefreshHealthAsync(cloud.SiteId);
            // Any state other than "fresh" is reported as a reading in progress.
            CzToast.Show(Tx(state == "fresh" ? "The images were read a short while ago." : "Reading the images. This takes a few minutes the first time."), CzToastKind.Info);
            Render();
        }
        catch (CloudException ex) { CzToast.Show(ex.Message, CzToastKind.Error); }
    }

    internal StackPanel SelfTestHealthTab(CloudHealth health)
    {
        var body = new StackPanel { Margin = new Thickness(24) };
        // The site id "test" is only passed on to the alert buttons' cloud calls.
        ShowHealth(body, health, "test");
        return body;
    }

    private static string Tx(string text)
    {
        return Tr.T(text);
    }

    private static string TxLabel(string text)
    {
        // In right-to-left mode a right-to-left mark is appended after the translated label.
        return Tx(text) + (Tr.Rtl ? "\u200F" : string.Empty);
    }

    private void RenderMeasure(StackPanel body)
    {
        var buttons = MeasurementKinds.All.Select(k =>
        {
            // The lambda captures this copy of the kind for its button.
            string kind = k;
            return Small("+ " + Tx(MeasurementKinds.Label(k)), () => EditMeasurement(null, kind));
        }).ToList();
        buttons.Add(Small("Save as CSV", ExportMeasurements));
        body.Children.Add(Toolbar(
            "Tree size, water, fertiliser and lab results, dated and kept year after year. Measure a few trees per zone and enter the averages. The phones can add them too.",
            buttons.ToArray()));
        // A newer soil or water lab test than the one its zone uses: offer it, with the values of the old one kept in the history.
        foreach (var suggestion in SoilWaterTests.Newer(_state.Project))
        {
            var item = suggestion;
            body.Children.Add(CzInfoBar.Create(CzInfoBarKind.Info,
                $"{item.Zone.Name}: {Tx("a newer " + (item.Test.Kind == "soil_test" ? "soil" : "water") + " test")} ({SoilWaterTests.Source(item.Test.Date, item.Test.Text)})",
                Tx("The analyses of this zone still use the older one. Use the new test for them? The older values stay in the history."),
                Small("Use it", () => UseTest(item.Test, new() { item.Zone }))));
        }

        // Sorted descending by the Date string with ordinal comparison.
        var all = MeasurementTrends.All(_data).OrderByDescending(m => m.Date, StringComparer.Ordinal).ToList();
        // Diary sprays whose nutrients are not counted.
        foreach (string line in MeasurementTrends.Uncounted(_data, DateTime.Today.Year))
            body.Children.Add(CzInfoBar.Create(CzInfoBarKind.Warn, line,
                Tx("In the spray diary, but not counted as nutrients: give its N, P and K in the Inventory, and it must be sold in kg.")));
        // The test offers and uncounted-spray warnings above are added before this check, so they
        // show even with no measurements.
        if (all.Count == 0)
        {
            body.Children.Add(Empty("Nothing measured yet."));
            return;
        }

        body.Children.Add(Section("By year"));
        foreach (var year in MeasurementTrends.ByYear(all))
        {
            // A null zone id is the whole-farm summary for that year.
            body.Children.Add(Row($"{year.Year} · {(year.ZoneId is null ? Tx("Whole farm") : _site.ZoneName(year.ZoneId))}", YearText(year)));
        }

        RenderSalinityHistory(body);
        body.Children.Add(Section("All measurements"));
        // Only the first 200 after sorting are listed, while the yearly summaries above use all of
        // them.
        foreach (var m in all.Take(200))
        {
            var item = m;
            var tags = new List<UIElement> { Chip(MeasurementKinds.Label(m.Kind)) };
            if (m.ByOwner) tags.Add(Chip("Entered by owner", "warn"));
            // A measurement whose id matches a treatment is tagged as a diary spray, and clicking
            // it opens the treatment editor instead.
            var diary = _data.Treatments.FirstOrDefault(t => t.Id == m.Id);
            if (diary != null) tags.Add(Chip("Spray diary"));
            // Null and empty parts are dropped so no empty separators appear.
            string detail = string.Join(" · ", new[] { m.Date, m.ZoneId is null ? null : _site.ZoneName(m.ZoneId), m.Author, m.Note }.Where(x => !string.IsNullOrEmpty(x)));
            body.Children.Add(Row(MeasurementKinds.Summary(m, TxLabel), detail, tags,
                () => { if (diary != null) EditTreatment(diary); else EditMeasurement(item, item.Kind); }));
        }
    }

    /// <summary>One summary line of a year: the height, the trunk girth, the water and what was fed.</summary>
    private static string YearText(MeasureYear y)
    {
        // V returns null for a missing value, and the Where below drops it. Trees measured is
        // hidden at zero, while other zero values still show.
        string V(string label, double? v, string unit) => v is null ? null : $"{TxLabel(label)} {Units.Text(v, unit, "#,0.##")}";
        return string.Join(Tr.Rtl ? "\u200F · \u200F" : " · ", new[]
        {
            V("Height", y.HeightM, "m"), V("Crown width", y.CrownWidthM, "m"), V("Trunk diameter", y.TrunkCm, "cm"),
            y.TreesMeasured > 0 ? V("Trees measured", y.TreesMeasured, null) : null,
            V("Water given", y.WaterM3, "m³"), V("N", y.NKg, "kg"), V("P", y.PKg, "kg"), V("K", y.KKg, "kg"),
            V("Soil pH", y.SoilPh, null), V("Soil EC", y.SoilEc, "dS/m"), V("Water EC", y.WaterEc, "dS/m"), V("Leaf N", y.LeafN, "%"),
        }.Where(x => x != null));
    }

    private void EditMeasurement(FarmMeasurement? m, string kind)
    {
        bool isNew = m == null;
        // A new measurement starts with the given kind and today's date, and isNew keeps the
        // choice made before this assignment.
        m ??= new FarmMeasurement { Kind = kind, Date = ManagementDates.Of(DateTime.Today) };
        var form = new ManageForm(this, MeasurementKinds.Label(kind),
            kind == "tree_size" ? "Measure a few trees in the zone and enter the averages."
            : kind == "irrigation" ? "Enter the water given, or the hours and the flow."
            : "Enter what you have; the other values can stay empty.", "Save");
        var date = form.Date("Date", m.Date);
        var zone = form.Choice("Zone", ZoneOptions(), m.ZoneId, true);
        // Nutrients fed with water: take an inventory product and it fills N, P and K, so the diary and the spray recommendation use them without retyping.
        var stock = isNew && kind == "nutrients" ? _data.Inventory.Where(i => i.Category == "fertiliser").ToList() : new();
        Func<string>? fromStock = stock.Count > 0 ? form.Choice("From the stock", stock.Select(i => (i.Id, i.Name + " (" + i.Unit + ")")), null, true) : null;
        Func<string>? text = MeasurementKinds.HasText(kind) ? form.Text(kind == "nutrients" ? "Product" : "Laboratory", m.Text) : null;
        var fields = MeasurementKinds.Fields(kind);
        // Each number box is pre-filled from the measurement's stored value for that field's key,
        // or left empty.
        var values = fields.Select(f => (Field: f, Get: form.Number(f.Label + " (" + Units.Label(f.Unit) + ")", m.Values.TryGetValue(f.Key, out double v) ? v : null))).ToList();
        var notes = form.Notes("Notes", m.Note);
        form.Validate(() =>
        {
            // A value over the field's ceiling is most often a unit mistake (a diameter in mm).
            var high = values.FirstOrDefault(v => v.Get() is double x && x > v.Field.Max);
            return high.Field != null
                ? Tr.F("{0}: at most {1}. Check the unit.", Tx(high.Field.Label), high.Field.Max) : null;
        });
        if (!isNew)
        {
            var delete = CzButtons.Danger("Delete");
            FarmMeasurement gone = m;
            delete.Click += (_, _) => { form.Close(); _data.RemoveMeasurement(gone); Changed(); };
            form.Row(string.Empty, delete);
        }
        // Closing the form without saving leaves everything unchanged.
        if (!form.ShowDialog().GetValueOrDefault()) return;
        // With a stock product chosen, no measurement is stored; the item's percentages are
        // updated and a treatment is saved instead.
        if (!string.IsNullOrEmpty(fromStock?.Invoke()))
        {
            // A stock product: the diary spray with its concentration filled in, so the spray recommendation can count N, P and K.
            var stockItem = _data.Item(fromStock.Invoke())!;
            // An empty percentage field keeps the item's current value rather than clearing it.
            stockItem.NPct = values.FirstOrDefault(v => v.Field.Key == "n_pct").Get() is double n ? n : stockItem.NPct;
            stockItem.PPct = values.FirstOrDefault(v => v.Field.Key == "p_pct").Get() is double p ? p : stockItem.PPct;
            stockItem.KPct = values.FirstOrDefault(v => v.Field.Key == "k_pct").Get() is double c ? c : stockItem.KPct;
            var diary = new Treatment { Date = date(), Time = "00:00", Note = notes() };
            if (!string.IsNullOrEmpty(zone())) diary.ZoneIds.Add(zone());
            // An empty quantity field books a quantity of 0.
            diary.Products.Add(new TreatmentProduct { ItemId = stockItem.Id, Quantity = values.FirstOrDefault(v => v.Field.Key == "quantity_kg").Get() ?? 0 });
            ManagementEngine.SaveTreatment(_data, diary);
            Changed();
            return;
        }
        m.Date = date();
        m.ZoneId = string.IsNullOrEmpty(zone()) ? null : zone();
        m.Text = text?.Invoke();
        m.Note = notes();
        // Values is rebuilt from the filled fields only, so a cleared field removes its old value.
        m.Values = values.Where(v => v.Get() is double).ToDictionary(v => v.Field.Key, v => v.Get()!.Value);
        m.OnCloud = false;
        // Only a new measurement is added; an edit changes the object already in the list.
        if (isNew) _data.Measurements.Add(m);
        // A soil or water test with values: apply it to its zones, and offer it once to those that do not use it yet.
        if (SoilWaterTests.IsTest(m) && m.Values.Count > 0)
        {
            var applyTo = SoilWaterTests.ZonesOf(_state.Project, m);
            // Zones that already take their values from this test get the edited values applied
            // again.
            foreach (var age in applyTo.Where(z => TestIdOf(z, m) == m.Id)) SoilWaterTests.ApplyToZone(age, m);
            var others = applyTo.Where(z => TestIdOf(z, m) != m.Id).ToList();
            // Only a new test triggers the offer. UseTest runs without refreshing because Changed
            // below follows.
            if (isNew && others.Count > 0 && CzAsk.Confirm(this, Tx("Use this test for the analyses?"),
                    Tr.F("The analyses of {0} will use this test from now on. Their current values stay in the history (Field data).", string.Join(", ", others.Select(z => z.Name))),
                    Tx("Use it"), Tx("Not now"), false))
                UseTest(m, others, false);
        }
        Changed();
    }

    /// <summary>The id of the test of this kind the zone's values come from, or null.</summary>
    private static string TestIdOf(ProjectZone zone, FarmMeasurement test) =>
        test.Kind == "soil_test" ? zone.Soil?.TestId : zone.Water?.TestId;

    /// <summary>Make a soil, water or tissue test the current one of its zones; the analyses below then use it.</summary>
    private void UseTest(FarmMeasurement test, List<ProjectZone> zones, bool refresh = true)
    {
        // With refresh false the caller must call Changed itself.
        foreach (var z in zones) SoilWaterTests.ApplyToZone(z, test);
        if (refresh) Changed();
    }
}
