/*
 * Builds part of the animals dialog: a month-by-month chart of herd size drawn on a canvas from
 * simulation results, forms that edit test scenarios, per-group health plans and the farm's
 * prices, and the list of recorded events. Every editor reads reader functions from a ManageForm
 * only after the dialog returns true, writes into the shared _data, and then calls Changed().
 * Editing one scenario drops only that scenario's cached entry in _sims, while saving risks or
 * prices clears the whole cache. Risk and price overrides are kept only when they differ from the
 * estimate, so removing the entry makes the value follow the estimate again.
 */
using WelroVia.Desktop.Shell;
using System;
using System.Globalization;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.UI.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;

namespace WelroVia.Desktop.Manage
{
    /// <summary>
    /// Animals: the herd growing or shrinking under each test scenario, the health plans
    /// against disease, the farm's own prices and the records of what happened to them.
    /// </summary>
    public sealed partial class AnimalsWindow : CzDialogWindow
    {
        /// <summary>The chart: the herd each scenario gives month by month.</summary>
        private UIElement HeadChart(List<HerdSimResult> results)
        {
            var canvas = new Canvas { Width = 760, Height = 170, Margin = new System.Windows.Thickness(0, 0, 0, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            // Top of the scale is the largest head count in any series, at least 1, plus 10%
            // headroom; a null series counts as 0, so a peak of 200 gives 220.
            double max = System.Math.Max(1, results.Max(r => r.MonthHeads == null ? 0.0 : r.MonthHeads.DefaultIfEmpty(0).Max())) * 1.1;
            // The horizontal range is the longest series, so shorter series stop early on the
            // chart.
            int n = results.Max(r => r.MonthHeads == null ? 0 : r.MonthHeads.Length);
            // Maps a month index onto 40 to 750 px: with n = 13, t = 0 gives 40 and t = 12 gives
            // 750. The division by n - 1 is only reached after the n < 2 check below.
            System.Func<int, double> X = t => 40 + (710.0 * t / (n - 1));
            // Maps a head count from 152 px at zero up to 4 px at max; because of the headroom,
            // the true peak (max / 1.1) lands near 17 px.
            System.Func<double, double> Y = v => 148 - (148.0 * v / max) + 4;
            // With fewer than two months there is nothing to draw, and the early return also keeps
            // X from dividing by zero.
            if (n < 2) return canvas;
            var axis = new Line { X1 = 40, X2 = 750, Y1 = Y(0), Y2 = Y(0), StrokeThickness = 1 };
            axis.SetResourceReference(Line.StrokeProperty, "CZ.Brush.Border");
            canvas.Children.Add(axis);
            // Three axis labels: zero, half the scale, and max / 1.1, which is the actual peak
            // without the headroom.
            foreach (double v in new[] { 0.0, max / 2, max / 1.1 })
            {
                var label = ShellUi.Text(v.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture), 10.5, null, "CZ.Brush.InkMuted", false);
                Canvas.SetLeft(label, 0);
                Canvas.SetTop(label, Y(v) - 8);
                canvas.Children.Add(label);
            }
            // The first result's start date labels the months of every series.
            DateTime begins = results[0].Start;
            for (int i = 0; i < n; i++)
            {
                DateTime when = begins.AddMonths(i);
                // Labels the first month and then each January from the fourth month on, so a
                // January in the second or third month gets no label.
                if (i == 0 || (when.Month == 1 && i >= 3))
                {
                    var label = ShellUi.Text(LivestockClimate.MonthWord(when.Month) + " " + when.ToString("yy", System.Globalization.CultureInfo.InvariantCulture), 10.5, null, "CZ.Brush.InkMuted", false);
                    Canvas.SetLeft(label, X(i) - 10);
                    Canvas.SetTop(label, 152);
                    canvas.Children.Add(label);
                }
            }
            for (int s = 0; s < results.Count; s++)
            {
                HerdSimResult r = results[s];
                if (r.MonthHeads == null) continue;
                // Each line's colour follows its scenario's position in _data.Scenarios, cycling
                // through ScenarioColors.
                var line = new Polyline { StrokeThickness = 2, Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ScenarioColors[_data.Scenarios.IndexOf(r.Scenario) % ScenarioColors.Length])) };
                for (int t = 0; t < r.MonthHeads.Length; t++) line.Points.Add(new Point(X(t), Y(r.MonthHeads[t])));
                canvas.Children.Add(line);
            }
            // The fixed-width canvas sits in a horizontal scroller so narrow windows still show
            // the whole span.
            return new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        }

        /// <summary>One scenario: the intervention to try and how many times.</summary>
        private void EditScenario(HerdScenario sc)
        {
            // A null argument means a new scenario is being added.
            bool added = sc == null;
            // A new scenario is numbered after the existing ones: with three already, it becomes
            // "Scenario 4".
            sc = sc ?? new HerdScenario { Name = "Scenario " + (_data.Scenarios.Count + 1) };
            // Each field call returns a function that reads the control's value later, after the
            // dialog closes.
            var f = new ManageForm(this, added ? "Add a scenario" : sc.Name, "What to try: prevention, hygiene, shade, feeding, herd size or mating month. Each runs many times with chance.", "Save");
            var name = f.Text("Name", sc.Name);
            var years = f.Number("Years", sc.Years, "1-10");
            var runs = f.Number("Runs", sc.Runs, "10-1000", false, "more runs: steadier ranges, slower");
            var prevention = f.Choice("Prevention (vaccines, deworming, tick control...)", new[] { ("plan", "As in each group's health plan"), ("all", "Every prevention"), ("none", "No prevention") }, sc.Prevention, false);
            var hygiene = f.Choice("Hygiene", new[] { ("good", "Good"), ("average", "Average"), ("poor", "Poor") }, sc.Hygiene, false);
            var shade = f.Check("Shade", "More shade and cooling than today", sc.MoreShade);
            var shortf = f.Number("Feed short of the plan", sc.FeedShortPct, "%");
            var scale = f.Number("Herd size", sc.HerdScale, "x today");
            // Month choices are keyed "1" to "12"; a scenario with no mating month starts with
            // nothing selected.
            var male = f.Choice("Males in (month)", System.Linq.Enumerable.Range(1, 12).Select(m => (m.ToString(System.Globalization.CultureInfo.InvariantCulture), LivestockClimate.MonthWord(m))), sc.MatingMonth.HasValue ? sc.MatingMonth.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null, true);
            var recs = f.Check("Records", "Follow the farm's records of the last year", sc.UseRecords);
            if (!added)
            {
                // Only existing scenarios get a Delete button. It removes the scenario and its
                // cached result and closes the form as cancelled, so the save path below returns
                // early.
                var delete = CzButtons.Danger("Delete"); var gone = sc;
                delete.Click += (s2, e2) => { _data.Scenarios.Remove(gone); _sims.Remove(gone.Id); f.DialogResult = false; Changed(); }; f.Row(string.Empty, delete);
            }
            if (!f.ShowDialog().GetValueOrDefault()) return;
            // Years are rounded and clamped to 1..10 (default 5), runs to 10..1000 (default 200);
            // for example 0.4 years rounds to 0 and becomes 1, and 1500 runs become 1000.
            sc.Name = name() ?? sc.Name; sc.Years = (int)System.Math.Max(1, System.Math.Min(10, System.Math.Round(years().GetValueOrDefault(5)))); sc.Runs = (int)System.Math.Max(10, System.Math.Min(1000, System.Math.Round(runs().GetValueOrDefault(200))));
            // Feed shortfall is clamped to 0..60% (default 0) and herd scale to 0.2..5 times today
            // (default 1).
            sc.Prevention = prevention(); sc.Hygiene = hygiene(); sc.MoreShade = shade(); sc.FeedShortPct = System.Math.Max(0, System.Math.Min(60, shortf().GetValueOrDefault())); sc.HerdScale = System.Math.Max(0.2, System.Math.Min(5, scale().GetValueOrDefault(1)));
            { int m; sc.MatingMonth = int.TryParse(male(), out m) ? (int?)m : null; }
            sc.UseRecords = recs();
            if (added) _data.Scenarios.Add(sc);
            // Any cached result for this scenario is now stale and must be computed again.
            _sims.Remove(sc.Id);
            Changed();
        }

        // ---- the plans against disease ---------------------------------------------------

        /// <summary>Opens the health plan of the only group, or a menu to pick the group.</summary>
        private void HealthPlanMenu(UIElement anchor)
        {
            // With exactly one group the plan opens directly, with no menu.
            if (_data.Groups.Count == 1) { EditHealthPlan(_data.Groups[0]); return; }
            var menu = new ContextMenu();
            foreach (LivestockGroup g in _data.Groups)
            {
                // Each item's handler captures its own group.
                var group = g;
                var item = new MenuItem { Header = g.Name ?? BreedLabel(g.BreedId) };
                item.Click += (s, e) => EditHealthPlan(group);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>Which diseases a group is protected against and how likely each is on this farm.</summary>
        private void EditHealthPlan(LivestockGroup g)
        {
            // Item1 of the breed lookup is the species; a breed with no known species gets no
            // form.
            AnimalSpecies species = _lib.Breed(g.BreedId).Item1;
            if (species == null) return;
            var f = new ManageForm(this, "Health plan: " + (g.Name ?? species.Name), "Ticked = prevented on this farm (as the vet decides). The risk is the share of the herd that falls ill in a year without prevention; change it with the vet for this farm.", "Save");
            var rows = new List<(DiseaseItem Disease, CheckBox Prevented, TextBox Risk)>();
            foreach (DiseaseItem disease in DiseaseLibrary.Default.For(species.Id))
            {
                // Risk overrides are keyed by species and disease, so all groups of one species
                // share them, while prevention is kept per group.
                string key = species.Id + ":" + disease.Id;
                // The farm's own risk if one is stored, otherwise the library's default.
                double risk = _data.DiseaseRisks != null && _data.DiseaseRisks.TryGetValue(key, out double own) ? own : disease.Risk;
                var prevented = new CheckBox { IsChecked = !g.NoPrevention.Contains(disease.Id), Content = disease.Prevention, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                // Risk is a fraction but is shown as a percent: 0.15 shows as "15".
                var riskBox = new TextBox { Width = 60, Text = (risk * 100).ToString("0.#", CultureInfo.InvariantCulture) };
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                line.Children.Add(prevented);
                line.Children.Add(riskBox);
                var note = ShellUi.Text("% a year" + (disease.Notifiable ? " · notifiable: tell the vet services" : string.Empty), 12, null, "CZ.Brush.InkMuted", false);
                note.VerticalAlignment = VerticalAlignment.Center;
                note.Margin = new Thickness(6, 0, 0, 0);
                line.Children.Add(note);
                f.Row(disease.Name, line);
                rows.Add((disease, prevented, riskBox));
            }
            if (!f.ShowDialog().GetValueOrDefault()) return;
            // The unticked diseases replace the group's whole NoPrevention list.
            g.NoPrevention = rows.Where(r => !r.Prevented.IsChecked.GetValueOrDefault()).Select(r => r.Disease.Id).ToList();
            _data.DiseaseRisks = _data.DiseaseRisks ?? new Dictionary<string, double>();
            foreach (var row in rows)
            {
                string key = species.Id + ":" + row.Disease.Id;
                // A comma is accepted as the decimal mark, so "12,5" gives 0.125, which is clamped
                // to 0..1. Text that is blank, does not parse, or equals the library default
                // removes the override, so the default applies again.
                if (double.TryParse((row.Risk.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double pct) && Math.Abs(pct / 100 - row.Disease.Risk) > 1e-6)
                    _data.DiseaseRisks[key] = Math.Max(0, Math.Min(1, pct / 100));
                else
                    _data.DiseaseRisks.Remove(key);
            }
            // Risks feed every scenario, so every cached simulation is dropped.
            _sims.Clear();
            Changed();
        }

        /// <summary>The farm's own prices; a price left at its estimate keeps following the estimate.</summary>
        private void EditPrices()
        {
            var f = new ManageForm(this, "Prices", "The farm's own prices in " + Currency + " (estimates are given): live weight of the young sold, culled adults, milk, eggs, labour.", "Save");
            // Each price field is remembered with its key and estimate so the save loop can
            // compare the two.
            var readers = new List<(string Key, Func<double?> Read, double Estimate)>();
            // Shows the stored price if there is one, otherwise the estimate, and registers the
            // field's reader.
            void Price(string key, string label, double estimate, string unit)
            {
                double current = _data.Prices != null && _data.Prices.TryGetValue(key, out double own) ? own : estimate;
                readers.Add((key, f.Number(label, current, unit), estimate));
            }
            // Sale and egg prices are asked once per distinct breed in use.
            foreach (string breedId in _data.Groups.Select(g => g.BreedId).Distinct())
            {
                var (species, breed) = _lib.Breed(breedId);
                if (species == null) continue;
                Price(breedId + ":price_kg_live", breed.Name + ": young sold", breed.PriceKgLive, Currency + "/kg live");
                // Breeds without an egg price estimate default to 0.5.
                if (species.IsPoultry) Price(breedId + ":egg_price", breed.Name + ": an egg", breed.EggPrice.GetValueOrDefault(0.5), Currency);
            }
            // Cull and milk prices are asked once per distinct species; species are found through
            // each group's breed, and unknown species are skipped.
            foreach (AnimalSpecies kind in _data.Groups.Select(g => _lib.Breed(g.BreedId).Item1).Where(s => s != null).Distinct())
            {
                Price(kind.Id + ":cull_price_kg", kind.Name + ": culled adults", kind.Herd.CullPriceKg, Currency + "/kg live");
                if (!kind.IsPoultry) Price(kind.Id + ":milk_price_l", kind.Name + ": milk", kind.Herd.MilkPriceL, Currency + "/L");
            }
            double? wage = _state.Project.Management?.Settings?.DailyWage;
            // The labour estimate is the daily wage over 8 hours (60 a day gives 7.5 an hour);
            // with no positive wage it is 6.25.
            Price("labour_h", "Labour", wage > 0 ? wage.Value / 8 : 6.25, Currency + "/h");
            if (!f.ShowDialog().GetValueOrDefault()) return;
            _data.Prices = _data.Prices ?? new Dictionary<string, double>();
            foreach (var (key, read, estimate) in readers)
            {
                double? value = read();
                // Only prices that differ from the estimate are stored, so an untouched price
                // keeps following the estimate if it changes.
                if (value.HasValue && Math.Abs(value.Value - estimate) > 1e-9) _data.Prices[key] = value.Value;
                else _data.Prices.Remove(key);
            }
            _sims.Clear();
            Changed();
        }

        /// <summary>What happened to the animals, newest first.</summary>
        private void RenderRecords(StackPanel body)
        {
            // One menu item per record type; picking one opens a new event of that type.
            var menu = new ContextMenu();
            foreach (string type in RecordMenu)
            {
                var kind = type;
                var item = new MenuItem { Header = LivestockEventTypes.Label(type) };
                item.Click += (s, e) => EditEvent(null, kind);
                menu.Items.Add(item);
            }
            // The button's own action opens the type menu on it.
            Button? add = null;
            // The lambda reads add when clicked, after the assignment, so the menu can be placed
            // on the button.
            add = Small("Record", () => { menu.PlacementTarget = add; menu.IsOpen = true; }, true);
            body.Children.Add(Toolbar("What happened to the animals, from here and from the workers' phones (brought in by Sync with phones). Births, deaths, sales and purchases change the counts.", new[] { add }));
            // With no events, only the toolbar and an empty note are shown.
            if (_data.Events.Count == 0) { body.Children.Add(Empty("Nothing recorded yet.")); return; }

            // Ordered by the Date value, newest first, and capped at 400 rows.
            foreach (LivestockEvent ev in _data.Events.OrderByDescending(x => x.Date).Take(400))
            {
                var current = ev;
                var chips = new List<UIElement> { ShellUi.Chip(ev.Source == "phone" ? "phone" : "Windows", ev.Source == "phone" ? "water" : "neutral", null) };
                // Counts photos held locally and in the cloud together.
                if (ev.Photos.Count + ev.CloudPhotos > 0) chips.Insert(0, ShellUi.Chip($"{ev.Photos.Count + ev.CloudPhotos} photo(s)", "neutral", null));
                // An event counts as answered when any note targets "event:" plus its id.
                bool answered = _data.Notes.Any(n => n.Target == "event:" + current.Id);
                if (answered) chips.Insert(0, ShellUi.Chip("answered", "ok", null));
                // A withdrawal period shows a warning chip while it lasts: an event on 1 March
                // with 10 days keeps the chip through 11 March.
                double? withdrawal = ev.Number("withdrawal_days");
                if (withdrawal > 0)
                {
                    DateTime? date = ManagementDates.Parse(ev.Date);
                    if (date.HasValue && date.Value.AddDays(withdrawal.Value) >= DateTime.Today)
                        chips.Insert(0, ShellUi.Chip("no sale before " + ManagementDates.Of(date.Value.AddDays(withdrawal.Value)), "warn", null));
                }
                // Missing groups show "-", and an animal with no known tag shows its raw id.
                string title = LivestockEventTypes.Label(ev.Type) + " · " + (_data.Group(ev.GroupId)?.Name ?? "-") + (ev.AnimalId != null ? " · " + (_data.Animal(ev.AnimalId)?.Tag ?? ev.AnimalId) : string.Empty);
                string detail = string.Join(" · ", new[] { ev.Date, EventDetail(ev), ev.Author }.Where(x => !string.IsNullOrEmpty(x)));
                // Clicking a row reopens the event with its own type.
                body.Children.Add(Row(title, detail, chips, () => EditEvent(current, current.Type), ev.Type == "health" && !answered ? 2 : 0));
            }
        }

        /// <summary>
        /// Zero gives "No photo"; any other count gives "n photo(s)".
        /// </summary>
        private static string PhotoCount(int n)
        {
            return n != 0 ? $"{n} photo(s)" : "No photo";
        }

        /// <summary>An event in one line: type, date, group and animal.</summary>
        private string EventSummary(LivestockEvent e)
        {
            var parts = new[]
            {
                LivestockEventTypes.Label(e.Type),
                e.Date,
                _data.Group(e.GroupId)?.Name,
                e.AnimalId == null ? null : (_data.Animal(e.AnimalId)?.Tag ?? e.AnimalId)
            };
            // Null and empty parts are dropped, so a missing group leaves no empty separator.
            return string.Join(" · ", parts.Where(x => !string.IsNullOrEmpty(x)));
        }

        /// <summary>The values an event carries, in words.</summary>
        private static string EventDetail(LivestockEvent e)
        {
            var parts = new List<string>();
            // Adds a part only when the event has a non-empty value for the key.
            void Add(string key, string format)
            {
                string value = e.Text(key);
                if (!string.IsNullOrEmpty(value)) parts.Add(string.Format(CultureInfo.InvariantCulture, format, value));
            }
            Add("result", "{0}");
            string problem = e.Text("problem");
            // A problem code is shown by its label from HealthProblems; an unknown code is shown
            // as it is.
            if (problem != null) parts.Add(HealthProblems.FirstOrDefault(p => p.Item1 == problem).Item2 ?? problem);
            Add("body_part", "{0}");
            Add("alive", "{0} alive");
            Add("dead", "{0} dead");
            Add("count", "{0} head");
            Add("kg", "{0} kg");
            Add("litres", "{0} L");
            Add("product", "{0}");
            Add("withdrawal_days", "waiting {0} days");
            Add("price", "price {0}");
            Add("male_tag", "male {0}");
            Add("new_tag", "tag {0}");
            Add("text", "{0}");
            // Parts always appear in this fixed order, whichever keys the event carries.
            return string.Join(" · ", parts);
        }
    }
}
