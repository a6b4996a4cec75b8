using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Models;

/// <summary>
/// Turns what an assistant answered into something this library accepts.
///
/// The assistant is asked for the plant record AND, for every value in it, where the
/// value comes from. Each accepted value keeps its own review status and its own citation,
/// in the record's <c>_data_quality</c> and <c>_sources</c>, and the record is marked as a draft.
///
/// Only values the schema knows about are read, and each is checked against what a value
/// is allowed to be.
/// </summary>
public static class AiSpeciesAnswer
{
    /// <summary>What an unreviewed value is known as, everywhere it is shown.</summary>
    public const string Label = "From your AI assistant, not yet reviewed";

    /// <summary>
    /// The prompt to give an assistant: it fills a record in this library's own format
    /// and names, for every value, where the value is from.
    /// </summary>
    public static string Prompt(PlantSpeciesData example, string name, string cultivar, string region)
    {
        // Template strips the bookkeeping fields, so the assistant sees only keys it is meant to
        // fill and cannot echo back old review status or citations.
        var json = Template(example);
        var sb = new StringBuilder();
        sb.AppendLine("You are filling a plant record for WelroVia, a landscape and orchard design program.");
        sb.AppendLine();
        sb.Append("Plant: ").Append(name.Trim());
        // Cultivar and region lines are left out entirely when blank, so the prompt never shows an
        // empty cultivar or region.
        if (!string.IsNullOrWhiteSpace(cultivar)) sb.Append(", cultivar '").Append(cultivar.Trim()).Append('\'');
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(region)) sb.Append("Region where it will be grown: ").AppendLine(region.Trim());
        sb.AppendLine();
        sb.AppendLine("Rules:");
        sb.AppendLine("1. Answer with ONE JSON object only, in exactly the structure of the template below: the same keys, nothing added.");
        sb.AppendLine("2. The template is filled with another plant's values to show the format: replace every value with this plant's.");
        sb.AppendLine("3. Units are in the key names (_m metres, _cm centimetres, _years, _kmh, _liters_per_week, _ds_m dS/m, _c degrees C).");
        sb.AppendLine("4. When you do not know a value, write null. Never guess a number.");
        sb.AppendLine("5. Add a \"_sources\" object: for every value you give, its key path (for example \"trunk.height_at_maturity_m\") with");
        sb.AppendLine("   {\"url\": the page it comes from, \"cited_text\": the sentence you took it from, \"confidence\": \"high\", \"medium\" or \"low\"}.");
        sb.AppendLine("   Prefer extension services, research papers and botanical databases. A value without a source must be null.");
        sb.AppendLine("6. Keep \"id\" as \"new\". Write \"common_name\" in English.");
        sb.AppendLine();
        sb.AppendLine("Template:");
        sb.AppendLine(json);
        return sb.ToString();
    }

    /// <summary>
    /// The plant record an assistant fills in: the example's record in the keys this library
    /// reads, without its bookkeeping fields, and with the id set to "new".
    /// </summary>
    public static string Template(PlantSpeciesData example)
    {
        // A serialise-then-parse round trip gives exactly the JSON names the serializer writes.
        // Check builds its known paths the same way, so template keys and accepted paths agree.
        var node = JsonNode.Parse(JsonSerializer.Serialize(example))!.AsObject();
        // Keep this list matching the one removed in Check.
        foreach (var drop in new[] { "_data_quality", "_value_sources", "image_path", "_sources", "_library" }) node.Remove(drop);
        node["id"] = "new";
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Reads the answer: finds the JSON object inside it. Returns null when there is none
    /// or it does not parse.
    /// </summary>
    public static JsonObject? Extract(string answer)
    {
        if (string.IsNullOrWhiteSpace(answer)) return null;
        // Text before the first '{' and after the last '}' is ignored, so prose around the object
        // does no harm. A stray brace in that prose widens the span, and the parse then fails to
        // null.
        int start = answer.IndexOf('{'), end = answer.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            // An assistant writes a trailing comma as often as not, so it is allowed.
            var text = answer.Substring(start, end - start + 1);
            // A top-level array parses but is not a JsonObject, so it also gives null.
            return JsonNode.Parse(text, null, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            }) as JsonObject;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Checks an answer against this library's rules and returns, for each field it may
    /// contain, what was said, where from, and what is wrong with it if anything is.
    /// The caller decides what to do with refused fields; nothing here changes anything.
    /// </summary>
    public static (string? Json, List<AiAnswerField> Fields, string Error) Check(string answer, PlantSpeciesData example, string label = Label)
    {
        var start = Extract(answer);
        if (start is null) return (null, new(), "No JSON object found in the answer. Ask the assistant to answer with the JSON only.");

        // Read before the drop below, which removes "_sources" from the record.
        var sources = start["_sources"] as JsonObject;
        foreach (var drop in new[] { "_sources", "_data_quality", "_value_sources", "_library", "image_path" }) start.Remove(drop);

        // Which fields this library has, and how deep.
        var known = new HashSet<string>(Leaves(JsonNode.Parse(JsonSerializer.Serialize(example))!.AsObject(), withNulls: true).Select(l => l.Path), StringComparer.Ordinal);

        // Each field on its own: one field that is the wrong kind of value must not throw
        // the whole answer away.
        var fields = new List<AiAnswerField>();
        foreach (var (path, value) in Leaves(start).ToList())
        {
            // The id is neither reported nor given a review entry. It stays in the record as
            // written.
            if (path == "id") continue;
            // Text comes without its quotes, and lists keep their JSON form.
            var f = new AiAnswerField { Path = path, Value = value is JsonValue ? value.ToString() : value.ToJsonString(null) };
            // Sources are keyed by the full dotted path, matching the form the prompt asks for.
            var src = sources?[path] as JsonObject;
            f.Source = src?["url"]?.ToString();
            f.Cited = src?["cited_text"]?.ToString();
            f.Confidence = src?["confidence"]?.ToString();
            if (!known.Contains(path))
            {
                f.Problem = "not a field of the library";
                f.Refused = true;
                fields.Add(f); continue;
            }
            var reason = Implausible(path, value, out var args);
            if (reason != null) { f.Problem = reason; f.ProblemArgs = args; f.Refused = true; fields.Add(f); continue; }
            // A missing source is only flagged. The value is kept and its review entry says "no
            // source".
            if (string.IsNullOrWhiteSpace(f.Source)) f.Problem = "no source given";
            fields.Add(f);
        }

        // Take the refused fields out of the record a single value at a time, so one that is
        // the wrong kind of value leaves the rest of the record standing.
        foreach (var f in fields.Where(x => x.Refused)) Remove(start, f.Path);
        // Each pass removes one offending path. The cap ends the loop even if a removal does not
        // cure the error. A bare "$" names no field and is not handled here.
        for (int guard = 0; guard < 50; guard++)
        {
            try { JsonSerializer.Deserialize<PlantSpeciesData>(start.ToJsonString()); break; }
            catch (JsonException e) when (!string.IsNullOrEmpty(e.Path) && e.Path!.Length > 2)
            {
                // "$.dormant_months[3]" becomes "dormant_months", and "$.trunk.height_m" becomes
                // "trunk.height_m".
                var path = e.Path!.TrimStart('$', '.').Split('[')[0];
                // When the error names an object, its first leaf is marked, but the whole object
                // is removed below.
                var f = fields.FirstOrDefault(x => x.Path == path || x.Path.StartsWith(path + ".", StringComparison.Ordinal));
                // Without a matching entry, the removal would go unreported.
                if (f == null) { f = new AiAnswerField { Path = path, Value = string.Empty }; fields.Add(f); }
                f.Problem = "not the right kind of value (number, text, yes/no or list)";
                f.Refused = true;
                Remove(start, path); continue;
            }
            break;
        }
        // Only top-level keys are read.
        var min = Number(start, "min_direct_sun_hours_per_day");
        var max = Number(start, "max_direct_sun_hours_per_day");
        // A maximum of 0 is not compared. Both values are flagged, not refused.
        if (min is not null && max is not null && max > 0 && min > max)
            foreach (var f in fields.Where(x => x.Path == "min_direct_sun_hours_per_day" || x.Path == "max_direct_sun_hours_per_day"))
                f.Problem = "minimum above maximum: check both";

        // The tolerance rules are checked on the record as it now stands.
        try
        {
            var record = JsonSerializer.Deserialize<PlantSpeciesData>(start.ToJsonString());
            // Tolerance problems are warnings under the path "tolerance". Nothing is removed for
            // them, and they are skipped if the record still does not deserialise.
            foreach (var problem in ToleranceValidator.Validate(record?.Tolerance))
                fields.Add(new AiAnswerField { Path = "tolerance", Value = string.Empty, Problem = problem });
        }
        catch (JsonException) { }

        // Every surviving value carries its own review status and its own citation.
        var valueQuality = new JsonObject();
        var valueSources = new JsonObject();
        // Tolerance entries are reports, not values, so they get no review status.
        foreach (var f in fields.Where(x => !x.Refused && x.Path != "tolerance"))
        {
            // For example, "From your AI assistant, not yet reviewed | no source".
            valueQuality[f.Path] = label + (string.IsNullOrWhiteSpace(f.Source) ? " | no source" : " | " + f.Source);
            if (!string.IsNullOrWhiteSpace(f.Source))
                valueSources[f.Path] = new JsonObject
                {
                    ["url"] = f.Source,
                    ["cited_text"] = f.Cited,
                    ["confidence"] = f.Confidence,
                };
        }
        // These replace whatever the assistant wrote, built only from accepted fields.
        start["_data_quality"] = valueQuality;
        start["_sources"] = valueSources;
        start["_library"] = new JsonObject
        {
            ["entry_id"] = "ai",
            ["version"] = 1,
            ["status"] = "draft",
            ["label"] = label,
        };

        // The record is returned even when fields were refused, minus those fields. The error is
        // null on success.
        return (start.ToJsonString(), fields, null!);
    }

    /// <summary>
    /// Every leaf value of a JSON object, with its path: primitives and arrays count as
    /// leaves, nested objects are walked. Null values are skipped.
    /// </summary>
    public static IEnumerable<(string Path, JsonNode Value)> Leaves(JsonObject o, string prefix = "", bool withNulls = false)
    {
        foreach (var kv in o)
        {
            var path = prefix.Length == 0 ? kv.Key : prefix + "." + kv.Key;
            if (kv.Value == null && !withNulls) continue;
            // Arrays are leaves and are not walked into.
            if (kv.Value is JsonObject child) { foreach (var leaf in Leaves(child, path, withNulls)) yield return leaf; continue; }
            yield return (path, kv.Value);
        }
    }

    /// <summary>What a value is allowed to be, judged from its name: null when it is fine.</summary>
    private static string? Implausible(string path, JsonNode node, out object?[]? args)
    {
        args = null;
        // Non-numbers are bounded only for dormant_months. A wrong kind of value is left to the
        // deserialisation step.
        if (node is not JsonValue v || !v.TryGetValue<double>(out var d))
        {
            // Months a plant is dormant.
            if (path == "dormant_months" && node is JsonArray arr && arr.Any(m => m is not JsonValue mv || !mv.TryGetValue<int>(out var i) || i < 1 || i > 12)) return "months must be 1 to 12";
            return null;
        }
        // Bounds are judged from the last segment of the path only.
        var key = path.Split('.').Last();
        (double, double)? bounds = key switch
        {
            _ when key.Contains("height") && key.EndsWith("_m") => (0, 150),
            _ when (key.Contains("width") || key.Contains("radius") || key.Contains("spread")) && key.EndsWith("_m") => (0, 80),
            _ when key.Contains("depth") && key.EndsWith("_m") => (0, 30),
            _ when key.EndsWith("_cm") => (0, 1500),
            _ when key.StartsWith("crop_coefficient") => (0.05, 2),
            _ when key.Contains("sun_hours") => (0, 24),
            _ when key == "maturity_years" => (0.05, 300),
            _ when key == "lifespan_years" => (0.1, 5000),
            _ when key == "chill_hours_needed" => (0, 3000),
            _ when key.EndsWith("_kmh") => (0, 400),
            _ when key == "ph" || key.StartsWith("ph_") || key.EndsWith("_ph") || key.Contains("_ph_") => (0, 14),
            _ when key.EndsWith("_c") => (-60, 70),
            _ when key.EndsWith("_ds_m") || key.Contains("ece") => (0, 80),
            _ when key.Contains("density") || key.Contains("factor") || key.Contains("fraction") => (0, 10),
            _ when key.Contains("percent") => (0, 100),
            _ when key.Contains("liters") => (0, 100000),
            _ => null,
        };
        if (bounds is { } b)
        {
            // Both ends are inclusive.
            if (d >= b.Item1 && d <= b.Item2) return null;
            // Invariant culture keeps "0.05" from being written as "0,05". The args fill {0} and
            // {1}.
            args = new object[] { b.Item1.ToString(CultureInfo.InvariantCulture), b.Item2.ToString(CultureInfo.InvariantCulture) };
            return "outside what is possible ({0} to {1})";
        }
        // Numbers with no known bounds are refused only when extreme.
        return d is < -1e6 or > 1e7 ? "far outside what is possible" : null;
    }

    private static double? Number(JsonObject root, string path)
    {
        return root[path] is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    }

    private static void Remove(JsonObject root, string path)
    {
        var parts = path.Split('.');
        var node = root;
        for (int i = 0; i < parts.Length - 1; i++)
            if (node[parts[i]] is not JsonObject o) return; else node = o;
        node.Remove(parts[parts.Length - 1]);
    }

    /// <summary>
    /// A name for a new species, the way the library's ids are written: scientific name
    /// first, cultivar after, in lower case with underscores, and unused.
    /// </summary>
    public static string NewId(string scientificOrCommon, string cultivar, Func<string, bool> taken)
    {
        static string Slug(string? s)
        {
            // Every character that is not a letter or digit becomes an underscore: "Malus
            // domestica", "Gala" gives "malus_domestica_gala".
            var filtered = (s ?? string.Empty).ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
            return new string(filtered).Trim('_');
        }
        var parts = new[] { Slug(scientificOrCommon), Slug(cultivar) }.Where(s => s.Length > 0);
        var basic = string.Join("_", parts);
        while (basic.Contains("__")) basic = basic.Replace("__", "_");
        if (basic.Length == 0) basic = "species";
        var id = basic;
        // Numbering starts at 2, so the first duplicate reads "..._2".
        for (int i = 2; taken(id); i++) id = basic + "_" + i;
        return id;
    }
}
