namespace RevitLandscapePlugin.Core.Nutrient
{
    /// <summary>
    /// One element's supply, in order of concern (<see cref="MineralStatusAnalyzer.Worst"/>
    /// ranks by the underlying values). The display scale's names stand for the same states:
    /// Unknown is NoData, Optimal is Adequate, Sufficient is Watch, Deficient is LikelyShort.
    /// </summary>
    public enum MineralStatus
    {
        NoData,
        Adequate,
        Watch,
        LikelyShort,
        Excess,
        Unknown = NoData,
        Optimal = Adequate,
        Sufficient = Watch,
        Deficient = LikelyShort,
    }
}
