using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>One return scenario: the revenue change it assumes and the resulting NPV,
    /// IRR and payback. Payback is the first year cumulative net reaches zero; null when
    /// the horizon ends before that.</summary>
    public sealed class ReturnCase
    {
        public double RevenueChangePct { get; set; }
        public double Npv { get; set; }
        public double? IrrPct { get; set; }
        public int? PaybackYear { get; set; }
    }

    /// <summary>The whole capital-appraisal result: the headline case plus ±20 % revenue
    /// sensitivity.</summary>
    public sealed class InvestmentSummary
    {
        public double SetupCost { get; set; }
        public double DiscountPct { get; set; }
        public int HorizonYears { get; set; }
        public double TotalNet { get; set; }
        public double Npv { get; set; }
        public double? IrrPct { get; set; }
        public int? PaybackYear { get; set; }
        /// <summary>Largest cumulative negative net — the purse the setup alone must carry,
        /// whether or not revenue ever repays it.</summary>
        public double PeakFunding { get; set; }
        public double? BreakEvenRevenuePct { get; set; }
        public List<ReturnCase> Cases { get; set; } = new List<ReturnCase>();
    }

    /// <summary>
    /// Capital appraisal of the planting: the setup cost as Year 0, followed by each
    /// year's revenue less its running cost.
    /// </summary>
    public static class InvestmentReturn
    {
        /// <summary>Plus/minus percentage for the revenue sensitivity cases.</summary>
        public const double SensitivityPct = 20;

        /// <summary>Minimum share of the establishment quantities that need a price
        /// before the costs count as known.</summary>
        public const double MinPricedPct = 80;

        /// <summary>True when enough of the catalogued, named establishment quantity has
        /// been priced to compute on.</summary>
        public static bool CostsKnown(BudgetPlan plan)
        {
            // Null plan means not known; exactly 80 % already counts.
            return plan != null && plan.CompletenessPercent >= MinPricedPct;
        }

        /// <summary>Returns null when there is no plan or no year with revenue.</summary>
        public static InvestmentSummary From(BudgetPlan plan, IncomePlan income, double discountPct)
        {
            List<IncomeYear> years = income?.Years;
            // At least one year must carry revenue; other years may leave it null.
            if (plan == null || years == null || years.Count == 0 || !years.Any(y => y.Revenue.HasValue))
                return null;

            double setup = plan.EstablishmentTotal;
            double d = discountPct / 100.0;
            var s = new InvestmentSummary { SetupCost = setup, DiscountPct = discountPct, HorizonYears = years.Count };

            double cumulative = -setup;
            // Peak funding starts at the setup, so it is never below it even if every later year
            // is positive.
            s.PeakFunding = setup;
            s.TotalNet = -setup;
            foreach (IncomeYear y in years)
            {
                s.TotalNet += y.Net ?? 0;
                cumulative += y.Net ?? 0;
                // Setup 1000 followed by nets of -200 and +500 gives cumulative -1200 then -700,
                // so the peak is 1200. A missing net counts as zero.
                s.PeakFunding = Math.Max(s.PeakFunding, -cumulative);
            }
            double[] flows = Flows(setup, years, 1.0);
            s.Npv = Npv(flows, d);
            s.IrrPct = Irr(flows);
            s.PaybackYear = Payback(setup, years, 1.0);

            // Break-even revenue: the share of the discounted revenue that the setup and
            // the discounted running costs take up.
            double discountedRevenue = 0, discountedCost = setup;
            for (int i = 0; i < years.Count; i++)
            {
                // Year i is discounted by i + 1 periods, matching Npv, where index 0 is the setup.
                double f = Math.Pow(1 + d, i + 1);
                discountedRevenue += (years[i].Revenue ?? 0) / f;
                discountedCost += years[i].Cost / f;
            }
            // Cost 900 against revenue 1200 (both discounted) gives 75 %, meaning revenue could
            // fall a quarter before NPV reaches zero. Above 100 %, revenue never covers cost at
            // this rate.
            s.BreakEvenRevenuePct = discountedRevenue > 0 ? discountedCost / discountedRevenue * 100 : (double?)null;

            // Only revenue is scaled in these cases; costs stay as planned.
            foreach (double pct in new[] { -SensitivityPct, SensitivityPct })
            {
                double factor = 1 + pct / 100.0;
                double[] f = Flows(setup, years, factor);
                s.Cases.Add(new ReturnCase
                {
                    RevenueChangePct = pct,
                    Npv = Npv(f, d),
                    IrrPct = Irr(f),
                    PaybackYear = Payback(setup, years, factor),
                });
            }
            return s;
        }

        private static double[] Flows(double setup, IReadOnlyList<IncomeYear> years, double revenueFactor)
        {
            var f = new List<double> { -setup };
            // A missing revenue counts as zero, and the cost is subtracted unscaled.
            foreach (IncomeYear y in years) f.Add((y.Revenue ?? 0) * revenueFactor - y.Cost);
            return f.ToArray();
        }

        /// <summary>Net present value; Year 0 (the setup) is already a negative flow and is
        /// not discounted.</summary>
        public static double Npv(IReadOnlyList<double> flows, double rate)
        {
            double npv = 0;
            // Flow t is divided by (1 + rate)^t, so the setup at t = 0 is divided by 1.
            for (int t = 0; t < flows.Count; t++) npv += flows[t] / Math.Pow(1 + rate, t);
            return npv;
        }

        /// <summary>Internal rate of return as a percentage by bisection on [-95 %, 1000 %],
        /// or null where no single sign change exists (flows never go negative, or stay
        /// negative) — IRR of a flow that cannot recover is undefined, not zero.</summary>
        public static double? Irr(IReadOnlyList<double> flows)
        {
            if (!flows.Any(f => f < 0) || !flows.Any(f => f > 0)) return null;
            double lo = -0.95, hi = 10.0;
            double fLo = Npv(flows, lo), fHi = Npv(flows, hi);
            // NPV with the same sign at both bounds brackets no root. With several sign changes,
            // the root found is whichever the halving reaches.
            if (fLo * fHi > 0) return null;
            // 200 halvings of the 10.95-wide interval go far below double precision.
            for (int i = 0; i < 200; i++)
            {
                double mid = (lo + hi) / 2;
                double fMid = Npv(flows, mid);
                if (fLo * fMid <= 0) { hi = mid; fHi = fMid; }
                else { lo = mid; fLo = fMid; }
            }
            // The rate is returned as a percentage: 0.1 becomes 10.
            return (lo + hi) / 2 * 100.0;
        }

        private static int? Payback(double setup, IReadOnlyList<IncomeYear> years, double factor)
        {
            double cumulative = -setup;
            foreach (IncomeYear y in years)
            {
                cumulative += (y.Revenue ?? 0) * factor - y.Cost;
                // The year number is returned, not the index, and a cumulative of exactly zero
                // already counts as paid back.
                if (cumulative >= 0) return y.Year;
            }
            return null;
        }
    }
}
