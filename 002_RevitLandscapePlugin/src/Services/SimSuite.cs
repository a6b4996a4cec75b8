/*
 * Holds the inputs for simulation runs in SimOptions: a year range, selected months, weather
 * settings and a frost threshold. SimRun bundles one run's outputs, which are a plan-view map, CSV
 * text, a lazily built frame list, summary lines and an optional apply action.
 */
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Simulations;

namespace RevitLandscapePlugin.Services;

public sealed class SimOptions
{
    public double YearFrom { get; set; } = 0;
    public double YearTo { get; set; } = 30;
    public double YearStep { get; set; } = 1;
    public List<int> Months { get; set; } = new List<int>();
    public bool HottestFromEpw { get; set; } = true;
    public ComfortHour Weather { get; set; } = new ComfortHour();
    public double FrostThresholdC { get; set; } = 0;

    public List<double> Years()
    {
        var list = new List<double>();
        // The 1e-6 tolerance keeps YearTo itself in the list, and a step below 1 is forced to 1.
        // The defaults give 0 through 30, which is 31 values, while YearFrom greater than YearTo
        // gives an empty list.
        for (double y = YearFrom; y <= YearTo + 1e-6; y += Math.Max(1, YearStep)) list.Add(y);
        return list;
    }
}

public sealed class SimRun
{
    public SimKind Kind { get; set; }
    public SimulationMeta Meta { get; set; }
    public Core.Animation.PlanScene Map { get; set; }
    public string MapTitle { get; set; }
    public string Csv { get; set; }
    /// <summary>
    /// Frames is held as a delegate, so the animation frames are built only when a caller invokes
    /// it.
    /// </summary>
    public Func<List<AnimationFrame>> Frames { get; set; }
    public List<string> Lines { get; set; } = new List<string>();
    public string ApplyLabel { get; set; }
    public Action Apply { get; set; }
}
