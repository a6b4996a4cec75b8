using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations;

/// <summary>3.10 Fire radiation: distance bands around buildings and the
/// crown-to-crown spacing that is checked against them.</summary>
public sealed class FireSettings
{
    /// <summary>Crown closer than this to a building: flag.</summary>
    public double ImmediateM { get; set; } = 1.5;
    /// <summary>
    /// Outer distance bands from a building, in metres. They grow outward from ImmediateM: 1.5, 9,
    /// then 30.
    /// </summary>
    public double IntermediateM { get; set; } = 9.0;
    public double ExtendedM { get; set; } = 30.0;
    /// <summary>Crown-to-crown spacing: anything tighter is flagged.</summary>
    public double CrownSpacingM { get; set; } = 3.0;
}

/// <summary>
/// Kind and Text are always set once built. Label and Building may stay null.
/// </summary>
public sealed class FireFlag
{
    public int PlantId { get; set; }
    public string? Label { get; set; }
    public string? Building { get; set; }
    public string Kind { get; set; } = null!;
    public double FirstYear { get; set; }
    public string Text { get; set; } = null!;
}
