using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>Money for one year, spread over its twelve months.</summary>
    public sealed class MonthlyCash
    {
        public int Year { get; set; }
        /// <summary>Total outlay in that month.</summary>
        public double[] Total { get; set; } = new double[12];
        /// <summary>The outlay per category of line, month by month.</summary>
        public Dictionary<string, double[]> ByCategory { get; set; } = new Dictionary<string, double[]>();
        /// <summary>Workers needed per day in each month.</summary>
        public double[] WorkersPerDay { get; set; } = new double[12];
        /// <summary>
        /// Both peak figures need WorkersPerDay to hold at least one value.
        /// </summary>
        public double PeakWorkersPerDay => WorkersPerDay.Max();
        /// <summary>
        /// Months are 1-based. On a tie the earliest peak month wins, so an all-zero year gives 1.
        /// </summary>
        public int PeakLabourMonth => Array.IndexOf(WorkersPerDay, WorkersPerDay.Max()) + 1;
        /// <summary>
        /// Takes the three costliest months and returns them in calendar order; on ties the earlier
        /// months are kept.
        /// </summary>
        public List<int> HighestMonths => Enumerable.Range(1, 12)
            .OrderByDescending(m => Total[m - 1]).Take(3).OrderBy(m => m).ToList();
        /// <summary>Set when the monthly split is not complete.</summary>
        public bool Incomplete { get; set; }
    }
}
