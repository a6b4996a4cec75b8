/*
 * Files rows and tasks fetched from phones into the studio's management data, mutating its lists
 * in place and returning counts of what changed. Import walks records earliest date first: a
 * deleted row undoes whatever it filed, and a row naming an open task completes that task. Other
 * rows are then upserted by record id into attendance time entries, visits, harvests with
 * piece-rate pay lines, treatments, measurements or observations. ImportTasks, ImportPeople and
 * ImportMoves reconcile the cloud's task board, roster and stock moves, with tasks and people
 * skipped when unchanged since Settings.CloudSyncedAt. The person and product resolvers can add
 * workers or inventory items as a side effect of any of these imports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Reads the rows a phone wrote and files them into the studio's own plans, logbook, harvest
    /// and treatment records.
    /// </summary>
    public static class PhoneSync
    {
        /// <summary>Applies the rows since the cursor, earliest first; returns how much was filed.</summary>
        public static PhoneImportResult Import(ManagementData data, ProjectProductionData production, IEnumerable<PhoneRecord> records)
        {
            PhoneImportResult result = new PhoneImportResult();
            // Records are ordered by the raw Date string, so earliest-first holds only when dates
            // arrive in a sortable text form such as year-month-day; a null sequence files
            // nothing.
            foreach (var rec in (records ?? Enumerable.Empty<PhoneRecord>()).OrderBy(x => x.Date))
                {
                // Only a row with an id is filed. A row struck off on a phone takes with it
                // what it filed here.
                if (string.IsNullOrEmpty(rec.Id)) continue;
                // A deleted row removes every harvest, measurement, observation and visit sharing
                // its id, plus the attendance entry tagged with it, before any date check, so it
                // is undone even when its date is unreadable.
                if (rec.Deleted)
                {
                    // The harvest pay line removed just below is not added to this count.
                    int removed = production.Harvests.RemoveAll(h => h.Id == rec.Id)
                                + data.Measurements.RemoveAll(m => m.Id == rec.Id)
                                + data.Observations.RemoveAll(o => o.Id == rec.Id)
                                + data.Visits.RemoveAll(v => v.Id == rec.Id)
                                + data.Time.RemoveAll(t => t.Note == "attendance:" + rec.Id);
                    // A harvest's piece-rate pay line goes with it.
                    data.Time.RemoveAll(t => t.Note == "harvest:" + rec.Id);
                    // Treatments go through ManagementEngine.DeleteTreatment instead of a plain
                    // RemoveAll, and add one to the count however many matched.
                    if (data.Treatments.Any(t => t.Id == rec.Id))
                    {
                        ManagementEngine.DeleteTreatment(data, rec.Id);
                        removed++;
                    }
                    result.Removed += removed;
                    continue;
                }
                // A row whose date does not parse is skipped silently and counted nowhere.
                DateTime? date = ManagementDates.Parse(rec.Date);
                if (date == null) continue;

                // A row may answer an open task; completing it replaces listing it separately,
                // so the work is dated when it was done, not when the cursor next looked.
                string taskId = rec.Text("task_id");
                if (taskId != null)
                {
                    WorkTask t = data.Tasks.FirstOrDefault(x => x.Id == taskId);
                    if (t != null && t.Status == "open")
                    {
                        // The completer is the linked person from person_id, else the worker
                        // behind the row's author account; hours may be null.
                        ManagementEngine.Complete(data, t, date.Value, (PersonOfList(data, rec.Text("person_id"), rec.Text("person")) ?? PersonOf(data, rec))?.Id, rec.Number("hours"));
                        // Note and people_names are each appended on a new line, or become the
                        // note when it is empty.
                        if (rec.Text("note") != null)
                            t.Note = string.IsNullOrEmpty(t.Note) ? rec.Text("note") : t.Note + "\n" + rec.Text("note");
                        if (rec.Text("people_names") != null)
                            t.Note = string.IsNullOrEmpty(t.Note) ? rec.Text("people_names") : t.Note + "\n" + rec.Text("people_names");
                        result.TasksDone++;
                    }
                    // Any other row type carrying a task_id ends here even when the task was
                    // missing or already done; harvests and treatments still go on to be filed as
                    // their own records.
                    if (rec.Type != "harvest" && rec.Type != "treatment" && rec.Type != "fertilization")
                        continue;
                }

                switch (rec.Type)
                {
                    case "attendance":
                    {
                        // Attendance needs a resolvable worker; without person_id or a usable name
                        // the row is dropped.
                        Worker worker = PersonOfList(data, rec.Text("person_id"), rec.Text("person"));
                        if (worker == null) break;
                        string note = "attendance:" + rec.Id;
                        TimeEntry entry = data.Time.FirstOrDefault(t => t.Note == note);
                        // The entry is keyed by the "attendance:" note tag, so re-importing a row
                        // updates it, and only a new entry is counted.
                        if (entry == null) { entry = new TimeEntry { Note = note }; data.Time.Add(entry); result.Attendance++; }
                        entry.WorkerId = worker.Id;
                        entry.Date = ManagementDates.Of(date.Value);
                        // Missing hours default to a full day: a row with no hours value records
                        // 8.
                        entry.Hours = rec.Number("hours") ?? 8;
                        break;
                    }

                    case "visit":
                    {
                        FarmVisit visit = data.Visits.FirstOrDefault(x => x.Id == rec.Id);
                        // A new visit is added only after its fields are set, and counted only
                        // then.
                        if (visit == null) { visit = new FarmVisit { Id = rec.Id }; }
                        visit.Date = ManagementDates.Of(date.Value);
                        visit.ZoneId = rec.ZoneId;
                        visit.Kind = rec.Text("kind") ?? "other";
                        visit.Name = rec.Text("name"); visit.Company = rec.Text("company");
                        visit.Reason = rec.Text("reason"); visit.Findings = rec.Text("findings");
                        visit.Cost = rec.Number("cost"); visit.NextDate = rec.Text("next_date");
                        visit.OnCloud = true;
                        if (!data.Visits.Contains(visit)) { data.Visits.Add(visit); result.Visits++; }
                        break;
                    }

                    case "harvest":
                    {
                        // Harvests are upserted by record id, and counted on every pass, updates
                        // included.
                        HarvestRecord h = production.Harvests.FirstOrDefault(x => x.Id == rec.Id) ?? new HarvestRecord { Id = rec.Id };
                        double? crates = rec.Number("crates");
                        h.Date = ManagementDates.Of(date.Value); h.ZoneId = rec.ZoneId; h.InstanceId = rec.PlantId;
                        h.Crates = crates;
                        // Weight is the row's kg, else crates times Settings.CrateKg: 3 crates at
                        // 12 kg each give 36 kg; neither value gives 0.
                        h.Quantity = rec.Number("kg") ?? ((crates ?? 0) * data.Settings.CrateKg);
                        h.Unit = "kg"; h.LotNo = rec.Text("lot"); h.Quality = rec.Text("quality");
                        // A row without a note keeps the note already on the harvest.
                        h.Note = rec.Text("note") ?? h.Note;
                        // The worker field is passed as an account id; PersonOf creates no worker
                        // for it unless it equals the row's author account.
                        Worker picker = PersonOfList(data, rec.Text("person_id"), rec.Text("person")) ?? PersonOf(data, rec, rec.Text("worker"));
                        h.WorkerId = picker?.Id;
                        if (!production.Harvests.Contains(h)) production.Harvests.Add(h);
                        // The previous pay line is always dropped first, so re-importing a harvest
                        // leaves at most one line for it.
                        data.Time.RemoveAll(t => t.Note == "harvest:" + h.Id);
                        // Piece pay is written as zero hours with the weight in Kg, and only when
                        // a picker is known and the weight is positive.
                        if (picker != null && h.Quantity > 0)
                            data.Time.Add(new TimeEntry { WorkerId = picker.Id, Date = ManagementDates.Of(date.Value), Hours = 0, Kg = h.Quantity,
                                                          PayMode = "piece", Note = "harvest:" + h.Id });
                        result.Harvests++;
                        break;
                    }

                    case "treatment":
                    case "fertilization":
                    {
                        // May return null when the row names neither a known line nor a product,
                        // or may add a new inventory item.
                        InventoryItem item = ItemOf(data, rec, rec.Type == "fertilization");
                        if (item != null)
                        {
                            // Nutrient percentages only fill blanks; an item's existing values are
                            // never overwritten by a row.
                            item.NPct = item.NPct ?? rec.Number("n_pct");
                            item.PPct = item.PPct ?? rec.Number("p_pct");
                            item.KPct = item.KPct ?? rec.Number("k_pct");
                        }
                        // A fresh Treatment is built on every pass; ManagementEngine.SaveTreatment
                        // receives it with the row's id.
                        Treatment t = new Treatment
                        {
                            Id = rec.Id, Date = ManagementDates.Of(date.Value), Time = rec.Text("time"),
                            Target = rec.Text("target"),
                            OperatorId = (PersonOfList(data, rec.Text("operator_person_id"), rec.Text("operator_person")) ?? PersonOf(data, rec, rec.Text("operator")))?.Id,
                            WindMs = rec.Number("wind_ms"), TempC = rec.Number("temp_c"),
                            Note = rec.Text("note")
                        };
                        if (rec.ZoneId != null) t.ZoneIds.Add(rec.ZoneId);
                        if (rec.PlantId != null) t.PlantIds.Add(rec.PlantId.Value);
                        // The product line is attached only when an item was resolved, with
                        // quantity 0 when the row gives none.
                        if (item != null)
                            t.Products.Add(new TreatmentProduct { ItemId = item.Id, DosePerHa = rec.Number("dose_per_ha"),
                                                                  Quantity = rec.Number("quantity") ?? 0 });
                        ManagementEngine.SaveTreatment(data, t);
                        result.Treatments++;
                        break;
                    }

                    case "measurement":
                    {
                        string kind = rec.Text("kind");
                        // A kind with no defined fields is not filed at all.
                        if (MeasurementKinds.Fields(kind).Count == 0) break;
                        FarmMeasurement measure = data.Measurements.FirstOrDefault(x => x.Id == rec.Id) ?? new FarmMeasurement { Id = rec.Id };
                        measure.Date = ManagementDates.Of(date.Value); measure.Kind = kind;
                        measure.ZoneId = rec.ZoneId; measure.PlantId = rec.PlantId;
                        measure.Text = rec.Text("text"); measure.Note = rec.Text("note");
                        measure.Author = rec.Author;
                        // by_owner is true only for the text "true" in any letter case.
                        measure.ByOwner = string.Equals(rec.Text("by_owner"), "true", StringComparison.OrdinalIgnoreCase);
                        // Only the kind's own fields that carry a number are kept; any other
                        // numbers on the row are dropped.
                        measure.Values = MeasurementKinds.Fields(kind).Where(f => rec.Number(f.Key).HasValue)
                            .ToDictionary(f => f.Key, f => rec.Number(f.Key).Value);
                        measure.OnCloud = true;
                        if (!data.Measurements.Contains(measure)) data.Measurements.Add(measure);
                        result.Measurements++;
                        break;
                    }

                    case "issue":
                    case "observation":
                    case "note":
                    {
                        Observation o = data.Observations.FirstOrDefault(x => x.Id == rec.Id) ?? new Observation { Id = rec.Id };
                        o.Date = ManagementDates.Of(date.Value); o.ZoneId = rec.ZoneId;
                        o.PlantIds = rec.PlantId != null ? new List<int> { rec.PlantId.Value } : new List<int>();
                        string kind = rec.Text("kind");
                        // A recognised kind wins over the row type: kind "disease" gives
                        // "disease"; an "issue" row with any other kind gives "issue"; everything
                        // else becomes "note".
                        o.Kind = kind == "disease" ? "disease" : kind == "pest_count" ? "pest_count"
                               : kind == "phenology" ? "phenology" : rec.Type == "issue" ? "issue" : "note";
                        // When text and note are both missing, the text is empty or just the
                        // author suffix.
                        o.Text = (rec.Text("text") ?? rec.Text("note")) + (rec.Author != null ? " (" + rec.Author + ")" : string.Empty);
                        o.Value = rec.Number("value");
                        // Only "true" or "True" opens an observation; an issue with no open field
                        // defaults to open, and "TRUE" counts as closed.
                        o.Open = rec.Text("open") == "true" || rec.Text("open") == "True"
                                 || (rec.Type == "issue" && rec.Text("open") == null);
                        if (!data.Observations.Contains(o)) data.Observations.Add(o);
                        result.Observations++;
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// A measurement's readings, ready for the cloud column it belongs in.
        /// </summary>
        public static Dictionary<string, object> MeasurementData(FarmMeasurement m)
        {
            // Kind is written first, so a reading keyed "kind" would replace it; blank text and
            // note are left out.
            var data = new Dictionary<string, object> { ["kind"] = m.Kind };
            foreach (var f in m.Values ?? new Dictionary<string, double>()) data[f.Key] = f.Value;
            if (!string.IsNullOrWhiteSpace(m.Text)) data["text"] = m.Text;
            if (!string.IsNullOrWhiteSpace(m.Note)) data["note"] = m.Note;
            return data;
        }

        /// <summary>
        /// Files the phones' task board into the studio's tasks. Only rows changed since the last
        /// cursor are read.
        /// </summary>
        public static PhoneTaskResult ImportTasks(ManagementData data, IEnumerable<PhoneTask> cloudTasks)
        {
            PhoneTaskResult result = new PhoneTaskResult();
            // A null cursor means no earlier pass, so every cloud task counts as changed.
            string since = data.Settings.CloudSyncedAt;
            // Timestamps are compared ordinally as strings; a task with no UpdatedAt is never
            // newer than a set cursor.
            bool Changed(PhoneTask d) => since == null || string.CompareOrdinal(d.UpdatedAt ?? string.Empty, since) > 0;
            foreach (PhoneTask t in cloudTasks ?? Enumerable.Empty<PhoneTask>())
            {
                if (string.IsNullOrEmpty(t.Id)) continue;
                WorkTask local = data.Tasks.FirstOrDefault(x => x.Id == t.Id);
                if (local == null)
                {
                    // Removed here in an earlier pass: keep it removed rather than handing it
                    // back while it waits to be struck off above.
                    if (t.Deleted || data.Settings.CloudTaskIds.Contains(t.Id))
                    {
                        // An id remembered in CloudTaskIds but gone locally and still live in the
                        // cloud is returned for deletion there instead of being re-added.
                        if (!t.Deleted && data.Settings.CloudTaskIds.Contains(t.Id)) result.DeleteOnCloud.Add(t);
                        continue;
                    }
                    if (!Changed(t)) continue;
                    // A task done and struck off already carries no date in the cloud: it is older work
                    // fetched to record, and there is nothing in it to file here.
                    if (t.Status == "done" && ManagementDates.Parse(t.DueDate) == null) continue;
                    // New tasks are marked with Source "phone" and filled entirely by Apply.
                    local = new WorkTask { Id = t.Id, Source = "phone" };
                    data.Tasks.Add(local);
                    Apply(data, local, t);
                    result.Added++;
                    continue;
                }
                // Existing tasks are left alone unless the cloud row changed after the cursor.
                if (!Changed(t)) continue;
                if (t.Deleted)
                {
                    // Struck off on the phone while still open here: it goes here too.
                    if (local.Status == "open") { data.Tasks.Remove(local); result.Removed++; }
                    continue;
                }
                if (t.Status != "open") continue;       // answered on the phone: filed from the records above.
                // A task done here but open and changed on the phone is reopened with its
                // completion cleared, counted as Reopened rather than Changed.
                if (local.Status == "done") { local.Status = "open"; local.DoneOn = null; local.DoneBy = null; result.Reopened++; }
                else if (!Same(data, local, t)) result.Changed++;
                Apply(data, local, t);
            }
            return result;
        }

        /// <summary>
        /// Maps a cloud task type back to a local category; unknown types become "other".
        /// </summary>
        static string CategoryOf(string type) => type switch
        {
            "treatment" => "spraying",
            "fertilization" => "fertiliser",
            "pruning" => "pruning",
            "harvest" => "harvest",
            "irrigation" => "irrigation",
            "planting" => "planting",
            "inspection" => "inspection",
            "animal" => "animals",
            _ => "other",
        };

        /// <summary>
        /// The cloud user of the first assigned worker that has one, else null.
        /// </summary>
        static string CloudWorkerOf(ManagementData data, WorkTask task)
            => task.WorkerIds.Select(id => data.WorkerById(id)?.CloudUserId).FirstOrDefault(id => id != null);

        /// <summary>
        /// Only the first local zone is compared, and a null note equals an empty one; assignment
        /// is compared by PersonId when the cloud gives one, otherwise by assignee user id.
        /// </summary>
        static bool Same(ManagementData data, WorkTask local, PhoneTask t)
            => local.Title == t.Title && local.Due == t.DueDate && local.ZoneIds.FirstOrDefault() == t.ZoneId
               && CloudTaskType(local.Category) == t.Type && (local.Note ?? string.Empty) == (t.Note ?? string.Empty)
               && (string.IsNullOrEmpty(t.PersonId)
                   ? CloudWorkerOf(data, local) == t.AssigneeId
                   : local.WorkerIds.Any(id => data.WorkerById(id)?.CloudPersonId == t.PersonId));

        static void Apply(ManagementData data, WorkTask local, PhoneTask t)
        {
            local.Title = t.Title; local.Due = t.DueDate;
            // The category is kept when it already maps to the cloud type, so a local "leaching"
            // task survives an "irrigation" type instead of becoming "irrigation".
            if (CloudTaskType(local.Category) != t.Type) local.Category = CategoryOf(t.Type);
            // Zones are always replaced, but plant ids only when the cloud sends a list.
            local.ZoneIds = t.ZoneId == null ? new List<string>() : new List<string> { t.ZoneId };
            if (t.PlantIds != null) local.PlantIds = t.PlantIds.ToList();
            local.Note = t.Note;
            if (!string.IsNullOrEmpty(t.PersonId))
            {
                Worker link = PersonOfList(data, t.PersonId, t.Person);
                // When no worker can be resolved, the existing assignment is left as it was.
                if (link != null) local.WorkerIds = new List<string> { link.Id };
            }
            else if (t.AssigneeId == null)
            {
                // Only a cloud-linked assignment is cleared; workers with no cloud user id stay
                // assigned.
                if (CloudWorkerOf(data, local) != null) local.WorkerIds.Clear(); // reassigned to nobody
            }
            else if (CloudWorkerOf(data, local) != t.AssigneeId)
            {
                Worker link = PersonOf(data, new PhoneRecord { AuthorId = t.AssigneeId, Author = t.Assignee });
                local.WorkerIds = link == null ? new List<string>() : new List<string> { link.Id };
            }
        }

        /// <summary>Stock fetched from a phone, filed once: the row carries the item's own id.</summary>
        public static int ImportMoves(ManagementData data, IEnumerable<PhoneMove> moves)
        {
            int filed = 0;
            // Moves are filed once per movement id; a move for an item known by neither local nor
            // cloud id is skipped and not counted.
            foreach (PhoneMove m in moves ?? Enumerable.Empty<PhoneMove>())
            {
                InventoryItem item = data.Inventory.FirstOrDefault(i => i.Id == m.ItemId || i.CloudId == m.ItemId);
                if (item == null || data.Movements.Any(x => x.Id == m.Id)) continue;
                data.Movements.Add(new StockMovement { Id = m.Id, ItemId = item.Id, Date = m.Date, Quantity = m.Delta,
                    Reason = m.Delta > 0 ? "purchase" : "adjustment",
                    Note = m.Author != null ? "From a phone: " + m.Author : "From a phone" });
                filed++;
            }
            return filed;
        }

        // The linked person when the cloud supplies one, else an unlinked worker with that name, else a new one.
        static Worker PersonOfList(ManagementData data, string personId, string name)
        {
            // Without a cloud id no worker is matched or created.
            if (string.IsNullOrEmpty(personId)) return null;
            // Match order is cloud or local id, then the same trimmed name in any case among
            // workers not yet linked.
            Worker hit = data.Workers.FirstOrDefault(x => x.CloudPersonId == personId || x.Id == personId)
                      ?? data.Workers.FirstOrDefault(x => x.CloudPersonId == null
                                                      && string.Equals(x.Name?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit == null)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;
                hit = new Worker { Name = name.Trim() };
                data.Workers.Add(hit);
            }
            // The worker is linked to the given id whichever way it was found.
            hit.CloudPersonId = personId;
            return hit;
        }

        /// <summary>
        /// The roster the phones live from. Counted only when a worker had to be created — matching
        /// by the cloud's id first means a renamed person is never filed a second time.
        /// </summary>
        public static int ImportPeople(ManagementData data, IEnumerable<PhonePerson> people)
        {
            int added = 0;
            string since = data.Settings.CloudSyncedAt;
            foreach (PhonePerson p in people ?? Enumerable.Empty<PhonePerson>())
            {
                if (string.IsNullOrEmpty(p.Id)) continue;
                // A rise in the worker count shows PersonOfList created someone, which is the only
                // case counted.
                int before = data.Workers.Count;
                Worker worker = PersonOfList(data, p.Id, p.Name);
                if (worker == null) continue;
                // New workers always take the cloud's fields; existing ones only when changed
                // after the cursor.
                if (data.Workers.Count > before) { added++; }
                else if (since != null && string.CompareOrdinal(p.UpdatedAt ?? string.Empty, since) <= 0)
                    continue;                       // unchanged since the last pass: nothing to file
                worker.Name = p.Name;
                worker.Team = p.Team;
                worker.Active = p.Active;
                // A missing user id leaves an existing account link in place.
                if (p.UserId != null) worker.CloudUserId = p.UserId;
            }
            return added;
        }

        // The roster worker for a phone account; an account with no name on it keeps no identity
        // here, so two of them are never filed as one person.
        static Worker PersonOf(ManagementData data, PhoneRecord rec, string accountId = null)
        {
            // An explicit account id wins over the row's author account.
            string account = accountId ?? rec.AuthorId;
            Worker hit = account != null ? data.Workers.FirstOrDefault(x => x.CloudUserId == account) : null;
            if (hit != null) return hit;
            // A worker is matched by name or created only for the row's own author account with a
            // non-blank name, and then linked to that account.
            if (account != null && account == rec.AuthorId && !string.IsNullOrWhiteSpace(rec.Author))
            {
                hit = data.Workers.FirstOrDefault(x => string.IsNullOrEmpty(x.CloudUserId)
                                                   && string.Equals(x.Name?.Trim(), rec.Author.Trim(), StringComparison.OrdinalIgnoreCase));
                if (hit == null) { hit = new Worker { Name = rec.Author.Trim() }; data.Workers.Add(hit); }
                hit.CloudUserId = account;
                return hit;
            }
            // Only an account's own name identifies someone: the operator a row names is a free-text
            // label, and two people may share one, so it is never matched onto a worker here.
            return null;
        }

        /// <summary>
        /// The book line a phone reported against, matched on its own id; the product name is only
        /// a fallback for a row whose id names no line here, and an unknown product is added.
        /// </summary>
        static InventoryItem ItemOf(ManagementData data, PhoneRecord rec, bool fertiliser)
        {
            string id = rec.Text("inventory_id");
            // The row's inventory_id may be a local id or a cloud id.
            InventoryItem hit = id != null ? data.Inventory.FirstOrDefault(i => i.Id == id || i.CloudId == id) : null;
            string name = rec.Text("product");
            if (hit == null && name != null)
                hit = data.Inventory.FirstOrDefault(i => string.Equals(i.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hit == null && name != null)
            {
                // A new item takes the row's inventory_id as CloudId, which may be null, and is
                // always measured in kg.
                hit = new InventoryItem { Name = name.Trim(), Category = fertiliser ? "fertiliser" : "plant_protection",
                                          Unit = "kg", Note = "Added from a phone record", CloudId = id };
                data.Inventory.Add(hit);
            }
            return hit;
        }

        // The cloud's category vocabulary is shared with the admin screens it already had.
        public static string CloudCategory(string category) => category switch
        {
            "plant_protection" => "pesticide",
            "fertiliser" => "fertilizer",
            "fuel" => "fuel",
            "irrigation_part" => "irrigation",
            "tool" => "tool",
            "machine" => "equipment",
            "animal_feed" => "feed",
            "vet_medicine" => "medicine",
            _ => "other",
        };

        /// <summary>
        /// Maps a local category to the cloud's task type; both "leaching" and "irrigation" become
        /// "irrigation", and unknown categories become "other".
        /// </summary>
        public static string CloudTaskType(string category) => category switch
        {
            "spraying" => "treatment",
            "fertiliser" => "fertilization",
            "pruning" => "pruning",
            "harvest" => "harvest",
            "leaching" or "irrigation" => "irrigation",
            "planting" => "planting",
            "inspection" => "inspection",
            "animals" => "animal",
            _ => "other",
        };
    }
}
