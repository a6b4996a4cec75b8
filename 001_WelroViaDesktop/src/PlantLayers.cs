/*
 * Turns a layer key into a LayerResult that holds per-plant colours and hover words plus legend
 * rows, and, for scene layers, colours for crop footprints. Compute sends the key to one builder
 * per layer and then always calls CropFields. Verdict layers pass class strings through Classes,
 * which colours and counts each class. Value layers pass numbers through Scale, which splits the
 * min–max range into equal colour bands. Any exception from a layer builder becomes the result's
 * Problem text, and any exception from the crop pass is dropped, so a result is always returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Desktop;

/// Every plant layer, computed by the SAME service the Revit plugin uses (so the two never disagree)
/// and coloured with the shared <see cref="MapPalette"/>.
public static class PlantLayers
{
    /// Start with these; the rest are behind "More".
    public static readonly string[] Quick = { "species", "tolerance", "water", "salinity", "status" };

    /// <summary>
    /// Any key that is not listed, including "species" itself, falls through to the species layer.
    /// </summary>
    public static LayerResult Compute(string layer, AppState state, AppHost host)
    {
        // Only species and status read nothing but the project's plants; every other builder reads
        // SceneState.Current, so the scene must exist before the switch runs.
        if (layer != "species" && layer != "status" && SceneState.Current == null) host.PrepareScene(); // every plant layer is a scene layer
        var scene = SceneState.Current;
        var offset = state.Project.CurrentAnalysisYearOffset;
        var r = new LayerResult { Layer = layer, YearOffset = offset };
        try
        {
            switch (layer)
            {
                case "water": Water(r, scene, offset); break;
                case "light": Light(r, scene, offset); break;
                case "tolerance": Tolerance(r); break;
                case "wind": Wind(r, scene); break;
                case "salinity": Salinity(r, state, host, offset); break;
                case "status": Status(r, state); break;
                default: Species(r, state); break;
            }
        }
        catch (Exception ex) { r.Problem = ex.Message; }
        // This runs even when the layer builder threw, so crop colours can still fill a result
        // whose plant part failed.
        try { CropFields(r, layer, offset); }                  // the crops ARE the rows' areas
        catch (Exception) { }
        return r;
    }

    /// Colour every crop footprint from the crop's own weekly water (mm per week over its area) or
    /// root-zone ECe, as computed by CropAnalysisService. Layers other than water and salinity get a
    /// single "no result" row for the crop fields.
    private static void CropFields(LayerResult r, string layer, double offset)
    {
        var scene = SceneState.Current;
        // Species and status have no crop meaning, and a missing scene or an empty crop list
        // leaves nothing to colour.
        if (layer == "species" || layer == "status" || scene == null || scene.Crops.Count == 0) return;

        // Only water and salinity have per-field values; any other scene layer gets an empty list
        // and so takes the single "no result" row below. Fields with no Field or no positive area
        // are dropped, which keeps the per-area division finite.
        var fields = (layer == "water" || layer == "salinity")
            ? CropAnalysisService.Fields(offset).Where(f => f.Field != null && f.AreaM2 > 0).ToList()
            : new List<CropFieldYear>();

        if (fields.Count == 0)
        {
            // The count is every crop in the scene, not the filtered fields.
            r.Rows.Add(new LegendRow { Label = "Crop fields: no result for this layer", Color = MapPalette.Class("none"), Count = scene.Crops.Count });
            return;
        }

        // Each field is keyed "crop:" plus its field id in AreaColors and AreaWords, and gets its
        // own legend row with a count of 1.
        void Add((string id, string label, double value, string words) v, Color colour)
        {
            r.AreaColors[v.id] = colour; r.AreaWords[v.id] = v.words;
            r.Rows.Add(new LegendRow { Label = (v.label ?? "Crop field") + ": " + v.words, Color = colour, Count = 1 });
        }

        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        var values = new List<(string id, string label, double value, string words)>();

        if (layer == "water")
        {
            // The moisture calendar's current week, on the SAME year the crop solver uses.
            var month = scene.CurrentAnalysisMonth >= 1 ? scene.CurrentAnalysisMonth : DateTime.Today.Month;
            // Maps the month to a 1-based week by its midpoint, the same formula Water uses so
            // plants and crops show the same week. For example, month 6 gives 5.5*52/12 = 23.8,
            // which rounds to 24; month 1 gives 2 and month 12 gives 50.
            int week = System.Math.Max(1, System.Math.Min(52, (int)System.Math.Round((month - 0.5) * 52 / 12)));
            int year = CropAnalysisService.AnalysisYear(offset);
            foreach (var field in fields)
            {
                // LitersInWeek takes a zero-based week, hence week - 1.
                double liters = field.LitersInWeek(week - 1, year);
                // Litres per square metre equal millimetres of water depth, so the value is mm per
                // week over the field's area.
                values.Add(("crop:" + field.Field.Id, field.Name, liters / field.AreaM2,
                    (liters / field.AreaM2).ToString("0.#", invariant) + " mm · " + (liters / 1000).ToString("#,##0.#", invariant) + " m³ / week"));
            }
            double min = values.Min(v => v.value);
            // Crop water bands use the crops' own min and max, separate from the plants. The 1e-9
            // floor puts all values in band 0 when they are equal instead of dividing by zero. The
            // top value gives index Count, which the Min below clamps to the last colour.
            double span = Math.Max(1e-9, values.Max(v => v.value) - min);
            foreach (var v in values)
                Add(v, MapPalette.WaterScale[Math.Min(MapPalette.WaterScale.Count - 1, (int)Math.Floor((v.value - min) / span * MapPalette.WaterScale.Count))]);
            // If the plant layer failed and coloured no plant, the crops alone make the legend:
            // the problem is cleared and the water scale is shown.
            if (r.Problem != null && r.Colors.Count == 0) { r.Problem = null; r.Mode = LegendMode.Scale; r.Scale = MapPalette.WaterScale; }
        }
        else
        {
            foreach (var field in fields)
                values.Add(("crop:" + field.Field.Id, field.Name, field.RootZoneEce,
                    field.RootZoneEce.ToString("0.0", invariant) + " dS/m ECe"));
            // When Scale has set LowValue and HighValue from the plants, crops share the plants'
            // range so equal ECe shows the same colour. A crop below the plant minimum gives a
            // negative index, hence the Math.Max(0, …) below.
            double min = r.LowValue ?? values.Min(v => v.value), max = r.HighValue ?? values.Max(v => v.value);
            double span = Math.Max(1e-9, max - min);
            foreach (var v in values)
                Add(v, MapPalette.HeatScale[Math.Max(0, Math.Min(MapPalette.HeatScale.Count - 1, (int)Math.Floor((v.value - min) / span * MapPalette.HeatScale.Count)))]);
            // As for water, but Low and High are also filled, from the crop range when no plant
            // range was set.
            if (r.Problem != null && r.Colors.Count == 0) { r.Problem = null; r.Mode = LegendMode.Scale; r.Scale = MapPalette.HeatScale; r.Low = min.ToString("0.0", invariant) + " dS/m"; r.High = max.ToString("0.0", invariant) + " dS/m"; }
        }
    }

    /// <summary>
    /// Plants whose Status is null count as new. Status values are compared exactly, so any other
    /// string, or a different letter case, leaves the plant uncoloured and out of the legend.
    /// </summary>
    private static void Status(LayerResult r, AppState state)
    {
        r.Title = "Status"; r.Mode = LegendMode.Classes;
        (string key, string label, System.Windows.Media.Color color)[] groups =
        {
            (null, "New - to plant", MapPalette.Class("green")),
            ("existing", "Existing", Color.FromRgb(141, 110, 99)),
            ("remove", "To remove", MapPalette.Class("red")),
        };
        foreach (var (key, label, color) in groups)
        {
            var members = state.Project.Plants.Where(p => p.Status == key).ToList();
            foreach (var p in members) { r.Colors[p.Id] = color; r.Words[p.Id] = label; }
            if (members.Count > 0) r.Rows.Add(new LegendRow { Label = label, Color = color, Count = members.Count });
        }
    }

    /// <summary>
    /// Colours come from SpeciesColors, so the same species keeps its colour across calls for the
    /// same project and library.
    /// </summary>
    private static void Species(LayerResult r, AppState state)
    {
        r.Title = "Species"; r.Mode = LegendMode.Categories;
        var colours = SpeciesColors(state);
        foreach (var p in state.Project.Plants)
        {
            // A null species id is looked up as the empty string; the map ignores case.
            r.Colors[p.Id] = colours.TryGetValue(p.SpeciesId ?? string.Empty, out var c) ? c : MapPalette.Class("none");
            // Falls back to the raw id when the library has no common name.
            r.Words[p.Id] = state.Species(p.SpeciesId)?.CommonName ?? p.SpeciesId;
        }
        // Legend rows follow the colour-assignment order; a key not found in the map gets index -1
        // and sorts first.
        foreach (var g in state.Project.Plants.GroupBy(p => p.SpeciesId).OrderBy(g => colours.Keys.ToList().IndexOf(g.Key ?? string.Empty)))
            r.Rows.Add(new LegendRow { Label = state.Species(g.Key)?.CommonName ?? g.Key, Color = colours.TryGetValue(g.Key ?? string.Empty, out var c) ? c : MapPalette.Class("none"), Count = g.Count() });
    }

    /// <summary>
    /// Species found in the library come first, in the library's key order, followed by the
    /// project's other ids. Colours are then handed out in that order and wrap around the palette
    /// with the modulo, so species past the palette's length reuse colours from its start.
    /// </summary>
    public static Dictionary<string, Color> SpeciesColors(AppState state)
    {
        var present = new HashSet<string>(state.Project.Plants.Select(p => p.SpeciesId ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        var ordered = state.Library.Species.Keys.Where(present.Contains).ToList();
        ordered.AddRange(present.Where(id => !ordered.Contains(id)));
        var map = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < ordered.Count; i++) map[ordered[i]] = MapPalette.Species[i % MapPalette.Species.Count];
        return map;
    }

    // --- the verdict layers: colour by status, keep the plugin's word ---

    private static void Classes(LayerResult r, IEnumerable<(int id, string cls, string words)> rows, params (string cls, string label)[] order)
    {
        // Every row is coloured and given its words, but legend rows appear only for classes named
        // in order, shown in that order. A "none" row is also recorded in NoData.
        r.Mode = LegendMode.Classes;
        var counts = new Dictionary<string, int>();
        foreach (var (id, cls, words) in rows)
        {
            r.Colors[id] = MapPalette.Class(cls); r.Words[id] = words;
            if (cls == "none") r.NoData.Add(id);
            counts[cls] = counts.TryGetValue(cls, out int c) ? c + 1 : 1;
        }
        foreach (var (cls, label) in order)
            if (counts.TryGetValue(cls, out int n)) r.Rows.Add(new LegendRow { Label = label, Color = MapPalette.Class(cls), Count = n });
    }

    private static void Tolerance(LayerResult r)
    {
        r.Title = "Tolerance";
        var run = ToleranceAnalysisService.Run(false);
        Classes(r, run.Rows.Select(x => (x.InstanceId, LevelClass(x.Result.Overall), LevelWords(x.Result.Overall))),
            ("green", "Green - optimal"), ("yellow", "Yellow - tolerated"), ("orange", "Orange - stressed"), ("red", "Red - beyond its limit"), ("none", "No data"));
    }

    private static void Light(LayerResult r, SceneState scene, double offset)
    {
        r.Title = "Light";
        // In the "right now" year at the "now" month, today's sun just says it is daytime -- and in a
        // year far out a plant can be shaded now even when it is suitable in June, so colouring by
        // today's sun would hide exactly what the browser exists to look at.
        int month = scene.CurrentAnalysisMonth >= 1 ? scene.CurrentAnalysisMonth : DateTime.Today.Month;
        // The calendar year is always the current one; the analysis year travels separately as
        // offset.
        var when = new DateTime(DateTime.Today.Year, month, 21); // mid-month: a month never flips on its 1st
        var results = ShadowAnalysisService.Analyze(offset, when, out _, out _);
        Classes(r, results.Select(x => (x.InstanceId, LightClass(x.Verdict), $"{LightWords(x.Verdict)} - {x.ReceivedSunHours:0.#} h sun")),
            ("green", "Suitable"), ("yellow", "Marginal"), ("red", "Unsuitable"), ("none", "Not rated"));
    }

    private static void Wind(LayerResult r, SceneState scene)
    {
        r.Title = "Wind risk";
        // Without a wind climate no plant is coloured and only the problem text is returned.
        if (scene.WindClimate == null) { r.Problem = "No wind climate yet: set it up (Analyze > Wind climate)."; return; }
        var run = WindAnalysisService.Run();
        Classes(r, run.Rows.Select(x => (x.Id, WindClass(x.Class), WindRiskClasses.Label(x.Class))),
            ("green", WindRiskClasses.Label(WindRiskClass.Green)), ("yellow", WindRiskClasses.Label(WindRiskClass.Yellow)), ("orange", WindRiskClasses.Label(WindRiskClass.Orange)), ("red", WindRiskClasses.Label(WindRiskClass.Red)));
    }

    // --- the movie layers: one value per plant, rainbow scale ---

    /// For a movie: the same LayerResult shape, from values the caller already computed from a week's
    /// forecast.
    public static LayerResult FromValues(string key, string title, IEnumerable<(int id, double value)> values, string unit, double yearOffset)
    {
        // A "water" key uses the water scale and every other key the heat scale. Values get
        // thousands separators and no trailing words.
        var r = new LayerResult { Layer = key, Title = title, YearOffset = yearOffset };
        Scale(r, key == "water" ? MapPalette.WaterScale : MapPalette.HeatScale, values,
            v => v.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) + " " + unit, string.Empty);
        r.Title = title;
        return r;
    }

    private static void Scale(LayerResult r, IReadOnlyList<Color> scale, IEnumerable<(int id, double value)> values, Func<double, string> format, string words)
    {
        // The mode and scale are set before the empty check, so an empty result still shows as a
        // scale with no rows, and CropFields can later clear its Problem.
        r.Mode = LegendMode.Scale; r.Scale = scale;
        var list = values.ToList();
        if (list.Count == 0) { r.Problem = "No plant has a result for this layer."; return; }
        double min = list.Min(v => v.value), max = list.Max(v => v.value);
        double span = Math.Max(1e-9, max - min);
        // LowValue and HighValue are what CropFields reads so that crop salinity shares this
        // range.
        r.LowValue = min; r.HighValue = max;
        r.Low = format(min); r.High = format(max);
        var counts = new int[scale.Count];
        foreach (var (id, v) in list)
        {
            // Example: min 0, max 100 on a 5-colour scale. A value of 50 gives floor(2.5) = 2, and
            // 100 gives 5, clamped to 4.
            int band = Math.Min(scale.Count - 1, (int)Math.Floor((v - min) / span * scale.Count));
            r.Colors[id] = scale[band];
            r.Words[id] = format(v) + words;
            counts[band]++;
        }
        for (int i = 0; i < scale.Count; i++)
            if (counts[i] > 0) r.Rows.Add(new LegendRow { Label = $"{format(min + span * i / scale.Count)} - {format(min + span * (i + 1) / scale.Count)}", Color = scale[i], Count = counts[i] });
    }

    private static void Water(LayerResult r, SceneState scene, double offset)
    {
        r.Title = "Water need this week";
        int month = scene.CurrentAnalysisMonth >= 1 ? scene.CurrentAnalysisMonth : System.DateTime.Today.Month;
        int week = Math.Max(1, Math.Min(52, (int)Math.Round((month - 0.5) * 52 / 12)));
        // The week passed here is 1-based.
        var results = WaterAnalysisService.AnalyzeWeek(offset, week, 0.75);
        Scale(r, MapPalette.WaterScale, results.Select(x => (x.InstanceId, x.AppliedWaterLiters)),
            v => v.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) + " L", " / week");
        r.Title = $"Water need, week {week}";
    }

    /// Root-zone salinity for the CURRENT analysis year, from the host's last (or a fresh default)
    /// salinity run.
    private static void Salinity(LayerResult r, AppState state, AppHost host, double offset)
    {
        r.Title = "Root-zone salinity";
        // Uses the host's last salinity run when there is one; otherwise it runs the host's
        // default scenario.
        var run = host.LastSalinityRun ?? host.RunSalinity(host.DefaultScenario(), null);
        // The analysis year is the rounded offset, never below 0, and is later capped at the last
        // entry of each plant's ECe series. For example, an offset of 2.6 gives index 3, which
        // becomes 2 on a three-entry series.
        int year = Math.Max(0, (int)Math.Round(offset));
        var values = new List<(int id, double value)>();
        foreach (var p in state.Project.Plants)
        {
            // Plants without a salinity unit or with an empty series are skipped and stay
            // uncoloured.
            var unit = run.UnitOf(p.Id); if (unit == null || unit.Result.Ece.Count == 0) continue;
            // The 50th-percentile ECe of that year is the plant's value.
            values.Add((p.Id, unit.Result.Ece[Math.Min(unit.Result.Ece.Count - 1, year)].P50));
        }
        Scale(r, MapPalette.HeatScale, values, v => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dS/m", " ECe");
    }

    /// <summary>
    /// Any level other than the four named ones reads "No data", which pairs with the "none" class
    /// from LevelClass.
    /// </summary>
    internal static string LevelWords(ToleranceLevel l) => l switch { ToleranceLevel.Red => "Red - beyond its limit", ToleranceLevel.Orange => "Orange - stressed", ToleranceLevel.Yellow => "Yellow - tolerated", ToleranceLevel.Green => "Green - optimal", _ => "No data" };
    internal static string LevelClass(ToleranceLevel l) => l switch { ToleranceLevel.Red => "red", ToleranceLevel.Orange => "orange", ToleranceLevel.Yellow => "yellow", ToleranceLevel.Green => "green", _ => "none" };
    internal static string LightWords(LightVerdict v) => v switch { LightVerdict.Unsuitable => "Unsuitable", LightVerdict.Marginal => "Marginal", LightVerdict.Suitable => "Suitable", _ => "Not rated" };
    /// <summary>
    /// An unrated verdict maps to "none", so Classes records it in NoData.
    /// </summary>
    internal static string LightClass(LightVerdict v) => v switch { LightVerdict.Unsuitable => "red", LightVerdict.Marginal => "yellow", LightVerdict.Suitable => "green", _ => "none" };
    /// <summary>
    /// Any class other than Green, Yellow or Orange shows as red, never as "none".
    /// </summary>
    internal static string WindClass(WindRiskClass c) => c switch { WindRiskClass.Orange => "orange", WindRiskClass.Yellow => "yellow", WindRiskClass.Green => "green", _ => "red" };
}
