namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>How the salinity simulation decides when and how much to irrigate.</summary>
    public enum IrrigationMode
    {
        /// <summary>No irrigation: rain only.</summary>
        None,
        /// <summary>Irrigate when the soil's own depletion calls for it, plus the leaching target.</summary>
        RuleBased,
        /// <summary>A fixed depth at a fixed interval.</summary>
        FixedCalendar,
        /// <summary>A share of the crop demand at a fixed interval.</summary>
        Deficit,
        /// <summary>The farm's own month-by-month program from the irrigation design.</summary>
        DesignProgram,
    }

    /// <summary>
    /// Irrigation frequency class for the leaching requirement: high for drip and frequent
    /// sprinklers (near steady state), low for infrequent surface or sprinkler watering.
    /// </summary>
    public enum IrrigationFrequency
    {
        High,
        Low,
    }

    /// <summary>Foliar salt-injury risk level; values rise with the risk.</summary>
    public enum FoliarLevel
    {
        Low,
        Moderate,
        High,
        Critical,
    }
}
