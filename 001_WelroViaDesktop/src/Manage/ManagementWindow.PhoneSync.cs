/*
 * Brings the farm data and the cloud site used by the phones up to date in both directions, and
 * builds owner-facing outputs. SyncPhones first reads tasks, stock moves, people and records from
 * the cloud. It then uploads livestock-derived tasks, consumables, workers, tasks, visits and
 * measurements. Finally it reads records again from the first read's server time, skipping the ids
 * it just sent, before moving the sync mark, pulling sensor readings, saving and reporting in one
 * toast. ReadPhoneRecords converts cloud records, hands animal records to the livestock data, and
 * adds their count to the shared _animalRecords field, which SyncPhones reports and then resets.
 * QrPngBase64, OwnerHtml and WriteOwner render a QR image and the owner's season page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfButton = System.Windows.Controls.Button;

namespace WelroVia.Desktop.Manage
{
    /// <summary>The farm management window: workers and teams, tasks, inventory and worklog.</summary>
    public sealed partial class ManagementWindow : CzDialogWindow
    {
        /// <summary>Brings the farm up to date in both directions: the phones' records in
        /// (harvests, sprays, scouting, visits, attendance, new people), then everything
        /// the computer does - workers, tasks and the inventory - out to them.</summary>
        private async System.Threading.Tasks.Task SyncPhones()
        {
            var link = _state.Project.Cloud;
            var cloud = WelroVia.Desktop.Cloud.CloudClient.Current;
            // A project without a cloud site id, or a signed-out client, stops here with a warning
            // before any network call is made.
            if (link?.SiteId == null || !cloud.SignedIn)
            {
                CzToast.Show("Sign in and save the project to the cloud first (project menu): the phones work on that farm site.", CzToastKind.Warning);
                return;
            }
            // Collects non-fatal problems; only the first one is appended to the final toast.
            var notes = new List<string>();
            // The counters start at zero, so a refused moves or people read leaves them at zero
            // and the final total still adds up.
            PhoneTaskResult fromTasks = new PhoneTaskResult();
            var fromMoves = 0;
            var fromPeople = 0;
            // The ids of the records this sync sends, which the second read skips as its own.
            var sent = new HashSet<string>();

            // These are assigned only inside the try, and every catch below returns, so both are
            // set once the block is passed.
            PhoneImportResult result;
            string serverTime;
            try
            {
                var mine = _data;
                // Task fields held in the cloud task's extra data (note, person id and name) are
                // pulled out with TextOf. The result's DeleteOnCloud list is sent back as
                // deletions in the upload step.
                fromTasks = PhoneSync.ImportTasks(mine, (await cloud.AllTasksAsync(link.SiteId)).Select(t => new PhoneTask
                {
                    Id = t.Id, Title = t.Title, Type = t.Type, ZoneId = t.ZoneId,
                    PlantIds = t.PlantIds, DueDate = t.DueDate, Status = t.Status,
                    AssigneeId = t.AssigneeId, Assignee = t.Assignee,
                    Note = TextOf(t, "note"), PersonId = TextOf(t, "person_id"), Person = TextOf(t, "person"),
                    Deleted = t.Deleted, UpdatedAt = t.UpdatedAt
                }));
                try
                {
                    var moves = _data;
                    // A 403 (no right to read stock moves) is swallowed, so a user with fewer
                    // rights still gets tasks and records.
                    fromMoves = PhoneSync.ImportMoves(moves,
                        (await cloud.MovesSinceAsync(link.FarmId, _data.Settings.CloudSyncedAt)).Select(m => new PhoneMove
                        {
                            Id = m.Id, ItemId = m.ItemId, Delta = m.Delta, Reason = m.Reason,
                            Date = m.Date, Author = m.Author
                        }));
                }
                catch (WelroVia.Desktop.Cloud.CloudException e2) when (e2.Status == 403) { }
                try
                {
                    var people = _data;
                    // As with moves, a 403 on people is ignored and fromPeople stays 0.
                    fromPeople = PhoneSync.ImportPeople(people,
                        (await cloud.PeopleAsync(link.FarmId)).Select(p => new PhonePerson
                        {
                            Id = p.Id, Name = p.Name, Team = p.Team, UserId = p.UserId,
                            Active = p.Active, UpdatedAt = p.UpdatedAt
                        }));
                }
                catch (WelroVia.Desktop.Cloud.CloudException e3) when (e3.Status == 403) { }

                // The first read starts at the stored sync mark; the server time it returns
                // becomes the start of the second read.
                var (imported, time) = await ReadPhoneRecords(link.SiteId, _data.Settings.CloudSyncedAt);
                result = imported;
                serverTime = time;
            }
            catch (WelroVia.Desktop.Cloud.CloudException e)
            {
                // Any cloud error during the read phase aborts the whole sync before anything is
                // uploaded.
                CzToast.Show("Phone records not read: " + e.Message, CzToastKind.Error);
                return;
            }
            catch (Exception e)
            {
                CzToast.Show("No connection to the cloud: " + e.Message, CzToastKind.Error);
                return;
            }

            // The phones up to the minute, then the workers and the warehouse.
            if (_state.Project.Livestock != null)
            {
                // Livestock tasks are added to _data before the task upload below, so they reach
                // the phones in this same sync.
                AnimalsWindow.UseLanguage();
                AnimalsWindow.RefreshFeedPlan(_state);
                RevitLandscapePlugin.Core.Livestock.LivestockBreeding.AddTasks(
                    _state.Project.Livestock, _data, DateTime.Today, 45, null,
                    RevitLandscapePlugin.Services.Tr.T);
            }
            try
            {
                // Only consumable categories are sent. Stock is clamped at zero, so a computed -3
                // goes up as 0, and a MinStock of 0 or less goes up as null. The item's CloudId is
                // used when present, otherwise its local Id.
                foreach (var item in _data.Inventory.Where(i => InventoryCategories.IsConsumable(i.Category)))
                {
                    await cloud.SaveItemAsync(link.FarmId, new
                    {
                        id = item.CloudId ?? item.Id, category = PhoneSync.CloudCategory(item.Category), name = item.Name,
                        unit = item.Unit, stock = Math.Max(0, ManagementEngine.StockOf(_data, item.Id)), active = true,
                        min_stock = item.MinStock > 0 ? (double?)item.MinStock : null,
                        data = new
                        {
                            phi_days = item.PhiDays, reentry_hours = item.ReentryHours, max_dose_per_ha = item.MaxDosePerHa,
                            organic_allowed = item.OrganicAllowed, n_pct = item.NPct, p_pct = item.PPct, k_pct = item.KPct
                        }
                    });
                }
                // All workers are sent, inactive ones included, with their Active flag; a null
                // team is sent as an empty string.
                await cloud.SavePeopleAsync(link.FarmId, _data.Workers.Select(w => new
                {
                    id = w.CloudPersonId ?? w.Id, name = w.Name, team = w.Team ?? string.Empty,
                    user_id = w.CloudUserId, active = w.Active
                }));
                // Tasks whose due date does not parse are not sent.
                var tasks = _data.Tasks
                    .Where(t => ManagementDates.Parse(t.Due).HasValue)
                    .Select(t =>
                    {
                        // The phone assignee is the first worker with a cloud user id. Only when
                        // none has one does the first existing worker go into person_id and
                        // person. For example, workers A (no user) and B (user u7) give assignee
                        // u7 and an empty person, while A and B without users give assignee null
                        // and person A.
                        var cloudUserId = t.WorkerIds.Select(id => _data.WorkerById(id)?.CloudUserId).FirstOrDefault(id => id != null);
                        var worker = cloudUserId == null
                            ? t.WorkerIds.Select(id => _data.WorkerById(id)).FirstOrDefault(w => w != null)
                            : null;
                        return (object)new
                        {
                            id = t.Id, title = t.Title, type = PhoneSync.CloudTaskType(t.Category),
                            zone_id = t.ZoneIds.FirstOrDefault() ?? string.Empty,
                            plant_ids = t.PlantIds.Count > 0 && t.PlantIds.Count <= 200 ? t.PlantIds : null,
                            due_date = t.Due,
                            assignee = cloudUserId ?? (t.WorkerIds.Count == 0 ? string.Empty : null),
                            data = new
                            {
                                note = t.Note ?? string.Empty, hours = t.Hours, zone_ids = t.ZoneIds,
                                person_id = worker == null ? string.Empty : worker.CloudPersonId ?? worker.Id,
                                person = worker?.Name ?? string.Empty
                            },
                            status = t.Status == "done" ? "done" : null,
                            done_on = t.Status == "done" ? t.DoneOn : null,
                            deleted = t.Status == "cancelled"
                        };
                    })
                    .Concat(fromTasks.DeleteOnCloud.Select(t => (object)new
                    {
                        // Tasks the import marked for deletion on the cloud are appended as
                        // minimal deleted entries.
                        id = t.Id, title = t.Title, type = t.Type, due_date = t.DueDate, deleted = true
                    }));
                // The whole list, chunked.
                var listTasks = tasks.ToList();
                // Sent in chunks of 200, so 450 tasks make three calls of 200, 200 and 50.
                for (var i = 0; i < listTasks.Count; i += 200)
                    await cloud.SaveTasksAsync(link.SiteId, listTasks.Skip(i).Take(200));
                // Runs only after every chunk succeeded, and lists all local tasks, including
                // those skipped for lacking a due date.
                _data.Settings.CloudTaskIds = _data.Tasks.Select(t => t.Id).ToList();

                // Visits not yet on the cloud are sent. Their ids go into sent first so the second
                // read skips them, and OnCloud is set only after the save returns.
                var visits = _data.Visits.Where(v => !v.OnCloud).ToList();
                if (visits.Count > 0)
                {
                    sent.UnionWith(visits.Select(v => v.Id));
                    await cloud.SaveRecordsAsync(link.SiteId, visits.Select(v => new
                    {
                        id = v.Id, type = "visit", date = v.Date, zone_id = v.ZoneId,
                        data = new
                        {
                            kind = v.Kind, name = v.Name, company = v.Company,
                            reason = v.Reason, findings = v.Findings,
                            cost = v.Cost, next_date = v.NextDate,
                            notes = "Next visit: " + (v.Name ?? v.Company ?? VisitKinds.Label(v.Kind))
                        }
                    }));
                    foreach (var item in visits)
                        item.OnCloud = true;
                }
                // Measurements: new and corrected upward, retractions downward.
                var measured = _data.Measurements.Where(m => !m.OnCloud).ToList();
                // Copied with ToList, so clearing the settings list afterwards does not empty what
                // was sent.
                var retracted = _data.Settings.CloudMeasurementsDeleted.ToList();
                var sending = measured.Select(m => (object)new
                {
                    id = m.Id, type = "measurement", date = m.Date, zone_id = m.ZoneId, plant_id = m.PlantId,
                    data = PhoneSync.MeasurementData(m)
                }).Concat(retracted.Select(m => (object)new { id = m.Id, type = "measurement", date = m.Date, deleted = true }));
                var sendList = sending.ToList();
                // Both new and retracted measurement ids are marked as this sync's own for the
                // second read.
                sent.UnionWith(measured.Concat(retracted).Select(m => m.Id));
                for (var offset = 0; offset < sendList.Count; offset += 200)
                    await cloud.SaveRecordsAsync(link.SiteId, sendList.Skip(offset).Take(200));
                foreach (var item in measured)
                    item.OnCloud = true;
                // Cleared only after every chunk was saved; an exception before this keeps the
                // retractions in settings.
                _data.Settings.CloudMeasurementsDeleted.Clear();
            }
            catch (WelroVia.Desktop.Cloud.CloudException e)
            {
                // Cloud errors in the upload do not stop the sync: the second read, the sync mark
                // and the save still run, and the message becomes a warning. Other exceptions
                // abort below.
                notes.Add(e.Status == 403
                    ? "Only the owner and managers send tasks and products to the phones."
                    : e.Message);
            }
            catch (Exception e)
            {
                CzToast.Show("No connection to the cloud: " + e.Message, CzToastKind.Error);
                return;
            }
            // A phone record may have arrived between the two reads; the records sent above come
            // back too, and are left out.
            try
            {
                // Reads from the first read's server time, leaving out this sync's own ids, and
                // adds each counter into the first result.
                var (more, time) = await ReadPhoneRecords(link.SiteId, serverTime, sent);
                result.Harvests += more.Harvests; result.Treatments += more.Treatments;
                result.Observations += more.Observations; result.Visits += more.Visits;
                result.Attendance += more.Attendance; result.Measurements += more.Measurements;
                result.TasksDone += more.TasksDone; result.Removed += more.Removed;
                // If the second read throws, serverTime keeps the first read's time, so the next
                // sync reads from there again.
                serverTime = time;
            }
            catch (Exception) { }
            // The sync mark moves only when the server returned a time.
            if (serverTime != null) _data.Settings.CloudSyncedAt = serverTime;
            var fromSensors = 0;
            // A sensor failure is ignored and counts as zero readings.
            try { fromSensors = await PullSensorReadings(link.SiteId); } catch (Exception) { }

            // When this total is zero the message says nothing new, though the per-kind parts
            // below are appended only for nonzero counts.
            var total = result.Total + fromTasks.Total + fromMoves + fromPeople + _animalRecords + fromSensors;
            _state.NoteHarvestTrees();
            var msg = total == 0
                ? "Synced: nothing new from the phones."
                : $"From the phones: {result.Harvests} harvests, {result.Treatments} sprays, {result.Observations} notes, {result.TasksDone} tasks done.";
            if (fromTasks.Total > 0) msg += $" Tasks: {fromTasks.Added} new, {fromTasks.Changed} changed, {fromTasks.Removed} cancelled, {fromTasks.Reopened} sent back.";
            if (_animalRecords > 0) msg += $" Animals: {_animalRecords} record(s).";
            // Reset after reporting, because ReadPhoneRecords adds to it across both reads.
            _animalRecords = 0;
            if (fromMoves > 0) msg += $" Stock: {fromMoves} changes.";
            if (result.Attendance > 0) msg += $" Attendance: {result.Attendance}.";
            if (fromPeople > 0) msg += $" New workers: {fromPeople}.";
            if (result.Visits > 0) msg += $" Visits: {result.Visits}.";
            if (result.Measurements > 0) msg += $" Measurements: {result.Measurements}.";
            if (fromSensors > 0) msg += $" Sensor readings: {fromSensors}.";
            // Runs after the imports so visits just read from the phones reach the budget.
            ManagementEngine.VisitCostsToBudget(_data, _state.Project.Budget);
            await RefreshAdvice();
            if (SaveToFarm != null)
            {
                // SaveToFarm is optional; its error joins notes, but only notes[0] is shown, so an
                // earlier upload warning hides it.
                var error = await SaveToFarm();
                if (error != null) notes.Add("Not saved to the farm: " + error);
            }
            // Any note turns the toast into a warning.
            CzToast.Show(msg + (notes.Count > 0 ? " " + notes[0] : string.Empty), notes.Count > 0 ? CzToastKind.Warning : CzToastKind.Done);
            Changed();
        }

        /// <summary>
        /// Reads the cloud records of a site since a server time, skipping ids in mine when given,
        /// imports them into _data and returns the import counts with the new server time.
        /// </summary>
        private async System.Threading.Tasks.Task<(PhoneImportResult, string)> ReadPhoneRecords(string siteId, string since, ISet<string>? mine = null)
        {
            var (records, serverTime) = await WelroVia.Desktop.Cloud.CloudClient.Current.RecordsSinceAsync(siteId, since);
            // A null mine keeps every record. Data values that are JSON strings are unwrapped and
            // others keep their raw JSON text, so a number 12.5 becomes "12.5" and a string x
            // becomes x without quotes.
            var list = records.Where(r => mine?.Contains(r.Id) != true).Select(r => new PhoneRecord
            {
                Id = r.Id, PlantId = r.PlantId, ZoneId = r.ZoneId, Type = r.Type, Date = r.Date,
                Author = r.Author, AuthorId = r.AuthorId, Deleted = r.Deleted,
                Data = (r.Data ?? new Dictionary<string, System.Text.Json.JsonElement>())
                    .ToDictionary(kv => kv.Key, kv => kv.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        ? kv.Value.GetString() : kv.Value.ToString())
            }).ToList();
            // The animal records go to the livestock data.
            if (list.Any(r => r.Type == "animal"))
            {
                // Livestock data is created on the project the first time animal records arrive.
                var animals = RevitLandscapePlugin.Core.Livestock.LivestockSync.Import(
                    _state.Project.Livestock ?? (_state.Project.Livestock = new RevitLandscapePlugin.Core.Livestock.LivestockData()), list);
                // Added and removed animal records accumulate in the field until SyncPhones
                // reports them.
                _animalRecords += animals.Added + animals.Removed;
                // The photos of each event, by record, so the plan shows how well it was recorded.
                try
                {
                    // Fetches the site's photos, keeps those tied to a record and counts them per
                    // record. Each phone-sourced event gets its count, or 0 when it has none; a
                    // cloud error leaves the counts as they were.
                    var byRecord = (await WelroVia.Desktop.Cloud.CloudClient.Current.PhotosAsync(siteId, null))
                        .Where(ph => ph.RecordId != null).GroupBy(ph => ph.RecordId)
                        .ToDictionary(x => x.Key, x => x.Count());
                    foreach (var ev in _state.Project.Livestock.Events.Where(e => e.Source == "phone"))
                        ev.CloudPhotos = byRecord.TryGetValue(ev.Id, out var n) ? n : 0;
                }
                catch (WelroVia.Desktop.Cloud.CloudException) { }
            }

            // The whole list, animal records included, is passed to PhoneSync.Import.
            return (PhoneSync.Import(_data, _production, list), serverTime);
        }

        /// <summary>The QR code of a text as a base64 PNG.</summary>

        internal static string QrPngBase64(string url)
        {
            // Uses error-correction level Q; both QRCoder objects are disposed when the block
            // ends.
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.Q))
            {
                // 12 pixels per QR module.
                var png = new QRCoder.PngByteQRCode(data).GetGraphic(12);
                return Convert.ToBase64String(png);
            }
        }

        /// <summary>The owner's one-page summary of a season, as HTML.</summary>
        private string OwnerHtml(YearReview review, string note)
        {
            var language = UiSettingsService.GetLanguage();
            // The most recent review from an earlier year, or null when there is none, which
            // YearReviews.Flags receives.
            var earlier = _data.Reviews.Where(r => r.Year < review.Year).OrderByDescending(r => r.Year).FirstOrDefault();
            // Open tasks due today or later, ordered by their due text with an ordinal comparison.
            // A due date that does not parse compares as false and is left out.
            var coming = _data.Tasks
                .Where(t => t.Status == "open" && ManagementDates.Parse(t.Due) >= DateTime.Today)
                .OrderBy(t => t.Due, StringComparer.Ordinal);
            // Arabic selects the right-to-left layout, and a null language falls back to "en".
            return OwnerSummary.Html(Season(review.Year), review, YearReviews.Flags(review, earlier), coming,
                note, Tx, language == "ar",
                language ?? "en");
        }

        /// <summary>Writes owner.html into the given folder, with the owner's note on the season.</summary>
        internal void WriteOwner(string folder, YearReview review)
        {
            var note = "A good year for the old grove. We should look at the water in July together.";
            // Overwrites any existing owner.html and writes UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "owner.html"), OwnerHtml(review, note), new System.Text.UTF8Encoding(false));
        }
    }
}
