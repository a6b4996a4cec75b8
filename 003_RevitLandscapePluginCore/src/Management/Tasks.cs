using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// A job that needs doing, assignable to workers, and ticked off when done.
    /// </summary>
    public sealed class WorkTask
    {
        /// <summary>
        /// ManagementSettings.CloudTaskIds holds these ids for shared tasks, so the Id has to
        /// survive sync unchanged.
        /// </summary>
        public string Id { get; set; } = Worker.NewId();
        public string Title { get; set; }
        public string Category { get; set; } = TaskCategories.Other;
        /// <summary>
        /// Each entry is a Worker.Id. An empty list means nobody is assigned.
        /// </summary>
        public List<string> WorkerIds { get; set; } = new List<string>();
        public List<string> ZoneIds { get; set; } = new List<string>();
        /// <summary>
        /// Revit element ids, finer than ZoneIds. Empty means the whole zone.
        /// </summary>
        public List<int> PlantIds { get; set; } = new List<int>();

        /// <summary>yyyy-MM-dd, or empty for no due date.</summary>
        public string Due { get; set; }

        /// <summary>
        /// 0 / unset = one-off. A positive value = repeating every that many days, e.g. pond
        /// cleaning every month, or drip flushing weekly.
        /// </summary>
        public int? RepeatDays { get; set; }

        /// <summary>open, waiting, done.</summary>
        public string Status { get; set; } = "open";
        /// <summary>
        /// A yyyy-MM-dd string, set when the task is done.
        /// </summary>
        public string DoneOn { get; set; }
        public string DoneBy { get; set; }
        public double? Hours { get; set; }
        public List<string> Photos { get; set; } = new List<string>();

        /// <summary>manual, pest_alert, heat_alert, sensor_alert.</summary>
        public string Source { get; set; } = "manual";

        /// <summary>
        /// "rule|zoneId|season" for rule- and observation-generated tasks — the season part
        /// makes the key year-specific, so the same rule fires again next season.
        /// </summary>
        public string SourceKey { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// One worker's time on one date, paid on the basis given by PayMode.
    /// </summary>
    public sealed class TimeEntry
    {
        /// <summary>
        /// A new entry counts as a full 8-hour day until someone edits Hours.
        /// </summary>
        public string Id { get; set; } = Worker.NewId();
        public string WorkerId { get; set; }
        public string Date { get; set; }

        /// <summary>
        /// What kind of time this is, so it is paid and reported on the right basis:
        /// <c>daily</c> (a day's work), <c>piecework</c> (kilos or crates picked), or empty —
        /// inherit the farm's default mode.
        /// </summary>
        public string PayMode { get; set; }

        /// <summary>Hours worked — meaningful for daily paid work.</summary>
        public double Hours { get; set; } = 8;

        /// <summary>Produce recorded for piecework pay; one of <see cref="Kg"/> or <see cref="Crates"/>.</summary>
        public double? Kg { get; set; }
        public double? Crates { get; set; }

        /// <summary>
        /// Refers to WorkTask.Id. Null for time not tied to a task.
        /// </summary>
        public string TaskId { get; set; }
        public string Note { get; set; }
    }
}
