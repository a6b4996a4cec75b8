using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>
    /// Ecosystem-service estimates (simplified):
    ///
    ///   * carbon sequestration — species biomass function of DBH (or height for palms), generic
    ///     log–log functions as fallback; carbon = 0.5 × biomass, CO2 = 3.67 × carbon, yearly
    ///     uptake = change from the previous year;
    ///   * stormwater interception — each rain event fills the canopy store (leaf area × storage
    ///     depth), capped by the rain falling on the crown;
    ///   * air-pollution removal — not computed;
    ///   * shade on buildings — sun positions above the horizon, transmittance through the tree
    ///     crowns to wall and roof sample points.
    /// </summary>
  public static class EcosystemBenefits
  {
    /// <summary>Carbon fraction of dry biomass (IPCC generic).</summary>
    public const double CarbonFraction = 0.5;

    /// <summary>CO2 per carbon.</summary>
    public const double Co2PerCarbon = 3.67;

    /// <summary>Canopy water-storage depth — generic default [mm]; species may carry their own.</summary>
    public const double DefaultStorageMm = 0.2;

    /// <summary>Generic palm placeholder: biomass = a + b·height.</summary>
    public const double PalmA = 10.0;
    public const double PalmB = 6.4;

    /// <summary>Species biomass for this growth state + a readable equation string. Coefficients from
    /// <paramref name="s"/>: "log" → exp(a + b·ln DBH), "palm_height" → a + b·height, otherwise
    /// a·DBH^b; species without (a,b) fall back to a generic palm or log–log function.</summary>
    public static (double value, string formula, bool generic) Biomass(PlantSpeciesData s, GrowthState state)
    {
      // DBH is taken in cm from the trunk diameter in metres (0.3 m gives 30 cm), and a negative
      // diameter is clamped to 0.
      double dbh = Math.Max(0.0, state.TrunkDiameterM * 100.0); // [cm]
      // Height-based equations use the taller of trunk and foliage height.
      double height = Math.Max(state.TrunkHeightM, state.FoliageHeightM);
      var imp = s?.Impacts;
      string type = (imp?.AllometryType ?? string.Empty).ToLowerInvariant();
      if (imp != null && imp.AllometryA.HasValue && imp.AllometryB.HasValue)
      {
        var c = imp.AllometryA.Value; var bb = imp.AllometryB.Value;
        // The DBH <= 0 guard keeps ln(0) out of the log form and returns 0 biomass instead.
        if (type == "log")
          return (dbh <= 0.0 ? 0.0 : Math.Exp(c + bb * Math.Log(dbh)),
                  $"biomass = exp({c} + {bb} ln DBH)", false);
        if (type == "palm_height")
          return (Math.Max(0.0, c + bb * height), $"biomass = {c} + {bb} x height", false);
        return (c * Math.Pow(dbh, bb), $"biomass = {c} x DBH^{bb}", false);
      }
      // The name checks run in order, so "palm" wins over "conifer"/"pine", which win over
      // "shrub"; anything else is mixed hardwood.
      string genName = (s?.Type ?? string.Empty).ToLowerInvariant();
      if (genName.Contains("palm"))
        return (Math.Max(0.0, PalmA + PalmB * height),
                $"biomass = {PalmA} + {PalmB} x height (generic palm placeholder)", true);
      var fallback = genName.Contains("conifer") || genName.Contains("pine") ? Pine
        : genName.Contains("shrub") ? Woodland : MixedHardwood;
      // Below 1 cm DBH the generic fallback gives 0. For mixed hardwood at 30 cm: exp(-2.48 +
      // 2.4835 × ln 30) ≈ 390 kg.
      return (dbh < 1.0 ? 0.0 : Math.Exp(fallback.a + fallback.b * Math.Log(dbh)),
              $"biomass = exp({fallback.a} + {fallback.b} ln DBH), {fallback.note}", true);
    }

    public static BenefitsResult Run(IReadOnlyList<SimPlant> plants, IReadOnlyList<double> years,
      IReadOnlyList<double> rainEventsMm)
    {
      var res = new BenefitsResult { YearsAxis = years.ToList() };
      var meta = res.Meta; meta.Mode = "estimate";
      foreach (var p in plants)
      {
        string sp = p.Name;
        var tree = new TreeBenefits { PlantId = p.Id, Label = p.Label, SpeciesName = sp };
        double? prevCo2 = null;
        foreach (var year in years)
        {
          // Years are offsets added to the plant's current age. Ages before planting are skipped,
          // so the first kept year becomes the uptake baseline.
          double age = p.AgeYears + year; if (age < 0) continue;
          var st = p.StateAt(age);
          var (biomass, eq, generic) = Biomass(p.Species, st);
          // Equation is overwritten each year, so the string from the last processed year remains.
          tree.Equation = eq; if (generic) meta.MissingField(sp, "allometry a, b (generic equation used)");
          // Foliage width is used as the crown diameter: 6 m gives π·36/4 ≈ 28.3 m².
          double crownArea = Math.PI * st.FoliageWidthM * st.FoliageWidthM / 4.0;
          double lai = st.LeafAreaIndex > 0.0 ? st.LeafAreaIndex : 0.0;
          if (lai <= 0.0) meta.MissingField(sp, "leaf area index (no interception)");
          double leaf = crownArea * lai;
          // m² × mm equals litres: 28.3 m² crown × LAI 3 = 84.8 m² leaf × 0.2 mm ≈ 17 L per event.
          double store = leaf * (p.Species?.Impacts?.InterceptionStorageMm ?? DefaultStorageMm);
          if (p.Species?.Impacts?.InterceptionStorageMm == null)
            meta.MissingField(sp, "interception storage depth (0.2 mm default)");
          // Each event catches the lesser of the rain on the crown (mm × m² = L) and the full
          // store, which refills before every event. A null list catches 0.
          double intercepted = (rainEventsMm ?? new List<double>()).Sum(r => Math.Min(r * crownArea, store));
          var by = new BenefitYear { Year = year, BiomassKg = biomass, LeafAreaM2 = leaf, InterceptedLiters = intercepted };
          by.Co2SequesteredKg = prevCo2.HasValue ? by.Co2Kg - prevCo2.Value : 0.0; // annual uptake [kg/a]
          prevCo2 = by.Co2Kg;
          tree.Years.Add(by);
        }
        res.Trees.Add(tree);
      }
      meta.Notes.Add("Carbon = 0.5 x dry biomass; CO2 = 3.67 x carbon; yearly uptake = the difference from the previous year (simplified: no mortality, no roots).");
      meta.Notes.Add("Stormwater (simplified): each rain event fills the canopy store, leaf area x storage depth; evaporation between events is not modelled.");
      meta.Notes.Add("Air pollution removal is not computed (needs local pollution data, v2).");
      // Any missing-field entry for any plant lowers the whole run to "low".
      meta.Confidence = meta.Missing.Count == 0 ? "medium" : "low";
      return res;
    }

    /// <summary>Generic log–log fallbacks ln(biomass) = a + b·ln(DBH [cm]) with a note for the
    /// equation string.</summary>
    public static readonly (double a, double b, string note) MixedHardwood = (-2.48, 2.4835, "mixed hardwood (Jenkins et al. 2003)");
    public static readonly (double a, double b, string note) Pine = (-2.5356, 2.4349, "pine (Jenkins et al. 2003)");
    public static readonly (double a, double b, string note) Woodland = (-0.7152, 1.7029, "woodland juniper/oak/mesquite (Jenkins et al. 2003)");

    /// <summary>Tree shade on buildings in the hot months (default June–August): average hours
    /// per day during which wall and roof sample points lie in the shadow of the tree crowns,
    /// plus the shaded roof share around 15:00.</summary>
    public static List<BuildingShade> ShadeOnBuildings(IReadOnlyList<SimZone> buildings,
      IReadOnlyList<Crown> crowns, LightSite site, IReadOnlyCollection<int> hotMonths)
    {
      // An empty month set falls back to June–August.
      var months = hotMonths.Count > 0 ? hotMonths.ToList() : new List<int> { 6, 7, 8 };
      double stepHours = site.TimeStepMinutes / 60.0;
      var result = new List<BuildingShade>();
      foreach (var b in buildings.Where(b => b.Polygon.Count >= 3))
      {
        var wallPts = new List<(double x, double y, double z)>();
        for (int k = 0; k < b.Polygon.Count; k++)
        {
          var p0 = b.Polygon[k]; var p1 = b.Polygon[(k + 1) % b.Polygon.Count];
          double len = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
          // Each edge gets one sample per full 2 m, at least one, at slice midpoints: a 7 m edge
          // gives samples at 1/6, 1/2 and 5/6.
          int slices = Math.Max(1, (int)(len / 2.0));
          for (int i = 0; i < slices; i++)
          {
            double f = (i + 0.5) / slices;
            double px = p0.X + (p1.X - p0.X) * f, py = p0.Y + (p1.Y - p0.Y) * f;
            // Points move 0.1 m away from the centroid, not along the true face normal. The 1e-6
            // floor avoids dividing by zero for a point at the centroid.
            double nx = px - b.Centroid.X, ny = py - b.Centroid.Y, nlen = Math.Max(1e-6, Math.Sqrt(nx * nx + ny * ny));
            wallPts.Add((px + nx / nlen * 0.1, py + ny / nlen * 0.1, 1.5)); // mid-height, just outside the face
          }
        }
        // Roof points sit 5 cm above a roof at least 2.5 m high.
        var roofPts = b.SamplePoints().Select(pt => (pt.X, pt.Y, z: Math.Max(2.5, b.HeightM) + 0.05)).ToList();
        double wallSum = 0.0, roofSum = 0.0, roofNoon = 0.0;
        foreach (int m in months)
        {
          // The 15th of each month in a non-leap year stands for the whole month.
          int doy = new DateTime(2001, m, 15).DayOfYear;
          for (double hr = 0.0; hr < 24.0; hr += stepHours)
          {
            // The sun is sampled at the middle of each time step.
            var sun = LightAnalyzer.SunPositionNoaa(doy, hr + stepHours / 2.0, site);
            // Steps with the sun at or below the horizon add no shade hours.
            if (sun.ElevationDegrees <= 0.0) continue;
            var dir = LightAnalyzer.SunDirection(sun.ElevationDegrees, sun.AzimuthDegrees);
            // share of points whose sun ray is blocked by the tree crowns
            double Frac(IReadOnlyList<(double x, double y, double z)> pts) => pts.Count(pt =>
              LightAnalyzer.Transmittance(pt.x, pt.y, pt.z, dir.X, dir.Y, dir.Z,
                crowns, site, m, -1, out _) < site.SunTransmittanceThreshold) / (double)Math.Max(1, pts.Count);
            wallSum += Frac(wallPts) * stepHours;
            double rf = Frac(roofPts);
            roofSum += rf * stepHours;
            if (hr <= 15.0 && 15.0 < hr + stepHours) roofNoon += rf;
          }
        }
        // One simulated day per month, so dividing by the month count gives hours per average day.
        result.Add(new BuildingShade { Building = b, WallShadeHoursPerDay = wallSum / months.Count,
          RoofShadeHoursPerDay = roofSum / months.Count, RoofShadedShareAt15 = roofNoon / months.Count });
      }
      return result;
    }
  }
}
