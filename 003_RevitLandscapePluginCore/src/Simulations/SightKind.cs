namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>What a sight check is drawn as: a line from a viewer to a target, a camera's
    /// cone of view, or the sight triangle of a junction.</summary>
    public enum SightKind { Line, Cone, Triangle }
}
