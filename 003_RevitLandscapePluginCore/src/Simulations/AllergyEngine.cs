/*
 * Result types for a pollen allergy exposure estimate. Each receptor zone carries twelve monthly
 * exposure values, its peak and its main contributing plants. Suggested species swaps record
 * exposure before and after the change. The overall result bundles the receptors with a grid, a
 * raster, the months covered and an emission value per plant id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations
{
  public sealed class EmitterContribution
  {
    public int PlantId { get; set; }
    public string Label { get; set; }
    public string SpeciesName { get; set; }
    public double Exposure { get; set; }
  }

  public sealed class ReceptorExposure
  {
    public SimZone Zone { get; set; }
    public double[] ByMonth { get; set; } = new double[12];
    /// <summary>
    /// Max throws if ByMonth is empty, and fails if it is null.
    /// </summary>
    public double Peak { get { return ByMonth.Max(); } }
    /// <summary>
    /// Array index 0 becomes month 1, and ties give the earliest month. For example, if ByMonth[3]
    /// is highest, PeakMonth is 4.
    /// </summary>
    public int PeakMonth { get { return Array.IndexOf(ByMonth, Peak) + 1; } }
    public List<EmitterContribution> TopEmitters { get; set; } = new List<EmitterContribution>();
  }

  /// <summary>A planting change that reduces allergy exposure at a receptor.</summary>
  public sealed class SwapSuggestion
  {
    public int PlantId { get; set; }
    public string Label { get; set; }
    public string FromSpecies { get; set; }
    public PlantSpeciesData To { get; set; }
    public string Why { get; set; }
    public double ExposureBefore { get; set; }
    public double ExposureAfter { get; set; }
  }

  public sealed class AllergyResult
  {
    public SimGrid Grid { get; set; }
    public List<ReceptorExposure> Receptors { get; set; } = new List<ReceptorExposure>();
    public SimulationMeta Meta { get; set; } = new SimulationMeta { Name = "Pollen allergy exposure", Mode = "estimate" };

    public double[,] Raster { get; set; }
    /// <summary>Calendar months covered.</summary>
    public List<int> PeriodMonths { get; set; } = new List<int>();
    /// <summary>Emission per plant id.</summary>
    public Dictionary<int, double> Emission { get; set; } = new Dictionary<int, double>();
  }
}
