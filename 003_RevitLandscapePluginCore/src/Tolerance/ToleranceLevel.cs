namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// How well a site suits a species for one factor, or overall. Green to Red rise from 0 to 3,
    /// in the order of the 0..3 codes of the categorical tables (0 = optimal, 1-3 = tolerance
    /// level), so a larger value is worse. NoData sits below Green and is neutral when levels are
    /// combined.
    /// </summary>
    public enum ToleranceLevel
    {
        NoData = -1,
        Green = 0,
        Yellow = 1,
        Orange = 2,
        Red = 3,
    }

    /// <summary>Which side of a numeric tolerance band a factor checks.</summary>
    public enum ToleranceSide
    {
        /// <summary>Both too low and too high count.</summary>
        Both,
        /// <summary>Only a value below the band counts (e.g. soil depth, minimum temperature).</summary>
        LowOnly,
        /// <summary>Only a value above the band counts (e.g. maximum temperature).</summary>
        HighOnly,
    }

    /// <summary>
    /// One factor the <see cref="ToleranceEvaluator"/> rates a species against a site for.
    /// </summary>
    public interface IToleranceFactor
    {
        /// <summary>Unique key, e.g. "soil_ph"; results are stored under it.</summary>
        string Key { get; }

        string DisplayName { get; }

        /// <summary>Unit of the site value, empty for categorical factors.</summary>
        string Unit { get; }

        ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions);
    }
}
