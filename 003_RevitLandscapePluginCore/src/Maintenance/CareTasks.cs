using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Maintenance
{
    /// <summary>
    /// Bridge between explicit CareTask records and the MaintenanceTask schedule the
    /// planner consumes. The conversion is 1:1: each CareTask already names its month,
    /// its trees, and its hours per tree.
    /// </summary>
    public static class CareTasks
    {
        public static MaintenanceTask ToMaintenanceTask(CareTask care)
        {
            var freq = new double[12];
            // Month must be 1–12, or this throws.
            freq[care.Month - 1] = 1.0; // this business does a task once, at its named month

            var perPlant = new Dictionary<int, double>();
            // Keys that do not parse as integers are dropped. "07" and "7" both map to plant 7,
            // and the later one wins.
            foreach (var kv in care.HoursPerTree)
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int instanceId))
                    perPlant[instanceId] = kv.Value * 60;

            // A missing category defaults to "pruning". Each task carries 10 setup minutes.
            return new MaintenanceTask
            {
                Id = "care_" + care.Id,
                Name = care.Name,
                Category = string.IsNullOrEmpty(care.Category) ? "pruning" : care.Category,
                TargetKind = MaintenanceTargetKind.Instances,
                TargetInstanceIds = new HashSet<int>(care.InstanceIds),
                MinutesByInstance = perPlant,
                Driver = MaintenanceDriver.PerPlant,
                StdMinutesPerUnit = 0,          // ignored for PerPlant; MinutesByInstance is authoritative
                FrequencyByMonth = freq,
                SetupMinutes = 10,
                Source = care.Source ?? "care task of " + care.Date
            };
        }

        /// <summary>Convert a whole year's authored schedule. Each CareTask with trees
        /// becomes one task in its named month.</summary>
        public static List<MaintenanceTask> ToMaintenanceTasks(IEnumerable<CareTask> tasks)
        {
            // Tasks with no trees are dropped. A null input gives an empty list.
            return (tasks ?? Enumerable.Empty<CareTask>())
                .Where(t => t.InstanceIds.Count > 0)
                .Select(ToMaintenanceTask)
                .ToList();
        }
    }
}
