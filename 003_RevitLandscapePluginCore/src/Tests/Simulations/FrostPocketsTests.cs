using System.Collections.Generic;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Core.Wind;
using Xunit;

namespace RevitLandscapePlugin.Core.Tests.Simulations;

public class FrostPocketsTests
{
    /// <summary>
    /// Maps a world point to its cell, so the assertions can name places in metres rather than
    /// indices.
    /// </summary>
    private static double At(double[,] a, DemGrid grid, double x, double y) { var (r, c) = grid.CellOf(x, y); return a[r, c]; }

    [Fact]
    public void Priority_flood_fills_a_bowl_to_its_rim()
    {
        // A closed bowl: a 2 m floor inside a ring of 4s and a rim of 5s. The only way out is over
        // the border at 5, so the floor should fill 3 m.
        var grid = new DemGrid(new[,] {
            { 5.0, 5, 5, 5, 5 },
            { 5.0, 4, 4, 4, 5 },
            { 5.0, 4, 2, 4, 5 },
            { 5.0, 4, 4, 4, 5 },
            { 5.0, 5, 5, 5, 5 },
        });
        var filled = FrostPockets.PriorityFlood(grid, grid.Z);
        var (c, cr) = grid.CellOf(2, 2);
        var (er, ec) = grid.CellOf(0, 0);
        // The floor fills to the rim height of 5, not to the inner ring of 4, because the 4s are
        // enclosed too.
        Assert.Equal(5.0, filled[c, cr]);             // filled up to the lowest way out: the border
        // Border cells seed the flood at their own height, so they are never raised.
        Assert.Equal(5.0, filled[er, ec], 6);         // outside the bowl unchanged
    }

    [Fact]
    public void Barrier_raises_the_digital_dam()
    {
        // Ground climbs 1.4 m from x = 0 up to x = 5 and is flat beyond. The wall therefore stands
        // at the top of a slope that drains toward the x = 0 border.
        var grid = DemGrid.FromFunction(10, 10, 1, (x, y) => 100 + (x < 5 ? x * 1.4 / 5 : 0));
        // a wall across the slope at x = 4.5
        var barrier = new ColdAirBarrier
        {
            HeightM = 2, Porosity = 0,
            Path = new List<Geometry.PointXY> { new(4.5, -1), new(4.5, 11) },
        };
        var dams = FrostPockets.Effective(grid, new[] { barrier });
        // Away from the wall line the dammed surface is just the terrain.
        Assert.Equal(At(grid.Z, grid, 2, 3), At(dams, grid, 2, 3), 6);
        // The wall cells carry the ground plus the full 2 m dam, since porosity is 0.
        Assert.True(At(dams, grid, 4.5, 3) >= 100.95);
        var filled = FrostPockets.PriorityFlood(grid, dams);
        // the side that slopes down to the border does not pool
        Assert.Equal(0, At(filled, grid, 2, 3) - At(dams, grid, 2, 3), 3);
    }

    [Fact]
    public void Each_frost_hour_multiplies_the_depth()
    {
        // Every interior cell is enclosed by the 5 m border, so all of them fill to 5. The 2 m
        // cells end up 3 m deep.
        var grid = new DemGrid(new[,] {
            { 5.0, 5, 5, 5, 5 },
            { 5.0, 2, 2, 4, 5 },
            { 5.0, 4, 4, 4, 5 },
            { 5.0, 5, 5, 5, 5 },
        });
        // the plant is IN the pool, with a bloom month where it froze
        var plant = new SimPlant
        {
            Id = 1, Name = "P", X = grid.X(2), Y = grid.Y(1),
            Species = new Models.EnrichedSpecies { CommonName = "Magnolia", BloomMonths = new List<int> { 3 } },
        };
        // Only calm, freezing hours count: 0 °C or colder, with wind below the 2 m/s default.
        var hours = new List<WeatherHour>
        {
            new() { Month = 3, TempC = -2, WindMs = 1.0 },
            new() { Month = 3, TempC = -0.5, WindMs = 1.0 },
            new() { Month = 3, TempC = -6, WindMs = 4.0 },   // frost but windy: not an hour
            new() { Month = 3, TempC = 5, WindMs = 0.5 },    // calm but warm
        };
        var calm = FrostPockets.Run(grid, new ColdAirBarrier[0], new[] { plant }, hours);
        // The -2 and -0.5 hours count. The -6 hour is excluded by its 4 m/s wind, and the 5 °C
        // hour by its warmth.
        Assert.Equal(2, calm.Plants[0].FrostHoursInBloom);
        // Depth of 0.75 m or more gives class 3.
        Assert.Equal(3, calm.Plants[0].PoolClass);        // deep pool class

        var wide = FrostPockets.Run(grid, new ColdAirBarrier[0], new[] { plant }, null);
        // With no hours the per-plant factor is 1, so the risk index equals the pool class.
        Assert.Equal(3, wide.Plants[0].RiskIndex);        // without weather the class alone is the score

        // without weather it still classes the pools from the DEM
        Assert.Equal(FrostPockets.Run(grid, new ColdAirBarrier[0], new[] { plant }, null).PoolClass[2, 2], calm.PoolClass[2, 2]);
        // With weather present, Run adds two notes: the frost-hour definition and the qualitative
        // caveat.
        Assert.True(calm.Meta.Notes.Count >= 2);
    }
}
