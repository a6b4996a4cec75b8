namespace RevitLandscapePlugin.Core.Models
{
    /// <summary>How far a plant value's source can be trusted: the three words the editor shows,
    /// or None when no source is recorded.</summary>
    public enum SourceConfidence
    {
        None,
        Measured,
        Published,
        Estimate,
    }
}
