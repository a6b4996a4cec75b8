using System.Globalization;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Winter chilling need — deciduous trees need a number of cold hours / cold weeks to bloom and
    /// set a full crop (Kühl et al. 2012, Table 1; e.g. apple 1 000 h, walnut 1 350 h / 10 weeks).
    ///
    /// Colour is the share of the demand actually met by the winter at the site:
    ///     ≥ 100 % Green · 75–99 % Yellow · 50–74 % Orange · &lt; 50 % Red.
    /// A mild winter nets reduced flowering, smaller fruit, lower yield — never a plant death.
    ///
    /// Two ways to get the site's chilling, best first:
    ///   • weeks below 12 °C;
    ///   • chill hours, which may be estimated from monthly means (then flagged as such).
    /// </summary>
    public sealed class ChillingFactor : IToleranceFactor
    {
        /// <summary>
        /// The names mark lower bounds one band up: share ≥ YellowShare is Green, ≥ OrangeShare is
        /// Yellow, ≥ RedShare is Orange, below is Red. For example, 7 of 10 weeks gives 0.7, which
        /// is Orange.
        /// </summary>
        public const double YellowShare = 1.0, OrangeShare = 0.75, RedShare = 0.5;

        public string Key => "chilling";
        public string DisplayName => "Winter chilling";
        public string Unit => "weeks";

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site,
                                              ToleranceConversions conversions)
        {
            string F(double v) => v.ToString("0", CultureInfo.InvariantCulture);

            // "is not > 0" is true for null as well as for zero or negative values. A species
            // needs a positive weeks or hours figure to be graded at all.
            if (species?.ChillWeeksNeeded is not > 0 && species?.ChillHoursNeeded is not > 0)
                return ToleranceFactorResult.NoData("No winter chilling need in the library");

            // ---- the site's chilling: weeks below 12 °C first, chill hours second
            if (species.ChillWeeksNeeded is > 0 && site?.WeeksBelow12C is double wkSite)
            {
                var need = species.ChillWeeksNeeded.Value;
                double share = wkSite / need;
                string text = $"{F(wkSite)} weeks below 12 °C, needs {F(need)}";
                return Coded(share, text);
            }
            // Hours are used only when the species has no weeks need or the site has no weeks
            // figure. A species with both is graded on weeks whenever the site gives weeks.
            if (species.ChillHoursNeeded is > 0 && site?.ChillHours is double chSite)
            {
                var need = species.ChillHoursNeeded.Value;
                double share = chSite / need;
                string text = $"{F(chSite)} chill hours, needs {F(need)}";
                return Coded(share, text);
            }
            return ToleranceFactorResult.NoData("No winter temperature data for the site");

            ToleranceFactorResult Coded(double share, string baseText)
            {
                ToleranceLevel lvl = share >= YellowShare ? ToleranceLevel.Green
                                   : share >= OrangeShare ? ToleranceLevel.Yellow
                                   : share >= RedShare ? ToleranceLevel.Orange : ToleranceLevel.Red;
                string t = baseText;
                if (lvl != ToleranceLevel.Green) t += ": poor flowering, smaller crop";
                // site cannot be null here, because Coded is reached only after a site?. pattern
                // matched. Estimated chilling also sets the result's uncertain flag.
                if (site.ChillFromMeans) t += " (estimated from monthly means)";
                return new ToleranceFactorResult(lvl, FactorText.WithSource(t, site, Key),
                                                 site.ChillFromMeans) { Detail = share };
            }
        }
    }
}
