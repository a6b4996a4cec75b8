namespace RevitLandscapePlugin.Core.Geometry
{
    /// <summary>How to place plants along a row when you do not have a spacing to key in.</summary>
    public enum HedgeFitMode
    {
        /// <summary>Use the spacing in the settings; the row gets as many plants as fit.</summary>
        FixedSpacing,
        /// <summary>Place a fixed number of plants along the row, spread equally from one end to
        /// the other. The spacing in settings is ignored; the resulting spacing is displayed.</summary>
        FitEvenly,
    }

    /// <summary>
    /// MaxPlants is a const, so its value is built into calling assemblies. They need rebuilding
    /// after a change.
    /// </summary>
    public static class HedgeRowLimits
    {
        /// <summary>Hard cap on centres along one row (segment plant count), to avoid unbounded allocations.</summary>
        public const int MaxPlants = 600;
    }
}
