using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Simulations;

/// <summary>Heat comfort in trees only: one chosen hour of one chosen date, UTCI at
/// the pedestrian height, with and without the crowns, same two-field shape as the
/// shade and shelter maps.</summary>
public sealed class ComfortHour
{
    public int Month { get; set; } = 7;
    public int Day { get; set; } = 21;
    public double Hour { get; set; } = 15;
    public double AirTempC { get; set; } = 35;
    public double RhPercent { get; set; } = 40;
    public double Wind10Ms { get; set; } = 3;
    /// <summary>Measured horizontal radiation for the hour; NaN means: use the
    /// site's clearness index for the month.</summary>
    public double GhiWm2 { get; set; } = double.NaN;
    public double WindFromDeg { get; set; } = double.NaN;

    /// <summary>The hottest available afternoon hour, to start from a real number; null when
    /// there is none.</summary>
    public static ComfortHour? Hottest(IReadOnlyList<WeatherHour> hours)
    {
        // Afternoon window 12-18 inclusive, with unknown temperatures skipped.
        var candidates = hours.Where(x => x.Hour >= 12 && x.Hour <= 18 && !double.IsNaN(x.TempC)).OrderByDescending(x => x.TempC).ToList();
        if (candidates.Count == 0) return null;
        var h = candidates[0];
        return new ComfortHour
        {
            Month = h.Month, Day = h.Day, Hour = h.Hour + 0.5, AirTempC = h.TempC,
            RhPercent = double.IsNaN(h.RhPercent) ? 40 : h.RhPercent,
            Wind10Ms = double.IsNaN(h.WindMs) ? 2 : h.WindMs, GhiWm2 = h.GhiWm2,
        };
    }
}

public sealed class ComfortResult
{
    public SimulationMeta Meta { get; set; } = new()
    { Name = "Heat comfort (UTCI)", Mode = "simplified", Confidence = "low" };
    public SimGrid Grid { get; set; } = null!;
    /// <summary>UTCI at 1.1 m, °C - the trees as they are.</summary>
    public double[,] Utci { get; set; } = null!;
    /// <summary>The same point without the canopies, §2: never hidden.</summary>
    public double[,] UtciWithoutTrees { get; set; } = null!;
    public double[,] Tmrt { get; set; } = null!;
    public bool[,] Shaded { get; set; } = null!;    // beam onto the point below the site's sun threshold
    public ComfortHour Weather { get; set; } = null!;

    /// <summary>
    /// Negative where the crowns cool the point.
    /// </summary>
    public double Difference(int r, int c) => Utci[r, c] - UtciWithoutTrees[r, c];
}

public static class HeatComfort
{
    private const double Sigma = 5.67e-8;
    private const double BodyShortwaveAbsorption = 0.7;
    private const double BodyEmissivity = 0.97;
    private const double Albedo = 0.2;
    private const double GroundEmissivity = 0.95;

    /// <summary>Every grid point at 1.1 m: lit by the sky and by the beam through the crowns and cloth.</summary>
    public static ComfortResult Run(SimGrid grid, IReadOnlyList<Crown> crowns, IReadOnlyList<ShadeSlab>? slabs,
        LightSite site, ComfortHour weather, ShelterField? shelter = null)
    {
        var result = new ComfortResult { Grid = grid, Weather = weather };
        result.Utci = new double[grid.Rows, grid.Cols];
        result.UtciWithoutTrees = new double[grid.Rows, grid.Cols];
        result.Tmrt = new double[grid.Rows, grid.Cols];
        result.Shaded = new bool[grid.Rows, grid.Cols];

        // A fixed non-leap year, with the day capped at 28, gives a valid date in every month. For
        // example, February 30 becomes day 59.
        int doy = new DateTime(2001, weather.Month, Math.Min(28, weather.Day)).DayOfYear;
        var sun = LightAnalyzer.SunPositionNoaa(doy, weather.Hour, site);
        double el = sun.ElevationDegrees;
        var (sx, sy, sz) = LightAnalyzer.SunDirection(el, Math.Max(0, sun.AzimuthDegrees));
        // Extraterrestrial radiation on a horizontal plane, which is 0 with the sun below the
        // horizon.
        double extra = 1367.0 * (1.0 + 0.033 * Math.Cos(2 * Math.PI * doy / 365.0)) * Math.Max(Math.Sin(el * Math.PI / 180.0), 0);
        // Measured GHI sets the clearness, clamped to 0-0.85. It is only used when extra exceeds 1
        // W/m², to avoid dividing by almost nothing near the horizon.
        double kt = !double.IsNaN(weather.GhiWm2) && extra > 1.0
            ? Math.Max(0.0, Math.Min(0.85, weather.GhiWm2 / extra))
            : site.ClearnessIndexByMonth[weather.Month - 1];
        var (beam, diffuse) = el > 0 ? LightAnalyzer.Irradiance(doy, el, kt) : (0.0, 0.0);
        // Under 1° elevation the sine is too small to divide by, so the beam is left at 0.
        double beamNormal = el > 1 ? beam / Math.Sin(el * Math.PI / 180.0) : 0;
        double ghi = beam + diffuse;
        var sky = LightAnalyzer.SkyDirections(site);
        // Sector -1 means no wind direction, and then shelter is not applied.
        int sector = double.IsNaN(weather.WindFromDeg) ? -1 : WindClimate.SectorOf(weather.WindFromDeg);

        for (int r = 0; r < grid.Rows; r++)
            for (int c = 0; c < grid.Cols; c++)
            {
                double px = grid.X(c), py = grid.Y(r);
                // The beam through the crowns (the shading field beside it) and the
                // beam under strips of cloth.
                double direct = el > 0 ? LightAnalyzer.Transmittance(px, py, 1.1, sx, sy, sz, crowns, site, weather.Month, excludeInstanceId: -1, out _, slabs) : 0;
                double skyTransmittance = sky.Sum(s => s.Item2 * LightAnalyzer.Transmittance(px, py, 1.1, s.Item1.Item1, s.Item1.Item2, s.Item1.Item3, crowns, site, weather.Month, excludeInstanceId: -1, out _, slabs));
                // Shelter can cut the wind to no less than a tenth of its 10 m value.
                double wind = weather.Wind10Ms * (sector >= 0 && shelter != null ? Math.Max(0.1, shelter.Ratio(px, py, 1.1, sector, 0, -1).Item1) : 1.0);

                // Shaded means the beam transmittance is below the site threshold. That also
                // decides whether the ground counts as sunlit.
                result.Shaded[r, c] = direct < site.SunTransmittanceThreshold;
                result.Tmrt[r, c] = Tmrt(weather.AirTempC, weather.RhPercent, el, beamNormal * direct, diffuse, ghi, skyTransmittance, !result.Shaded[r, c]);
                // The UTCI polynomial holds only from 0.5 m/s of wind, so slower wind is raised to
                // that.
                result.Utci[r, c] = Utci.Compute(weather.AirTempC, result.Tmrt[r, c], Math.Max(0.5, wind), weather.RhPercent, limitInputs: true);

                // Without the trees: blue sky, beam through the cloth only.
                double directNoTree = el > 0 ? LightAnalyzer.SlabTransmittance(px, py, 1.1, sx, sy, sz, slabs) : 0;
                // With no cloth, the whole sky is open.
                double skyNoTree = slabs == null || slabs.Count == 0
                    ? 1.0
                    : sky.Sum(s => s.Item2 * LightAnalyzer.SlabTransmittance(px, py, 1.1, s.Item1.Item1, s.Item1.Item2, s.Item1.Item3, slabs));
                double tmrtNoTree = Tmrt(weather.AirTempC, weather.RhPercent, el, beamNormal * directNoTree, diffuse, ghi, skyNoTree,
                    sunlitGround: directNoTree >= site.SunTransmittanceThreshold);
                // Without trees there is no shelter either, so the open 10 m wind is used.
                result.UtciWithoutTrees[r, c] = Utci.Compute(weather.AirTempC, tmrtNoTree, Math.Max(0.5, weather.Wind10Ms), weather.RhPercent, limitInputs: true);
            }

        result.Meta.Notes.Add("Simplified, no CFD: radiant temperature from the sun / shade method, wind from the shelter curves; for detailed studies use ENVI-met or SOLWEIG.");
        result.Meta.Notes.Add("UTCI polynomial from pythermalcomfort (MIT, (c) 2019 Alex Sample), valid for wind 0.5-17 m/s and Tmrt within Ta - 30 to Ta + 70.");
        return result;
    }

    /// <summary>Mean radiant temperature from the four radiation streams (§2.5.2).</summary>
    public static double Tmrt(double ta, double rh, double elevationDeg, double beamNormal, double diffuse, double ghi,
        double svf, bool sunlitGround)
    {
        double taK = ta + 273.15;
        double eMbar = Utci.SaturationHpa(ta) * rh / 100.0;
        // Clear-sky emissivity rises with vapour pressure in hPa and is capped at 1.
        double skyEmissivity = Math.Min(1.0, 0.6 + 0.06 * Math.Sqrt(Math.Max(0, eMbar)));
        // The visible sky radiates at its emissivity; the rest of the view (canopy, cloth)
        // radiates as a black body at air temperature.
        double lDown = svf * skyEmissivity * Sigma * Math.Pow(taK, 4) + (1.0 - svf) * Sigma * Math.Pow(taK, 4);
        // Sunlit ground is taken as 10 K warmer than the air.
        double groundTemp = taK + (sunlitGround ? 10 : 0);
        double lReflect = GroundEmissivity * Sigma * Math.Pow(groundTemp, 4);
        double elev = Math.Max(0, elevationDeg);
        // Projected-area factor of a standing body. Elevation is clamped at 0, so at night it is
        // 0.308, with no beam to multiply.
        double fp = 0.308 * Math.Cos(elev * Math.PI / 180.0 * (1.0 - elev * elev / 48402.0));
        // Half the body faces the sky and half the ground. Reflected light is halved again on
        // shaded ground.
        double solar = BodyShortwaveAbsorption * ((fp * beamNormal) + 0.5 * diffuse * svf + (0.5 * Albedo * ghi * (sunlitGround ? 1.0 : 0.5)));
        double longwave = BodyEmissivity * (0.5 * lDown + 0.5 * lReflect);
        // Stefan-Boltzmann inverted for the absorbed flux, converted back to °C.
        return Math.Pow((solar + longwave) / (BodyEmissivity * Sigma), 0.25) - 273.15;
    }
}
