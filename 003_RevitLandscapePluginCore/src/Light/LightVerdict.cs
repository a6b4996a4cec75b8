namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>Whether a planting's light over its season meets its species' need.</summary>
    public enum LightVerdict
    {
        /// <summary>No light need to test against (no species requirement, or not assessed).</summary>
        NotApplicable,
        Suitable,
        Marginal,
        Unsuitable,
    }
}
