using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>
    /// Investment side of the feasibility study: establishment cost, running cost by year,
    /// and how far along the prices are.
    /// </summary>
    public sealed class BudgetPlan
    {
        public string Currency { get; set; } = null!;
        public BudgetSettings Settings { get; set; } = null!;
        public AnimalBudget? Animals { get; set; }
        public List<BudgetLine> Establishment { get; set; } = new List<BudgetLine>();
        public List<BudgetLine> Running { get; set; } = new List<BudgetLine>();
        /// <summary>Quantities behind the running lines, one entry per modelled year.</summary>
        public List<YearQuantities> Years { get; set; } = new List<YearQuantities>();
        /// <summary>
        /// Unpriced lines count as 0, so the total stays low until every price is filled.
        /// </summary>
        public double EstablishmentTotal => Establishment.Sum(l => l.Total ?? 0);
        public double YearTotal(int yearIndex) => Running.Sum(l => l.TotalInYear(yearIndex) ?? 0);
        /// <summary>
        /// Lines that need no price never appear in ToFill or in the counts below.
        /// </summary>
        public List<BudgetLine> ToFill => Establishment.Concat(Running).Where(l => l.NeedsPrice && l.UnitPrice == null).ToList();
        public int PricedRows => Establishment.Concat(Running).Count(l => l.NeedsPrice && l.UnitPrice != null);
        public int PriceRows => Establishment.Concat(Running).Count(l => l.NeedsPrice);
        /// <summary>
        /// With no lines needing a price the budget reads 100% complete; 3 priced out of 4 gives
        /// 75%.
        /// </summary>
        public double CompletenessPercent => PriceRows == 0 ? 100.0 : 100.0 * PricedRows / PriceRows;
        /// <summary>
        /// Items are counted by distinct PriceKey, so two lines sharing a key count once. The
        /// percent is rounded to a whole number.
        /// </summary>
        public string CompletenessText => $"Budget {CompletenessPercent:0}% complete - {ToFill.Select(l => l.PriceKey).Distinct().Count()} item(s) to fill";
    }
}
