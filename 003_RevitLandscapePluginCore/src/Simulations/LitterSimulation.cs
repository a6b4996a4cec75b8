using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Simulations;

/// <summary>3.5 Leaf and fruit litter: the crown's litter mass, by month, where it
/// falls within it, and then by how long the zone takes to clean.</summary>
public sealed class LitterTargetResult
{
    public SimZone Target { get; set; } = null!;
    /// <summary>Dry leaf and fruit mass on the ground, kg, by month.</summary>
    public double[] KgByMonth { get; set; } = new double[12];
    /// <summary>Cleaning time the litter asks for, hours, by month.</summary>
    public double[] CleaningHoursByMonth { get; set; } = new double[12];
    /// <summary>Each tree's share by month sum, kg: what grows the heap.</summary>
    public Dictionary<int, double> KgByTree { get; set; } = new();
    /// <summary>§2.6: fruit that stains, named, instead of a number.</summary>
    public List<string> MessyTrees { get; set; } = new();
    /// <summary>
    /// 1-based month. With all months zero it reports January.
    /// </summary>
    public int PeakMonth => Array.IndexOf(KgByMonth, KgByMonth.Max()) + 1;
}

public sealed class LitterResult
{
    public SimulationMeta Meta { get; set; } = new() { Name = "Leaf and fruit litter", Mode = "estimate" };
    public List<LitterTargetResult> Targets { get; set; } = new();
}

public static class LitterSimulation
{
    /// <summary>Default cleaning rate, minutes per kg of dry leaves (raked or blown);
    /// a placeholder that goes in the report with its name and is editable.</summary>
    public const double DefaultMinutesPerKg = 3.0;

    public static LitterResult Run(IReadOnlyList<SimPlant> plants, IReadOnlyList<SimZone> targets,
        WindClimate? climate, double minutesPerKg = DefaultMinutesPerKg)
    {
        var result = new LitterResult();
        var meta = result.Meta;
        foreach (var t in targets) result.Targets.Add(new LitterTargetResult { Target = t });

        foreach (var p in plants)
        {
            var data = p.Species?.Impacts;
            // Flagged, but the plant continues. It may still drop fruit, while its leaf mass
            // counts as 0.
            if (data?.LitterKgPerM2Year == null) meta.MissingField(p.Name, "litter mass per crown area");
            var s = p.State;
            double radius = s.FoliageWidthM / 2.0;
            // Crowns of 10 cm across or less are skipped without a flag.
            if (radius <= 0.05) continue;
            double crownArea = Math.PI * radius * radius; // projected crown disc
            // Which months the tree fills: its falling months, else the first dormant month, else year-round.
            var leafMonths = data?.LeafDropMonths?.Where(m => m is >= 1 and <= 12).Distinct().ToList();
            if (leafMonths == null || leafMonths.Count == 0)
            {
                leafMonths = p.Species?.DormantMonths is { Count: > 0 } d
                    ? new List<int> { d.Min() }
                    : Enumerable.Range(1, 12).ToList();
                // The fallback is flagged only when there is a leaf mass for it to spread.
                if (data?.LitterKgPerM2Year != null) meta.MissingField(p.Name, "leaf drop months (dormancy / whole year used)");
            }
            var fruitMonths = data?.FruitDropMonths?.Where(m => m is >= 1 and <= 12).Distinct().ToList() ?? new List<int>();

            double yearlyKg = (data?.LitterKgPerM2Year ?? 0) * crownArea;
            double yearlyFruitKg = (data?.FruitDropKgPerM2Year ?? 0) * crownArea;
            for (int month = 1; month <= 12; month++)
            {
                // For example, 1.2 kg/m² × 28.3 m² is about 33.9 kg; over two months that is about
                // 17 kg per month.
                double mass = (leafMonths.Contains(month) ? yearlyKg / leafMonths.Count : 0)
                            + (fruitMonths.Contains(month) ? yearlyFruitKg / fruitMonths.Count : 0);
                if (mass <= 0) continue;
                // The throw follows each month's own dominant wind.
                var (dx, dy) = Shift(climate, month, radius, s.TrunkHeightM);
                for (int z = 0; z < result.Targets.Count; z++)
                {
                    var t = result.Targets[z];
                    double share = CircleShareIn(p.X + dx, p.Y + dy, radius, t.Target.Polygon);
                    if (share <= 0) continue;
                    t.KgByMonth[month - 1] += mass * share;
                    // A missing key reads as 0, so KgByTree adds up across months.
                    t.KgByTree.TryGetValue(p.Id, out var soFar);
                    t.KgByTree[p.Id] = soFar + mass * share;
                }
            }
            if (data != null && (data.MessyFruit ?? false))
                foreach (var t in result.Targets.Where(t => CircleShareIn(p.X, p.Y, radius, t.Target.Polygon) > 0))
                    t.MessyTrees.Add(p.Label);
        }

        foreach (var t in result.Targets)
            for (int month = 0; month < 12; month++)
                t.CleaningHoursByMonth[month] = t.KgByMonth[month] * minutesPerKg / 60.0;
        meta.Notes.Add($"Litter falls within the crown projection, shifted downwind by up to 2 m with the month's dominant wind. Cleaning: {minutesPerKg:0.#} min per kg (placeholder rate, editable).");
        // The rating drops to low as soon as any field was missing, whichever plant it belonged
        // to.
        meta.Confidence = meta.Missing.Count == 0 ? "medium" : "low";
        return result;
    }

    /// <summary>Downwind fall: a quarter of the crown radius plus half a metre,
    /// capped at 2 m, toward where the month's dominant wind blows. The height
    /// is not used for the throw.</summary>
    public static (double dx, double dy) Shift(WindClimate? climate, int month, double crownRadius, double height)
    {
        if (climate == null) return (0, 0);
        var freq = climate.MonthlyFrequency[month - 1];
        // On a tie, the lowest sector index wins.
        int sector = Enumerable.Range(0, WindClimate.SectorCount).OrderByDescending(s => freq[s]).First();
        // A month with no recorded wind throws nothing.
        if (freq[sector] <= 0) return (0, 0);
        // The 2 m cap is reached at a crown radius of 6 m.
        double shift = Math.Min(2.0, 0.25 * crownRadius + 0.5);
        // Downwind is the opposite of where the wind comes from. A wind from 180° gives 360°, so
        // the shift is (0, +shift).
        double downwind = (WindClimate.SectorCenterDeg(sector) + 180.0) * Math.PI / 180.0;
        return (shift * Math.Sin(downwind), shift * Math.Cos(downwind));
    }

    /// <summary>Share of a circle inside a polygon, by 1152 sample points (24 rings × 48
    /// spokes); the bounding box is checked first so distant targets cost nothing.</summary>
    public static double CircleShareIn(double cx, double cy, double r, IReadOnlyList<PointXY>? polygon)
    {
        // With no usable polygon the share is 0.
        if (polygon == null || polygon.Count < 3) return 0;
        var (minX, minY, maxX, maxY) = PolygonGeometry.BoundingBox(polygon);
        if (cx + r < minX || cx - r > maxX || cy + r < minY || cy - r > maxY) return 0;
        int hits = 0;
        for (int ring = 0; ring < 24; ring++)
        {
            // Square-root spacing gives equal-area rings, so every sample stands for the same
            // area.
            var rr = r * Math.Sqrt((ring + 0.5) / 24.0);
            for (int step = 0; step < 48; step++)
            {
                // Odd rings are turned by half a spoke so the samples do not line up along rays.
                var a = 2 * Math.PI * (step + 0.5 * (ring % 2)) / 48.0;
                if (PolygonGeometry.Contains(polygon, cx + rr * Math.Cos(a), cy + rr * Math.Sin(a))) hits++;
            }
        }
        // A fraction from 0 to 1 of the crown disc.
        return hits / (24.0 * 48);
    }
}
