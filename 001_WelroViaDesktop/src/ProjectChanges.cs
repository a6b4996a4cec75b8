/*
 * Produces a one-sentence summary of how two project versions differ, or null when nothing
 * differs. Trees and zones are matched by Id across the two versions. Zone tests, outlines,
 * climate and wind data are compared by serialising each to JSON and comparing the strings. Each
 * difference adds a phrase to a list in a fixed order, and the phrases are then joined into one
 * capitalised sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RevitLandscapePlugin.Core.Project;

namespace WelroVia.Desktop;

/// <summary>Words the difference between two project versions, for a save summary.</summary>
public static class ProjectChanges
{
    /// <summary>What changed between two versions of the design, in one plain sentence.</summary>
    public static string? Describe(WelroViaProject before, WelroViaProject after)
    {
        var bits = new List<string>();
        // Plant Ids must be unique within each version, or ToDictionary throws.
        var oldPlants = before.Plants.ToDictionary(p => p.Id);
        var newPlants = after.Plants.ToDictionary(p => p.Id);
        int added = newPlants.Keys.Count(id => !oldPlants.ContainsKey(id));
        int removed = oldPlants.Keys.Count(id => !newPlants.ContainsKey(id));
        string Trees(int n) => n == 1 ? "1 tree" : n + " trees";

        int moved = 0, species = 0, age = 0, status = 0;
        foreach (var p in after.Plants)
        {
            // New trees are already counted as added, so they are skipped here; a kept tree can
            // count under several headings at once.
            if (!oldPlants.TryGetValue(p.Id, out var o)) continue;
            // The tolerance is 0.05 on each axis, so a shift of 0.03 is ignored while 0.06 counts
            // as moved.
            if (Math.Abs(o.XMeters - p.XMeters) > 0.05 || Math.Abs(o.YMeters - p.YMeters) > 0.05) moved++;
            if (o.SpeciesId != p.SpeciesId) species++;
            if (Math.Abs(o.PlantedYearsAgo - p.PlantedYearsAgo) > 0.01) age++;
            if (o.Status != p.Status) status++;
        }
        if (added > 0) bits.Add(Trees(added) + " added");
        if (removed > 0) bits.Add(Trees(removed) + " removed");
        if (moved > 0) bits.Add(Trees(moved) + " moved");
        if (species > 0) bits.Add(Trees(species) + " changed species");
        if (age > 0) bits.Add(Trees(age) + " changed age");
        if (status > 0) bits.Add(Trees(status) + " changed status");

        foreach (var z in after.Zones)
        {
            var oldZone = before.Zones.FirstOrDefault(x => x.Id == z.Id);
            if (oldZone is null) { bits.Add("zone " + z.Name + " added"); continue; }
            // Json turns null into an empty string, so two null values compare equal and null
            // against a non-null value counts as a change.
            if (Json(oldZone.Water) != Json(z.Water)) bits.Add("the " + z.Name + " water test changed");
            if (Json(oldZone.Soil) != Json(z.Soil)) bits.Add("the " + z.Name + " soil test changed");
            if (Json(oldZone.Boundary) != Json(z.Boundary)) bits.Add("the " + z.Name + " outline changed");
        }
        foreach (var z in before.Zones.Where(z => after.Zones.All(x => x.Id != z.Id)))
            bits.Add("zone " + z.Name + " removed");

        if (Json(before.ClimateDataset) != Json(after.ClimateDataset) || Json(before.Climate) != Json(after.Climate))
            bits.Add("the climate data changed");
        if (Json(before.WindClimate) != Json(after.WindClimate)) bits.Add("the wind data changed");
        if (before.Hedges.Count != after.Hedges.Count || before.Greenhouses.Count != after.Greenhouses.Count
            || before.ShadeStructures.Count != after.ShadeStructures.Count)
            bits.Add("hedges or structures changed");

        if (bits.Count == 0) return null;
        // For example, the phrases "2 trees added", "1 tree moved" and "the climate data changed"
        // become "2 trees added, 1 tree moved and the climate data changed".
        string sentence = bits.Count == 1 ? bits[0]
            : string.Join(", ", bits.Take(bits.Count - 1)) + " and " + bits.Last();
        return Capital(sentence);

        static string Json(object? o) => o is null ? string.Empty : JsonSerializer.Serialize(o);
        static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }
}
