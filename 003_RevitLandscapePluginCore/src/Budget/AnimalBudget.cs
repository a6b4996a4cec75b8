using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>The part of a plan that is not a plant layer: the costs it carries, the
    /// structures it adds and the revenue it is expected to bring.</summary>
    public sealed class AnimalBudget
    {
        /// <summary>Expected annual revenue for this design, in the plan's currency.</summary>
        public double RevenuePerYear { get; set; }
        /// <summary>A line(s) of working: what was counted, and where it came from.</summary>
        public string? Note { get; set; }
        /// <summary>Costs carried, one line per thing carried.</summary>
        public List<AnimalBudgetLine> Costs { get; } = new List<AnimalBudgetLine>();
        /// <summary>Establishment for structures the drawing defines itself.</summary>
        public List<AnimalStructureLine> Structures { get; } = new List<AnimalStructureLine>();
    }

    /// <summary>
    /// A structure counted in the drawing. It is priced through PriceKey, while Item and Unit only
    /// feed the working note.
    /// </summary>
    public sealed class AnimalStructureLine
    {
        /// <summary>What the drawing called them, for the working note.</summary>
        public string Item { get; set; } = null!;
        /// <summary>The price-table key to be priced against.</summary>
        public string PriceKey { get; set; } = null!;
        public double Qty { get; set; }
        /// <summary>The unit word for the work note, e.g. "boxes", "buildings".</summary>
        public string? Unit { get; set; }
    }

    /// <summary>
    /// One yearly cost the animals carry, with an optional month-by-month spread of PerYear.
    /// </summary>
    public sealed class AnimalBudgetLine
    {
        public string Item { get; set; } = null!;
        public double PerYear { get; set; }
        /// <summary>How that year's <see cref="PerYear"/> is spread month by month: twelve
        /// weights, or null.</summary>
        public double[]? MonthWeights { get; set; }
    }
}
