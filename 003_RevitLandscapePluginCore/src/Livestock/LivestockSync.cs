/*
 * Merges phone records of type animal into the herd's event list and keeps groups and animals in
 * step with them. Import walks the records in date order and matches each to an event by Id. A
 * deleted record reverses its existing event through Apply with sign -1 and drops it. An unseen
 * record with an event type and a parseable date becomes a new event, applied with sign +1. Apply
 * is the only place where events change group counts, animal status or the animal list, so adding
 * and removing an event stay symmetric.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Management;

namespace RevitLandscapePlugin.Core.Livestock;

/// <summary>
/// Folds the phone's livestock records (type animal) into the model's events and
/// applies each event's effect on the herd. A deleted record reverses and removes
/// its event; a new one is added once and applied.
/// </summary>
public static class LivestockSync
{
    public sealed class Result
    {
        public int Added { get; set; }
        public int Removed { get; set; }
    }

    public static Result Import(LivestockData data, IEnumerable<PhoneRecord> records)
    {
        var r = new Result();
        // A null data yields an empty result, and null records are treated as none.
        if (data == null) return r;
        foreach (var rec in (records ?? Enumerable.Empty<PhoneRecord>()).Where(x => x.Type == "animal")
                     .OrderBy(x => x.Date))
        {
            var ev = data.Events.FirstOrDefault(e => e.Id == rec.Id);
            if (rec.Deleted)
            {
                if (ev != null)
                {
                    Apply(data, ev, -1);
                    data.Events.Remove(ev);
                    r.Removed++;
                }
                continue;
            }
            // An event already present is never applied twice, so importing the same records again
            // changes nothing.
            if (ev != null || string.IsNullOrEmpty(rec.Id)) continue;
            if (rec.Text("event") == null) continue;
            var d = ManagementDates.Parse(rec.Date);
            if (!d.HasValue) continue;
            ev = new LivestockEvent
            {
                Id = rec.Id,
                Date = ManagementDates.Of(d.Value),
                Type = rec.Text("event"),
                GroupId = rec.Text("group_id"),
                AnimalId = rec.Text("animal"),
                Author = rec.Author,
                Source = "phone",
                Data = rec.Data.Where(kv => kv.Key != "event" && kv.Key != "group_id" && kv.Key != "animal"
                                            && !string.IsNullOrWhiteSpace(kv.Value) && kv.Value != "null")
                             .ToDictionary(kv => kv.Key, kv => kv.Value)
            };
            // An event without a group takes the group of the named animal, so group-level effects
            // still land; it stays null if the animal is unknown.
            if (ev.GroupId == null && ev.AnimalId != null) ev.GroupId = data.Animal(ev.AnimalId)?.GroupId;
            data.Events.Add(ev);
            Apply(data, ev, 1);
            r.Added++;
        }
        return r;
    }

    /// <summary>Applies or reverses an event's effect on the herd's composition and,
    /// where it names one, on the individual animal.</summary>
    public static void Apply(LivestockData data, LivestockEvent ev, int sign)
    {
        var g = data.Group(ev.GroupId);
        var a = ev.AnimalId != null ? data.Animal(ev.AnimalId) : null;
        // Count defaults to 1 and is rounded, e.g. 2.6 becomes 3.
        int count = (int)Math.Round(ev.Number("count") ?? 1);
        switch (ev.Type)
        {
            // Young change by "alive", then "count", then 0, not by the default of 1 above; e.g.
            // alive 4 with sign -1 removes four young, never going below zero.
            case "birth":
            case "hatch":
                // A birth or hatch is counted in the group's young.
                if (g != null) g.Young = Math.Max(0, g.Young + sign * (int)Math.Round(ev.Number("alive") ?? ev.Number("count") ?? 0));
                break;
            // With a known animal only its status changes, back to active on reversal; otherwise
            // the group's class, female by default, loses count.
            case "death":
            case "sale":
                if (a != null) a.Status = sign > 0 ? (ev.Type == "death" ? "dead" : "sold") : "active";
                else if (g != null) Count(g, ev.Text("class") ?? "female", -sign * count);
                break;
            case "purchase":
                var tag = ev.Text("new_tag");
                if (tag != null && g != null)
                {
                    // On first apply, a tag already in the herd is flagged tag_existed instead of
                    // being added twice. Reversal consumes that flag and leaves the animal in
                    // place, so it removes only animals it added. This means the +1 apply must
                    // precede the -1 reversal on the same event.
                    if (sign > 0 && data.Animal(tag) == null)
                        data.Animals.Add(new LivestockAnimal
                        {
                            Tag = tag, GroupId = g.Id, BreedId = g.BreedId,
                            Sex = ev.Text("sex") ?? "f", BirthDate = ev.Text("birth_date")
                        });
                    else if (sign > 0 && ev.Data != null) ev.Data["tag_existed"] = "1";
                    else if (sign < 0 && ev.Data?.Remove("tag_existed") != true)
                        data.Animals.RemoveAll(x => x.Tag == tag && x.GroupId == g.Id);
                }
                else if (g != null) Count(g, ev.Text("class") ?? "female", sign * count);
                break;
        }
    }

    private static void Count(LivestockGroup g, string cls, int delta)
    {
        // Any class other than male, young or replacement, including null, counts as females; each
        // count is clamped at zero.
        switch (cls)
        {
            case "male": g.Males = Math.Max(0, g.Males + delta); break;
            case "young": g.Young = Math.Max(0, g.Young + delta); break;
            case "replacement": g.Replacements = Math.Max(0, g.Replacements + delta); break;
            default: g.Females = Math.Max(0, g.Females + delta); break;
        }
    }
}
