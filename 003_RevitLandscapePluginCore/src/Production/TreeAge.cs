using RevitLandscapePlugin.Core.Models;
using System;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>Tree age from trunk diameter: above the mature diameter the apparent age keeps rising at the model's dbhGrowthAfterMaturityCmYear rate.</summary>
    public static class TreeAge
    {
        /// <summary>Tree age (years) from its DBH (cm) via the species trunk curve; continues past maturity at the model's dbhGrowthAfterMaturityCmYear rate.</summary>
        public static double? FromDbh(PlantSpeciesData species, double dbhCm, ProductionModel model = null)
        {
            model = model ?? ProductionModel.Default;
            TrunkData td = species?.Trunk;
            // Returns null without trunk data, with a non-positive maturity, when the mature
            // diameter is not above the planting diameter, or for a non-positive DBH.
            if (td == null || species.MaturityYears <= 0 || td.DiameterAtMaturityCm <= td.DiameterAtPlantingCm || dbhCm <= 0)
                return null;
            // Linear between planting and maturity, with 0 below the planting diameter. Example: 2
            // → 30 cm over 20 years puts 16 cm at 10 years.
            if (dbhCm <= td.DiameterAtMaturityCm)
                return Math.Max(0, (dbhCm - td.DiameterAtPlantingCm) / (td.DiameterAtMaturityCm - td.DiameterAtPlantingCm))
                       * species.MaturityYears;
            // Example: at the default 0.5 cm/year, 35 cm gives 20 + 10 = 30 years.
            return species.MaturityYears + (dbhCm - td.DiameterAtMaturityCm)
                   / Math.Max(0.05, model.DbhGrowthAfterMaturityCmYear);
        }
    }
}
