using System.Collections.Generic;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// A plain, WPF-free snapshot of everything the Plan screen's 2D scene needs
/// to draw. Keeping the scene description free of any WPF types is what
/// makes it safe to serialize with System.Text.Json for the browser preview.
/// </summary>
public sealed class PlanScene
{
    /// <summary>
    /// These collections are get-only and created empty, so they are never null. Fill them with
    /// Add.
    /// </summary>
    public List<PlanPlant> Plants { get; } = new();
    public List<IReadOnlyList<PointXY>> Fields { get; } = new();
    public List<IReadOnlyList<PointXY>> Structures { get; } = new();
    /// <summary>Centre line start x, y, end x, y, and width.</summary>
    public List<(double X0, double Y0, double X1, double Y1, double Width)> Hedges { get; } = new();
    /// <summary>Both trees' own ids plus whether their root zones
    /// overlap.</summary>
    public List<(int IdA, int IdB, bool RootOverlap)> CollisionPairs { get; } = new();
    /// <summary>Pair of tree ids -> hex color for tinting a hovered tree's
    /// own root ring.</summary>
    public Dictionary<(int IdA, int IdB), string> RootPairHex { get; } = new();
    /// <summary>Each entry: polygon, outline hex, fill hex, dashed?</summary>
    public List<(IReadOnlyList<PointXY> Points, string StrokeHex, string FillHex, bool Dashed)> IrrigationZones { get; } = new();
    /// <summary>
    /// Only EmitterRings carries a radius, stated in pixels.
    /// </summary>
    public List<(double X, double Y)> EmitterDots { get; } = new();
    public List<(double X, double Y, double RadiusPixels)> EmitterRings { get; } = new();

    /// <summary>
    /// All mode flags start false.
    /// </summary>
    public bool CollisionMode { get; set; }
    public bool Satellite { get; set; }
    public bool IrrigationMode { get; set; }
}

/// <summary>
/// One tree/shrub/climber marker: position/radii already in viewport pixels,
/// colors already as final CSS hex.
/// </summary>
public sealed class PlanPlant
{
    public int Id { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double CanopyRadius { get; set; }
    public double RootRadius { get; set; }
    /// <summary>
    /// Label starts null despite its non-nullable type, so set it before the plant is drawn or
    /// serialized.
    /// </summary>
    public string Label { get; set; } = null!;
    /// <summary>
    /// These default colours apply to any plant whose colours are not assigned.
    /// </summary>
    public string FillHex { get; set; } = "#5b6270";
    public string RingHex { get; set; } = "#1f2328";
    /// <summary>Root rating highlight hex - null when none applies.</summary>
    public string? RootRatingHex { get; set; }
    /// <summary>
    /// Group and GroupName may be null for an ungrouped plant.
    /// </summary>
    public string? Group { get; set; }
    public string? GroupName { get; set; }
    public bool RootCollision { get; set; }
    public bool FoliageCollision { get; set; }
}
