using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// Computes a scenario's revenue per year and cumulative: the per-year product quantity
    /// times the scenario's price for that product at that year, compounded from a base price
    /// and a yearly percentage change.
    /// </summary>
    public static class Revenue
    {
        /// <summary>
        /// Overwrites forecast.Revenue and forecast.CumulativeRevenue. Products with no price
        /// contribute zero. Products sharing a Family are alternatives: only the first priced Group
        /// counts, with a warning. With operating costs, also fills OperatingCost and Net.
        /// </summary>
        public static void Apply(ProductionForecast f, ProductionScenario scenario, double[] operatingCost)
        {
            // Each product's Quantity needs at least horizon entries.
            int horizon = f.Horizon;
            var rev = new double[horizon];

            // Which products count toward totals: products sharing a Family are alternatives, and
            // products sharing a Group are the same harvest - within a family only the first priced
            // Group counts. Additive products always count.
            var counted = new HashSet<string>();
            // A product without a Family forms its own family.
            foreach (var g in f.Products.GroupBy(pr => pr.Family ?? pr.ProductId))
            {
                // Distinct keeps first-seen order, so the first priced group in product-list order
                // wins. Additive products never compete.
                var pricedGroups = g.Where(pr => !pr.Additive && scenario?.Prices?.Any(x => x.ProductId == pr.ProductId && x.PricePerUnit != null) == true)
                    .Select(pr => pr.Group ?? pr.ProductId).Distinct().ToList();
                if (pricedGroups.Count > 1)   // more than one priced alternative group in one family
                {
                    f.Warnings.Add(string.Join(" + ",
                        g.Where(pr => !pr.Additive && pricedGroups.Skip(1).Contains(pr.Group ?? pr.ProductId)).Select(pr => pr.Name))
                      + ": an alternative to " + string.Join(" + ", g.Where(pr => (pr.Group ?? pr.ProductId) == pricedGroups[0]).Select(pr => pr.Name))
                      + " (the same harvest) - only " + string.Join(" + ", g.Where(pr => (pr.Group ?? pr.ProductId) == pricedGroups[0]).Select(pr => pr.Name))
                      + " is counted in the revenue");
                }
                // Additive products always count. Otherwise only the first priced group counts,
                // and a family with no priced group counts no non-additive product.
                foreach (var pr in g)
                    if (!pr.Additive && (pricedGroups.Count == 0 || (pr.Group ?? pr.ProductId) != pricedGroups[0])) continue;
                    else counted.Add(pr.ProductId);
            }

            foreach (var product in f.Products)
            {
                // With duplicate prices, the first one sets the price.
                ProductPrice pp = scenario?.Prices?.FirstOrDefault(p => p.ProductId == product.ProductId);
                product.Price = pp?.PricePerUnit;
                product.Revenue = new double[horizon];
                product.CumulativeRevenue = new double[horizon];
                product.Counted = counted.Contains(product.ProductId);

                // An uncounted or unpriced product still gets Price and zero-filled arrays.
                bool priced = pp != null && pp.PricePerUnit != null && product.Counted;
                double run = 0;
                for (int i = 0; i < horizon; i++)
                {
                    if (priced)
                    {
                        // Compounded from year index 0. Example: a base of 10 at 3% gives 10.609
                        // at i = 2.
                        double p = pp.PricePerUnit.Value * Math.Pow(1 + pp.YearlyChangePct / 100.0, i);
                        product.Revenue[i] = product.Quantity[i] * p;
                        run += product.Revenue[i];
                        product.CumulativeRevenue[i] = run;
                        rev[i] += product.Revenue[i];
                    }
                }
            }

            f.Revenue = rev;
            var cumu = new double[horizon];
            double runRev = 0;
            for (int i = 0; i < horizon; i++)
            {
                cumu[i] = runRev += rev[i];
            }
            f.CumulativeRevenue = cumu;

            // A null or empty cost array leaves OperatingCost and Net unchanged. Example: costs
            // [100, 50] over 4 years give 100, 50, 50, 50.
            if (operatingCost != null && operatingCost.Length > 0)
            {
                // Operating cost by year; the last value holds past the end of the given costs.
                f.OperatingCost = Enumerable.Range(0, horizon).Select(y => y < operatingCost.Length
                    ? operatingCost[y] : operatingCost[operatingCost.Length - 1]).ToArray();
                f.Net = Enumerable.Range(0, horizon).Select(y => f.Revenue[y] - f.OperatingCost[y]).ToArray();
            }
        }
    }
}
