using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>One logged event from the phone. Mirrors the cloud `work_records.data` JSON verbatim — the app's
    /// field names are the contract, so this reader is written against what the app actually stores.</summary>
    public sealed class PhoneRecord
    {
        public string Id { get; set; }
        public int? PlantId { get; set; }
        public string ZoneId { get; set; }
        /// <summary>harvest | treatment | observation | visit</summary>
        public string Type { get; set; }
        /// <summary>ISO date (yyyy-MM-dd).</summary>
        public string Date { get; set; }
        /// <summary>Who registered it on the phone (the logged-in person's name).</summary>
        public string Author { get; set; }
        /// <summary>Who registered it, as the cloud knows them (the people directory id) — the attribution key:
        /// stable even if the person is renamed. Null for records from before the team login existed.</summary>
        public string AuthorId { get; set; }
        public bool Deleted { get; set; }
        /// <summary>Raw data map (kg, tonnes, product, operation, note…), values as strings; null where absent.</summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// A missing key, a blank value and the literal string "null" all read as absent. Data
        /// itself may be null if a deserialiser sets it so.
        /// </summary>
        public string Text(string key) =>
            Data != null && Data.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) && v != "null" ? v : null;
        /// <summary>
        /// Parsed with the invariant culture, so "2.5" and "1e3" succeed. "2,5" gives null rather
        /// than 25, since thousands separators are not allowed.
        /// </summary>
        public double? Number(string key) =>
            double.TryParse(Text(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
    }

    /// <summary>A task from the phone (crew tasks and reminders) queued for Revit.</summary>
    public sealed class PhoneTask
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; } // crew | reminder
        public string ZoneId { get; set; }
        /// <summary>
        /// There is no initializer, so this stays null when the app sends no plant list.
        /// </summary>
        public List<int> PlantIds { get; set; }
        public string DueDate { get; set; } // yyyy-MM-dd
        public string Status { get; set; } // open | in_progress | done
        public string AssigneeId { get; set; }
        public string Assignee { get; set; }
        public string PersonId { get; set; } // the crew's worker row — kept so the model re-pull survives a rename
        public string Person { get; set; }
        public string Note { get; set; }
        public bool Deleted { get; set; }
        public string UpdatedAt { get; set; }
    }

    /// <summary>A worker from the phone roster (mirrored to Revit so assignees stop being free text).</summary>
    public sealed class PhonePerson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Team { get; set; }
        /// <summary>The person's login account (team mode). The account is the stable link to the attendance
        /// lines and the work records they register — the directory row is the profile on top of it.</summary>
        public string UserId { get; set; }
        public string UpdatedAt { get; set; }
        /// <summary>
        /// Defaults to true, so a row that carries no active value reads as an active worker.
        /// </summary>
        public bool Active { get; set; } = true;
    }

    /// <summary>One after-the-fact correction to a plant zone's efficiency.</summary>
    public sealed class PhoneMove
    {
        public string Id { get; set; }
        public string ItemId { get; set; }
        /// <summary>Signed fraction: +0.1 raises the zone by 10%, -0.25 cuts it by 25%.</summary>
        public double Delta { get; set; }
        /// <summary>What was off — used to improve the assumptions behind future schedules.</summary>
        public string Reason { get; set; }
        public string Date { get; set; }
        public string Author { get; set; }
    }

    /// <summary>Outcome of applying an outbox file: what happens to each corresponding plan task.</summary>
    public sealed class PhoneTaskResult
    {
        public int Added { get; set; }
        public int Changed { get; set; }
        public int Removed { get; set; }
        public int Reopened { get; set; }
        /// <summary>Reminders authored in Revit are pushed to the cloud — but only if they exist NOW. A task created
        /// and deleted between two cloud polls would never receive a tombstone, and would come back on every future
        /// push (the cloud merge keeps any row it does not know about). So the ids that had to be pushed are kept
        /// here: after the push lands, any that the local plan no longer holds get a deletion recorded — which is
        /// what lets the cloud merge converge a locally-born-then-removed task to removed.</summary>
        public List<PhoneTask> DeleteOnCloud { get; } = new List<PhoneTask>();
        /// <summary>
        /// Counts plan-task changes only; entries in DeleteOnCloud are not included.
        /// </summary>
        public int Total => Added + Changed + Removed + Reopened;
    }

    /// <summary>Outcome of importing phone inbox files: how many records of each kind entered the site history.</summary>
    public sealed class PhoneImportResult
    {
        public int Harvests { get; set; }
        public int Treatments { get; set; }
        public int Observations { get; set; }
        public int Visits { get; set; }
        public int Attendance { get; set; }
        public int Measurements { get; set; }
        public int TasksDone { get; set; }
        public int Removed { get; set; }
        /// <summary>
        /// Removed records count toward Total alongside the imported kinds; Notes are never
        /// counted.
        /// </summary>
        public int Total => Harvests + Treatments + Observations + Visits + Attendance + Measurements + TasksDone + Removed;
        public List<string> Notes { get; } = new List<string>();
    }
}
