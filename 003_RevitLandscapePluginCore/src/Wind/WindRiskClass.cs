namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// Wind risk class of a tree (labels and colours in <see cref="WindRiskClasses"/>). Values rise
    /// from Green to Red, so a larger value is a higher risk.
    /// </summary>
    public enum WindRiskClass
    {
        Green,
        Yellow,
        Orange,
        Red,
    }

    /// <summary>What a wind barrier is: a single tree crown, a hedge line, or a built structure.</summary>
    public enum WindBarrierKind
    {
        Tree,
        Hedge,
        Structure,
    }
}
