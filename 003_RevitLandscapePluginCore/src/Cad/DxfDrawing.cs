using System.Collections.Generic;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Cad;

/// <summary>
/// The shapes taken out of a drawing, in metres.
/// </summary>
public sealed class DxfDrawing
{
    /// <summary>
    /// These are already in metres. The planner's thresholds (0.15 m, 0.25 m2, 25 m) rely on that.
    /// </summary>
    public List<CadItem> Items { get; } = new();

    /// <summary>Metres in one drawing unit, or null when the file says nothing about units.</summary>
    public double? MetersPerUnit { get; set; }
    /// <summary>
    /// Reported alongside MetersPerUnit and not used for scaling here.
    /// </summary>
    public string UnitName { get; set; }

    /// <summary>Open polylines are kept out of the plan: an outline that is not closed has no area.</summary>
    public int OpenLinesSkipped { get; set; }

    /// <summary>Entities that are not a shape.</summary>
    public int OtherSkipped { get; set; }
}
