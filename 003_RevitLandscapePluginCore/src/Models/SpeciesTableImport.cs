using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitLandscapePlugin.Core.Management;

namespace RevitLandscapePlugin.Core.Models;

/// Import a spreadsheet in which every row is one species. Each mapped cell
/// becomes a field of PlantSpeciesData, and what cannot be placed comes back
/// as answer fields for the user to review.
public static class SpeciesTableImport
{
    /// Every dotted path PlantSpeciesData can carry, in order. Leaves only: a
    /// whole sub-object is not a single cell's value. The id, the image path
    /// and the _-prefixed keys are skipped.
    public static List<string> Fields(PlantSpeciesData example) => AiSpeciesAnswer
        .Leaves(JsonNode.Parse(JsonSerializer.Serialize(example))!.AsObject())
        .Select(l => l.Path)
        .Where(p => p != "id" && !p.StartsWith("_", StringComparison.Ordinal)
            && p != "image_path")
        .ToList();

    /// <summary>
    /// Lowercases and turns every non letter or digit into '_', then trims and collapses the pair,
    /// so "Height (m)" becomes "height__m_", then "height_m".
    /// </summary>
    private static string Plain(string s) => new string(
        (s ?? string.Empty).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray())
        .Trim('_').Replace("__", "_");

    /// The field a spreadsheet header names: the same word as the field, its
    /// leaf, or the only leaf starting with the header once a unit suffix is
    /// dropped. Null when no single field matches.
    public static string? Guess(string header, IList<string> fields)
    {
        string h = Plain(header);
        // A header of only spaces or punctuation gives "", and an empty stem below would match
        // every field, so it maps to nothing.
        if (h.Length == 0) return null;
        // Full path first, then leaf, each in field order, so two fields sharing a leaf name
        // resolve to the earlier one.
        string? exact = fields.FirstOrDefault(f => Plain(f) == h)
            ?? fields.FirstOrDefault(f => Plain(f.Split('.').Last()) == h);
        if (exact != null) return exact;
        // A column that names a measured field with the unit the spreadsheet
        // puts on the title ('height_m') is that field.
        string noUnit = System.Text.RegularExpressions.Regex.Replace(h, "_(m|cm|mm|years|kmh|c|ds_m|percent)$", string.Empty);
        // With no known suffix, noUnit is the header itself. A prefix shared by two or more leaves
        // gives null rather than a pick.
        var stem = fields.Where(f => Plain(f.Split('.').Last()).StartsWith(noUnit, StringComparison.Ordinal)).ToList();
        if (stem.Count == 1) return stem[0];
        return null;
    }

    /// One result per non-blank row below the header: the species built from
    /// the mapped cells, or the problem that kept it from being built.
    public static List<SpeciesTableRow> Run(List<string[]> rows, int headerRow,
        IDictionary<int, string> columns, PlantSpeciesData example, string fileName)
    {
        string origin = $"Imported from {fileName}, not yet reviewed";
        // Parsed once; Kind reads each mapped field's shape from it for every row.
        var template = JsonNode.Parse(JsonSerializer.Serialize(example))!.AsObject();
        var result = new List<SpeciesTableRow>();
        // Rows up to the header are skipped. Row is reported as r + 1, the 1-based row the user
        // sees.
        for (int r = headerRow + 1; r < rows.Count; r++)
        {
            string[] row = rows[r];
            if (row.All(string.IsNullOrWhiteSpace)) continue; // blank spacer row
            var o = new JsonObject();
            foreach (var col in columns)
            {
                // Short rows and blank cells leave the field out of the object instead of setting
                // it to empty text.
                if (col.Key >= row.Length || string.IsNullOrWhiteSpace(row[col.Key])) continue;
                // A column mapped to an empty field name is not imported.
                if (string.IsNullOrEmpty(col.Value)) continue;
                Set(o, col.Value, Value(row[col.Key].Trim(), Kind(template, col.Value)));
            }
            var line = new SpeciesTableRow { Row = r + 1 };
            // Only top-level keys count: a row needs a non-blank cell in a column mapped to either
            // name.
            if (o["scientific_name"] == null && o["common_name"] == null)
            {
                line.Problem = "no name";
                result.Add(line);
                continue;
            }
            var (json, caught, error) = AiSpeciesAnswer.Check(o.ToJsonString(), example, origin);
            // Set before the error test, so a row that fails still returns its review fields.
            line.Fields = caught;
            if (error != null)
            {
                line.Problem = error;
                result.Add(line);
                continue;
            }
            line.Species = LibraryImport.FromServiceJson(json, null, "new").Row;
            result.Add(line);
        }
        return result;
    }

    /// The template's own kind at a dotted path, so a mapped column is read
    /// as that kind of value rather than as text.
    private static JsonNode? Kind(JsonObject template, string path)
    {
        JsonNode? node = template;
        foreach (string key in path.Split('.'))
        {
            node = (node as JsonObject)?[key];
            if (node == null) return null;
        }
        return node;
    }

    /// The cell in the shape the template holds at its place: a number for a
    /// numeric field (a ',' as a decimal too), a list for a list, the
    /// boolean words spreadsheet people write as booleans, the text itself
    /// otherwise. A cell that is not a number under a numeric field stays text.
    private static JsonNode? Value(string cell, JsonNode? like)
    {
        if (like is JsonArray)
        {
            // In a list cell ',' always separates items, so "1,5" gives two items, not 1.5.
            var items = cell.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToList();
            // An empty template list lets any item that reads as a number become one. Otherwise
            // the first element decides.
            bool numeric = like.AsArray().Count == 0
                || like.AsArray()[0] is JsonValue j && j.TryGetValue(out double _);
            var arr = new JsonArray();
            foreach (string item in items)
                arr.Add(numeric && SensorImport.Number(item) is double d ? JsonValue.Create(d) : JsonValue.Create(item));
            return arr;
        }
        if (like is JsonValue v && v.TryGetValue(out bool _))
        {
            string t = cell.ToLowerInvariant();
            // Compared lowercased and trimmed. A word outside both lists stays text rather than
            // becoming false.
            if (t is "yes" or "true" or "1" or "oui" or "نعم") return JsonValue.Create(true);
            if (t is "no" or "false" or "0" or "non" or "لا") return JsonValue.Create(false);
            return JsonValue.Create(cell);
        }
        if (like is JsonValue n && n.TryGetValue(out double _))
            return SensorImport.Number(cell) is double d ? JsonValue.Create(d) : JsonValue.Create(cell);
        // Text fields and unknown leaves alike: the text itself.
        return JsonValue.Create(cell);
    }

    /// <summary>
    /// Creates missing parent objects and replaces a non-object parent. If two columns map to one
    /// path, the later one enumerated wins.
    /// </summary>
    private static void Set(JsonObject o, string path, JsonNode? value)
    {
        string[] parts = path.Split('.');
        for (int i = 0; i < parts.Length - 1; i++)
        {
            if (o[parts[i]] is not JsonObject next) { next = new JsonObject(); o[parts[i]] = next; }
            o = next;
        }
        o[parts[parts.Length - 1]] = value;
    }
}
