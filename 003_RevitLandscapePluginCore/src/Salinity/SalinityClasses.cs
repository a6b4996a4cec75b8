namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// Degree of restriction on use of an irrigation water or a soil (FAO, Ayers &amp; Westcot
    /// 1985). Values rise with severity, so a larger value is worse.
    /// </summary>
    public enum Restriction
    {
        None,
        SlightToModerate,
        Severe,
    }

    /// <summary>How well a rootstock keeps sodium and chloride out of the scion.</summary>
    public enum RootstockExclusion
    {
        Low,
        Medium,
        High,
    }

    /// <summary>
    /// Relative-yield class of a salinity result. Values rise from Green to NotViable, so a larger
    /// value is worse.
    /// </summary>
    public enum YieldClass
    {
        Green,
        Yellow,
        Orange,
        Red,
        NotViable,
    }

    /// <summary>Salt-tolerance response curve used for the yearly relative yield.</summary>
    public enum SalinityYieldModel
    {
        /// <summary>Threshold and slope (Maas &amp; Hoffman 1977): linear decline above the threshold.</summary>
        MaasHoffman,
        /// <summary>Sigmoid around EC50 (van Genuchten &amp; Hoffman 1984), when the crop has one.</summary>
        Sigmoid,
    }
}
