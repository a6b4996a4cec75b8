using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// One irrigation run: the design, the plantings it was built on and the
/// year-long weekly water table.
/// </summary>
public sealed class IrrigationRun
{
    public IrrigationDesign Design { get; set; } = null!;
    public List<IrrigationPlant> Plants { get; set; } = null!;
    public List<WeeklyWaterNeedResult> WaterYear { get; set; } = null!;
    /// <summary>
    /// Set to local time when the object is created; Run never assigns it, so it holds the creation
    /// moment.
    /// </summary>
    public DateTime RunAt { get; set; } = DateTime.Now;
}
