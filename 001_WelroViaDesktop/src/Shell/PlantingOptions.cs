namespace WelroVia.Desktop.Shell;

/// <summary>
/// Everything the user can decide about a planting pass before committing to it.
/// </summary>
public sealed class PlantingOptions
{
    /// <summary>
    /// These defaults seed a new pass. No setter checks its value, so zero or negative spacings and
    /// row counts reach readers unchanged.
    /// </summary>
    public double RowSpacing { get; set; } = 6;
    public double TreeSpacing { get; set; } = 4;
    public double LineSpacing { get; set; } = 3;
    public int LineRows { get; set; } = 1;
    public double LineRowSpacing { get; set; } = 2;

    /// <summary>Distribute along the path rather than stacking at its start.</summary>
    public bool LineFitEvenly { get; set; } = true;

    public bool Offset { get; set; } = false;

    public double BearingDeg { get; set; } = 0;

    public bool LineStaggered { get; set; } = false;

    public bool LineIsHedge { get; set; } = false;
    public double HedgeHeight { get; set; } = 1.5;
    public double HedgeWidth { get; set; } = 1;
}
