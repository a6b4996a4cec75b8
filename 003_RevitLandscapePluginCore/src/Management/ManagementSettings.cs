using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Small farm-wide settings the farm manager edits once.</summary>
    public sealed class ManagementSettings
    {
        /// <summary>
        /// These defaults apply to a new settings object and to a file that omits the key.
        /// </summary>
        public string Currency { get; set; } = "TND";
        /// <summary>
        /// Farm-wide rates, used unless a Worker carries rates of their own. Both start at zero
        /// until the manager enters them.
        /// </summary>
        public double DailyWage { get; set; }
        public double PieceRate { get; set; }
        public double MinimumDailyWage { get; set; }
        public string PieceUnit { get; set; } = "kg";
        public double CrateKg { get; set; } = 20;
        /// <summary>
        /// Same units as Treatment.WindMs and Treatment.TempC: metres per second and degrees
        /// Celsius.
        /// </summary>
        public double SprayMaxWindMs { get; set; } = 5.0;
        public double SprayMaxTempC { get; set; } = 30.0;
        /// <summary>
        /// A count of days, not a date.
        /// </summary>
        public int ExpiryWarningDays { get; set; } = 60;

        /// <summary>
        /// Supplier-defined CSV mappings, saved per file shape after the user maps columns
        /// once.
        /// </summary>
        public List<SensorImportProfile> SensorImports { get; set; } = new List<SensorImportProfile>();

        public long SensorCloudRev { get; set; }
        public string CloudSyncedAt { get; set; }

        /// <summary>
        /// Whether measured sensor data is used.
        /// </summary>
        public bool UseMeasuredData { get; set; }

        /// <summary>
        /// Compliance modes the export can be assessed against.
        /// </summary>
        public List<string> Audits { get; set; } = new List<string>();

        /// <summary>
        /// Task keys ("rule|zoneId|season") the engineer dismissed from the Management task
        /// list.
        /// </summary>
        public List<string> DismissedTaskKeys { get; set; } = new List<string>();

        /// <summary>
        /// Ids of shared WorkTasks this machine already adopted (synced, deleted, or
        /// dismissed), so a deleted task does not simply re-download on the next sync.
        /// </summary>
        public List<string> CloudTaskIds { get; set; } = new List<string>();

        /// <summary>
        /// Farm measurements deleted on this machine that the cloud still holds.
        /// </summary>
        public List<FarmMeasurement> CloudMeasurementsDeleted { get; set; } = new List<FarmMeasurement>();
    }
}
