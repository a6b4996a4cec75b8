using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Services;

/// <summary>A host that can show a hedge preview before it is placed.</summary>
public interface IWelroViaPreviewHost
{
    /// <summary>
    /// This isn't part of IWelroViaHost, so test whether the host also implements it before asking
    /// for a preview.
    /// </summary>
    void PreviewHedge(System.Collections.Generic.List<PointXY> path, System.Collections.Generic.List<PointXY> plants, string label);
}
