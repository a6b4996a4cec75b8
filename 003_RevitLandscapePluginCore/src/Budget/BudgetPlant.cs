/*
 * Carries one plant into the yearly quantity calculations: its id, X and Y position, species data,
 * age at the start, and whether it is a hedge or already existing.
 */
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>A plant with the data the year builder needs.</summary>
    public sealed class BudgetPlant
    {
        public int Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public PlantSpeciesData Species { get; set; }
        public double AgeAtStart { get; set; }
        public bool Hedge { get; set; }
        public bool Existing { get; set; }
    }
}
