/*
 * Locates the species library JSON and its image folder, and writes edited species back into that
 * file. Both path getters use LibraryPathOverride when it is non-empty; otherwise they resolve
 * under the executing assembly's folder. SaveFieldEdits parses the file into a mutable JsonNode
 * tree and walks the "species" array to update or remove entries. It then appends new species
 * through BuildFullNode and rewrites the whole file as indented JSON. ApplyFields serves both the
 * update and append paths, so existing and new entries get the same field set. Nested trunk,
 * foliage and root objects go through SetOrCreateObject, which edits the object already in the
 * file.
 */
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Tolerance;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

using JsonException = System.Text.Json.JsonException;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;
using JsonValue = System.Text.Json.Nodes.JsonValue;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Path resolution + field-level round-trip save for the shared
/// plant species library JSON file. Edits field values in place without
/// regenerating the whole file, so keys the editor doesn't write are kept.
/// </summary>
public static class PlantLibraryEditorService
{
    /// <summary>
    /// When set, it also moves the image folder to an "Images" folder beside the overridden file.
    /// </summary>
    public static string? LibraryPathOverride { get; set; }

    public static string GetLibraryJsonPath()
    {
        if (!string.IsNullOrEmpty(LibraryPathOverride))
            return LibraryPathOverride;

        // If GetDirectoryName returns null, the empty fallback makes Path.Combine return a
        // relative path, resolved against the current working directory.
        var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        return Path.Combine(dllDir,
            "Resources", "TestData", "test-plant-library.json");
    }

    public static string GetImagesDirectory()
    {
        if (!string.IsNullOrEmpty(LibraryPathOverride))
        {
            var libDir = Path.GetDirectoryName(LibraryPathOverride) ?? string.Empty;
            return Path.Combine(libDir, "Images");
        }
        var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        return Path.Combine(dllDir,
            "Resources", "TestData", "Images");
    }

    /// <summary>
    /// Saves species edits back to the library file: existing entries get
    /// their edited fields overwritten in place, entries no longer present
    /// are removed, and new entries are appended as full nodes (including
    /// "operations" and "_data_quality"). Returns the file path.
    /// </summary>
    public static string SaveFieldEdits(IEnumerable<PlantSpeciesData> allSpecies)
    {
        var path = GetLibraryJsonPath();
        // ReadAllText throws if the file is missing. A document that is the JSON literal null hits
        // the explicit exception, and AsObject throws if the root is some other non-object value.
        var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject()
            ?? throw new InvalidOperationException("Plant library JSON could not be parsed.");

        var speciesArray = root["species"]?.AsArray()
            ?? throw new InvalidOperationException("Plant library JSON has no 'species' array.");

        // ToDictionary uses the default case-sensitive comparer and throws on duplicate ids before
        // the file is touched. Because the lookup is case-sensitive, a file entry "Oak" is removed
        // for species "oak", which is then appended as a new node, even though seenIds ignores
        // case.
        var byId = allSpecies.ToDictionary(s => s.Id);
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Update existing entries - and drop ones removed from allSpecies.
        for (int i = speciesArray.Count - 1; i >= 0; i--)
        {
            // The loop runs from the end so that RemoveAt(i) only shifts entries already visited.
            var obj = speciesArray[i]?.AsObject();
            // Array items that are null or have no id are skipped and kept unchanged.
            // GetValue<string> throws if an id is not a JSON string.
            var id = obj?["id"]?.GetValue<string>();
            if (id is null)
                continue;
            if (!byId.TryGetValue(id, out var s))
            {
                speciesArray.RemoveAt(i);
                continue;
            }

            // If the file holds the same id more than once, every copy is updated and none is
            // appended.
            seenIds.Add(id);
            ApplyFields(obj!, s);
        }

        // Append entries not yet in the file.
        foreach (var s in byId.Values.Where(s => !seenIds.Contains(s.Id)))
            speciesArray.Add(BuildFullNode(s));

        // Existing keys keep their position in each object, while keys new to an object are added
        // at its end.
        var opts = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(path, root.ToJsonString(opts));
        return path;
    }

    private static void ApplyFields(JsonObject obj, PlantSpeciesData s)
    {
        // Each assignment replaces the key or creates it. A null string stores the key with a JSON
        // null value rather than removing it.
        obj["common_name"] = s.CommonName;
        obj["scientific_name"] = s.ScientificName;
        obj["type"] = s.Type;
        obj["family"] = s.Family;
        obj["variety"] = s.Variety;
        obj["climatic_zone"] = s.ClimaticZone;
        obj["maturity_years"] = s.MaturityYears;
        obj["lifespan_years"] = s.LifespanYears;
        obj["light_requirement"] = s.LightRequirement;
        obj["min_direct_sun_hours_per_day"] = s.MinDirectSunHoursPerDay;
        obj["max_direct_sun_hours_per_day"] = s.MaxDirectSunHoursPerDay;
        obj["water_need_liters_per_week_mature"] = s.WaterNeedLitersPerWeekMature;
        obj["crop_coefficient_mature"] = s.CropCoefficientMature;
        obj["crop_coefficient_young"] = s.CropCoefficientYoung;
        // The dormant months array is replaced wholesale, not merged with the file's values.
        obj["dormant_months"] = new JsonArray(s.DormantMonths.Select(m => (JsonNode?)JsonValue.Create(m)).ToArray());
        obj["dormant_foliage_factor"] = s.DormantFoliageFactor;
        obj["chill_hours_needed"] = s.ChillHoursNeeded;
        obj["humidity_need"] = s.HumidityNeed;
        obj["max_wind_speed_resistance_kmh"] = s.MaxWindSpeedResistanceKmh;
        obj["nitrogen_need"] = s.NitrogenNeed;
        obj["phosphorus_need"] = s.PhosphorusNeed;
        obj["potassium_need"] = s.PotassiumNeed;
        obj["calcium_need"] = s.CalciumNeed;
        obj["magnesium_need"] = s.MagnesiumNeed;
        obj["iron_need"] = s.IronNeed;
        obj["needs_aeration"] = s.NeedsAeration;
        obj["salt_resistance"] = s.SaltResistance;
        obj["needs_mulching"] = s.NeedsMulching;
        obj["leaf_fall_behavior"] = s.LeafFallBehavior;
        obj["flowering_period"] = s.FloweringPeriod;
        obj["fruiting_period"] = s.FruitingPeriod;
        obj["soil_ph_min"] = s.SoilPhMin;
        obj["soil_ph_max"] = s.SoilPhMax;
        obj["soil_ph_optimal"] = s.SoilPhOptimal;

        // image_path is only written when set; an empty value leaves the
        // file's existing path untouched.
        if (!string.IsNullOrEmpty(s.ImagePath))
            obj["image_path"] = s.ImagePath;

        // Null or empty sections are removed from the entry rather than written as empty objects.
        if (s.Tolerance is not null && !s.Tolerance.IsEmpty)
            obj["tolerance"] = JsonSerializer.SerializeToNode(s.Tolerance);
        else
            obj.Remove("tolerance");

        if (s.Wind is not null && !s.Wind.IsEmpty)
            obj["wind"] = JsonSerializer.SerializeToNode(s.Wind);
        else
            obj.Remove("wind");

        if (s.Pollination is not null && !s.Pollination.IsEmpty)
            obj["pollination"] = JsonSerializer.SerializeToNode(s.Pollination);
        else
            obj.Remove("pollination");

        if (s.Care is not null && !s.Care.IsEmpty)
            obj["care"] = JsonSerializer.SerializeToNode(s.Care);
        else
            obj.Remove("care");

        if (s.Impacts is not null && !s.Impacts.IsEmpty)
            obj["impacts"] = JsonSerializer.SerializeToNode(s.Impacts);
        else
            obj.Remove("impacts");

        // The salinity and production pages leave null when they are cleared.
        if (s.Salinity is not null)
            obj["salinity"] = JsonSerializer.SerializeToNode(s.Salinity);
        else
            obj.Remove("salinity");

        if (s.Production is not null)
            obj["production"] = JsonSerializer.SerializeToNode(s.Production);
        else
            obj.Remove("production");

        // Only the listed trunk keys are overwritten, and any other keys inside the file's trunk
        // object survive.
        SetOrCreateObject(obj, "trunk", trunk =>
        {
            trunk["diameter_at_planting_cm"] = s.Trunk.DiameterAtPlantingCm;
            trunk["diameter_at_maturity_cm"] = s.Trunk.DiameterAtMaturityCm;
            trunk["height_at_planting_m"] = s.Trunk.HeightAtPlantingM;
            trunk["height_at_maturity_m"] = s.Trunk.HeightAtMaturityM;
        });

        SetOrCreateObject(obj, "foliage", foliage =>
        {
            foliage["height_at_planting_m"] = s.Foliage.HeightAtPlantingM;
            foliage["height_at_maturity_m"] = s.Foliage.HeightAtMaturityM;
            foliage["width_at_planting_m"] = s.Foliage.WidthAtPlantingM;
            foliage["width_at_maturity_m"] = s.Foliage.WidthAtMaturityM;
            foliage["density_at_planting"] = s.Foliage.DensityAtPlanting;
            foliage["density_at_maturity"] = s.Foliage.DensityAtMaturity;
            foliage["leaf_area_index_at_maturity"] = s.Foliage.LeafAreaIndexAtMaturityM2M2;
            foliage["foliage_clumping_factor"] = s.Foliage.FoliageClumpingFactor;
        });

        SetOrCreateObject(obj, "root", rootData =>
        {
            // An empty root type removes the key instead of storing an empty string.
            if (string.IsNullOrEmpty(s.Root.Type))
                rootData.Remove("type");
            else
                rootData["type"] = s.Root.Type;
            rootData["radius_at_planting_m"] = s.Root.RadiusAtPlantingM;
            rootData["radius_at_maturity_m"] = s.Root.RadiusAtMaturityM;
            rootData["depth_at_planting_m"] = s.Root.DepthAtPlantingM;
            rootData["depth_at_maturity_m"] = s.Root.DepthAtMaturityM;
        });
    }

    /// <summary>
    /// Writing the id first makes it the first key of the new object. "operations" is always
    /// present, as an empty array when Operations is null, while "_data_quality" is added only when
    /// there is at least one entry.
    /// </summary>
    private static JsonObject BuildFullNode(PlantSpeciesData s)
    {
        var node = new JsonObject { ["id"] = s.Id };
        ApplyFields(node, s);

        node["operations"] = s.Operations is null
            ? new JsonArray()
            : new JsonArray(s.Operations.Select(o => (JsonNode?)new JsonObject
            {
                ["operation"] = o.Operation,
                ["months"] = new JsonArray(o.Months.Select(m => (JsonNode?)JsonValue.Create(m)).ToArray()),
                ["hours_per_plant"] = o.HoursPerPlant,
                ["machinery_hours_per_plant"] = o.MachineryHoursPerPlant
            }).ToArray());

        if (s.DataQuality is { Count: > 0 })
        {
            var q = new JsonObject();
            foreach (var kvp in s.DataQuality)
                q[kvp.Key] = kvp.Value;
            node["_data_quality"] = q;
        }
        return node;
    }

    /// <summary>
    /// A missing key, or one holding JSON null, gets a fresh object attached before mutate runs.
    /// AsObject throws if the key holds a non-object value.
    /// </summary>
    private static void SetOrCreateObject(JsonObject parent, string key, Action<JsonObject> mutate)
    {
        var existing = parent[key]?.AsObject();
        if (existing is null)
        {
            existing = new JsonObject();
            parent[key] = existing;
        }

        mutate(existing);
    }
}
