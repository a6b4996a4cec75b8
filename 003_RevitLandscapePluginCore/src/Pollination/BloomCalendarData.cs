/*
 * Data holders for a bloom calendar. Each bar carries one species' pollen-shedding and receptive
 * months, and each pair links a pollen source to a receiver with their overlapping months. The
 * calendar gathers the warnings from every pair that produces one.
 */
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Pollination
{
    public sealed class BloomBar
    {
        public string SpeciesId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public bool FromFlowering { get; set; }
        public List<int> Shedding { get; set; } = new List<int>();
        public List<int> Receptive { get; set; } = new List<int>();
        public int Plants { get; set; }
    }

    public sealed class BloomPair
    {
        public string SourceId { get; set; }
        public string SourceName { get; set; }
        public string ReceiverId { get; set; }
        public string ReceiverName { get; set; }
        public List<int> OverlapMonths { get; set; } = new List<int>();
        public double Overlap { get; set; }
        public bool Known { get; set; }
        /// <summary>
        /// A pair with unknown bloom periods is never a mismatch. Only a known pair with overlap of
        /// zero or less counts.
        /// </summary>
        public bool Mismatch => Known && Overlap <= 0;
        /// <summary>
        /// Null for a known pair with positive overlap. An unknown pair always yields text.
        /// </summary>
        public string Warning => Known
            ? (Mismatch ? SourceName + " -> " + ReceiverName + ": no bloom overlap - it gives no pollen." : null)
            : SourceName + " -> " + ReceiverName + ": bloom periods unknown, overlap taken as 1.";
    }

    public sealed class BloomCalendarData
    {
        public List<BloomBar> Bars { get; set; } = new List<BloomBar>();
        public List<BloomPair> Pairs { get; set; } = new List<BloomPair>();
        /// <summary>
        /// Rebuilt from Pairs on every read, skipping pairs whose Warning is null.
        /// </summary>
        public List<string> Warnings => Pairs.Select(p => p.Warning).Where(w => w != null).ToList();
    }
}
