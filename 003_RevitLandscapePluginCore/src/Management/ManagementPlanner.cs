/*
 * ManagementPlanner turns analysis outputs (a maintenance schedule, a salinity site run, crop
 * field plans and a set of watering months) into flat lists of PlannedOperation records, each with
 * a category, month, zones, plants and a Key. Each From* method stands alone, holds no state and
 * returns an empty list on null input, so callers can run them in any order and join the lists
 * themselves. Keys are built only from source prefixes and input values, so identical input always
 * yields identical keys. CategoryOf maps free-text operation names onto a fixed set of categories,
 * while Slug and Cap shape keys and titles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Salinity;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Turns the model's technical analyses into the annual operations calendar — once planned, out of the office, into the phone.</summary>
    public static class ManagementPlanner
    {
        /// <summary>Normalised operation category from a free-text schedule name ("Pruning", "Application of Fertilizers", "Harvest”).</summary>
        public static string CategoryOf(string operation)
        {
            // Null becomes empty, and the text is lower-cased with the invariant culture, so
            // matching ignores case and never depends on the machine's locale.
            string o = (operation ?? string.Empty).ToLowerInvariant();
            // The first match wins, so order matters: "Watering of new plants" becomes irrigation
            // because the irrigation test runs before the planting test.
            if (o.Contains("prun") || o.Contains("thin") || o.Contains("trim") || o.Contains("hedg") || o.Contains("clip")) return "pruning";
            if (o.Contains("harvest") || o.Contains("pick")) return "harvest";
            if (o.Contains("fertil") || o.Contains("manur") || o.Contains("compost") || o.Contains("feed")) return "fertiliser";
            if (o.Contains("spray") || o.Contains("treat") || o.Contains("pest") || o.Contains("fungic")) return "spraying";
            if (o.Contains("irrig") || o.Contains("water")) return "irrigation";
            if (o.Contains("plant")) return "planting";
            if (o.Contains("inspect") || o.Contains("check") || o.Contains("monitor")) return "inspection";
            // Anything unmatched, including null or empty input, falls into "other".
            return "other";
        }

        /// <summary>Planned operations from a maintenance schedule — one obligation per operation / month / zone,
        /// with the plants it touches and the worker-hours, so the phone can live-log them against those plants.</summary>
        public static List<PlannedOperation> FromMaintenance(MaintenanceScheduleResult schedule,
                                                             Func<int, string> zoneOfPlant, Func<string, string> zoneName = null)
        {
            var list = new List<PlannedOperation>();
            if (schedule?.Operations == null) return list;
            // One obligation per operation / month / zone.
            foreach (var grp in schedule.Operations.GroupBy(o =>
                (o.OperationName, o.Month, zone: zoneOfPlant?.Invoke(o.InstanceId))))
            {
                // The zone is null when zoneOfPlant is null or returns null; such a group is
                // site-wide, with "site" in its key, no title suffix and empty ZoneIds.
                string za = grp.Key.zone;
                // The label falls back to the raw zone id when zoneName is missing or returns
                // null.
                string zoneLabel = za == null ? null : (zoneName?.Invoke(za) ?? za);
                // Three "Pruning" rows in month 3 for plants 7, 7 and 9 in zone "A", at 0.5 h
                // each, give key "maintenance:pruning:3:A", PlantIds [7, 9], Hours 1.5 and a note
                // of "2 plants, about 1.5 worker-hours". The note formats the unrounded sum with
                // the current culture.
                list.Add(new PlannedOperation
                {
                    Key = "maintenance:" + Slug(grp.Key.OperationName) + ":" + grp.Key.Month.ToString(CultureInfo.InvariantCulture) + ":" + (za ?? "site"),
                    Title = Cap(grp.Key.OperationName) + (zoneLabel != null ? " - " + zoneLabel : string.Empty),
                    Category = CategoryOf(grp.Key.OperationName),
                    Month = grp.Key.Month,
                    ZoneIds = za == null ? new List<string>() : new List<string> { za },
                    PlantIds = grp.Select(o => o.InstanceId).Distinct().ToList(),
                    Hours = Math.Round(grp.Sum(o => o.Hours), 1),
                    Source = "analysis:maintenance",
                    Note = string.Format("{0} plants, about {1:0.#} worker-hours (maintenance schedule)",
                                         grp.Select(o => o.InstanceId).Distinct().Count(), grp.Sum(o => o.Hours)),
                });
            }
            return list;
        }

        /// <summary>Salinity-derived operations: the autumn leaching irrigation per zone (before the rains) and the
        /// seasonal measurement round that feeds back into the simulation.</summary>
        public static List<PlannedOperation> FromSalinity(SalinitySiteRun run, Func<string, string> zoneName = null)
        {
            var list = new List<PlannedOperation>();
            if (run == null) return list;
            // The scenario month is used only when it is positive; a null Scenario or a month of 0
            // or less falls back to October (10).
            int leachMonth = run.Scenario?.LeachingMonth > 0 ? run.Scenario.LeachingMonth : 10;
            // A group with a null ZoneId stands for the whole site: its key ends in "site" and its
            // ZoneIds are empty.
            foreach (var grp in run.Simulated.GroupBy(u => u.ZoneId))
            {
                // The label prefers the zoneName callback, then the first unit's ZoneName, then
                // the raw id.
                string label = grp.Key == null ? "site" : (zoneName?.Invoke(grp.Key) ?? grp.First().ZoneName ?? grp.Key);
                var zoneIds = grp.Key == null ? new List<string>() : new List<string> { grp.Key };
                var plants = grp.SelectMany(u => u.PlantIds).Distinct().ToList();
                // && binds tighter than ||, so a zone needs leaching if any unit has one of the
                // three alert keys, or if its highest simulated ECe P50 exceeds 80% of its
                // threshold (threshold 4.0 means above 3.2). The Count > 0 check is false when
                // Result or Ece is null, so Max never runs on an empty list.
                bool needsLeach = grp.Any(u => u.Alerts.Any(a => a.Key == "approaching" || a.Key == "above" || a.Key == "leaching")
                                              || u.Result?.Ece?.Count > 0 && u.Result.Ece.Max(b => b.P50) > 0.8 * u.Response.EceThreshold);
                // Leaching is added only when needed, but the measurement round below is added for
                // every zone.
                if (needsLeach)
                    list.Add(new PlannedOperation
                    {
                        Key = "salinity:leaching:" + (grp.Key ?? "site"),
                        Title = "Leaching irrigation - " + label,
                        Category = "leaching",
                        Month = leachMonth,
                        ZoneIds = zoneIds,
                        PlantIds = plants,
                        Source = "analysis:salinity",
                        Note = "The salinity simulation shows the root zone near or above the threshold: one deep irrigation before the rains washes the salt below the roots.",
                    });
                // Every year: measure and return the data (keeps the simulation calibrated by itself)
                list.Add(new PlannedOperation
                {
                    Key = "salinity:measure:" + (grp.Key ?? "site"),
                    Title = "Measure soil EC - " + label,
                    Category = "inspection",
                    Month = 4, // in season, after the spring rains
                    ZoneIds = zoneIds,
                    PlantIds = new List<int>(),
                    Source = "analysis:salinity",
                    Note = "Take soil samples at 0-30 and 30-60 cm under the drippers and enter the ECe in the Salinity Simulation window (calibrates the simulation).",
                });
            }
            return list;
        }

        /// <summary>Crop operations straight from the crop plan: sowing, harvest and fertiliser applications,
        /// one obligation per field (the live-log then picks the field's plants from the model).</summary>
        public static List<PlannedOperation> FromCrops(IEnumerable<CropFieldYear> fields)
        {
            var list = new List<PlannedOperation>();
            foreach (var f in fields ?? Enumerable.Empty<CropFieldYear>())
            {
                var zones = f.ZoneId == null ? new List<string>() : new List<string> { f.ZoneId };
                // Keys use the field id when present and otherwise the field name.
                string fid = f.Field.Id ?? f.Name;
                // Perennial crops get no sowing or harvest entries, only the monthly nitrogen
                // applications below.
                if (f.Crop.Kind != CropKind.Perennial)
                {
                    list.Add(new PlannedOperation
                    {
                        Key = "crop:sow:" + fid,
                        Title = "Sow / plant - " + f.Name,
                        Category = "planting",
                        Month = f.Season.Sowing.Month, Day = f.Season.Sowing.Day,
                        ZoneIds = zones,
                        Source = "analysis:crops",
                    });
                    list.Add(new PlannedOperation
                    {
                        Key = "crop:harvest:" + fid,
                        Title = "Harvest - " + f.Name,
                        Category = "harvest",
                        Month = f.Season.Harvest.Month, Day = f.Season.Harvest.Day,
                        ZoneIds = zones, Source = "analysis:crops",
                        Note = string.Format("About {0:0.#} t.", f.YieldT),
                    });
                }
                // Indices 0 to 11 map to months 1 to 12, so NApplyKgByMonth must hold at least
                // twelve values.
                for (int m = 0; m < 12; m++)
                {
                    // Amounts under 0.5 kg are skipped: 0.3 kg at index 5 adds nothing, while 12
                    // kg at index 2 adds key "crop:n:<fid>:3".
                    if (f.NApplyKgByMonth[m] < 0.5) continue;
                    list.Add(new PlannedOperation
                    {
                        Key = "crop:n:" + fid + ":" + (m + 1).ToString(CultureInfo.InvariantCulture),
                        Title = "Nitrogen - " + f.Name,
                        Category = "fertiliser",
                        Month = m + 1, ZoneIds = zones, Source = "analysis:crops",
                        Note = string.Format("About {0:0.#} kg of N (crop fertiliser plan).", f.NApplyKgByMonth[m]),
                    });
                }
            }
            return list;
        }

        /// <summary>Irrigation-season bookkeeping derived from a crop plan's watering months: start and end of the season.</summary>
        public static List<PlannedOperation> FromIrrigationSeason(IEnumerable<int> activeMonths)
        {
            // Months outside 1 to 12 are dropped, duplicates are removed and the rest are sorted,
            // so later lookups see a clean ascending list.
            var months = (activeMonths ?? Enumerable.Empty<int>()).Where(m => m >= 1 && m <= 12).Distinct().OrderBy(m => m).ToList();
            var list = new List<PlannedOperation>();
            // With no months there is no season, and with all twelve the watering runs year-round
            // with no boundary, so no entries are made.
            if (months.Count == 0 || months.Count == 12) return list;
            // The start is the first month whose previous month (with December wrapping to
            // January) is inactive, and the end is the first month whose next month is inactive.
            // For {11, 12, 1, 2} the start is 11 and the end is 2. With separate runs such as {3,
            // 4, 8, 9}, only the first run in calendar order is used (3 to 4).
            int start = months.FirstOrDefault(m => !months.Contains(m == 1 ? 12 : m - 1));
            int end = months.FirstOrDefault(m => !months.Contains(m == 12 ? 1 : m + 1));
            // 0 is FirstOrDefault's default for int, meaning no month matched; the first or last
            // sorted month is then used instead.
            if (start == 0) start = months[0];
            if (end == 0) end = months[months.Count - 1];
            list.Add(new PlannedOperation
            {
                Key = "irrigation:start", Title = "Start the irrigation: flush the lines, clean the filters, check the emitters",
                Category = "irrigation", Month = start, Source = "analysis:irrigation",
            });
            // Day 28 exists in every month, February included.
            list.Add(new PlannedOperation
            {
                Key = "irrigation:end", Title = "End of the irrigation season: flush and drain the lines",
                Category = "irrigation", Month = end, Day = 28, Source = "analysis:irrigation",
            });
            return list;
        }

        /// <summary>
        /// The text is lower-cased, each character that is not a letter or digit becomes '-', and
        /// dashes are trimmed only at the ends: " Mow &amp; trim " becomes "mow---trim".
        /// </summary>
        private static string Slug(string s)
        {
            var chars = (s ?? string.Empty).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
            return new string(chars).Trim('-');
        }

        /// <summary>
        /// Only the first character is upper-cased; null or empty input is returned unchanged.
        /// </summary>
        private static string Cap(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
