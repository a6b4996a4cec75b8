using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Models;

/// <summary>
/// A library species with its curated blocks (impacts, pollination, ...): the same record as
/// PlantSpeciesData, under the name the simulations give it.
/// </summary>
public sealed class EnrichedSpecies : PlantSpeciesData
{
    /// <summary>The flowering period as month numbers (1-12), read from and written to
    /// FloweringPeriod.</summary>
    [JsonIgnore]
    public List<int> BloomMonths
    {
        get => MonthText.Parse(FloweringPeriod);
        set => FloweringPeriod = value == null ? null : string.Join(",", value);
    }
}
