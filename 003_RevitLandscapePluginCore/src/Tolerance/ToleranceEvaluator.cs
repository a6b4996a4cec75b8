/*
 * Rates one species against one site by running each factor in order and folding the per-factor
 * results into one ToleranceResult. Each factor's level, reason and optional detail are stored
 * under its key, and the overall level is the worst rated level; ToleranceLevels.Worst treats
 * NoData as neutral.
 */
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Evaluates a species against a site across all registered factors, taking the
    /// worst level and gathering per-factor reasons. The factor set and the conversion
    /// tables are injectable.
    /// </summary>
    public sealed class ToleranceEvaluator
    {
        private readonly IReadOnlyList<IToleranceFactor> _factors;
        private readonly ToleranceConversions _conversions;

        public ToleranceEvaluator(IReadOnlyList<IToleranceFactor> factors = null,
                                  ToleranceConversions conversions = null)
        {
            _factors = factors ?? ToleranceFactorRegistry.CreateDefault();
            _conversions = conversions ?? ToleranceConversions.LoadDefault();
        }

        public IReadOnlyList<IToleranceFactor> Factors => _factors;

        public ToleranceResult Evaluate(SpeciesTolerance species, SiteConditions site)
        {
            var result = new ToleranceResult();
            // A null site becomes an empty SiteConditions, so each factor receives a non-null
            // site.
            site = site ?? new SiteConditions();

            foreach (var factor in _factors)
            {
                var r = factor.Evaluate(species, site, _conversions);
                // Two factors with the same key would overwrite each other in these maps, but both
                // would still count toward Overall.
                result.PerFactor[factor.Key] = r.Level;
                result.Reasons[factor.Key] = r.Reason;
                if (r.Detail != null) result.Details[factor.Key] = r.Detail;

                // A NoData factor marks the result incomplete, and its uncertainty flags are never
                // recorded.
                if (r.Level == ToleranceLevel.NoData)
                {
                    result.Incomplete = true;
                }
                else
                {
                    if (r.Uncertain) result.UncertainFactors.Add(factor.Key);
                    if (r.LimitUnknown) result.LimitUnknownFactors.Add(factor.Key);
                }

                result.Overall = ToleranceLevels.Worst(result.Overall, r.Level);
            }
            return result;
        }
    }
}
