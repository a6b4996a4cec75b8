/*
 * IrrigationWater turns a lab water test into EC plus ion concentrations in meq/L, computes SAR
 * and mixes two waters. SoilColumn builds the layered profile the model runs on. It takes the
 * measured layers when there are any; otherwise it splits a texture-based depth into equal layers,
 * and SalinityDefaults fills every value the profile leaves out. SoilLayer holds one layer's water
 * contents, conductivity and starting salt state. SalinityResponse holds a crop's salt-tolerance
 * figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>Irrigation water with the measurements SAR and the leaching formula need.</summary>
    public sealed class IrrigationWater
    {
        /// <summary>
        /// From never produces a value of zero or below; it returns null instead.
        /// </summary>
        public double EcwDsPerM { get; set; }
        /// <summary>meq/L.</summary>
        public double? NaMeqPerL { get; set; }
        /// <summary>
        /// Each ion stays null when the test gave no positive value, so "not measured" differs from
        /// zero.
        /// </summary>
        public double? CaMeqPerL { get; set; }
        public double? MgMeqPerL { get; set; }
        public double? ClMeqPerL { get; set; }
        public double? Hco3MeqPerL { get; set; }
        public double? So4MeqPerL { get; set; }
        /// <summary>mg/L.</summary>
        public double? BoronMgPerL { get; set; }
        /// <summary>
        /// Null when the test's pH was not positive.
        /// </summary>
        public double? PH { get; set; }

        /// <summary>SAR = Na / √((Ca+Mg)/2).</summary>
        public double? Sar => NaMeqPerL != null && (CaMeqPerL != null || MgMeqPerL != null)
            && (CaMeqPerL ?? 0) + (MgMeqPerL ?? 0) > 0
            ? NaMeqPerL.Value / Math.Sqrt(((CaMeqPerL ?? 0) + (MgMeqPerL ?? 0)) / 2) : null;

        public static IrrigationWater From(IrrigationWaterProfile test, SalinityDefaults d = null)
        {
            // A null test gives a null water.
            if (test == null) return null;
            d = d ?? SalinityDefaults.Default;
            // Measured EC is preferred; a positive TDS is converted through EcFromTds; otherwise
            // ec is 0.
            double ec = test.ElectricalConductivityDsPerM > 0 ? test.ElectricalConductivityDsPerM
                      : test.TdsMgPerL is double tds && tds > 0 ? EcFromTds(tds, d) : 0;
            // Without a usable EC there is no water at all, so callers must handle null.
            if (ec <= 0) return null;
            var w = d.Ions;
            // Converts ppm to meq/L by dividing by the weight in d.Ions: 230 ppm with a weight of
            // 23 gives 10 meq/L. A value of zero or below gives null.
            double? Meq(double ppm, double weight) => ppm > 0 ? ppm / weight : (double?)null;
            return new IrrigationWater
            {
                EcwDsPerM = ec,
                NaMeqPerL = Meq(test.SodiumPpm, w.Na), CaMeqPerL = Meq(test.CalciumPpm, w.Ca), MgMeqPerL = Meq(test.MagnesiumPpm, w.Mg),
                ClMeqPerL = Meq(test.ChloridePpm, w.Cl), Hco3MeqPerL = Meq(test.BicarbonatePpm, w.Hco3), So4MeqPerL = Meq(test.SulfatePpm, w.So4),
                BoronMgPerL = test.BoronPpm > 0 ? test.BoronPpm : (double?)null,
                PH = test.PH > 0 ? test.PH : (double?)null,
            };
        }

        /// <summary>Two waters mixed — water-volume weighted.</summary>
        public static IrrigationWater Blend(IrrigationWater a, IrrigationWater b, double shareB)
        {
            // The share is clamped to 0..1, so 1.4 acts as pure b.
            double f = Math.Max(0, Math.Min(1, shareB));
            // If both values are known, they are mixed linearly. If one is missing, the result is
            // kept only when the share picks that side entirely: Na 10 with null at share 0.3
            // gives null, while share 0 gives 10.
            double? Mix(double? x, double? y) => x == null || y == null ? (f <= 0 ? x : f >= 1 ? y : (double?)null) : x.Value * (1 - f) + y.Value * f;
            // EC always mixes linearly; both waters must be non-null because they are dereferenced
            // here.
            return new IrrigationWater
            {
                EcwDsPerM = a.EcwDsPerM * (1 - f) + b.EcwDsPerM * f,
                NaMeqPerL = Mix(a.NaMeqPerL, b.NaMeqPerL), CaMeqPerL = Mix(a.CaMeqPerL, b.CaMeqPerL), MgMeqPerL = Mix(a.MgMeqPerL, b.MgMeqPerL),
                ClMeqPerL = Mix(a.ClMeqPerL, b.ClMeqPerL), Hco3MeqPerL = Mix(a.Hco3MeqPerL, b.Hco3MeqPerL), So4MeqPerL = Mix(a.So4MeqPerL, b.So4MeqPerL),
                BoronMgPerL = Mix(a.BoronMgPerL, b.BoronMgPerL), PH = Mix(a.PH, b.PH),
            };
        }

        /// <summary>
        /// The conversion is done by SalinityUnits.EcFromTds from the TDS value alone.
        /// </summary>
        public static double EcFromTds(double tdsMgPerL, SalinityDefaults d = null) => SalinityUnits.EcFromTds(tdsMgPerL);
    }

    /// <summary>One layer of the soil column.</summary>
    public sealed class SoilLayer
    {
        /// <summary>
        /// Layer thickness in metres; SoilColumn.DepthM is the sum of these.
        /// </summary>
        public double ThicknessM { get; set; }
        /// <summary>
        /// ThetaSat, ThetaFc and ThetaWp come from the measured layer, or from the texture defaults
        /// where it gives none.
        /// </summary>
        public double ThetaSat { get; set; }
        public double ThetaFc { get; set; }
        public double ThetaWp { get; set; }
        public double KsatMmPerDay { get; set; }
        /// <summary>
        /// This is the layer's own ECe, else the profile's ECe, else defaultEce.
        /// </summary>
        public double InitialEce { get; set; }
        /// <summary>Starting water content.</summary>
        public double? InitialTheta { get; set; }
        /// <summary>Starting exchangeable sodium percentage.</summary>
        public double? InitialEsp { get; set; }
        /// <summary>
        /// False unless the measured layer says otherwise.
        /// </summary>
        public bool HasGypsum { get; set; }
        public double? CecCmolPerKg { get; set; }
        public double? BulkDensityGPerCm3 { get; set; }
    }

    /// <summary>The layered profile the model keeps in. Measured layers are taken as they are; otherwise the texture is split into equal layers.</summary>
    public sealed class SoilColumn
    {
        public List<SoilLayer> Layers { get; set; } = new List<SoilLayer>();
        public double DepthM => Layers.Sum(l => l.ThicknessM);
        /// <summary>Maximum infiltration rate [mm/h].</summary>
        public double InfiltrationMmPerH { get; set; } = 12;

        public static SoilColumn From(SoilProfile soil, SalinityDefaults d = null, double defaultEce = 0.5)
        {
            d = d ?? SalinityDefaults.Default;
            // A null profile still yields a column, with 12 mm/h infiltration and default texture.
            var c = new SoilColumn { InfiltrationMmPerH = soil?.InfiltrationMmPerH ?? 12 };
            // The profile ECe is the fallback for every layer without its own value.
            double ece = soil?.SalinityEceDsPerM ?? defaultEce;
            // Measured layers are copied one-for-one in order, so their thicknesses, not the
            // defaults, set the depth.
            if (soil?.Layers != null && soil.Layers.Count > 0)
            {
                foreach (var l in soil.Layers)
                {
                    // The layer's soil class overrides the profile's; texture values fill only
                    // missing numbers.
                    var tex = d.TextureOf(l.SoilClass ?? soil.SoilClass);
                    c.Layers.Add(new SoilLayer
                    {
                        ThicknessM = l.ThicknessM,
                        ThetaSat = l.ThetaSat ?? tex.ThetaSat, ThetaFc = l.ThetaFc ?? tex.ThetaFc, ThetaWp = l.ThetaWp ?? tex.ThetaWp,
                        KsatMmPerDay = l.KsatMmPerDay ?? tex.KsatMmPerDay,
                        InitialEce = l.EceDsPerM ?? ece, InitialEsp = l.EspPercent,
                        HasGypsum = l.HasGypsum ?? false,
                        CecCmolPerKg = l.CecCmolPerKg,
                        BulkDensityGPerCm3 = l.BulkDensityGPerCm3 ?? soil.BulkDensityGPerCm3,
                    });
                }
                return c;
            }
            // Texture-default path: equal layers of the profile's texture.
            var tx = d.TextureOf(soil?.SoilClass);
            // Usable depth is clamped between 0.3 m and the default depth. With a 1.2 m default,
            // 0.2 becomes 0.3 and 2.0 becomes 1.2.
            double depth = soil?.UsableDepthM is double z ? Math.Min(d.Layers.DepthM, Math.Max(0.3, z)) : d.Layers.DepthM;
            // Example: 0.9 m split over 3 layers gives 0.3 m each.
            for (int k = 0; k < d.Layers.Count; k++)
                c.Layers.Add(new SoilLayer
                {
                    ThicknessM = depth / d.Layers.Count,
                    ThetaSat = tx.ThetaSat, ThetaFc = tx.ThetaFc, ThetaWp = tx.ThetaWp, KsatMmPerDay = tx.KsatMmPerDay,
                    InitialEce = ece,
                });
            return c;
        }
    }

    /// <summary>How much relative yield a crop loses above its threshold: Yr = 1 − slope × (ECe − threshold)/100.</summary>
    public sealed class SalinityResponse
    {
        /// <summary>
        /// Together with SlopePercent, this sets EceFullStress. A threshold of 2.0 and a slope of
        /// 10 give 12 dS/m, and a slope of zero gives infinity.
        /// </summary>
        public double EceThreshold { get; set; }
        /// <summary>slope [% per dS/m].</summary>
        public double SlopePercent { get; set; }
        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public double Ky { get; set; } = 1;
        /// <summary>Salinity threshold for leaf damage — often well below the soil threshold.</summary>
        public double? EceVegThreshold { get; set; }
        public double? SlopeVegPercent { get; set; }
        public string Source { get; set; }
        /// <summary>Foliar class and ion tolerances beyond the soil threshold.</summary>
        public string FoliarClass { get; set; }
        public double? ClToleranceMeqPerL { get; set; }
        public double? NaToleranceMeqPerL { get; set; }
        public double? BoronThresholdMgPerL { get; set; }
        public double? EspTolerancePercent { get; set; }
        public double? MortalityEce { get; set; }
        public string Basis { get; set; }
        public string Confidence { get; set; }
        public string Rating { get; set; }
        public double Ec50 { get; set; }
        public double SigmoidP { get; set; }
        /// <summary>Crop exclusion SAR [(mmol/L)^0.5]; null when the source did not publish one.</summary>
        public double? SarMax { get; set; }
        public string RootstockExclusion { get; set; }
        /// <summary>Young-tree ECe maximum [dS/m].</summary>
        public double? YoungStageMaxEce { get; set; }
        /// <summary>
        /// Every property is a number, nullable number or string, so the copy can be changed
        /// without affecting the source.
        /// </summary>
        public SalinityResponse CloneShallow() => (SalinityResponse)MemberwiseClone();

        /// <summary>True when the response is based on something other than fruit yield.</summary>
        public bool IsProxy => !string.IsNullOrEmpty(Basis) && !string.Equals(Basis, "fruitYield", StringComparison.OrdinalIgnoreCase);

        /// <summary>ECe when the crop has lost all of its relative yield.</summary>
        public double EceFullStress => SlopePercent > 0 ? EceThreshold + 100.0 / SlopePercent : double.PositiveInfinity;
    }
}
