/*
 * Lists the placed plants that have outlived their species' lifespan at a given analysis year
 * offset, pairing each such instance with its species data and computed age.
 */
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

public sealed class PastLifespanEntry
{
    public PlantInstanceDefinition Instance { get; }
    public PlantSpeciesData Species { get; }
    public double AgeYears { get; }

    public PastLifespanEntry(PlantInstanceDefinition instance, PlantSpeciesData species, double ageYears)
        => (Instance, Species, AgeYears) = (instance, species, ageYears);
}

public static class LifespanService
{
    /// <summary>Returns all instances whose real age exceeds their species lifespan at analysisYearOffset.</summary>
    public static List<PastLifespanEntry> FindPastLifespan(double analysisYearOffset)
    {
        var s = SceneState.Current;
        var lib = s.Library;
        var result = new List<PastLifespanEntry>();
        foreach (var inst in s.Instances)
        {
            var sp = lib.Get(inst.SpeciesId);
            // Lifespan is compared strictly: a plant whose age equals its lifespan is not
            // included, only one that exceeds it.
            if (sp.LifespanYears <= 0) continue; // no lifespan set — never flagged
            double age = s.RealAgeAt(inst, analysisYearOffset);
            if (age > sp.LifespanYears)
                result.Add(new PastLifespanEntry(inst, sp, age));
        }
        return result;
    }
}
