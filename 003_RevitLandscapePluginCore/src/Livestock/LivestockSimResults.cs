using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Livestock
{
    // ---- Output contract: a central estimate plus a P10-P90 band --------------
    public sealed class SimRange
    {
        public double P10 { get; set; }
        public double P50 { get; set; }
        public double P90 { get; set; }

        // Percentile of a trial sample (linear interpolation between order stats).
        public static SimRange Of(IEnumerable<double> values)
        {
            var v = values.OrderBy(x => x).ToArray();
            double At(double q)
            {
                // With 5 values and q = 0.9, i = 3.6, which gives v[3] + 0.6 × (v[4] − v[3]). The
                // hi clamp keeps a single-value sample in bounds, where all three percentiles
                // equal that value.
                var i = q * (v.Length - 1); var lo = (int)Math.Floor(i); var hi = Math.Min(v.Length - 1, lo + 1);
                return v[lo] + (v[hi] - v[lo]) * (i - lo);
            }
            // An empty sample yields all zeros, the same as a real all-zero result. At is never
            // reached with an empty array.
            return v.Length == 0 ? new SimRange() : new SimRange { P10 = At(0.1), P50 = At(0.5), P90 = At(0.9) };
        }
    }

    public sealed class GroupSimResult
    {
        public LivestockGroup Group { get; set; }
        public AnimalSpecies Species { get; set; }
        public AnimalBreed Breed { get; set; }
        /// <summary>
        /// Every range starts as zeros rather than null, so an unset figure reads as 0.
        /// </summary>
        public SimRange HeadsEnd { get; set; } = new SimRange();
        public SimRange Born { get; set; } = new SimRange();
        public SimRange Sold { get; set; } = new SimRange();
        public SimRange MeatKg { get; set; } = new SimRange();
        public SimRange MilkL { get; set; } = new SimRange();
        public SimRange Eggs { get; set; } = new SimRange();
        public SimRange Deaths { get; set; } = new SimRange();
        public SimRange Revenue { get; set; } = new SimRange();
        public SimRange FeedCost { get; set; } = new SimRange();
        public SimRange HealthCost { get; set; } = new SimRange();
        public SimRange OtherCost { get; set; } = new SimRange();
        public SimRange Margin { get; set; } = new SimRange();
        /// <summary>
        /// These dictionaries are get-only: fill them by adding keys.
        /// </summary>
        public Dictionary<string, SimRange> DeathsByCause { get; } = new Dictionary<string, SimRange>();
        // Per disease: new clinical cases, and deaths by cause of death.
        public Dictionary<string, SimRange> Cases { get; } = new Dictionary<string, SimRange>();
        public int HeadsStart { get; set; }
        // The modelled herd size for every month the horizon covers — one value per
        // month where HeadsStart, Born and Sold are aggregates over the whole run.
        public double[] MonthHeads { get; set; }
        public string Calibration { get; set; }
        public List<string> Notes { get; } = new List<string>();
    }

    public sealed class HerdSimResult
    {
        public HerdScenario Scenario { get; set; }
        public DateTime Start { get; set; }
        public double[] MonthHeads { get; set; }       // herd size per month (total)
        public SimRange Revenue { get; set; } = new SimRange();
        public SimRange Costs { get; set; } = new SimRange();
        public SimRange Margin { get; set; } = new SimRange();
        public SimRange Deaths { get; set; } = new SimRange();
        public List<GroupSimResult> Groups { get; } = new List<GroupSimResult>();
        public List<string> Notes { get; } = new List<string>();
    }
}
