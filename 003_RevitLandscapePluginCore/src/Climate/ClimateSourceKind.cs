namespace RevitLandscapePlugin.Core.Climate
{
    /// <summary>How a climate was obtained.</summary>
    public enum ClimateSourceKind { Online, Csv, Demo }
}
