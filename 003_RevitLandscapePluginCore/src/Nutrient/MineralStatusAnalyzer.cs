using System;
using System.Collections.Generic;
using System.Globalization;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Nutrient
{
    /// <summary>
    /// Zero-credit mineral status, the companion to <see cref="NutrientNeedAnalyzer"/>. Two
    /// deliberately separate things:
    ///
    /// TOTAL-elements need (how much K, P, or Fe a species physiologically needs) and soil
    /// MOBILE-form availability (how much of that element the soil is actually holding for
    /// plants right now). A species can have a high potassium NEED and still be Adequate if the
    /// soil test says availability is sufficient. This type compares the two; it never
    /// replaces the need side.
    ///
    /// Iron is different: pH and irrigation-water bicarbonate reduce iron availability to the
    /// plant (lime-induced iron chlorosis) without reducing the plant's total iron requirement,
    /// so this analyzer reports availability-based iron risk, not a deficiency diagnosis and not
    /// an automatic supplement.
    /// </summary>
    public static class MineralStatusAnalyzer
    {
        /// <summary>
        /// Low-availability and marginal-band thresholds. Below the low mark is Low; between the
        /// low mark and <see cref="MarginalBandFactor"/> times it is Marginal.
        /// </summary>
        public const double LowSoilPhosphorusPpm = 15d;
        public const double LowSoilPotassiumPpm = 100d;
        /// <summary>
        /// Phosphorus and potassium share this factor, so changing it moves both marginal bands:
        /// 22.5 ppm for phosphorus and 150 ppm for potassium.
        /// </summary>
        public const double MarginalBandFactor = 1.5;

        /// <summary>
        /// Iron availability thresholds for <see cref="Iron"/>: soil pH from 7.5 or irrigation
        /// bicarbonate from 90 ppm is marginal; soil pH above 8 or bicarbonate from 180 ppm is low.
        /// </summary>
        public const double IronPressurePhModerate = 7.5d;
        /// <summary>
        /// The pH test is strict (pH 8.0 is Marginal, 8.1 is Low) while both bicarbonate tests
        /// include their mark (exactly 180 ppm is Low).
        /// </summary>
        public const double IronPressurePhHigh = 8d;
        public const double BicarbonateModeratePpm = 90d;
        public const double BicarbonateHighPpm = 180d;

        /// <summary>
        /// The thresholds: phosphorus below 15 ppm (Low) and from 15 up to 22.5 ppm (Marginal),
        /// potassium below 100 ppm (Low) and from 100 up to 150 ppm (Marginal). No soil test
        /// for a nutrient, or no rating for that nutrient on the species, is
        /// <see cref="MineralStatus.NoData"/> rather than an assumed figure.
        /// </summary>
        public static MineralAssessment Phosphorus(PlantSpeciesData species, SoilProfile soil)
            => FromSoilTest("Phosphorus", species?.PhosphorusNeed, soil?.PhosphorusPpm > 0 ? soil.PhosphorusPpm : (double?)null,
                LowSoilPhosphorusPpm);

        /// <summary>
        /// A potassium reading of zero or below counts as no test, so it gives NoData rather than
        /// Low. Phosphorus is handled the same way.
        /// </summary>
        public static MineralAssessment Potassium(PlantSpeciesData species, SoilProfile soil)
            => FromSoilTest("Potassium", species?.PotassiumNeed, soil?.PotassiumPpm > 0 ? soil.PotassiumPpm : (double?)null,
                LowSoilPotassiumPpm);

        /// <summary>
        /// Iron availability from soil pH and irrigation water bicarbonate. Each factor is rated
        /// on its own (Sufficient/Marginal/Low) and the worst of the two decides, since iron
        /// uptake is limited by whichever of the two is most elevated.
        /// </summary>
        public static MineralAssessment Iron(PlantSpeciesData species, SoilProfile soil, IrrigationWaterProfile water)
        {
            var need = ParseNeed(species?.IronNeed);
            double? ph = soil?.PH;
            double? bicarbonate = water?.BicarbonatePpm > 0 ? water.BicarbonatePpm : (double?)null;
            // Any soil profile counts as data here, whatever its pH. Missing site data is reported
            // before a missing species rating.
            if (soil == null && !bicarbonate.HasValue)
                return new MineralAssessment("Iron", MineralStatus.NoData,
                    "No soil test and no irrigation water bicarbonate entered for this zone, so the iron risk cannot be judged.");
            if (!need.HasValue)
                return new MineralAssessment("Iron", MineralStatus.NoData,
                    "This species has no iron need rated in the Plant Library.");

            // A missing factor rates Sufficient so that it never worsens the result. Only the
            // factor that is present can lower availability.
            var soilPh = ph == null
                ? Availability.Sufficient
                : ph.Value > IronPressurePhHigh ? Availability.Low
                : ph.Value >= IronPressurePhModerate ? Availability.Marginal
                : Availability.Sufficient;
            var waterBicarbonate = bicarbonate == null
                ? Availability.Sufficient
                : bicarbonate.Value >= BicarbonateHighPpm ? Availability.Low
                : bicarbonate.Value >= BicarbonateModeratePpm ? Availability.Marginal
                : Availability.Sufficient;
            // Min picks the worst only because Availability declares Low, Marginal, Sufficient in
            // that order. For example, pH 7.6 (Marginal) with bicarbonate 200 ppm (Low) gives Low.
            var perFactorWorst = (Availability)Math.Min((int)soilPh, (int)waterBicarbonate);

            var factorsUsed = new List<string>();
            // Only elevated factors are listed, so the advisory never names a factor that is
            // within range.
            if (ph != null && soilPh != Availability.Sufficient) factorsUsed.Add("soil pH " + Num(ph.Value, "0.0"));
            if (bicarbonate != null && waterBicarbonate != Availability.Sufficient)
                factorsUsed.Add("irrigation water bicarbonate " + Num(bicarbonate.Value, "0") + " ppm");

            var status = Decide(need.Value, perFactorWorst);
            string advisory;
            // No elevated factor means both rate Sufficient, so Decide has already returned
            // Adequate.
            if (factorsUsed.Count == 0)
            {
                advisory = "Soil pH and irrigation water bicarbonate do not reduce iron availability.";
            }
            else
            {
                var phText = ph != null ? Num(ph.Value, "0.0") : string.Empty;
                var bicarbonateText = bicarbonate != null ? Num(bicarbonate.Value, "0") : string.Empty;
                // With exactly one elevated factor, the soil pH rating decides which factor is
                // named.
                var what = factorsUsed.Count == 2
                    ? "soil pH " + phText + " and irrigation water bicarbonate " + bicarbonateText + " ppm"
                    : soilPh != Availability.Sufficient ? "soil pH " + phText
                    : "irrigation water bicarbonate " + bicarbonateText + " ppm";
                // The amendment hint is left out when Decide says Adequate. That happens for a
                // low-need species, or a medium need with only marginal availability.
                advisory = "Iron is harder for plants to take up: " + what
                    + " (lime-induced iron chlorosis risk). Species need: " + NeedWord(need.Value) + "."
                    + (status == MineralStatus.Adequate
                        ? string.Empty
                        : " Consider chelated iron or acidifying amendments, and watch the young leaves for yellowing between the veins.");
            }
            return new MineralAssessment("Iron", status, advisory);
        }

        /// <summary>
        /// The worst concern across per-element assessments: any <see cref="MineralStatus.LikelyShort"/>
        /// wins, then <see cref="MineralStatus.Watch"/>, then adequate, with
        /// <see cref="MineralStatus.NoData"/> only when nothing could be said about any element
        /// either. Inputs that are null or NoData never drag a zone away from Adequate.
        /// </summary>
        public static MineralStatus Worst(params MineralAssessment[] assessments)
        {
            // The > comparison ranks statuses by their underlying enum values. The result
            // therefore depends on MineralStatus declaring its members in order of concern.
            var worst = MineralStatus.NoData;
            var anyDecided = false;
            foreach (var assessment in assessments)
            {
                if (assessment == null || assessment.Status == MineralStatus.NoData) continue;
                anyDecided = true;
                if (assessment.Status > worst) worst = assessment.Status;
            }
            // An empty list, or one holding only nulls and NoData, returns NoData. If something
            // was decided but worst never moved off NoData, the result is reported as Adequate.
            return anyDecided ? (worst != MineralStatus.NoData ? worst : MineralStatus.Adequate) : MineralStatus.NoData;
        }

        public static string Label(MineralStatus status)
        {
            switch (status)
            {
                case MineralStatus.Adequate: return "Adequate";
                case MineralStatus.Watch: return "Watch";
                case MineralStatus.LikelyShort: return "Likely short";
                case MineralStatus.Excess: return "Excess";
                default: return "No data";
            }
        }

        /// <summary>
        /// The rating on the species (from the Plant Library) -- Low/Medium/High in the library
        /// file -- or null when the species has nothing rated, so nothing is assumed.
        /// </summary>
        private static Need? ParseNeed(string text)
        {
            // Case and surrounding spaces are ignored, and "moderate" is accepted as Medium. Null
            // or any other word gives null, which callers report as NoData.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "low": return Need.Low;
                case "medium":
                case "moderate": return Need.Medium;
                case "high": return Need.High;
                default: return null;
            }
        }

        /// <summary>
        /// Any value that is not High or Medium prints as "low".
        /// </summary>
        private static string NeedWord(Need need) => need == Need.High ? "high" : need == Need.Medium ? "medium" : "low";

        /// <summary>
        /// A missing soil test is reported before a missing species rating. Both cases give NoData,
        /// never a guessed figure.
        /// </summary>
        private static MineralAssessment FromSoilTest(string nutrient, string needText, double? soilPpm, double lowMark)
        {
            var need = ParseNeed(needText);
            if (soilPpm == null)
                return new MineralAssessment(nutrient, MineralStatus.NoData,
                    "No soil " + nutrient.ToLowerInvariant() + " test entered for this zone (Site Soil & Water Profile).");
            if (!need.HasValue)
                return new MineralAssessment(nutrient, MineralStatus.NoData,
                    "This species has no " + nutrient.ToLowerInvariant() + " need rated in the Plant Library.");

            // For potassium with a low mark of 100: 99 ppm is Low, 120 ppm is Marginal (below
            // 150), and 150 ppm is Sufficient.
            var availability = soilPpm.Value < lowMark ? Availability.Low
                : soilPpm.Value < lowMark * MarginalBandFactor ? Availability.Marginal
                : Availability.Sufficient;
            var status = Decide(need.Value, availability);
            var soilText = Num(soilPpm.Value, "0");
            var lowMarkText = Num(lowMark, "0");
            string advisory;
            switch (availability)
            {
                case Availability.Low:
                    // For a low-need species the status stays Adequate, so the fertilizer hint is
                    // left out even though the test reads low.
                    advisory = "Soil " + nutrient.ToLowerInvariant() + " tests low (" + soilText + " ppm, below " + lowMarkText + "). Species need: " + NeedWord(need.Value) + "."
                        + (status == MineralStatus.Adequate ? string.Empty
                            : " Ask your agronomist about a " + nutrient.ToLowerInvariant() + " fertilizer or amendment, and test again.");
                    break;
                case Availability.Marginal:
                    advisory = "Soil " + nutrient.ToLowerInvariant() + " is only just above the low mark (" + soilText + " ppm, low is below " + lowMarkText + "). Species need: " + NeedWord(need.Value) + "."
                        + (status == MineralStatus.Adequate ? string.Empty : " Test again before the next growing season.");
                    break;
                default:
                    advisory = "Soil " + nutrient.ToLowerInvariant() + " tests sufficient (" + soilText + " ppm).";
                    break;
            }
            return new MineralAssessment(nutrient, status, advisory);
        }

        /// <summary>
        /// Crude on purpose: it says whether there is a reason to think about an element, not how
        /// much to apply. A low need or sufficient availability is Adequate; low availability is
        /// LikelyShort for a high need and Watch otherwise; marginal availability is Watch only
        /// for a high need.
        /// </summary>
        private static MineralStatus Decide(Need need, Availability availability)
        {
            // For example, Medium need with Marginal availability is Adequate, Medium with Low is
            // Watch, and High with Low is LikelyShort.
            if (need == Need.Low || availability == Availability.Sufficient) return MineralStatus.Adequate;
            if (availability == Availability.Low) return need == Need.High ? MineralStatus.LikelyShort : MineralStatus.Watch;
            return need == Need.High ? MineralStatus.Watch : MineralStatus.Adequate;
        }

        /// <summary>
        /// Invariant culture keeps a decimal point in advisory text whatever the user's locale.
        /// </summary>
        private static string Num(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);

        /// <summary>
        /// Iron takes the worst factor with Math.Min over these values, so keep Low first and
        /// Sufficient last.
        /// </summary>
        private enum Availability { Low, Marginal, Sufficient }
        private enum Need { Low, Medium, High }
    }
}
