namespace RevitLandscapePlugin.Core.Maintenance
{
    /// <summary>What a maintenance item on the site is. FlowerBed is another name for Bed.</summary>
    public enum MaintenanceItemKind
    {
        Plant,
        Hedge,
        Turf,
        Bed,
        Paved,
        FlowerBed = Bed,
    }

    /// <summary>
    /// Which items a task applies to. Plant is a plant of the task's species (the same as
    /// SpeciesPlant) and FlowerBed is another name for Bed.
    /// </summary>
    public enum MaintenanceTargetKind
    {
        AnyPlant,
        SpeciesPlant,
        Instances,
        Hedge,
        Turf,
        Bed,
        Paved,
        Plant = SpeciesPlant,
        FlowerBed = Bed,
    }

    /// <summary>
    /// The quantity a task's minutes are counted per. PerUnit is per plant, PerAreaArea per m²
    /// of the item's area, and PerLength per m² of a hedge's face (the area hedges carry).
    /// </summary>
    public enum MaintenanceDriver
    {
        PerPlant,
        PerKgFruit,
        PerKgLitter,
        DbhModel,
        PerCrownM2,
        PerM2,
        PerFaceM2,
        MachineArea,
        PerUnit = PerPlant,
        PerAreaArea = PerM2,
        PerLength = PerFaceM2,
    }
}
