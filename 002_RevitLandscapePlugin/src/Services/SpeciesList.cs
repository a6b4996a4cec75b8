using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>One species currently in use by the live scene, with its colour, marker code and
/// plant count.</summary>
public sealed class SpeciesListEntry
{
    public string SpeciesId   { get; set; }
    public string CommonName  { get; set; }
    public string Code        { get; set; }
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    public int Count { get; set; }
}

/// <summary>Builds the species list from the <b>live scene</b> - the distinct species the scene's
/// plants use, with a palette colour and an auto-generated code each. Deduplicating to
/// what is in use stops the list filling with the whole catalogue.</summary>
public static class SpeciesList
{
    /// <summary>Fixed colour palette; each species gets one colour, picked by a stable hash of its id.</summary>
    private static readonly (byte R, byte G, byte B)[] Palette =
    {
        (213, 94, 0), (0, 114, 178), (0, 158, 115), (230, 159, 0), (204, 121, 167), (86, 180, 233),
        (240, 228, 66), (141, 160, 203), (166, 216, 84), (231, 138, 195), (102, 102, 102),
        (179, 88, 6), (27, 158, 119), (117, 112, 179),
    };

    public static List<SpeciesListEntry> Build()
    {
        SceneState scene = SceneState.Current;
        PlantLibrary library = scene.Library;
        // Grouping ignores case, so "oak" and "OAK" form one entry, keyed by the spelling met
        // first. Groups are sorted by display name.
        var groups = scene.Instances.GroupBy(i => i.SpeciesId, System.StringComparer.OrdinalIgnoreCase)
                                    .OrderBy(g => NameOf(library, g.Key), System.StringComparer.OrdinalIgnoreCase)
                                    .ToList();

        // Codes are collected across all species, so two names giving the same code get numbered
        // suffixes.
        var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<int>();
        var result = new List<SpeciesListEntry>();
        foreach (var group in groups)
        {
            string common = NameOf(library, group.Key);
            string code = UniqueCode(MakeCode(common), used);
            // FNV keeps the starting colour the same across runs. string.GetHashCode is randomised
            // per process and would not.
            int first = (int)(StableHash(group.Key) % (uint)Palette.Length);
            int index = first;
            // Linear probing walks to the next free slot, so assignment depends on sort order, and
            // a new species earlier by name can shift later colours. With more than 14 species the
            // loop ends back at the start, and that colour is reused.
            for (int step = 0; step < Palette.Length && taken.Contains(index); step++)
                index = (index + 1) % Palette.Length; // keep the palette colours distinct

            taken.Add(index);
            var colour = Palette[index];
            result.Add(new SpeciesListEntry
            {
                SpeciesId = group.Key,
                CommonName = common,
                Code = code,
                R = colour.R,
                G = colour.G,
                B = colour.B,
                Count = group.Count(),
            });
        }
        return result;
    }

    private static string NameOf(PlantLibrary library, string speciesId)
    {
        if (library != null && library.Contains(speciesId))
        {
            string name = library.Get(speciesId).CommonName;
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        // Falls back to the id when the library is missing, lacks the id, or has a blank name.
        return speciesId;
    }

    /// <summary>Short plan-marker code from the common name, ignoring any parenthetical suffix:
    /// initials of a multi-word name (or the first three letters of a single word), plus the first
    /// three letters of the variety after " - ". "Black Cherry (Prunus Serotina)" -> "BC".</summary>
    public static string MakeCode(string commonName)
    {
        string text = commonName ?? string.Empty;

        // Drop everything from the first parenthesis on.
        int paren = text.IndexOf('(');
        // Requires paren > 0, so a name that starts with "(" is kept whole.
        if (paren > 0) text = text.Substring(0, paren);

        string variety = string.Empty;
        int dash = text.IndexOf(" - ", System.StringComparison.Ordinal);
        // "Red Maple - October Glory" gives genus text "Red Maple" and variety "October Glory",
        // and the code becomes "RM-OCT".
        if (dash > 0) { variety = text.Substring(dash + 3); text = text.Substring(0, dash); }

        string[] words = text.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        string genus;
        // An empty or all-whitespace name yields "PLT".
        if (words.Length == 0) genus = "PLT";
        else if (words.Length == 1) genus = words[0].Length <= 3 ? words[0] : words[0].Substring(0, 3);
        else genus = new string(words.Select(w => w[0]).ToArray());

        string[] varWords = variety.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
        string code = varWords.Length == 0
            ? genus
            : genus + "-" + (varWords[0].Length <= 3 ? varWords[0] : varWords[0].Substring(0, 3));
        return code.ToUpperInvariant();
    }

    private static string UniqueCode(string code, HashSet<string> used)
    {
        string candidate = code;
        int n = 2;
        // Add returns false for a code already taken. Three species coding to "BC" get "BC", "BC2"
        // and "BC3".
        while (!used.Add(candidate)) { candidate = code + n; n++; }
        return candidate;
    }

    private static uint StableHash(string text)                   // FNV-1a - cross-run stable
    {
        unchecked
        {
            uint h = 2166136261u;
            // Lowercasing matches the case-insensitive grouping, so every spelling of an id hashes
            // to the same colour.
            foreach (char c in (text ?? string.Empty).ToLowerInvariant())
            { h ^= c; h *= 16777619u; }
            return h;
        }
    }
}
