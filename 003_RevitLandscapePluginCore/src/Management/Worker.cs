using System;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Other records point to a worker by Id: TimeEntry.WorkerId, Treatment.OperatorId and
    /// WorkTask.WorkerIds.
    /// </summary>
    public sealed class Worker
    {
        public string Id { get; set; } = NewId();
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Role { get; set; } = "worker";      // worker | supervisor | engineer
        public bool Active { get; set; } = true;

        /// <summary>
        /// Labour is paid by how the work is paid: <c>daily</c>, <c>piecework</c>, or unset
        /// (use the farm default). Rates here override the farm defaults per person.
        /// </summary>
        public string PayMode { get; set; }
        /// <summary>
        /// Nullable, so a worker with no rate of their own can be told apart from one paid zero.
        /// </summary>
        public double? DailyWage { get; set; }
        public double? PieceRate { get; set; }

        /// <summary>Cloud identity, so a cloud task can pick them up.</summary>
        public string CloudUserId { get; set; }
        public string CloudPersonId { get; set; }

        /// <summary>A group the worker belongs to, e.g. "Pond team".</summary>
        public string Team { get; set; }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. Every record type here takes its
        /// default Id from this.
        /// </summary>
        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
