namespace RevitLandscapePlugin.Core.Project;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>What a farm says it uses. Tools for a use the farm does not have are hidden, never
/// deleted: a tool whose use holds data stays shown, and trees and orchards are always shown.</summary>
public sealed class FarmUses
{
    /// <summary>The use keys, in the order the picker lists them.</summary>
    public static readonly IReadOnlyList<string> All = new[] { "crops", "greenhouses", "animals", "sensors", "processing", "salt", "team" };

    public bool HasCrops { get; set; }
    public bool HasGreenhouses { get; set; }
    public bool HasAnimals { get; set; }
    public bool HasSensors { get; set; }
    public bool HasProcessing { get; set; }
    public bool HasSalt { get; set; }
    public bool HasTeam { get; set; }

    /// <summary>Whether the farm uses <paramref name="key"/>; an unknown key counts as used.</summary>
    public bool Get(string? key) => key switch
    {
        "crops" => HasCrops,
        "greenhouses" => HasGreenhouses,
        "animals" => HasAnimals,
        "sensors" => HasSensors,
        "processing" => HasProcessing,
        "salt" => HasSalt,
        "team" => HasTeam,
        _ => true,
    };

    /// <summary>Same as <see cref="Get"/>.</summary>
    public bool Uses(string? key) => Get(key);

    /// <summary>Sets one use; an unknown key is ignored.</summary>
    public void Set(string? key, bool value)
    {
        switch (key)
        {
            case "crops": HasCrops = value; break;
            case "greenhouses": HasGreenhouses = value; break;
            case "animals": HasAnimals = value; break;
            case "sensors": HasSensors = value; break;
            case "processing": HasProcessing = value; break;
            case "salt": HasSalt = value; break;
            case "team": HasTeam = value; break;
        }
    }

    /// <summary>For a farm that never chose: each use it already holds data for.</summary>
    public static FarmUses Guess(WelroViaProject project)
    {
        var uses = new FarmUses();
        foreach (var key in All) uses.Set(key, HasData(project, key));
        return uses;
    }

    /// <summary>Whether the project already holds records of a use.</summary>
    public static bool HasData(WelroViaProject? project, string? key)
    {
        if (project == null) return false;
        var m = project.Management;
        return key switch
        {
            "crops" => project.Crops?.Count > 0,
            "greenhouses" => project.Greenhouses?.Count > 0 || project.ShadeStructures?.Count > 0,
            "animals" => project.Livestock != null
                && (project.Livestock.Groups?.Count > 0 || project.Livestock.Animals?.Count > 0 || project.Livestock.Housings?.Count > 0),
            "sensors" => m?.Sensors?.Count > 0,
            "processing" => m?.Batches?.Count > 0 || m?.MillDeliveries?.Count > 0,
            "salt" => project.SalinityPredictions?.Count > 0,
            "team" => m?.Workers?.Count > 0,
            _ => false,
        };
    }

    /// <summary>The use a tool, check or page depends on; null when it is always shown.</summary>
    public static string? UseOf(string? tool) => tool switch
    {
        "animals" or "tool.animal" or "check.animals" => "animals",
        "tool.crop" => "crops",
        "tool.structure" => "greenhouses",
        "check.salinity" => "salt",
        "page.sensors" => "sensors",
        "page.process" => "processing",
        "page.team" => "team",
        _ => null,
    };

    /// <summary>Whether a tool stays shown: always with <paramref name="showEveryTool"/>, on a farm
    /// that never chose, for a tool no use governs, or when its use is ticked or holds data.</summary>
    public static bool Shows(WelroViaProject? project, string? tool, bool showEveryTool)
    {
        if (showEveryTool || project?.Uses == null) return true;
        var use = UseOf(tool);
        return use == null || project.Uses.Get(use) || HasData(project, use);
    }
}
