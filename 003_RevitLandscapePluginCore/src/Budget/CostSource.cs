namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>Where a cost line's unit price came from.</summary>
    public enum CostSource { Auto, Estimate, ToFill }
}
