/*
 * Builds small ASCII DXF drawings as arrays of group-code and value lines, reads them with
 * DxfReader, and feeds the items to CadPlanner with the plant library shipped beside the tests.
 * Entity, Outline and Dxf compose the drawing text: an entity is a type line, a layer line and
 * coordinate pairs, an outline is a closed lightweight polyline, and Dxf wraps the entities in a
 * header that sets the drawing units. The tests cover unit scaling, layer name parsing, the
 * planner's choices to create, skip or flag items, and the reader's handling of old-style
 * polylines and unreadable input. No shared scene is touched, so the class is not in the Scene
 * collection.
 */
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Cad;

namespace WelroVia.Tests;

/// <summary>
/// Import plants from CAD (MainWindow.ImportCad): Core DxfReader reads the drawing, and the
/// ConvertCadWindow plans it with Core CadPlanner against the app's plant library.
/// </summary>
public class CadImportTests
{
    /// <summary>
    /// The library is loaded once for the class from the Data folder copied next to the test
    /// assembly.
    /// </summary>
    private static readonly PlantLibrary Library =
        PlantLibrary.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "Data", "plant-library.json"));

    /// <summary>
    /// Group code 0 starts an entity and code 8 names its layer, and values use the invariant
    /// culture so decimals take a dot whatever the locale.
    /// </summary>
    private static string[] Entity(string type, string layer, params (int code, object value)[] pairs) =>
        new[] { "0", type, "8", layer }.Concat(pairs.SelectMany(p => new[] { p.code.ToString(), Convert.ToString(p.value, System.Globalization.CultureInfo.InvariantCulture)! })).ToArray();

    /// <summary>
    /// Group 70 with value 1 flags the polyline as closed, and the flat coordinate list alternates
    /// x under code 10 and y under code 20.
    /// </summary>
    private static string[] Outline(string layer, params double[] xy) =>
        Entity("LWPOLYLINE", layer, new[] { (70, (object)1) }.Concat(xy.Select((v, i) => (i % 2 == 0 ? 10 : 20, (object)v))).ToArray());

    /// <summary>
    /// $INSUNITS set to 4 declares millimetres, which is why the reader reports 0.001 metres per
    /// unit.
    /// </summary>
    private static string[] Dxf(params string[][] entities) =>
        new[] { "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "4", "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES" }
            .Concat(entities.SelectMany(e => e)).Concat(new[] { "0", "ENDSEC", "0", "EOF" }).ToArray();

    [Fact]
    public void Drawing_in_millimetres_becomes_a_plant_a_field_and_a_zone()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("welrovia-cad-").FullName, "plan.dxf");
        // Coordinates are in millimetres, so the circle at (10000, 20000) lands at (10, 20) m, and
        // the 10000 × 5000 mm field covers 10 × 5 = 50 m².
        File.WriteAllLines(file, Dxf(
            Entity("CIRCLE", "plant_olive-chemlali_age12_zonenorth", (10, 10000), (20, 20000), (30, 0), (40, 1500)),
            Entity("CIRCLE", "plant_olive-chemlali_age12_zonenorth", (10, 10020), (20, 20000), (40, 1500)),
            Outline("field_hawthorn", 5000, 5000, 15000, 5000, 15000, 10000, 5000, 10000),
            Outline("zone_north", 0, 0, 40000, 0, 40000, 40000, 0, 40000),
            Entity("LINE", "0", (10, 0), (20, 0), (11, 1000), (21, 1000))));

        var drawing = DxfReader.Read(file);
        Assert.Equal(0.001, drawing.MetersPerUnit);
        // The LINE on layer 0 is an open line, so it is counted as skipped and not turned into an
        // item.
        Assert.Equal(1, drawing.OpenLinesSkipped);
        var plan = CadPlanner.Build(drawing.Items, Library, new CadOptions());

        var plant = Assert.Single(plan.Plants);
        Assert.Equal(("olive_chemlali", 12.0, "north"), (plant.Species.Id, plant.AgeYears, plant.ZoneName));
        Assert.Equal(10, plant.X, 9);
        Assert.Equal(20, plant.Y, 9);
        var field = Assert.Single(plan.Fields);
        Assert.Equal("hawthorn", field.Species.Id);
        Assert.Equal(50, field.AreaM2, 9);
        var zone = Assert.Single(plan.Zones);
        Assert.Equal(("north", 4), (zone.Name, zone.Boundary.Count));
        // the second circle, 2 cm from the first, is the same plant drawn twice
        Assert.Equal(1, plan.Layers.Single(l => l.Layer.StartsWith("plant_")).AlreadyThere);
    }

    /// <summary>
    /// Each row shows one layer name parsed. The first row is still a plant layer despite the text
    /// before Trees, its age 2,5 reads as 2.5, and its zone keeps its capitals with the hyphen
    /// turned into a space. The zone row lowercases nothing it did not already have, the double
    /// underscore still yields the field word turf, and walls matches no kind.
    /// </summary>
    [Theory]
    [InlineData("base|Site$0$Trees_Apple-Gala_age2,5_zoneNorth-East", CadLayerKind.Plant, 2.5, "North East", "apple gala")]
    [InlineData("zone_north-east_b", CadLayerKind.Zone, null, "north east b", "")]
    [InlineData("AREAS__turf", CadLayerKind.Field, null, null, "turf")]
    [InlineData("walls", CadLayerKind.Unknown, null, null, "")]
    public void Layer_names_say_what_they_hold(string name, CadLayerKind kind, double? age, string? zone, string words)
    {
        var info = CadLayerRule.Parse(name);
        Assert.Equal((kind, age, zone, words), (info.Kind, info.AgeYears, info.ZoneName, string.Join(" ", info.Words)));
    }

    [Fact]
    public void Planner_skips_what_is_there_too_big_too_small_unnamed_or_ambiguous()
    {
        // Builds a closed square polyline of the given side, starting at x on the axis, so its
        // area is size².
        static CadItem Square(string layer, double x, double size) => new()
        {
            Layer = layer, Shape = CadShape.ClosedPolyline,
            Boundary = new() { new(x, 0), new(x + size, 0), new(x + size, size), new(x, size) },
        };
        var items = new List<CadItem>
        {
            new() { Layer = "plant_olive_chemlali", Shape = CadShape.Point, X = 5.1, Y = 5 },   // already in the project
            new() { Layer = "plant_olive_chemlali", Shape = CadShape.Circle, X = 50, Y = 50, DiameterM = 0.05 }, // too small to tell an age
            Square("plant_olive_chemlali", 100, 30),                                             // 900 m²: not one plant
            Square("field_hawthorn", 0, 0.4),                                                    // 0.16 m²: a stray shape
            new() { Layer = "plant_olive", Shape = CadShape.Point, X = 1, Y = 1 },              // three olives fit
            new() { Layer = "walls", Shape = CadShape.Point },
            new() { Layer = "zone_x", Shape = CadShape.Point },
        };
        // The species id differs in case from the library's, yet it still matches, and (5, 5) lies
        // 0.1 m from the point at (5.1, 5).
        var existing = new[] { new ExistingPlantRef { SpeciesId = "OLIVE_CHEMLALI", X = 5, Y = 5 } };

        var plan = CadPlanner.Build(items, Library, new CadOptions { DefaultAgeYears = 7 }, existing);

        // Of the seven items, only the small circle becomes a plant, placed at its centre and
        // given the default age of 7.
        var olive = Assert.Single(plan.Plants);
        Assert.Equal((50.0, 7.0), (olive.X, olive.AgeYears));
        // Only the oversized square raises a warning, while the other skipped items are just
        // counted per layer.
        Assert.Contains("too big for one plant", Assert.Single(plan.Warnings));
        var layers = plan.Layers.ToDictionary(l => l.Layer);
        // The plant_olive_chemlali layer splits one each: the small circle to create, the point
        // already in the project, and the 900 m² square ignored.
        Assert.Equal((1, 1, 1), (layers["plant_olive_chemlali"].ToCreate, layers["plant_olive_chemlali"].AlreadyThere, layers["plant_olive_chemlali"].Ignored));
        Assert.Equal(1, layers["field_hawthorn"].Ignored);
        // plant_olive fits several olives, so the layer asks for a species instead of picking one.
        Assert.True(layers["plant_olive"].NeedsSpecies);
        Assert.StartsWith("species not recognised: could be", layers["plant_olive"].Note);
        Assert.Equal(1, layers["walls"].Ignored);
        // The 0.16 m² field square and the zone point produce neither a field nor a zone.
        Assert.Empty(plan.Fields);
        Assert.Empty(plan.Zones);

        // the species picked by hand for the layer wins over its words
        var picked = CadPlanner.Build(items.Skip(4).Take(1), Library, new CadOptions { SpeciesByLayer = { ["PLANT_OLIVE"] = "olive_koroneiki" } });
        Assert.Equal("olive_koroneiki", Assert.Single(picked.Plants).Species.Id);
    }

    [Fact]
    public void Reader_takes_old_polylines_closes_rings_and_refuses_what_is_not_an_ascii_dxf()
    {
        // Parse takes the lines directly and multiplies every coordinate by scale, here 2.
        var drawing = DxfReader.Parse(new[] { "0", "SECTION", "2", "ENTITIES" }
            .Concat(Entity("POLYLINE", "zone_a", (70, 0)))
            .Concat(new[] { (0.0, 0.0), (4, 0), (4, 3), (0, 0) }.SelectMany(v => Entity("VERTEX", "zone_a", (10, v.Item1), (20, v.Item2))))
            .Concat(new[] { "0", "SEQEND", "0", "ENDSEC" }).ToArray(), scale: 2);

        // The POLYLINE carries flag 0, yet its last vertex repeats the first, so it is read as a
        // closed ring without the repeat and with each coordinate doubled.
        var ring = Assert.Single(drawing.Items);
        Assert.Equal(CadShape.ClosedPolyline, ring.Shape);
        Assert.Equal(new[] { (0.0, 0.0), (8.0, 0.0), (8.0, 6.0) }, ring.Boundary.Select(p => (p.X, p.Y)));
        // With no header section in the input, no unit is known.
        Assert.Null(drawing.MetersPerUnit);

        // A binary DXF signature is refused outright with InvalidDataException.
        Assert.Contains("binary DXF", Assert.Throws<InvalidDataException>(() => DxfReader.Parse(new[] { "AutoCAD Binary DXF", "x" })).Message);
        // The third line, where a group code should stand, is not an integer, and the message
        // points to it.
        Assert.Contains("line 3", Assert.Throws<InvalidDataException>(() => DxfReader.Parse(new[] { "0", "SECTION", "hello", "x" })).Message);
    }
}
