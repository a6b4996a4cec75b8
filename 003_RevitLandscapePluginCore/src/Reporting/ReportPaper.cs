namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// The sheet the report is laid out for. Every sheet prints landscape, so the landscape names
    /// are the same values as A4 and A3. The vector archive keeps the A4 layout and embeds the maps
    /// as vector drawings where they exist.
    /// </summary>
    public enum ReportPaper
    {
        A4,
        A3,
        VectorArchive,
        A4Landscape = A4,
        A3Landscape = A3,
    }

    /// <summary>
    /// Which kind of site the report is written for. Auto decides from the planting itself; the
    /// agricultural profile is the orchard treatment under the name the report dialog shows.
    /// </summary>
    public enum ReportProfile
    {
        Auto,
        Landscape,
        Orchard,
        Agricultural = Orchard,
    }
}
