using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Simulations
{
  /// <summary>Regular DEM grid built from measured point heights; cells without data stay NaN.</summary>
  public sealed class DemGrid
  {
    public double OriginX { get; set; }
    public double OriginY { get; set; }
    public double Cell { get; set; } = 1.0;
    public int Rows { get; set; }
    public int Cols { get; set; }
    public double[,] Z { get; set; }

    public DemGrid() { }
    /// <summary>A grid over the given heights, Z[row, column], with 1 m cells from the origin.</summary>
    public DemGrid(double[,] z) { Z = z; Rows = z.GetLength(0); Cols = z.GetLength(1); }
    /// <summary>Heights z(x, y) taken at every cell centre of a rows × cols grid.</summary>
    public static DemGrid FromFunction(int rows, int cols, double cell, Func<double, double, double> z)
    {
      var g = new DemGrid(new double[rows, cols]) { Cell = cell };
      for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++) g.Z[r, c] = z(g.X(c), g.Y(r));
      return g;
    }
    /// <summary>
    /// No-data (NaN) cells count as outside, just like out-of-range indices.
    /// </summary>
    public bool Inside(int r, int c) => r >= 0 && c >= 0 && r < Rows && c < Cols && !double.IsNaN(Z[r, c]);
    /// <summary>
    /// Returns (row, column): the row comes from y. Floor makes points below or left of the origin
    /// negative.
    /// </summary>
    public (int r, int c) CellOf(double x, double y) =>
      ((int)Math.Floor((y - OriginY) / Cell), (int)Math.Floor((x - OriginX) / Cell));
    /// <summary>
    /// Cell centre: origin 10, cell 2, column 3 gives 17.
    /// </summary>
    public double X(int c) => OriginX + (c + 0.5) * Cell;
    public double Y(int r) => OriginY + (r + 0.5) * Cell;

    /// <summary>Interpolates measured heights (x, y, z) onto a grid of the given cell size —
    /// inverse-distance weighting over neighbouring source cells, NaN where no measurement is
    /// within reach (no extrapolation).</summary>
    public static DemGrid FromPoints(IReadOnlyList<(double x, double y, double z)> points, double cell,
      double margin = 0.0)
    {
      var g = new DemGrid { Cell = cell };
      // An empty point list throws in Min/Max.
      g.OriginX = points.Min(p => p.x) - margin; g.OriginY = points.Min(p => p.y) - margin;
      // Ceiling plus the floor of 1 covers the full extent: x from 0 to 9.5 with 2 m cells gives 5
      // columns.
      g.Cols = Math.Max(1, (int)Math.Ceiling((points.Max(p => p.x) + margin - g.OriginX) / cell));
      g.Rows = Math.Max(1, (int)Math.Ceiling((points.Max(p => p.y) + margin - g.OriginY) / cell));
      g.Z = new double[g.Rows, g.Cols];
      // Bucket size is at least 4 cells or twice the mean point spacing: 2500 m² and 100 points
      // give 2 × 5 = 10 m.
      double search = Math.Max(cell * 4.0, Math.Sqrt(g.Cols * cell * g.Rows * cell / Math.Max(1, points.Count)) * 2.0);
      var bySource = new Dictionary<(int, int), List<(double x, double y, double z)>>();
      foreach (var p in points)
      {
        // Buckets are keyed on absolute coordinates, independent of the grid origin.
        var key = ((int)Math.Floor(p.x / search), (int)Math.Floor(p.y / search));
        if (!bySource.TryGetValue(key, out var l)) bySource[key] = l = new List<(double, double, double)>();
        l.Add(p);
      }
      for (int r = 0; r < g.Rows; r++)
        for (int c = 0; c < g.Cols; c++)
        {
          double cx = g.X(c), cy = g.Y(r);
          double wsum = 0.0, zsum = 0.0;
          int k = (int)Math.Floor(cx / search), l = (int)Math.Floor(cy / search);
          // The search widens ring by ring from 3×3 buckets and stops at the first ring that finds
          // any point, so inner buckets are never summed twice. Beyond 6 rings the cell stays NaN.
          for (int dk = 1; dk <= 6 && wsum == 0.0; dk++)
          {
            for (int kk = k - dk; kk <= k + dk; kk++)
              for (int ll = l - dk; ll <= l + dk; ll++)
                if (bySource.TryGetValue((kk, ll), out var l2))
                  foreach (var p in l2)
                  {
                    double d2 = (p.x - cx) * (p.x - cx) + (p.y - cy) * (p.y - cy);
                    // Inverse squared distance. The 1e-6 floor lets a point at the cell centre
                    // dominate without producing infinity.
                    double w = 1.0 / Math.Max(1e-6, d2);
                    wsum += w; zsum += w * p.z;
                  }
          }
          g.Z[r, c] = wsum > 0.0 ? zsum / wsum : double.NaN;
        }
      return g;
    }
  }

  /// <summary>A barrier (wall/building run) in plan that obstructs cold-air drainage, with
  /// height and porosity.</summary>
  public sealed class ColdAirBarrier
  {
    public string Name { get; set; }
    public List<PointXY> Path { get; set; } = new List<PointXY>();
    public double HeightM { get; set; }
    public double Porosity { get; set; }
  }

  /// <summary>Hourly record from an EnergyPlus .epw weather file (0-based columns: 1 month,
  /// 2 day, 3 hour, 6 dry-bulb [°C], 8 relative humidity [%], 13 global horizontal irradiance
  /// [W/m²], 21 wind speed [m/s]).</summary>
  public readonly struct WeatherHour
  {
    public WeatherHour(int month, int day, int hour, double tempC, double windMs,
      double rhPercent = double.NaN, double ghiWm2 = double.NaN)
    { Month = month; Day = day; Hour = hour; TempC = tempC; WindMs = windMs;
      RhPercent = rhPercent; GhiWm2 = ghiWm2; }
    public int Month { get; init; }
    public int Day { get; }
    public int Hour { get; }
    public double TempC { get; init; }
    public double WindMs { get; init; }
    public double RhPercent { get; }
    public double GhiWm2 { get; }
    public static List<WeatherHour> ParseEpw(string text)
    {
      var list = new List<WeatherHour>();
      // EPW files start with 8 header lines.
      foreach (string line in text.Split('\n').Skip(8))
      {
        string[] f = line.Split(',');
        // Unparseable numbers become NaN instead of dropping the record.
        double D(int i) => double.TryParse(f[i], System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
        // Short lines or non-integer date fields, such as a trailing blank line, are skipped.
        if (f.Length >= 22 && int.TryParse(f[1], out int mo) && int.TryParse(f[2], out int dy)
          && int.TryParse(f[3], out int hh))
          list.Add(new WeatherHour(mo, dy, hh - 1, D(6), D(21), D(8), D(13)));
      }
      return list;
    }
  }

  /// <summary>Per-plant frost risk: cold-air pool depth and class at the plant position, frost
  /// hours in the bloom period and a risk index.</summary>
  public sealed class FrostPlantRisk
  {
    public int PlantId { get; set; }
    public string Label { get; set; }
    public double PoolDepthM { get; set; }
    public int PoolClass { get; set; }
    public double FrostHoursInBloom { get; set; }
    public double RiskIndex { get; set; }
  }

  /// <summary>Result of the frost-pocket / cold-air-drainage analysis: terrain grids, pool depth
  /// and class, flow accumulation, risk index and the per-plant risks.</summary>
  public sealed class FrostResult
  {
    public SimulationMeta Meta { get; set; } = new SimulationMeta
      { Name = "Frost pockets / cold-air drainage", Mode = "qualitative" };
    public DemGrid Dem { get; set; }
    public double[,] Effective { get; set; }
    public double[,] Filled { get; set; }
    public double[,] PoolDepth { get; set; }
    public int[,] FlowAccumulation { get; set; }
    public int[,] PoolClass { get; set; }
    public double[,] RiskIndex { get; set; }
    public List<FrostPlantRisk> Plants { get; set; } = new List<FrostPlantRisk>();
  }
}
