/*
 * Exercises HeatComfort.Tmrt directly with hand-set radiation, with no grid or sun position: a
 * sunless night, then a hot hour in sun and in shade.
 */
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Simulations;
using Xunit;

namespace RevitLandscapePlugin.Core.Tests.Simulations;

public class HeatComfortTests
{
    [Fact]
    public void Tmrt_of_a_night_in_the_open_stays_at_or_below_air_temperature()
    {
        // 10°C, no sun: the sky radiates less than the air, so Tmrt stays at or below it
        var tmrt = HeatComfort.Tmrt(10, 60, elevationDeg: -5, beamNormal: 0, diffuse: 0, ghi: 0, svf: 0.9, sunlitGround: false);
        Assert.InRange(tmrt, -5, 10);
    }

    [Fact]
    public void Tmrt_rises_hugely_in_full_sun_on_a_hot_day()
    {
        var sun = HeatComfort.Tmrt(38, 35, 65, beamNormal: 900, diffuse: 100, ghi: 700, svf: 1.0, sunlitGround: true);
        // Shade drops the beam, lowers sky view to 0.9 and marks the ground unlit, which halves
        // reflected shortwave and removes Tmrt's 10 K ground warming.
        var shade = HeatComfort.Tmrt(38, 35, 65, beamNormal: 0, diffuse: 100, ghi: 700, svf: 0.9, sunlitGround: false);
        Assert.True(sun - 38 > 20, $"sunlit Tmrt should be far above air: {sun}");
        Assert.True(shade < sun - 15, $"shade Tmrt should be much cooler: {shade}");
    }
}
