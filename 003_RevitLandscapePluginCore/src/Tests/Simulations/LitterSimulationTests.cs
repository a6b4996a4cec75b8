/*
 * Checks LitterSimulation.Run on one square target with no wind climate, so litter stays centred
 * under the crown, and checks Shift's offset on its own.
 */
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Simulations;
using Xunit;

namespace RevitLandscapePlugin.Core.Tests.Simulations;

public class LitterSimulationTests
{
    /// <summary>
    /// Axis-aligned square of side twice half around the centre, corners in counterclockwise order.
    /// </summary>
    private static List<PointXY> Square(double cx, double cy, double half) =>
        new() { new(cx - half, cy - half), new(cx + half, cy - half), new(cx + half, cy + half), new(cx - half, cy + half) };

    [Fact]
    public void Dry_weight_falls_in_the_documented_months()
    {
        var plants = new[]
        {
            // a tree in the centre of the target, litter in autumn, fruit in summer
            new SimPlant { Id = 1, Name = "Tree", X = 50, Y = 50, State = new GrowthState { FoliageWidthM = 6 },
                Species = new EnrichedSpecies { Impacts = new ImpactData { LitterKgPerM2Year = 1.2, LeafDropMonths = new() { 10, 11 }, FruitDropKgPerM2Year = 0.6, FruitDropMonths = new() { 7 } } } }
        };
        var targets = new[] { new SimZone { Id = 1, Name = "Court", IsTarget = true, Polygon = Square(50, 50, 30) } };
        var r = LitterSimulation.Run(plants, targets, null);
        var t = r.Targets[0];

        // Width 6 gives radius 3 and a crown disc of π·9 ≈ 28.27 m²; leaves 1.2 × 28.27 ≈ 33.9 kg
        // split over indexes 9 and 10 ≈ 17.0 kg each, fruit 0.6 × 28.27 ≈ 17.0 kg all at index 6.
        double crown = System.Math.PI * 9;
        Assert.Equal(1.2 * crown / 2, t.KgByMonth[9], 1);
        Assert.Equal(1.2 * crown / 2, t.KgByMonth[10], 1);
        Assert.Equal(0.6 * crown, t.KgByMonth[6], 1);
        Assert.Equal(0, t.KgByMonth[0], 3);

        // the whole crown is inside the target, so every kilogram, leaves and fruit, is there
        Assert.Equal((1.2 + 0.6) * crown, t.KgByTree[1], 1);
        // At the default 3 minutes per kg, ≈ 17.0 kg asks ≈ 0.85 hours.
        Assert.True(t.CleaningHoursByMonth[9] > 0);
    }

    [Fact]
    public void Litter_outside_the_target_does_not_count()
    {
        var plants = new[]
        {
            new SimPlant { Id = 1, Name = "Tree", X = 200, Y = 200, State = new GrowthState { FoliageWidthM = 6 },
                Species = new EnrichedSpecies { Impacts = new ImpactData { LitterKgPerM2Year = 1.2 } } }
        };
        var targets = new[] { new SimZone { Id = 1, Name = "Court", IsTarget = true, Polygon = Square(50, 50, 30) } };
        // The crown at (200, 200) lies outside the target's 20–80 bounding box, so CircleShareIn
        // returns zero before any sampling.
        var r = LitterSimulation.Run(plants, targets, null);
        Assert.Equal(0, r.Targets[0].KgByMonth.Sum());
    }

    [Fact]
    public void Species_without_fall_data_are_flagged_not_filled()
    {
        var plants = new[] { new SimPlant { Id = 1, Name = "Mystery", X = 50, Y = 50, State = new GrowthState { FoliageWidthM = 6 } } };
        var targets = new[] { new SimZone { Id = 1, IsTarget = true, Polygon = Square(50, 50, 30) } };
        // With no species the litter rate is null: a missing field is recorded and the yearly mass
        // is zero, so every month is skipped.
        var r = LitterSimulation.Run(plants, targets, null);
        Assert.True(r.Meta.Missing.Count > 0);
        Assert.Equal(0, r.Targets[0].KgByMonth.Sum());
    }

    [Fact]
    public void Wind_pushes_the_footprint_downwind()
    {
        double[] freq = new double[16];
        freq[8] = 100; // south
        var climate = new Wind.WindClimate { MonthlyFrequency = Enumerable.Repeat(freq, 12).ToArray() };
        // Sector 8 holds the only nonzero frequency, so it is dominant; radius 3 gives 0.25 × 3 +
        // 0.5 = 1.25 m, under the 2 m cap, and height 5 plays no part.
        var (dx, dy) = LitterSimulation.Shift(climate, 6, 3, 5);
        Assert.InRange(dx, -0.1, 0.1);
        Assert.Equal(1.25, dy, 3); // north-ward: a quarter of the radius plus half a metre
        Assert.Equal((0.0, 0.0), LitterSimulation.Shift(null, 6, 3, 5));
    }
}
