namespace RevitLandscapePlugin.Core.Climate
{
    /// <summary>How a climate was obtained. It is always one place for the whole project.
    /// OpenMeteoHistorical is the ERA5 archive download; DemoData is Demo, the built-in demonstration data;
    /// Sample is a sample set of normals the program fills in itself.</summary>
    public enum ClimateSourceKind { Online, Csv, Demo, OpenMeteoHistorical, Sample, DemoData = Demo }
}
