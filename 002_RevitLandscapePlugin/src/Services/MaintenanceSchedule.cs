/*
 * Plain data holders for maintenance schedule tables: a per-plant annual row, one operation
 * grouped across plants, and a month row nesting those groups. Reference properties start as null!
 * and must be set by the builder.
 */
using System.Collections.Generic;

namespace RevitLandscapePlugin.Services;

public sealed class MaintenancePlantAnnualRow
{
    public string PlantLabel { get; set; } = null!;
    public double AnnualHours { get; set; }
    public double AnnualMachineryHours { get; set; }
    public double RelativeBurden { get; set; }
}

public sealed class MaintenanceOperationGroup
{
    public string OperationName { get; set; } = null!;
    public List<string> PlantLabels { get; set; } = null!;
    public double TotalHours { get; set; }
    public double TotalMachineryHours { get; set; }
}

/// <summary>
/// Month rows hold their operation groups directly, so totals and groups are filled together.
/// </summary>
public sealed class MaintenanceMonthRow
{
    public int Month { get; set; }
    public double TotalHours { get; set; }
    public double TotalMachineryHours { get; set; }
    public List<MaintenanceOperationGroup> OperationGroups { get; set; } = null!;
}
