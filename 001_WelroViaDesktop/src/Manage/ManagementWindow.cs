/*
 * Holds the management window's editors and list views for outside visits, work tasks and the
 * spray journal, plus helpers for harvest seasons, cached daily feed and labels. Each editor
 * builds a ManageForm whose fields return getter functions, shows it modally, and only when the
 * dialog returns true reads those getters back into the record. New records are then appended to
 * the shared `_data` lists, and `Changed()` is called. Delete buttons work inside the open dialog:
 * they change `_data`, set DialogResult to false so the save path is skipped, and call `Changed()`
 * themselves. Visit saves and deletions re-run `VisitCostsToBudget` so the project budget follows
 * the visit costs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow
{
    /// <summary>
    /// A null argument starts a new visit dated today; an existing visit is edited in place, so
    /// cancelling leaves it as it was.
    /// </summary>
    private void EditVisit(FarmVisit? v)
    {
        bool isNew = v == null;
        v ??= new FarmVisit { Date = ManagementDates.Of(DateTime.Today) };
        var form = new ManageForm(this, isNew ? "Add a visit" : "Visit", "Who came from outside, why, what they found, and when they come back.");
        var date = form.Date("Date", v.Date);
        var kind = form.Choice("Who came", VisitKinds.All.Select(k => (k, VisitKinds.Label(k))), v.Kind);
        var name = form.Text("Name", v.Name);
        var company = form.Text("Company or office", v.Company);
        var zone = form.Choice("Zone", ZoneOptions(), v.ZoneId, allowEmpty: true);
        var reason = form.Text("Why (equipment or reason)", v.Reason);
        var findings = form.Notes("What they found or did", v.Findings);
        var cost = form.Number("Cost", v.Cost, _data.Settings.Currency);
        var next = form.Date("Next visit", v.NextDate, allowEmpty: true);
        // Works on a copy of the photo list, so photos added during a cancelled dialog never reach
        // the visit.
        var photos = new List<string>(v.Photos);
        var photoText = ShellUi.Text(photos.Count == 0 ? "No photo" : $"{photos.Count} photo(s)", 13, color: "CZ.Brush.InkMuted");
        var photoRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Appends the copied photo paths and refreshes the count label, which otherwise still
        // shows the count from when the form opened.
        photoRow.Children.Add(Small("Add photos", () => { photos.AddRange(CopyPhotos()); photoText.Text = $"{photos.Count} photo(s)"; }));
        photoText.Margin = new Thickness(10, 0, 0, 0);
        photoText.VerticalAlignment = VerticalAlignment.Center;
        photoRow.Children.Add(photoText);
        form.Row("Report or invoice", photoRow);

        if (!isNew)
        {
            var delete = CzButtons.Danger("Delete");
            var gone = v;
            delete.Click += (_, _) =>
            {
                // Removes the visit and recomputes the budget at once, so its cost leaves the
                // budget; DialogResult false closes the form and makes the save branch below
                // return early.
                _data.Visits.Remove(gone);
                ManagementEngine.VisitCostsToBudget(_data, _state.Project.Budget);
                form.DialogResult = false;
                Changed();
            };
            form.Row(string.Empty, delete);
        }

        if (form.ShowDialog() != true)
        {
            return;
        }

        v.Date = date();
        v.Kind = kind();
        v.Name = name();
        v.Company = company();
        v.ZoneId = zone();
        v.Reason = reason();
        v.Findings = findings();
        v.Cost = cost();
        // An empty next-visit date is stored as null rather than as an empty string.
        v.NextDate = string.IsNullOrEmpty(next()) ? null : next();
        v.Photos = photos;
        // Every saved edit sets OnCloud back to false, whether or not any field changed.
        v.OnCloud = false;
        // Only new visits are appended; an existing one is already in the list and was just
        // changed in place.
        if (isNew)
        {
            _data.Visits.Add(v);
        }

        // Runs after the add so a new visit's cost is counted in the budget.
        ManagementEngine.VisitCostsToBudget(_data, _state.Project.Budget);
        Changed();
    }

    /// <summary>
    /// Lists the species whose harvest months include the current month (1 to 12), one line per
    /// species, counting plants not marked "remove"; species with no data or no production info are
    /// skipped, e.g. five plants of a species harvested in months 6 and 7 give one line in July.
    /// </summary>
    private List<string> HarvestWindowsNow()
    {
        int month = DateTime.Today.Month;
        var result = new List<string>();
        foreach (var plants in _state.Project.Plants.Where(p => p.Status != "remove").GroupBy(p => p.SpeciesId))
        {
            PlantSpeciesData? species = _state.Species(plants.Key);
            if (species?.Production?.HarvestMonths?.Contains(month) == true)
            {
                result.Add($"{species.CommonName}: harvest season ({plants.Count()} plants)");
            }
        }

        return result;
    }

    /// <summary>
    /// The first call computes the daily feed per key and caches it in `_feedPerDay`; if the
    /// computation throws, an empty dictionary is cached instead, so later calls neither retry nor
    /// return null.
    /// </summary>
    private Dictionary<string, double>? FeedPerDay()
    {
        if (_feedPerDay != null)
        {
            return _feedPerDay;
        }

        try
        {
            _feedPerDay = LivestockFarm.DailyFeedKg(_state.Project, DateTime.Today);
        }
        catch (Exception)
        {
            _feedPerDay = new Dictionary<string, double>();
        }

        return _feedPerDay;
    }

    private void OpenAnimals(string? tab)
    {
        // Changed runs after the animals window closes, however it was closed.
        new AnimalsWindow(this, _state, _changed, null, tab).ShowDialog();
        Changed();
    }

    private static string KindLabel(string kind)
    {
        // Unknown kinds are shown as their raw string.
        return kind switch
        {
            "task" => "Task",
            "reentry" => "Re-entry",
            "phi" => "Pre-harvest",
            "stock" => "Stock",
            "expiry" => "Expiry",
            "service" => "Service",
            "issue" => "Issue",
            "weather" => "Weather",
            "animal_sick" => "Sick animal",
            "animal_birth" => "Births",
            "animal_wait" => "No sale",
            "animal_feed" => "Feed stock",
            "animal_heat" => "Heat",
            _ => kind,
        };
    }

    // ---------- tasks ----------

    private void RenderTasks(StackPanel body)
    {
        // The show-done button flips `_showDone` and redraws the whole view.
        body.Children.Add(Toolbar("Tasks of the farm. Generated tasks come from the maintenance schedule, the salinity simulation and the irrigation season.",
            Small(_showDone ? "Hide done" : "Show done", () => { _showDone = !_showDone; Render(); }),
            Small("From the analyses", GenerateTasks),
            Small("Add a task", () => EditTask(null), primary: true)));
        // Done tasks are listed only when `_showDone` is on; open tasks come first, then each
        // group is ordered by its Due string.
        var tasks = _data.Tasks.Where(t => _showDone || t.Status == "open").OrderBy(t => t.Status == "open" ? 0 : 1).ThenBy(t => t.Due).ToList();
        if (tasks.Count == 0)
        {
            body.Children.Add(Empty("No open task."));
        }

        foreach (WorkTask task in tasks)
        {
            DateTime? due = ManagementDates.Parse(task.Due);
            // Only open tasks with a readable due date before today count as late; a missing or
            // unreadable date is never late.
            bool late = task.Status == "open" && due.HasValue && due.Value < DateTime.Today;
            // Worker ids that no longer match a worker are left out of the list.
            string workers = string.Join(", ", task.WorkerIds.Select(id => _data.WorkerById(id)?.Name).Where(n => n != null));
            // Empty parts are dropped before joining; a non-manual source loses its "analysis:"
            // prefix, so "analysis:salinity" reads "from salinity".
            string meta = string.Join(" · ", new[] { task.Status == "done" ? "done " + task.DoneOn : "due " + (task.Due ?? "-"), Zones(task.ZoneIds), task.PlantIds.Count > 0 ? $"{task.PlantIds.Count} plants" : null, workers, task.Hours.HasValue ? N(task.Hours, "0.#") + " h" : null, task.Source != "manual" ? "from " + (task.Source ?? string.Empty).Replace("analysis:", string.Empty) : null }.Where(x => !string.IsNullOrEmpty(x)));
            // Leaching and irrigation tasks get the water chip style, every other category the
            // neutral one.
            var chips = new List<UIElement> { ShellUi.Chip(CategoryLabel(task.Category), task.Category is "leaching" or "irrigation" ? "water" : "neutral") };
            if (task.Status == "open")
            {
                // Completes the task as of today from the list, without opening the editor.
                chips.Add(Small("Done", () => { ManagementEngine.Complete(_data, task, DateTime.Today); Changed(); }, primary: true));
            }

            body.Children.Add(Row(task.Title, meta, chips, () => EditTask(task), late ? 3 : 0));
        }
    }

    private static string CategoryLabel(string c)
    {
        // Upper-cases only the first letter, e.g. "leaching" becomes "Leaching"; an empty category
        // shows as "Other".
        return string.IsNullOrEmpty(c) ? "Other" : char.ToUpperInvariant(c[0]) + c[1..];
    }

    /// <summary>
    /// Reads planned operations from the `_planned` delegate; a missing delegate gives an empty
    /// list, and a throwing one shows a warning and stops before anything is added.
    /// </summary>
    private void GenerateTasks()
    {
        List<PlannedOperation> planned;
        try
        {
            planned = _planned?.Invoke() ?? new List<PlannedOperation>();
        }
        catch (Exception ex)
        {
            CzToast.Show("Could not read the analyses: " + ex.Message, CzToastKind.Warning);
            return;
        }

        int year = DateTime.Today.Year;
        // Operations from the current month onward are placed in this year and earlier months in
        // next year, e.g. in October a March operation becomes next March. The keys recorded when
        // generated tasks are deleted are passed along with them.
        var created = ManagementEngine.AddPlanned(_data, planned.Where(p => p.Month >= DateTime.Today.Month).ToList(), year, _data.Settings.DismissedTaskKeys);
        created.AddRange(ManagementEngine.AddPlanned(_data, planned.Where(p => p.Month < DateTime.Today.Month).ToList(), year + 1, _data.Settings.DismissedTaskKeys));
        CzToast.Show(created.Count == 0 ? "No new task: the analyses' operations are already in the list (or there is nothing planned - run Maintenance, Salinity or Irrigation)." : $"{created.Count} tasks added from the analyses.", CzToastKind.Info);
        // The window is refreshed only when at least one task was added.
        if (created.Count > 0)
        {
            Changed();
        }
    }

    private void EditTask(WorkTask? task)
    {
        bool isNew = task == null;
        task ??= new WorkTask { Due = ManagementDates.Of(DateTime.Today) };
        var form = new ManageForm(this, isNew ? "New task" : "Task", "What has to be done, where, by whom and when.");
        var title = form.Text("What", task.Title);
        var category = form.Choice("Kind", TaskCategories.All.Select(c => (c, CategoryLabel(c))), task.Category);
        var due = form.Date("Due", task.Due);
        var repeat = form.Number("Repeat every", task.RepeatDays, "days (empty = once)");
        var zones = form.Several("Zones", ZoneOptions(), task.ZoneIds);
        var who = form.Several("Who", WorkerOptions(), task.WorkerIds);
        var hours = form.Number("Hours", task.Hours, "worker-hours");
        var notes = form.Notes("Notes", task.Note);
        // Saving is blocked until the title has non-blank text.
        form.Validate(() => string.IsNullOrWhiteSpace(title()) ? "Say what has to be done." : null);
        Button? delete = null;
        if (!isNew)
        {
            delete = CzButtons.Danger("Delete");
            delete.Click += (_, _) =>
            {
                // Deleting a generated task records its source key once in the dismissed keys,
                // which GenerateTasks passes on with later batches.
                if (task.SourceKey != null && !_data.Settings.DismissedTaskKeys.Contains(task.SourceKey))
                {
                    _data.Settings.DismissedTaskKeys.Add(task.SourceKey);
                }

                _data.Tasks.Remove(task);
                form.DialogResult = false;
                Changed();
            };
            form.Row(string.Empty, delete);
        }

        if (form.ShowDialog() != true)
        {
            return;
        }

        task.Title = title();
        // A task saved with no kind chosen gets "other".
        task.Category = category() ?? "other";
        task.Due = due();
        // A repeat interval is rounded to whole days; empty, zero or negative means the task
        // happens once, e.g. 6.6 becomes 7.
        task.RepeatDays = repeat() is { } r && r > 0 ? (int)Math.Round(r) : null;
        task.ZoneIds = zones();
        task.WorkerIds = who();
        task.Hours = hours();
        task.Note = notes();
        if (isNew)
        {
            _data.Tasks.Add(task);
        }

        Changed();
    }

    // ---------- spray journal ----------

    private void RenderSpray(StackPanel body)
    {
        body.Children.Add(Toolbar("Every plant protection or fertiliser application. Saving takes the products out of stock and works out the earliest harvest and the re-entry time.",
            Small("Record a spray", () => EditTreatment(null), primary: true)));
        if (_data.Treatments.Count == 0)
        {
            body.Children.Add(Empty("No treatment recorded."));
        }

        // Newest first, by Date then Time, both compared as strings.
        foreach (Treatment t in _data.Treatments.OrderByDescending(t => t.Date).ThenByDescending(t => t.Time))
        {
            Treatment tr = t;
            // A product whose inventory item is missing is shown as "?".
            string products = string.Join(", ", t.Products.Select(p => (_data.Item(p.ItemId)?.Name ?? "?") + " " + N(p.DosePerHa, "0.##") + "/ha"));
            DateTime? harvest = ManagementEngine.EarliestHarvest(_data, t);
            DateTime? entry = ManagementEngine.ReentryUntil(_data, t);
            string meta = string.Join(" · ", new[] { t.Date + (t.Time != null ? " " + t.Time : string.Empty), ManagementEngine.Where(t, _site), t.Target, _data.WorkerById(t.OperatorId)?.Name }.Where(x => !string.IsNullOrEmpty(x)));
            var chips = new List<UIElement>();
            if (harvest != null)
            {
                // The harvest chip warns while the earliest harvest date is still after today and
                // shows ok once it is reached.
                chips.Add(ShellUi.Chip("harvest from " + ManagementDates.Of(harvest.Value), harvest.Value > DateTime.Today ? "warn" : "ok"));
            }

            // The re-entry chip appears only while the re-entry time is still ahead of the current
            // date and time.
            if (entry is { } e && e > DateTime.Now)
            {
                chips.Add(ShellUi.Chip("no entry until " + e.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture), "warn"));
            }

            body.Children.Add(Row(products.Length > 0 ? products : "(no product)", meta, chips, () => EditTreatment(tr), 0));
        }
    }

    /// <summary>
    /// Weather from `_weather` prefills wind and maximum temperature only for a new record. With no
    /// plant protection or fertiliser items in the inventory, the editor switches to the stock tab
    /// and returns without opening a form.
    /// </summary>
    private void EditTreatment(Treatment? t)
    {
        bool isNew = t == null;
        ManagementEngine.TodayWeather? weather = _weather?.Invoke();
        t ??= new Treatment { Date = ManagementDates.Of(DateTime.Today), Time = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture), WindMs = weather?.WindMs, TempC = weather?.TempMaxC };
        var stock = _data.Inventory.Where(i => i.Category is "plant_protection" or "fertiliser").ToList();
        if (stock.Count == 0)
        {
            CzToast.Show("Add the products to the inventory first (Inventory tab).", CzToastKind.Info);
            _tabs.SelectedItem = _pages["stock"].Item1;
            return;
        }

        var form = new ManageForm(this, isNew ? "Record a spray" : "Spray record", "Product, dose, where, who and the weather at the time. Kept for the audits.");
        var date = form.Date("Date", t.Date);
        var time = form.Text("Time", t.Time, "hh:mm");
        var lines = new List<(Func<string?>, Func<double?>, Func<double?>, Func<string?>)>();
        // Always shows at least two product rows and one more than the record already has, so
        // there is one empty row to fill: three saved products give four rows.
        for (int i = 0; i < Math.Max(2, t.Products.Count + 1); i++)
        {
            TreatmentProduct? tp = i < t.Products.Count ? t.Products[i] : null;
            string n = (i + 1).ToString(CultureInfo.InvariantCulture);
            lines.Add((form.Choice("Product " + n, stock.Select(it => (it.Id!, it.Name + " (" + it.Unit + ")")), tp?.ItemId, allowEmpty: true),
                form.Number("Dose " + n, tp?.DosePerHa, "per ha"),
                form.Number("Quantity used " + n, tp?.Quantity, "from stock"),
                form.Text("Lot " + n, tp?.LotNo, "empty = first to expire")));
        }

        var target = form.Text("Against", t.Target);
        var zones = form.Several("Zones", ZoneOptions(), t.ZoneIds);
        var area = form.Number("Area", t.AreaHa, "ha (empty = the zones')");
        var who = form.Choice("Operator", WorkerOptions(), t.OperatorId, allowEmpty: true);
        var equipment = form.Text("Equipment", t.Equipment);
        var water = form.Number("Water", t.WaterLitres, "L");
        var wind = form.Number("Wind", t.WindMs, "m/s");
        var temp = form.Number("Temperature", t.TempC, "°C");
        var notes = form.Notes("Notes", t.Note);

        // Each call reads the current field values into a new Treatment with the record's Id and
        // plants, so Check and the final save both use what is on screen and an edit replaces the
        // record. A row with no product chosen is dropped, along with its dose, quantity and lot.
        Treatment build()
        {
            var built = new Treatment
            {
                Id = t.Id,
                PlantIds = t.PlantIds,
                Date = date(),
                Time = time(),
                Target = target(),
                ZoneIds = zones(),
                AreaHa = area(),
                OperatorId = who(),
                Equipment = equipment(),
                WaterLitres = water(),
                WindMs = wind(),
                TempC = temp(),
                Note = notes(),
            };
            foreach (var (item, dose, quantity, lot) in lines)
            {
                string? itemId = item();
                if (!string.IsNullOrEmpty(itemId))
                {
                    built.Products.Add(new TreatmentProduct { ItemId = itemId, DosePerHa = dose(), Quantity = quantity() ?? 0, LotNo = lot() });
                }
            }

            return built;
        }

        // Declared before it is assigned so the click handler can change this button's own
        // caption.
        Button? check = null;
        check = Small("Check", () =>
        {
            List<ManagementWarning> warnings = SafeCheck(build);
            check!.Content = warnings.Count == 0 ? "No warning" : warnings.Count + " warning(s)";
            form.ShowWarnings(warnings);
        });
        form.Row(string.Empty, check);
        // No field blocks saving; warnings from Check are reported but never stop the dialog.
        form.Validate(() => null);
        if (!isNew)
        {
            Button delete = CzButtons.Danger("Delete");
            delete.Click += (_, _) =>
            {
                // Removes the record with the stock movements it made, so the stock it took comes back.
                ManagementEngine.DeleteTreatment(_data, t.Id);
                // DialogResult false makes the save branch below return, so the deleted record is
                // not saved again.
                form.DialogResult = false;
                Changed();
            };
            form.Row(string.Empty, delete);
        }

        if (form.ShowDialog() != true)
        {
            return;
        }

        Treatment saved = build();
        // A second build is checked, and only warnings at Risk severity or above are kept; the
        // record is saved anyway, and only the first problem is shown.
        List<ManagementWarning> problems = SafeCheck(build).Where(x => x.Severity >= ManagementSeverity.Risk).ToList();
        ManagementEngine.SaveTreatment(_data, saved);
        if (problems.Count > 0)
        {
            CzToast.Show("Saved with problems: " + problems[0].Text, CzToastKind.Warning);
        }

        Changed();
    }

    /// <summary>
    /// Any exception from building or checking gives an empty list, so a failed check reads as "No
    /// warning" and the save shows no toast.
    /// </summary>
    private List<ManagementWarning> SafeCheck(Func<Treatment> build)
    {
        try
        {
            return ManagementEngine.Check(_data, build(), _site, _production.Harvests);
        }
        catch
        {
            return new List<ManagementWarning>();
        }
    }
}
