using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Farm management logic that does not touch Revit.
    /// </summary>
    public static class ManagementEngine
    {
        /// <summary>
        /// Puts the visits that cost something in the budget as expenses. The visit expenses
        /// already there are removed first, so a second sync does not add a second line.
        /// </summary>
        public static void VisitCostsToBudget(ManagementData data, ProjectBudgetData budget)
        {
            if (budget == null) return;
            // Every expense whose id starts with "visit:" is dropped, including ones not made
            // here. A visit whose cost was cleared is therefore not added back.
            budget.Expenses.RemoveAll(e => (e.Id ?? string.Empty).StartsWith("visit:", StringComparison.Ordinal));
            // A null or zero cost is not an expense.
            foreach (var v in data.Visits.Where(v => (v.Cost ?? 0) > 0))
                budget.Expenses.Add(new Expense
                {
                    Id = "visit:" + v.Id, Date = v.Date, Category = "External visits",
                    Amount = v.Cost.Value, Note = string.Join(" - ", new[] { VisitKinds.Label(v.Kind), v.Name, v.Company, v.Reason }.Where(x => !string.IsNullOrWhiteSpace(x))),
                });
        }

        /// <summary>The quantity of an item in the store, from its movements.</summary>
        public static double StockOf(ManagementData data, string itemId)
            => data.Movements.Where(m => m.ItemId == itemId).Sum(m => m.Quantity);

        /// <summary>
        /// Batches still in the store. Material is bought in lots and it expires, so "how much
        /// do we have" is not the same question as "which of it goes first".
        /// </summary>
        public static List<StockLot> LotsOf(ManagementData data, string itemId)
            => data.Movements.Where(m => m.ItemId == itemId)
                .GroupBy(m => m.LotNo ?? string.Empty)
                .Select(g => new StockLot
                {
                    LotNo = g.Key.Length == 0 ? null : g.Key,
                    Quantity = g.Sum(m => m.Quantity),
                    Expiry = g.Select(m => ManagementDates.Parse(m.Expiry)).FirstOrDefault(e => e.HasValue),
                    UnitCost = g.Where(m => m.Quantity > 0).Select(m => m.UnitCost).FirstOrDefault(c => c.HasValue),
                })
                .Where(l => l.Quantity > 1e-9)
                .OrderBy(l => l.Expiry ?? DateTime.MaxValue)
                .ThenBy(l => l.LotNo ?? string.Empty)
                .ToList();

        /// <summary>What the stock is worth, by the cost each lot was bought at.</summary>
        public static double StockValue(ManagementData data, string itemId)
            => LotsOf(data, itemId).Sum(l => l.Quantity * (l.UnitCost ?? 0));

        /// <summary>
        /// Takes product out of the store, lot by lot. A labelled lot is taken before the
        /// others, because a treatment is recorded against the lot it was mixed from, and the
        /// rest first oldest-expiring.
        /// </summary>
        public static List<StockMovement> TakeFromStock(ManagementData data, string itemId,
            double quantity, string date, string reason, string refId, string lotNo = null)
        {
            var used = new List<StockMovement>();
            // Zero or negative asks record nothing and return an empty list.
            if (quantity <= 0) return used;

            var remaining = quantity;
            var lots = LotsOf(data, itemId);
            if (lotNo != null)
                lots = lots.Where(l => l.LotNo == lotNo).Concat(lots.Where(l => l.LotNo != lotNo)).ToList();

            foreach (var lot in lots)
            {
                if (remaining <= 1e-9) break;
                var take = Math.Min(remaining, lot.Quantity);
                used.Add(new StockMovement
                {
                    ItemId = itemId, Date = date, Quantity = -take, Reason = reason,
                    RefId = refId, LotNo = lot.LotNo,
                });
                remaining -= take;
            }

            // Nothing batched against it: still record the use, so the stock is thin rather
            // than untouched.
            if (remaining > 1e-9)
                used.Add(new StockMovement
                {
                    ItemId = itemId, Date = date, Quantity = -remaining, Reason = reason, RefId = refId, LotNo = lotNo,
                });

            // The movements are added only after the loop, so the lot list computed at the start
            // is not changed while it is read.
            data.Movements.AddRange(used);
            return used;
        }

        /// <summary>
        /// Saves a treatment and takes what it used out of the store.
        /// </summary>
        /// <remarks>
        /// Taking the material out at the same time as recording the use is the whole point of
        /// the module: a spray that does not deplete the store is the weak spot of every farm
        /// app. The movements are written against the treatment id, so editing or deleting the
        /// record puts the material back.
        /// </remarks>
        public static void SaveTreatment(ManagementData data, Treatment t)
        {
            data.Treatments.RemoveAll(x => x.Id == t.Id);
            data.Treatments.Add(t);
            // Old withdrawals must go before the new ones are taken, or LotsOf would still count
            // them and pick the wrong lots. Only movements with reason "treatment" and this
            // treatment's id are removed.
            data.Movements.RemoveAll(m => m.RefId == t.Id && m.Reason == "treatment");

            foreach (var p in t.Products.Where(p => p.ItemId != null && p.Quantity > 0))
                TakeFromStock(data, p.ItemId, p.Quantity, t.Date, "treatment", t.Id, p.LotNo);
        }

        public static void DeleteTreatment(ManagementData data, string id)
        {
            data.Treatments.RemoveAll(x => x.Id == id);
            data.Movements.RemoveAll(m => m.RefId == id && m.Reason == "treatment");
        }

        /// <summary>The area covered, in hectares: the record's own, else the zones'.</summary>
        public static double? AreaOf(Treatment t, ManagementSite site)
        {
            // A positive area on the record wins over the zones. Zones without an area are
            // skipped, and null means none was known. Example: zones of 1.2 ha and 0.8 ha give
            // 2.0.
            if (t.AreaHa > 0) return t.AreaHa;
            var areas = t.ZoneIds.Select(z => site.ZoneAreaHa(z)).Where(a => a.HasValue).ToList();
            return areas.Count > 0 ? areas.Sum(a => a.Value) : (double?)null;
        }

        /// <summary>
        /// The earliest a crop treated this way may be harvested: the last application's date
        /// plus the longest pre-harvest interval among its products, because the crop carries
        /// the worst of what was put on it.
        /// </summary>
        public static DateTime? EarliestHarvest(ManagementData data, Treatment t)
        {
            var date = ManagementDates.Parse(t.Date);
            if (date == null) return null;
            var days = t.Products.Select(p => data.Item(p.ItemId)?.PhiDays)
                .Where(d => d != null).Select(d => d.Value).DefaultIfEmpty(-1).Max();
            return days >= 0 ? date.Value.AddDays(days) : (DateTime?)null;
        }

        /// <summary>
        /// When people may go back into the treated plants: the longest re-entry interval
        /// among the products, counted from the time of the application, or from 08:00 when
        /// no time was given.
        /// </summary>
        public static DateTime? ReentryUntil(ManagementData data, Treatment t)
        {
            var date = ManagementDates.Parse(t.Date);
            if (date == null) return null;
            var hours = t.Products.Select(p => data.Item(p.ItemId)?.ReentryHours)
                .Where(h => h != null).Select(h => h.Value).DefaultIfEmpty(-1).Max();
            if (hours < 0) return null;
            var start = date.Value;
            // Example: a time of "14:30" and 24 hours ends at 14:30 the next day. With no time,
            // the same product ends at 08:00 the next day.
            if (TimeSpan.TryParse(t.Time ?? string.Empty, CultureInfo.InvariantCulture, out var tm)) start = start.Add(tm);
            else start = start.AddHours(8);   // the start of the working day, if the time was not given
            return start.AddHours(hours);
        }

        /// <summary>The trees a treatment reached: its own plus every tree in a treated zone.</summary>
        public static HashSet<int> PlantsReached(Treatment t, ManagementSite site)
        {
            var ids = new HashSet<int>(t.PlantIds);
            foreach (var z in t.ZoneIds)
                foreach (var id in site.PlantsOfZone(z))
                    ids.Add(id);
            return ids;
        }

        /// <summary>
        /// The things that make a treatment unlawful or unwise.
        /// </summary>
        /// <remarks>
        /// Wind and temperature above a limit are warnings, not blockers: a grower may know the
        /// local spot is sheltered, but the record should show the judgement rather than the
        /// absence of one. PHI and re-entry are carried because the fruit is harvested and
        /// people work here.
        /// </remarks>
        public static List<ManagementWarning> Check(ManagementData data, Treatment t,
            ManagementSite site, IEnumerable<HarvestRecord> harvests = null)
        {
            var w = new List<ManagementWarning>();
            // Severity 3 marks what should stop the record, and 2 marks a judgement to record.
            // Today uses the same scale, with 1 for notices.
            void add(int s, string text) => w.Add(new ManagementWarning { Severity = s, Text = text });
            var date = ManagementDates.Parse(t.Date);
            if (date == null) add(3, "The treatment has no date.");

            if (t.Products.Count == 0) add(3, "No product.");

            // A null area fails "> 0", so only a positive area counts as saying where the
            // treatment went.
            if (t.ZoneIds.Count == 0 && t.PlantIds.Count == 0 && !(t.AreaHa > 0))
                add(2, "No zone, tree or area: the record will not say where it was applied.");

            var area = AreaOf(t, site);
            var reached = PlantsReached(t, site);
            // One organic standard among the farm's audits is enough to apply the organic rules.
            var organic = data.Settings.Audits.Any(AuditStandards.IsOrganic);

            foreach (var p in t.Products)
            {
                var item = data.Item(p.ItemId);
                if (item == null) { add(3, "A product is not in the inventory."); continue; }

                // An empty crop list means the label sets no restriction. With no tree reached
                // there is nothing to compare, so no warning either.
                if (item.AllowedCrops.Count > 0 && reached.Count > 0)
                {
                    var crops = reached.Select(site.SpeciesOfPlant)
                        .Where(sp => !Allowed(item, sp))
                        .Select(sp => (sp.Item3 ?? sp.Item2 ?? sp.Item1))
                        .Distinct().ToList();
                    if (crops.Count > 0)
                        add(3, $"{item.Name} is not allowed on {string.Join(", ", crops)} (label crops: {string.Join(", ", item.AllowedCrops)}).");
                }

                // Per hectare, from what was taken and the area, if the dose was not stated.
                var perHa = p.DosePerHa ?? (area > 0 ? p.Quantity / area.Value : (double?)null);
                // The 1.0001 factor lets a dose computed from quantity and area pass when rounding
                // puts it a hair over. Example: against a maximum of 2.0, only doses above 2.0002
                // are flagged.
                if (item.MaxDosePerHa != null && perHa != null && perHa.Value > item.MaxDosePerHa.Value * 1.0001)
                    add(3, $"{item.Name}: {perHa.Value:0.##} {item.Unit}/ha is above the label maximum of {item.MaxDosePerHa.Value:0.##} {item.Unit}/ha.");

                if (item.MaxApplicationsPerSeason != null && date != null)
                {
                    // The season is the calendar year of the treatment date. The record itself is
                    // excluded so re-checking a saved treatment does not count it twice. Records
                    // with no zone and no tree count against every place.
                    var already = data.Treatments.Count(x => x.Id != t.Id
                        && ManagementDates.Parse(x.Date)?.Year == date.Value.Year
                        && x.Products.Any(q => q.ItemId == item.Id)
                        && (x.ZoneIds.Intersect(t.ZoneIds).Any() || x.PlantIds.Intersect(t.PlantIds).Any() || (x.ZoneIds.Count == 0 && x.PlantIds.Count == 0)));
                    if (already + 1 > item.MaxApplicationsPerSeason.Value)
                        add(3, $"{item.Name}: application {already + 1} this season, the label allows {item.MaxApplicationsPerSeason.Value}.");
                }

                // An expired lot, from the lots bought and the movements since.
                if (date != null)
                {
                    var lots = LotsOf(data, item.Id);
                    // With no lot named, the first lot is the earliest-expiring one, the same one
                    // TakeFromStock would draw from first. A lot expiring on the treatment day
                    // itself passes.
                    var lot = p.LotNo != null ? lots.FirstOrDefault(l => l.LotNo == p.LotNo) : lots.FirstOrDefault();
                    if (lot != null && lot.Expiry != null && lot.Expiry.Value < date.Value)
                        add(3, $"{item.Name}: lot {lot.LotNo ?? "-"} expired on {ManagementDates.Of(lot.Expiry.Value)}.");
                }

                if (organic && item.Category == "plant_protection")
                {
                    // Not allowed is a blocker; not recorded is only a warning. Only plant
                    // protection and fertiliser are checked this way.
                    if (item.OrganicAllowed == false) add(3, $"{item.Name} is not allowed in organic farming.");
                    else if (item.OrganicAllowed == null) add(2, $"{item.Name}: allowed in organic farming? Not recorded.");
                }
                if (organic && item.Category == "fertiliser")
                {
                    if (item.OrganicAllowed == false) add(3, $"{item.Name} is not allowed in organic farming.");
                    else if (item.OrganicAllowed == null) add(2, $"{item.Name}: allowed in organic farming? Not recorded.");
                }

                if (item.Category == "plant_protection" && item.PhiDays == null)
                    add(2, $"{item.Name}: no pre-harvest interval recorded.");
            }

            // With wind or temperature not recorded, the lifted comparison is false and no warning
            // is given.
            if (t.WindMs > data.Settings.SprayMaxWindMs)
                add(2, $"Wind {t.WindMs:0.#} m/s: above {data.Settings.SprayMaxWindMs:0.#} m/s, spray drifts.");
            if (t.TempC > data.Settings.SprayMaxTempC)
                add(2, $"{t.TempC:0} °C: above {data.Settings.SprayMaxTempC:0} °C, spray evaporates and may burn leaves.");

            var phi = EarliestHarvest(data, t);
            if (phi != null && date != null && harvests != null)
                foreach (var h in harvests)
                {
                    var hd = ManagementDates.Parse(h.Date);
                    if (hd == null) continue;
                    // A harvest from the treatment day up to the day before the earliest date is
                    // flagged; one on the earliest day itself is not. Harvests with neither a zone
                    // nor a tree never match.
                    if (hd.Value < date.Value || hd.Value >= phi.Value) continue;
                    var inZone = h.ZoneId != null && t.ZoneIds.Contains(h.ZoneId);
                    var inPlant = h.InstanceId != null && reached.Contains(h.InstanceId.Value);
                    if (inZone || inPlant)
                        add(3, $"A harvest on {h.Date} falls inside the pre-harvest interval (earliest {ManagementDates.Of(phi.Value)}).");
                }

            return w;
        }

        /// <summary>
        /// The species is allowed if any label crop matches its common, latin or scientific name.
        /// </summary>
        private static bool Allowed(InventoryItem item, (string Common, string Latin, string Scientific) sp)
            => item.AllowedCrops.Any(c => Like(c, sp.Common) || Like(c, sp.Latin) || Like(c, sp.Scientific));

        /// <summary>
        /// A matches B when they are equal ignoring case and surrounding spaces, or when B starts
        /// with A and a space. So "Olea" matches "Olea europaea" but not "Oleaster".
        /// </summary>
        internal static bool Like(string a, string b)
            => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
               && (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)
                   || b.StartsWith(a.Trim() + " ", StringComparison.OrdinalIgnoreCase));

        /// <summary>The day's weather, for the spraying and frost warnings of the day.</summary>
        public sealed class TodayWeather
        {
            public double? WindMs { get; set; }
            public double? TempMaxC { get; set; }
            public double? TempMinC { get; set; }
            public double? RainMm { get; set; }
        }

        /// <summary>
        /// The earliest a zone or a tree may be harvested: the latest of the pre-harvest
        /// intervals of the treatments that reached it.
        /// </summary>
        public static DateTime? HarvestAllowedFrom(ManagementData data, ManagementSite site, string zoneId = null, int? plantId = null)
        {
            DateTime? latest = null;
            foreach (var t in data.Treatments)
            {
                // Treatments with no zone and no tree never restrict a harvest here.
                var here = (zoneId != null && t.ZoneIds.Contains(zoneId))
                    || (plantId != null && (t.PlantIds.Contains(plantId.Value) || t.ZoneIds.Contains(site.ZoneOfPlant(plantId.Value) ?? "\0")))
                    || (zoneId != null && t.PlantIds.Any(p => site.ZoneOfPlant(p) == zoneId));
                if (!here) continue;
                var earliest = EarliestHarvest(data, t);
                if (earliest != null && (latest == null || earliest > latest)) latest = earliest;
            }
            return latest;
        }

        /// <summary>What one person is owed for a period, day by day.</summary>
        /// <remarks>
        /// The rates are read as they are now, so changing them changes past pay. The
        /// farm's rates are the default when the person has none of their own.
        /// </remarks>
        public static List<PayLine> Pay(ManagementData data, string workerId, DateTime from, DateTime to)
        {
            var settings = data.Settings;
            var worker = data.WorkerById(workerId);
            var day = worker?.DailyWage ?? settings.DailyWage;
            var unit = worker?.PieceRate ?? settings.PieceRate;
            var lines = new List<PayLine>();
            foreach (var g in data.Time
                .Where(e => e.WorkerId == workerId)
                .GroupBy(e => e.Date).OrderBy(g => g.Key))
            {
                var d = ManagementDates.Parse(g.Key);
                // Days whose date does not parse, or falls outside the period, are left out. Both
                // ends of the period are included.
                if (d == null || d.Value < from.Date || d.Value > to.Date) continue;

                // When the worker has no pay mode of their own and the day has kilograms or
                // crates, the attendance entries of that day are not paid again.
                var onPresence = worker?.PayMode == null
                    && g.Any(e => (e.Kg ?? 0) > 0 || (e.Crates ?? 0) > 0);

                var line = new PayLine { Date = g.Key };
                foreach (var e in g)
                {
                    // Hours are summed before the attendance skip, so skipped entries still show
                    // their hours.
                    line.Hours += e.Hours;
                    if (onPresence && (e.Note ?? string.Empty).StartsWith("attendance:", StringComparison.Ordinal)) continue;
                    // Order: the entry's mode, then the worker's, then piece when kilograms or
                    // crates were kept. A null Kg or Crates fails "> 0".
                    var mode = e.PayMode ?? worker?.PayMode ?? ((e.Kg > 0 || e.Crates > 0) ? "piece" : "daily");
                    if (mode == "piece")
                    {
                        var kg = (e.Kg ?? 0) + (e.Crates ?? 0) * settings.CrateKg;
                        line.Kg += kg;
                        // Example: 2 crates at 20 kg plus 10 kg loose is 50 kg. Paid by the crate,
                        // that is 2.5 crates times the rate. The Math.Max keeps a zero crate
                        // weight from dividing by zero.
                        var units = settings.PieceUnit == "crate" ? kg / Math.Max(1e-9, settings.CrateKg) : kg;
                        line.PieceAmount += units * unit;
                    }
                    else
                    {
                        // Proportional to the hours kept, up to the day.
                        line.DailyAmount += day * Math.Min(1, e.Hours / 8.0);
                    }
                }
                // The minimum guaranteed a day, where pay is by the unit: the difference is
                // topped up.
                if (line.PieceAmount > 0 && settings.MinimumDailyWage > 0
                    && line.PieceAmount + line.DailyAmount < settings.MinimumDailyWage)
                    line.TopUp = settings.MinimumDailyWage - line.PieceAmount - line.DailyAmount;
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>Oil yield of a mill batch, as a percentage of the olives.</summary>
        public static double? OilYieldPercent(MillDelivery m)
        {
            // Kilograms win over litres. Litres are turned into kilograms at 0.916 kg per litre,
            // so 100 L is 91.6 kg. From 500 kg of olives that gives 18.32%.
            var oil = m.OilKg ?? (m.OilLitres != null ? m.OilLitres.Value * 0.916 : (double?)null);
            return oil != null && m.OliveKg > 0 ? oil.Value / m.OliveKg * 100 : (double?)null;
        }

        /// <summary>
        /// The commercial grade the acidity alone decides (IOC): the rest - peroxides, K232,
        /// the sensory panel - is quoted in the certificate and is not derived here.
        /// </summary>
        public static string IocGrade(double? acidity)
        {
            if (acidity == null) return null;
            // Each bound is inclusive: exactly 0.8 is still extra virgin.
            if (acidity.Value <= 0.8) return "Extra virgin";
            if (acidity.Value <= 2.0) return "Virgin";
            if (acidity.Value <= 3.3) return "Ordinary virgin";
            return "Lampante";
        }

        /// <summary>
        /// Marks a task done and, with a repeat, puts the next one on the books.
        /// </summary>
        public static WorkTask Complete(ManagementData data, WorkTask task, DateTime on,
            string by = null, double? hours = null)
        {
            task.Status = "done";
            task.DoneOn = ManagementDates.Of(on);
            task.DoneBy = by;
            if (hours != null) task.Hours = hours;

            // Returns null when the task does not repeat. The next due date counts from the
            // completion day, not from the old due date.
            if (!(task.RepeatDays > 0)) return null;
            var next = new WorkTask
            {
                Title = task.Title, Category = task.Category,
                Due = ManagementDates.Of(on.AddDays(task.RepeatDays.Value)),
                RepeatDays = task.RepeatDays,
                WorkerIds = new List<string>(task.WorkerIds),
                ZoneIds = new List<string>(task.ZoneIds),
                PlantIds = new List<int>(task.PlantIds),
                Source = task.Source, Note = task.Note,
            };
            data.Tasks.Add(next);
            return next;
        }

        /// <summary>
        /// Puts the year's plan on the books: what the calendar's "pruning season",
        /// "first summer spray" and the rest say is due now, made a task, once, with an id
        /// that remembers the analysis - so asking again does not make a second copy, and
        /// something that has already been said, done or struck out is not put back.
        /// </summary>
        public static List<WorkTask> AddPlanned(ManagementData data, System.Collections.Generic.IEnumerable<PlannedOperation> planned, int year,
            System.Collections.Generic.ICollection<string> dismissedKeys = null)
        {
            var added = new List<WorkTask>();
            foreach (var op in planned ?? Enumerable.Empty<PlannedOperation>())
            {
                // Operations without a key or with a month outside 1 to 12 are skipped.
                if (string.IsNullOrEmpty(op.Key) || op.Month < 1 || op.Month > 12) continue;
                // The year in the key gives one task per operation per year. The dismissed keys
                // must carry the same year suffix to match.
                var key = op.Key + "@" + year.ToString(CultureInfo.InvariantCulture);
                if (data.Tasks.Any(t => t.SourceKey == key)) continue;
                if (dismissedKeys != null && dismissedKeys.Contains(key)) continue;
                // The day is clamped into the month: day 31 in February becomes 28 or 29, and 0
                // becomes 1.
                var day = Math.Max(1, Math.Min(DateTime.DaysInMonth(year, op.Month), op.Day));
                var task = new WorkTask
                {
                    Title = op.Title, Category = op.Category ?? "other",
                    Due = ManagementDates.Of(new DateTime(year, op.Month, day)),
                    ZoneIds = new List<string>(op.ZoneIds),
                    PlantIds = new List<int>(op.PlantIds),
                    Source = op.Source ?? "analysis", SourceKey = key,
                    Hours = op.Hours, Note = op.Note,
                };
                data.Tasks.Add(task);
                added.Add(task);
            }
            return added;
        }

        /// <summary>
        /// What the day has on it: tasks due or late, treated plants not to be entered or not
        /// to be harvested yet, stock that is low or expiring, machines due a service, open
        /// issues and, when given, the weather.
        /// </summary>
        public static List<TodayItem> Today(ManagementData data, ManagementSite site,
            DateTime now, TodayWeather weather = null)
        {
            var today = now.Date;
            var items = new List<TodayItem>();
            var settings = data.Settings;

            foreach (var t in data.Tasks.Where(t => t.Status == "open"))
            {
                var due = ManagementDates.Parse(t.Due);
                // Open tasks are shown up to a week ahead. Late ones get severity 3, those due
                // today 2, and later ones 1.
                if (due == null || due.Value > today.AddDays(7)) continue;
                var late = (today - due.Value).Days;
                items.Add(new TodayItem
                {
                    Kind = "task", Severity = late > 0 ? 3 : due.Value <= today ? 2 : 1, RefId = t.Id,
                    Title = t.Title,
                    Detail = late > 0 ? $"{late} day{(late == 1 ? string.Empty : "s")} late"
                        : due.Value == today ? "due today" : $"due {ManagementDates.Of(due.Value)}",
                });
            }

            foreach (var t in data.Treatments)
            {
                var reentry = ReentryUntil(data, t);
                // Uses the current time, not midnight: re-entry shows only while it is still
                // running and ends within the next 48 hours.
                if (reentry != null && reentry > now && reentry <= now.AddDays(2))
                    items.Add(new TodayItem
                    {
                        Kind = "reentry", Severity = 3, RefId = t.Id,
                        Title = $"Do not enter: {Where(t, site)}",
                        Detail = "until " + reentry.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    });
                var phi = EarliestHarvest(data, t);
                // The PHI notice runs from tomorrow up to 30 days ahead and is counted in whole
                // days from today.
                if (phi != null && phi > today && (phi.Value - today).Days <= 30)
                    items.Add(new TodayItem
                    {
                        Kind = "phi", Severity = 2, RefId = t.Id,
                        Title = $"No harvest yet: {Where(t, site)}",
                        Detail = $"from {ManagementDates.Of(phi.Value)}",
                    });
            }

            foreach (var item in data.Inventory)
            {
                if (InventoryCategories.IsConsumable(item.Category))
                {
                    var have = StockOf(data, item.Id);
                    // Zero or negative stock is severity 3, and a minimum of zero turns the check
                    // off.
                    if (item.MinStock > 0 && have < item.MinStock)
                        items.Add(new TodayItem
                        {
                            Kind = "stock", Severity = have <= 0 ? 3 : 2, RefId = item.Id,
                            Title = $"Low stock: {item.Name}",
                            Detail = $"{have:0.##} {item.Unit} left (minimum {item.MinStock:0.##})",
                        });

                    // Lots still in the store, oldest first.
                    foreach (var lot in LotsOf(data, item.Id).Where(l => l.Expiry != null))
                    {
                        if (lot.Expiry.Value < today)
                            items.Add(new TodayItem
                            {
                                Kind = "expiry", Severity = 3, RefId = item.Id,
                                Title = $"Expired: {item.Name}",
                                Detail = $"lot {lot.LotNo ?? "-"}, {lot.Quantity:0.##} {item.Unit}, expired {ManagementDates.Of(lot.Expiry.Value)}",
                            });
                        else if ((lot.Expiry.Value - today).Days <= settings.ExpiryWarningDays)
                            items.Add(new TodayItem
                            {
                                Kind = "expiry", Severity = 1, RefId = item.Id,
                                Title = $"Expires soon: {item.Name}",
                                Detail = "lot " + (lot.LotNo ?? "-") + ", " + ManagementDates.Of(lot.Expiry.Value),
                            });
                    }
                }

                // A machine never serviced counts from zero hours.
                if (item.ServiceEveryHours > 0 && item.MachineHours != null
                    && item.MachineHours.Value - (item.LastServiceHours ?? 0) >= item.ServiceEveryHours.Value)
                    items.Add(new TodayItem
                    {
                        Kind = "service", Severity = 2, RefId = item.Id,
                        Title = $"Service due: {item.Name}",
                        Detail = $"{item.MachineHours.Value - (item.LastServiceHours ?? 0):0} h since the last service",
                    });
            }

            foreach (var o in data.Observations.Where(o => o.Open))
                items.Add(new TodayItem
                {
                    Kind = "issue", Severity = 2, RefId = o.Id,
                    Title = "Open issue" + (o.ZoneId != null ? ": " + site.ZoneName(o.ZoneId) : string.Empty),
                    Detail = o.Text,
                });

            if (weather != null)
            {
                // A missing reading fails the lifted comparison and adds nothing.
                if (weather.WindMs > settings.SprayMaxWindMs)
                    items.Add(new TodayItem { Kind = "weather", Severity = 2, Title = "Too windy to spray", Detail = $"{weather.WindMs.Value:0.#} m/s" });
                if (weather.TempMaxC > settings.SprayMaxTempC)
                    items.Add(new TodayItem { Kind = "weather", Severity = 2, Title = "Spray early or late: hot day", Detail = $"up to {weather.TempMaxC.Value:0} °C" });
                if (weather.TempMinC <= 0)
                    items.Add(new TodayItem { Kind = "weather", Severity = 3, Title = "Frost risk tonight", Detail = $"down to {weather.TempMinC.Value:0} °C" });
                if (weather.RainMm >= 5)
                    items.Add(new TodayItem { Kind = "weather", Severity = 1, Title = "Rain expected: hold the irrigation and spraying", Detail = $"{weather.RainMm.Value:0} mm" });
            }

            // Highest severity first, and tasks ahead of other kinds within a severity. OrderBy is
            // stable, so insertion order holds after that.
            return items.OrderByDescending(i => i.Severity).ThenBy(i => i.Kind == "task" ? 0 : 1).ToList();
        }

        /// <summary>Where a record went, for a person to read - zone, tree, or not said.</summary>
        public static string Where(Treatment t, ManagementSite site)
        {
            var parts = t.ZoneIds.Select(site.ZoneName).ToList();
            if (t.PlantIds.Count > 0) parts.Add(t.PlantIds.Count == 1 ? "1 tree" : $"{t.PlantIds.Count} trees");
            // The area is named only when there is no zone or tree.
            if (parts.Count == 0 && t.AreaHa > 0) parts.Add($"{t.AreaHa.Value:0.##} ha");
            return parts.Count > 0 ? string.Join(", ", parts) : "the farm";
        }

        // ---- audit -------------------------------------------------------

        /// <summary>
        /// The records a certifier or a buyer asks for, one row each - the table the Records
        /// page shows, so what is checked and what is downloaded are the same thing.
        /// </summary>
        public static string AuditCsv(ManagementData data, ManagementSite site, string standard,
            IEnumerable<HarvestRecord> harvests, DateTime from, DateTime to)
        {
            var sb = new StringBuilder();
            void row(params object[] cells) => sb.AppendLine(string.Join(",", cells.Select(Csv)));

            // The buyer export has its own layout and returns before the treatment header is
            // written.
            if (standard == "export_buyer") return BuyerAuditCsv(data, site, harvests, from, to);

            var organic = AuditStandards.IsOrganic(standard);
            var head = new List<object> { "Date", "Time", "Where", "Area (ha)", "Crop", "Product", "Active ingredient", "Lot",
                "Reason / target", "Dose per ha", "Quantity used", "Unit", "Water (L)", "Operator", "Equipment",
                "Wind (m/s)", "Temp (°C)", "Pre-harvest interval (d)", "Earliest harvest", "Re-entry (h)" };
            if (organic) head.Add("Allowed in organic");
            row(head.ToArray());

            var inPeriod = new Func<string, bool>(d =>
            {
                var p = ManagementDates.Parse(d);
                return p != null && p.Value >= from.Date && p.Value <= to.Date;
            });

            foreach (var t in data.Treatments.Where(t => inPeriod(t.Date))
                         .OrderBy(t => t.Date).ThenBy(t => t.Time))
            {
                var reached = PlantsReached(t, site);
                // Crops here use the scientific or latin name only. Trees with neither are left
                // out.
                var crops = reached.Select(site.SpeciesOfPlant).Select(sp => sp.Item3 ?? sp.Item2)
                    .Where(n => n != null).Distinct().ToList();
                var when = EarliestHarvest(data, t);
                // One row per product, so the treatment's own fields repeat on each row. A product
                // not in the inventory leaves its name, unit and intervals empty.
                foreach (var p in t.Products)
                {
                    var item = data.Item(p.ItemId);
                    var cells = new List<object>
                    {
                        t.Date, t.Time, Where(t, site), Num(AreaOf(t, site)),
                        string.Join(" / ", crops),
                        item?.Name, item?.ActiveIngredient, p.LotNo,
                        t.Target, Num(p.DosePerHa), Num(p.Quantity), item?.Unit, Num(t.WaterLitres),
                        data.WorkerById(t.OperatorId)?.Name, t.Equipment, Num(t.WindMs), Num(t.TempC),
                        item?.PhiDays, when != null ? ManagementDates.Of(when.Value) : null, item?.ReentryHours,
                    };
                    if (organic) cells.Add(item?.OrganicAllowed == true ? "yes" : item?.OrganicAllowed == false ? "NO" : "not recorded");
                    row(cells.ToArray());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// What a buyer asks for, as the auditor's request is phrased: for each crop, the
        /// date, the quantity, the treatments in the 90 days before it, and the period the
        /// last of them locks it from the market - so the answer is there without anyone
        /// adding it up at reception.
        /// </summary>
        private static string BuyerAuditCsv(ManagementData data, ManagementSite site,
            IEnumerable<HarvestRecord> harvests, DateTime from, DateTime to)
        {
            var sb = new StringBuilder();
            void row(params object[] cells) => sb.AppendLine(string.Join(",", cells.Select(Csv)));
            row("Harvest date", "Lot", "Zone", "Tree", "Quantity", "Unit", "Quality", "Picker",
                "Treatments in the 90 days before (date product dose)", "Earliest harvest allowed",
                "Within the pre-harvest interval");

            foreach (var h in (harvests ?? Enumerable.Empty<HarvestRecord>()).Where(h =>
                         { var d = ManagementDates.Parse(h.Date); return d != null && d.Value >= from.Date && d.Value <= to.Date; })
                         .OrderBy(h => h.Date))
            {
                // Safe: the filter above kept only harvests whose date parses.
                var hd = ManagementDates.Parse(h.Date).Value;
                // A harvest without a zone takes the zone of its tree.
                var zone = h.ZoneId ?? (h.InstanceId != null ? site.ZoneOfPlant(h.InstanceId.Value) : null);
                var tr = data.Treatments.Where(t =>
                {
                    var d = ManagementDates.Parse(t.Date);
                    // Window: treatments on or before the harvest day and at most 90 whole days
                    // before it. Treatments with no zone and no tree count for every harvest.
                    return d != null && d.Value <= hd && (hd - d.Value).Days <= 90
                        && ((zone != null && t.ZoneIds.Contains(zone))
                            || (h.InstanceId != null && t.PlantIds.Contains(h.InstanceId.Value))
                            || (t.ZoneIds.Count == 0 && t.PlantIds.Count == 0));
                }).OrderBy(t => t.Date).ToList();
                var earliest = tr.Select(t => EarliestHarvest(data, t)).Where(e => e != null)
                    .Select(e => e.Value).DefaultIfEmpty(DateTime.MinValue).Max();
                row(h.Date, h.LotNo, zone != null ? site.ZoneName(zone) : null, h.InstanceId,
                    Num(h.Quantity), h.Unit, h.Quality, data.WorkerById(h.WorkerId)?.Name,
                    string.Join("; ", tr.SelectMany(t => t.Products.Select(p => t.Date + " " + data.Item(p.ItemId)?.Name + " " + Num(p.DosePerHa)))),
                    earliest > DateTime.MinValue ? ManagementDates.Of(earliest) : null,
                    earliest > hd ? "YES" : "no");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The invariant culture keeps the decimal point a dot, so numbers never clash with the
        /// comma separator. 1.23456 is written "1.235".
        /// </summary>
        private static string Num(double? v) => v == null ? null : v.Value.ToString("0.###", CultureInfo.InvariantCulture);
        private static string Csv(object o)
        {
            // Numbers and dates go through the invariant culture too; null becomes an empty cell.
            var s = o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? string.Empty;
            // A cell with a comma, quote or line break is quoted and its quotes doubled, as CSV
            // readers expect.
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
