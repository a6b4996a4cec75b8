/*
 * Builds a dated breeding calendar for every livestock group and turns it into work tasks.
 * Schedule looks up each group's species and breed, sends poultry groups to the hatch planner and
 * other groups to both the group mating-cycle planner and the per-female planner, and each planner
 * appends BreedingItem entries to one shared list. Schedule then keeps only items overlapping the
 * requested window and sorts them. AddTasks runs Schedule over a short window around today and
 * adds a WorkTask for each task item whose Key is neither on the task list already nor dismissed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Management;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>Events of the breeding plan, ready for the calendar and the task list.</summary>
    public sealed class BreedingItem
    {
        public DateTime Start { get; set; }
        public DateTime? End { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string GroupId { get; set; }
        public string AnimalId { get; set; }
        /// <summary>
        /// Items left at false are calendar-only; AddTasks skips them.
        /// </summary>
        public bool Task { get; set; } = true;
        // Stable per occurrence, so a dismissed task is not added again ("lv:<group or animal>:<kind>:<date>").
        public string Key { get; set; }
    }

    public static class LivestockBreeding
    {
        /// <summary>
        /// Every breeding event falling in [from, to]. Plans produce cycles from MatingStart;
        /// single animals are planned from their last mating or birth event.
        /// </summary>
        public static List<BreedingItem> Schedule(LivestockData data, DateTime from, DateTime to, AnimalLibrary library = null)
        {
            // With no library given, the default animal library is used.
            library ??= AnimalLibrary.Default;
            var items = new List<BreedingItem>();
            if (data == null) return items;
            foreach (var g in data.Groups)
            {
                // Groups whose breed id resolves to no species are skipped entirely.
                var (sp, breed) = library.Breed(g.BreedId);
                if (sp == null) continue;
                if (sp.IsPoultry) Hatches(g, sp, breed, from, to, items);
                else
                {
                    GroupPlan(data, g, sp, breed, from, to, items);
                    Individuals(data, g, sp, breed, items);
                }
            }
            // An item is kept when its span overlaps [from, to]: its End, or its Start when End is
            // null, is on or after from, and its Start is on or before to. Same-day items are
            // ordered by title.
            return items.Where(i => (i.End ?? i.Start) >= from && i.Start <= to).OrderBy(i => i.Start).ThenBy(i => i.Title).ToList();
        }

        /// <summary>
        /// Yields mating start dates: only MatingStart itself, or for a yearly plan the same date
        /// in each of the next 30 years as well. A start before from is still yielded while start
        /// plus spanDays reaches from, so a cycle begun earlier can still place its later events in
        /// the window.
        /// </summary>
        private static IEnumerable<DateTime> Cycles(BreedingPlan plan, DateTime from, DateTime to, int spanDays)
        {
            var start = ManagementDates.Parse(plan?.MatingStart);
            // No plan, an unparsable MatingStart or the method "none" produces no cycles.
            if (start == null || plan.Method == "none") yield break;
            for (int k = 0; k <= (plan.Yearly ? 30 : 0); k++)
            {
                var s = start.Value.AddYears(k);
                if (s > to) yield break;
                if (s.AddDays(spanDays) >= from) yield return s;
            }
        }

        private static void GroupPlan(
            LivestockData data, LivestockGroup g, AnimalSpecies sp, AnimalBreed breed,
            DateTime from, DateTime to, List<BreedingItem> items)
        {
            var rep = sp.Reproduction;
            // Group plan mating days override the species default; breed weaning and dry-off days
            // override the species defaults.
            int mating = g.Plan?.MatingDays ?? rep.MatingDays;
            int weaning = breed?.WeaningDays ?? rep.WeaningDays;
            int dryOff = breed?.DryOffDays ?? rep.DryOffDays;
            bool milking = (g.Purpose ?? breed?.Purpose) is "milk" or "mixed";
            // The head count is taken as of today, not as of the window dates.
            var heads = LivestockHousingCheck.Heads(data, g, DateTime.Today);
            int dams = heads["female"] + heads["replacement"];
            // ~90 % of the females giving birth, times the young per birth.
            int young = (int)Math.Round(dams * 0.9 * (breed?.YoungPerBirth ?? rep.YoungPerBirth));
            var who = sp.ClassName("female").ToLowerInvariant();
            var youngName = sp.ClassName("young").ToLowerInvariant();
            var maleName = sp.ClassName("male").ToLowerInvariant();
            bool ai = g.Plan?.Method == "ai";
            string name = g.Name ?? sp.Name;

            // The span passed covers mating, gestation and weaning, so a cycle stays in play until
            // its last weaning could fall.
            foreach (var s in Cycles(g.Plan, from, to, mating + rep.GestationDays + weaning))
            {
                // Every item of one cycle shares the cycle start date in its Key, so kinds tell
                // them apart and a yearly repeat gets new keys.
                void Add(DateTime d, string kind, string title, DateTime? end = null, bool task = true)
                    => items.Add(new BreedingItem
                    {
                        Start = d, End = end, Kind = kind,
                        Title = name + ": " + title, GroupId = g.Id, Task = task,
                        Key = "lv:" + g.Id + ":" + kind + ":" + s.ToString("yyyyMMdd"),
                    });

                var due = s.AddDays(mating);          // males back out
                var birth = s.AddDays(rep.GestationDays);
                // Births run from the first possible date (start plus gestation) to the last (end
                // of mating plus gestation). For example with 40 mating days and 150 gestation
                // days, births span days 150 to 190 after the start.
                var weaned = due.AddDays(rep.GestationDays);
                if (rep.FlushingDays > 0)
                    Add(s.AddDays(-rep.FlushingDays), "flushing", $"better feeding before mating (flushing) until {s:yyyy-MM-dd}", s);
                // The male count hint is only shown for natural mating when there are dams and a
                // positive ratio, and it never drops below one.
                Add(s, "males_in", ai ? $"inseminations start: watch the {who} for heat twice a day"
                    : $"put the {maleName} in with the {who}"
                       + (rep.MalesPer100Females > 0 && dams > 0 ? $" (about {Math.Max(1, Math.Ceiling(dams * rep.MalesPer100Females / 100)):0} {maleName} for {dams})" : ""), due);
                Add(due, "males_out", ai ? "last inseminations" : $"take the {maleName} out");
                Add(due.AddDays(rep.PregnancyCheckDays), "pregnancy_check", $"pregnancy check of the {who} (scan or vet); mark the empty ones");
                if (rep.LatePregnancyDays > 0)
                    Add(birth.AddDays(-rep.LatePregnancyDays), "late_pregnancy", "better feeding for the last weeks of pregnancy", birth);
                if (milking && dryOff > 0)
                    Add(birth.AddDays(-dryOff), "dry_off", $"stop milking the pregnant {who} (dry-off)");
                // Vet visit five weeks and birth pen one week before the first expected births.
                Add(birth.AddDays(-35), "vet", "ask the vet which vaccines to give before the births");
                Add(birth.AddDays(-7), "birth_pen", "birth pen clean and ready, dry bedding");
                // Births are not a task, only a calendar entry spanning the whole birth window.
                Add(birth, "births", $"births expected until {weaned:yyyy-MM-dd}" + (young > 0 ? $", about {young} {youngName}" : string.Empty) + ": check twice a day, record each birth", weaned, false);
                // Weaning is shifted by the same spread as the births, ending weaning days after
                // the last birth.
                Add(birth.AddDays(weaning), "weaning", $"weaning of the {youngName} (born from {birth:yyyy-MM-dd})", weaned.AddDays(weaning));
            }
        }

        /// <summary>The recording history of one animal — single animals are planned from it.</summary>
        private static IEnumerable<LivestockEvent> EventsOf(LivestockData data, LivestockAnimal a)
            => data.Events.Where(e => e.AnimalId != null
                                      && (e.AnimalId == a.Id || (!string.IsNullOrEmpty(a.Tag) && string.Equals(e.AnimalId, a.Tag, StringComparison.OrdinalIgnoreCase))))
                   .Where(e => ManagementDates.Parse(e.Date) != null).OrderBy(e => e.Date);

        private static void Individuals(LivestockData data, LivestockGroup g, AnimalSpecies sp, AnimalBreed breed, List<BreedingItem> items)
        {
            var rep = sp.Reproduction;
            int dryOff = breed?.DryOffDays ?? rep.DryOffDays;
            int weaning = breed?.WeaningDays ?? rep.WeaningDays;
            bool milking = (g.Purpose ?? breed?.Purpose) is "milk" or "mixed";

            // Plans only active animals of this group whose sex is not "m".
            foreach (var a in data.Animals.Where(x => x.GroupId == g.Id && x.Active && x.Sex != "m"))
            {
                var rec = EventsOf(data, a).ToList();
                // The label uses the tag, then the name, then "?".
                var who = !string.IsNullOrEmpty(a.Tag) ? a.Tag : a.Name ?? "?";
                var service = rec.LastOrDefault(e => e.Type == "mating" || e.Type == "insemination");
                var birthed = rec.LastOrDefault(e => e.Type == "birth" || e.Type == "abortion");

                void Add(DateTime d, string kind, string title, DateTime? end = null, bool task = true, string keyDate = null)
                    => items.Add(new BreedingItem
                    {
                        Start = d, End = end, Kind = kind, Title = who + ": " + title,
                        GroupId = g.Id, AnimalId = a.Id, Task = task,
                        Key = "lv:" + a.Id + ":" + kind + ":" + (keyDate ?? d.ToString("yyyyMMdd")),
                    });

                // A service is current when no birth or abortion is recorded or the last one is
                // ordinally older as a date string; otherwise the animal is planned from its last
                // birth.
                if (service != null && (birthed == null || string.CompareOrdinal(birthed.Date, service.Date) < 0))
                {
                    var when = ManagementDates.Parse(service.Date)!.Value;
                    // Every item for this pregnancy is keyed by the service date, so re-running
                    // yields the same keys.
                    var key = when.ToString("yyyyMMdd");

                    // Pregnancy test already done: not pregnant -> mate again; unknown -> watch for heat.
                    var check = rec.LastOrDefault(e => e.Type == "pregnancy_check" && string.CompareOrdinal(e.Date, service.Date) > 0);
                    // A check whose result starts with "empty", in any case, ends the pregnancy
                    // plan for this animal and only a new mating window is added.
                    if (check != null && (check.Text("result") ?? string.Empty).StartsWith("empty", StringComparison.OrdinalIgnoreCase))
                    {
                        var empty = ManagementDates.Parse(check.Date)!.Value;
                        Add(empty, "mate_again", "not pregnant: watch for heat and mate again", empty.AddDays(rep.CycleDays), keyDate: key);
                        continue;
                    }
                    // With a non-empty check on record, heat watch and pregnancy check are no
                    // longer needed, but the birth plan below still applies.
                    if (check == null)
                    {
                        // The heat watch spans from two days before to three days after the
                        // expected return to heat; with a 21-day cycle that is days 19 to 24 after
                        // service.
                        Add(when.AddDays(rep.CycleDays - 2), "heat_watch", "watch for heat (back in heat = not pregnant)", when.AddDays(rep.CycleDays + 3), keyDate: key);
                        Add(when.AddDays(rep.PregnancyCheckDays), "pregnancy_check", "pregnancy check", keyDate: key);
                    }
                    var birth = when.AddDays(rep.GestationDays);
                    if (rep.LatePregnancyDays > 0)
                        Add(birth.AddDays(-rep.LatePregnancyDays), "late_pregnancy", "better feeding for the last weeks of pregnancy", birth, task: false, keyDate: key);
                    if (milking && dryOff > 0)
                        Add(birth.AddDays(-dryOff), "dry_off", "stop milking (dry-off)", keyDate: key);
                    Add(birth.AddDays(-7), "birth_pen", "move to the birth pen", keyDate: key);
                    Add(birth, "births", "birth due", birth.AddDays(5), task: false, keyDate: key);
                }
                else if (birthed != null)
                {
                    var born = ManagementDates.Parse(birthed.Date)!.Value;
                    var key = born.ToString("yyyyMMdd");
                    // After an abortion there is no young to wean, only the mating-again window.
                    if (birthed.Type == "birth")
                        Add(born.AddDays(weaning), "weaning", "wean her young", keyDate: key);
                    // The mating-again window opens after the rest period and stays open for two
                    // heat cycles.
                    Add(born.AddDays(rep.WaitAfterBirthDays), "mate_again", "can be mated again", born.AddDays(rep.WaitAfterBirthDays + rep.CycleDays * 2), keyDate: key);
                }
            }
        }

        private static void Hatches(LivestockGroup g, AnimalSpecies sp, AnimalBreed breed, DateTime from, DateTime to, List<BreedingItem> items)
        {
            var rep = sp.Reproduction;
            var plan = g.Plan ?? new BreedingPlan();
            string purpose = g.Purpose ?? breed?.Purpose;
            int layingDays = (breed?.LayingStartWeeks ?? rep.LayingStartWeeks) * 7;
            // The span reaches from setting the eggs through incubation to sale (meat breeds with
            // sale days) or to laying, plus 30 days per batch. For example 21 incubation days, 20
            // laying weeks and 3 batches give 21 + 140 + 90 = 251 days.
            int span = rep.IncubationDays + (purpose == "meat" && breed?.SaleDays is { } sale ? sale : layingDays) + 30 * Math.Max(1, plan.Batches);
            string name = g.Name ?? sp.Name;
            foreach (var set in Cycles(plan, from, to, span))
            {
                for (int b = 0; b < Math.Max(1, plan.Batches); b++)
                {
                    // Batches are spaced BatchEveryDays apart, at least one day, and a plan with
                    // zero batches still gets one.
                    var first = set.AddDays(b * Math.Max(1, plan.BatchEveryDays));
                    var hatch = first.AddDays(rep.IncubationDays);
                    // Keys use the batch start date, so each batch has its own keys.
                    var key = first.ToString("yyyyMMdd");
                    // The batch number is added to titles only when there is more than one batch.
                    string tag = Math.Max(1, plan.Batches) > 1 ? $" (hatch {b + 1})" : string.Empty;
                    void Add(DateTime d, string kind, string title, bool task = true)
                        => items.Add(new BreedingItem { Start = d, Kind = kind, Title = name + tag + ": " + title, GroupId = g.Id, Task = task, Key = "lv:" + g.Id + ":" + kind + ":" + key });

                    Add(first, "eggs_set", plan.EggsPerBatch > 0 ? $"set {plan.EggsPerBatch} eggs (broody hens or incubator)" : "set the eggs (broody hens or incubator)");
                    Add(first.AddDays(8), "candling", "check the eggs against a light, take out the clear ones");
                    Add(hatch, "hatch", "hatch expected: brooder ready and warm (32 degC)", false);
                    Add(hatch.AddDays(rep.BroodingDays), "brooding_end", "chicks can leave the heat lamp");
                    Add(hatch.AddDays(rep.OutdoorFromDays), "outdoor", "young birds can go out to the run (shade, water)");
                    // Meat birds with a known sale age get a sale date; all others get a laying
                    // start.
                    if (purpose == "meat" && breed?.SaleDays is { } sd)
                        Add(hatch.AddDays(sd), "sale", "ready for sale");
                    else
                        Add(hatch.AddDays(layingDays), "laying", "pullets start laying: nests ready, layer feed");
                }
            }
        }

        /// <summary>
        /// Turns the plan into tasks. Idempotent: a task per occurrence key, so running it again
        /// never duplicates what is already on the list, and dismissed keys are skipped.
        /// </summary>
        public static int AddTasks(LivestockData livestock, ManagementData management, DateTime today, int horizonDays = 45, AnimalLibrary library = null, Func<string, string> translate = null)
        {
            // Returns the number of tasks added and changes management.Tasks in place.
            if (livestock == null || management == null) return 0;
            int added = 0;
            // The window starts three days back so items that just came due still become tasks;
            // the extra Start check drops items that began earlier and only overlap through their
            // End.
            foreach (var i in Schedule(livestock, today.AddDays(-3), today.AddDays(horizonDays), library).Where(x => x.Task && x.Start >= today.AddDays(-3)))
            {
                // A task already carrying this key is not added again, which makes repeated runs
                // add nothing new.
                if (management.Tasks.Any(t => t.SourceKey == i.Key)) continue;
                if (management.Settings.DismissedTaskKeys.Contains(i.Key)) continue;
                management.Tasks.Add(new WorkTask
                {
                    Title = translate != null ? translate(i.Title) : i.Title,
                    Category = "animals",
                    Due = ManagementDates.Of(i.Start),
                    Note = i.End != null ? "Until " + ManagementDates.Of(i.End.Value) : null,
                    Source = "analysis:livestock",
                    SourceKey = i.Key,
                });
                added++;
            }
            return added;
        }
    }
}
