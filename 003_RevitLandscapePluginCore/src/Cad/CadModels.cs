namespace RevitLandscapePlugin.Core.Cad;

/// <summary>
/// One named region coming out of the CAD loader, already in metres, before anyone has
/// decided what it means.
/// </summary>
public sealed class CadItem
{
    /// <summary>
    /// Items are grouped by this exact string, so layer names that differ only in case form
    /// separate layers. A null layer is grouped as an empty name.
    /// </summary>
    public string Layer { get; set; }
    public CadShape Shape { get; set; }

    /// <summary>Position.  Metres.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Always copied to the plant or field, even when X and Y are replaced by a polyline's
    /// centroid.
    /// </summary>
    public double Z { get; set; }

    /// <summary>Circle diameter.  Metres.</summary>
    public double DiameterM { get; set; }

    /// <summary>Only for <see cref="CadShape.ClosedPolyline"/>.</summary>
    public System.Collections.Generic.List<RevitLandscapePlugin.Core.Geometry.PointXY> Boundary { get; set; }
}

/// <summary>
/// What can be changed without re-exporting the DXF: how to work out a plant's age, and which
/// species each layer name was taken to mean.
/// </summary>
public sealed class CadOptions
{
    /// <summary>
    /// Layer name (case-insensitive) -> library species id.  This is what the designer's choice ends up in.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> SpeciesByLayer { get; set; }
        = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Age used when neither the layer nor the circle says anything.</summary>
    public double DefaultAgeYears { get; set; } = 3.0;

    /// <summary>
    /// Derive a plant's age from its diameter on the species' growth curve instead of taking
    /// the default.
    /// </summary>
    public bool AgeFromCircleDiameter { get; set; } = true;
}

/// <summary>
/// A plant already in the Revit project, for the "nothing changed, so nothing to do" answer.
/// </summary>
public sealed class ExistingPlantRef
{
    public string SpeciesId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Plants are only compared with refs where this is false, and fields only with refs where it
    /// is true.
    /// </summary>
    public bool IsArea { get; set; }
    /// <summary>
    /// Counts as the same field within 2% + 0.05 m2. For example, 40 m2 matches anything from 39.15
    /// to 40.85 m2.
    /// </summary>
    public double AreaM2 { get; set; }
}

/// <summary>One plant to create, in metres, with nothing left to guess.</summary>
public sealed class PlannedPlant
{
    public string Layer { get; set; }
    public RevitLandscapePlugin.Core.Models.PlantSpeciesData Species { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>
    /// The layer's own age wins. Otherwise the age comes from the drawn size on the growth curve,
    /// and failing that from DefaultAgeYears.
    /// </summary>
    public double AgeYears { get; set; }
    public string ZoneName { get; set; }
}

/// <summary>One closed shape to create as a planting area.</summary>
public sealed class PlannedField
{
    public string Layer { get; set; }
    public RevitLandscapePlugin.Core.Models.PlantSpeciesData Species { get; set; }
    public System.Collections.Generic.List<RevitLandscapePlugin.Core.Geometry.PointXY> Boundary { get; set; }
    public double Z { get; set; }
    public double AgeYears { get; set; }
    public double AreaM2 { get; set; }
    public string ZoneName { get; set; }
}

/// <summary>One landscape-zone outline from a zone_* layer (no species, creates no element).</summary>
public sealed class PlannedZone
{
    public string Layer { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The same list object as the source item's Boundary, not a copy.
    /// </summary>
    public System.Collections.Generic.List<RevitLandscapePlugin.Core.Geometry.PointXY> Boundary { get; set; }
}
