namespace RevitLandscapePlugin.Core.Site
{
    /// <summary>Age class of a tree to detect: young (to 40 % of maturity), adult (to maturity),
    /// old (past maturity).</summary>
    public enum TreeAgeClass
    {
        Young,
        Adult,
        Old,
    }
}
