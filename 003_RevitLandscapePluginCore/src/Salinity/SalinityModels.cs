/*
 * Result containers for a salinity simulation. SalinityYear holds one year's root-zone ECe, ion
 * and sodicity indices, water and salt balance terms, and yield and survival factors. SalinityDay
 * holds one day's per-layer ECe and stress coefficients. SalinityRun gathers both lists together
 * with first-crossing years, water-quality and foliar assessments, and source notes.
 * SalinityGeometry turns an emitter layout into the fraction of ground under each plant that is
 * wetted.
 */
using System;
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Salinity
{
    public sealed class SalinityYear
    {
        public int Year { get; set; }
        public double EcePeakRootZone { get; set; }
        public double EceThresholdUsed { get; set; }
        public bool IonAboveLimit { get; set; }
        public int IonYearsInRow { get; set; }
        public bool IonBuildUp { get; set; }
        public double[] EceByLayer { get; set; }
        public double[] EceByLayerWetted { get; set; }
        public double[] EceByLayerDry { get; set; }
        public double EceRootZone { get; set; }
        public double MeanKsSalt { get; set; }
        public double MeanKsWater { get; set; }
        public double EtaOverEtc { get; set; }
        public double IrrigationMm { get; set; }
        public double LeachingIrrigationMm { get; set; }
        public double GypsumDissolvedKgHa { get; set; }
        public double[] EspByLayer { get; set; }
        public double EspRootZone { get; set; }
        /// <summary>
        /// These ion concentrations are nullable, so an unset value stays null and is never
        /// confused with a measured zero.
        /// </summary>
        public double? SarRootZone { get; set; }
        public double? ClRootZoneMeqPerL { get; set; }
        public double? NaRootZoneMeqPerL { get; set; }
        public double? BoronRootZoneMgPerL { get; set; }
        public double ClIndex { get; set; }
        public double NaIndex { get; set; }
        public double BoronIndex { get; set; }
        public double IonToxicityIndex { get; set; }
        public double? PhysiologicalAge { get; set; }
        public double AgeLagYears { get; set; }
        public double MortalityDose { get; set; }
        public double MortalityProbability { get; set; }
        /// <summary>
        /// These factors start at 1, the neutral value for a multiplier, whereas every other
        /// numeric field here starts at 0.
        /// </summary>
        public double InfiltrationFactor { get; set; } = 1;
        public double MeanKsSaltVeg { get; set; } = 1;
        public double GrowthFactor { get; set; } = 1;
        public double Survival { get; set; } = 1;
        public double RelativeYieldIon { get; set; } = 1;
        public double PumpedMm { get; set; }
        public double RainMm { get; set; }
        public double RunoffMm { get; set; }
        public double EvaporationMm { get; set; }
        public double TranspirationMm { get; set; }
        public double PotentialTranspirationMm { get; set; }
        public double DeepPercolationMm { get; set; }
        public double LeachingFraction { get; set; }
        public double SaltAddedKgHa { get; set; }
        public double SaltLeachedKgHa { get; set; }
        public double RelativeYieldSalt { get; set; }
        public double RelativeYieldWater { get; set; }
        public double RelativeYield { get; set; }
        public double WaterBalanceErrorMm { get; set; }
        public double SaltBalanceError { get; set; }
    }

    public sealed class SalinityDay
    {
        public int Day { get; set; }
        public double EceRootZone { get; set; }
        public double KsSalt { get; set; }
        public double KsWater { get; set; }
        public double[] Ece { get; set; }
        public double[] EceWetted { get; set; }
        public double[] EceDry { get; set; }
    }

    public sealed class SalinityRun
    {
        public const string ModelVersion = "WelroVia salinity 2.0 (spec v2, 2026-11-03)";

        /// <summary>
        /// The lists and Sources are get-only and created with the object, so they are never null;
        /// callers fill them with Add.
        /// </summary>
        public List<SalinityYear> Years { get; } = new();
        public List<SalinityDay> Days { get; } = new();
        public int? FirstYearAboveThreshold { get; set; }
        public int? FirstYearYieldBelow90 { get; set; }
        public List<string> Sources { get; } = new();
        public string Method { get; set; }
        public WaterQualityAssessment WaterQuality { get; set; }
        public FoliarRisk Foliar { get; set; }
        public int? FirstYearEspAbove15 { get; set; }
        public int? FirstYearEspAboveTolerance { get; set; }
        /// <summary>
        /// The default of 1 treats the whole ground area as wetted.
        /// </summary>
        public double WettedFraction { get; set; } = 1;
    }

    public static class SalinityGeometry
    {
        public static double WettedFractionFromEmitters(int emittersPerPlant, double wettedDiameterM, double groundAreaPerPlantM2)
        {
            // A zero or negative input gives 1, the same as full wetting, instead of dividing by
            // zero or returning a negative area.
            if (emittersPerPlant <= 0 || wettedDiameterM <= 0 || groundAreaPerPlantM2 <= 0) return 1;
            double wetted = emittersPerPlant * Math.PI * wettedDiameterM * wettedDiameterM / 4;
            // The wetted circle area is divided by ground area and clamped to the range 0.05 to 1.
            // For example, 2 emitters with a 1 m diameter over 4 m² give 2·π·1²/4 ≈ 1.571 m², so
            // 1.571/4 ≈ 0.39. A single 0.1 m emitter over 10 m² gives ≈ 0.0008, which is raised to
            // 0.05.
            return Math.Max(0.05, Math.Min(1, wetted / groundAreaPerPlantM2));
        }
    }
}
