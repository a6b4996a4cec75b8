namespace RevitLandscapePlugin.Core.Irrigation
{
    /// <summary>How bad a finding is.</summary>
    public enum IssueSeverity { Info, Warning, Red }
}
