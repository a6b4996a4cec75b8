/*
 * Holds one preplanned measure as plain data, with its schedule, target zones and plants, origin
 * and optional hours.
 */
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Eine vorgeplante Maßnahme.</summary>
    public sealed class PlannedOperation
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Day defaults to 1, so a measure given only a month points at that month's first day.
        /// </summary>
        public int Day { get; set; } = 1;
        public List<string> ZoneIds { get; set; } = new List<string>();
        public List<int> PlantIds { get; set; } = new List<int>();
        public string Source { get; set; }       // „Liste #1" | „Artbedarf" | …
        public double? Hours { get; set; }
        public string Note { get; set; }
    }
}
