using System.Collections.Generic;
using System.Windows.Media;

namespace WelroVia.Desktop;

/// <summary>One row of a layer's legend.</summary>
public sealed class LegendRow
{
    public string? Label { get; set; }
    public Color Color { get; set; }
    public int Count { get; set; }
}

/// <summary>What the map paints for one layer: a colour, a word and a legend per zone.</summary>
public sealed class LayerResult
{
    public string? Layer { get; set; }
    public string? Title { get; set; }
    public LegendMode Mode { get; set; }
    /// <summary>
    /// These are get-only and created with the object, so they are never null and are filled in
    /// place.
    /// </summary>
    public Dictionary<int, Color> Colors { get; } = new();
    public Dictionary<int, string> Words { get; } = new();
    /// <summary>Colours and words for the site polygons themselves.</summary>
    public Dictionary<string, Color> AreaColors { get; } = new();
    public Dictionary<string, string> AreaWords { get; } = new();
    public List<LegendRow> Rows { get; } = new();
    public double? LowValue { get; set; }
    public double? HighValue { get; set; }
    public string? Low { get; set; }
    public string? High { get; set; }
    public IReadOnlyList<Color>? Scale { get; set; }
    /// <summary>
    /// A HashSet, so adding the same key twice keeps a single entry.
    /// </summary>
    public HashSet<int> NoData { get; } = new();
    public string? Problem { get; set; }
    public double YearOffset { get; set; }
}
