using System;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core
{
    /// <summary>
    /// Deterministic age-based growth model.
    ///
    /// Each plant species record already contains, for THAT growth form, both a
    /// planting-state and a maturity-state size.  Growth here is a straight linear
    /// interpolation between those two states over the species' own maturity age.
    /// The library is the source of truth - the model never invents a growth curve,
    /// so if the library values are wrong, the model can only be as wrong as the
    /// library.
    /// </summary>
    public static class GrowthModel
    {
        /// <param name="species">Species to model.</param>
        /// <param name="ageYears">Plant age in years (negative ages clamp to 0 = at planting).</param>
        public static GrowthState Compute(PlantSpeciesData species, double ageYears)
        {
            // A negative age is clamped to 0, so nothing below is ever extrapolated back past the
            // planting size.
            double age = ageYears < 0 ? 0 : ageYears;
            // A maturity of 0 or less makes every interpolation below return the maturity value,
            // whatever the age.
            double maturity = species.MaturityYears;

            // ----- Trunk --------------------------------------------------------
            double trunkD = Lerp(species.Trunk.DiameterAtPlantingCm / 100.0,
                                 species.Trunk.DiameterAtMaturityCm / 100.0, age, maturity);
            // Trunk diameter above is converted from cm to m. All the other sizes are already in
            // metres.
            double trunkH = Lerp(species.Trunk.HeightAtPlantingM,
                                 species.Trunk.HeightAtMaturityM, age, maturity);

            // ----- Foliage ------------------------------------------------------
            double foliageH = Lerp(species.Foliage.HeightAtPlantingM,
                                   species.Foliage.HeightAtMaturityM, age, maturity);
            double foliageW = Lerp(species.Foliage.WidthAtPlantingM,
                                   species.Foliage.WidthAtMaturityM, age, maturity);
            // This interpolated density is also used below to scale the leaf area index.
            double density  = Lerp(species.Foliage.DensityAtPlanting,
                                   species.Foliage.DensityAtMaturity, age, maturity);

            // ----- Roots --------------------------------------------------------
            double rootR = Lerp(species.Root.RadiusAtPlantingM,
                                species.Root.RadiusAtMaturityM, age, maturity);
            // A record that omits root depth gives 0 here, which triggers the fallbacks below.
            double rootD = Lerp(species.Root.DepthAtPlantingM,
                                species.Root.DepthAtMaturityM, age, maturity);

            // Groundcover templates often have no depth at all - fall back to the
            // irrigation defaults' area-fill root depth.
            if (rootD <= 0)
            {
                // A null type is read as empty, so the prefix test below cannot throw and simply
                // fails.
                var type = species.Type ?? string.Empty;
                if (type.StartsWith("groundcover", StringComparison.OrdinalIgnoreCase))
                {
                    bool defaulted;
                    rootD = IrrigationDefaults.LoadDefault().AreaFillRootDepth(species, out defaulted);
                }
            }

            // Type-default root profile - fills in only the parts the library record
            // did not declare itself.
            {
                // With no type profile, the interpolated or groundcover values stand.
                var rd = RootTypeTableAccess.Defaults(species.Root);
                if (rd != null)
                {
                    // The progress floor of 0.2 means age 1 at maturity 20 still gets 20% of the
                    // type depth rather than 5%. The type radius does not use progress; it follows
                    // the current crown half-width, which already grows with age.
                    double progress = maturity > 0
                        ? Math.Max(0.2, Math.Min(1.0, age / maturity)) : 1.0;
                    // Both ends of a pair missing means "use the type profile".
                    if (species.Root.RadiusAtMaturityM <= 0 && species.Root.RadiusAtPlantingM <= 0)
                        rootR = rd.RadiusRatio * foliageW / 2.0;
                    // This runs after the groundcover fallback, so when both depth ends are
                    // missing the type profile replaces that value.
                    if (species.Root.DepthAtMaturityM <= 0 && species.Root.DepthAtPlantingM <= 0)
                        rootD = rd.DepthM * progress;
                }
            }

            // ----- Transpiration-side scalars ----------------------------------
            double kc = Lerp(species.CropCoefficientYoung,
                             species.CropCoefficientMature, age, maturity);

            // Leaf area index at maturity, scaled by the current density's share of
            // the mature density.
            double maxLai = EffectiveLeafAreaIndexAtMaturity(species);
            // Example: mature LAI 4, current density 0.3 against a mature density of 0.6, gives
            // LAI 2. A mature density of 0 leaves the full mature LAI.
            double lai = species.Foliage.DensityAtMaturity > 0
                       ? maxLai * (density / species.Foliage.DensityAtMaturity)
                       : maxLai;

            // Leaf area index is passed explicitly, because the constructor's default is 0.
            return new GrowthState(
                trunkDiameterM: trunkD,
                trunkHeightM: trunkH,
                foliageHeightM: foliageH,
                foliageWidthM: foliageW,
                foliageDensity: density,
                rootRadiusM: rootR,
                rootDepthM: rootD,
                cropCoefficient: kc,
                leafAreaIndex: lai);
        }

        /// <summary>
        /// The canopy leaf area index a plant has when fully mature.  An explicit
        /// record value always wins.  Without one, the estimate is 4 * density at
        /// maturity, kept between 1 and 4.5.
        /// </summary>
        public static double EffectiveLeafAreaIndexAtMaturity(PlantSpeciesData species)
        {
            double stored = species.Foliage.LeafAreaIndexAtMaturityM2M2;
            if (stored > 0.0) return stored;

            // Example: density 0.6 gives 2.4. Density 0.1 gives 0.4, raised to 1. Density 1.2
            // gives 4.8, capped at 4.5.
            double estimated = 4.0 * species.Foliage.DensityAtMaturity;
            if (estimated < 1.0) return 1.0;
            if (estimated > 4.5) return 4.5;
            return estimated;
        }

        /// <summary>Linear lerp by age (years). At maturityYears or later, returns atMaturity.</summary>
        public static double LerpByAge(double atPlanting, double atMaturity,
                                       double ageYears, double maturityYears)
        {
            return Lerp(atPlanting, atMaturity, ageYears, maturityYears);
        }

        private static double Lerp(double atPlanting, double atMaturity,
                                   double ageYears, double maturityYears)
        {
            // A zero or negative maturity age means the plant is treated as mature from planting.
            if (maturityYears <= 0) return atMaturity;
            if (ageYears >= maturityYears) return atMaturity;
            // Nothing clamps age here, so a negative age from LerpByAge extrapolates below the
            // planting value. Example: planting 1, maturity 5, age 5 of 10 years gives 3.
            double t = ageYears / maturityYears;
            return atPlanting + (atMaturity - atPlanting) * t;
        }
    }

    /// <summary>Computed point-in-time state for a single plant.</summary>
    public readonly struct GrowthState
    {
        /// <summary>
        /// Leaf area index defaults to 0 when a caller leaves it out.
        /// </summary>
        public GrowthState(double trunkDiameterM, double trunkHeightM,
                           double foliageHeightM, double foliageWidthM, double foliageDensity,
                           double rootRadiusM, double rootDepthM, double cropCoefficient,
                           double leafAreaIndex = 0)
        {
            TrunkDiameterM = trunkDiameterM;
            TrunkHeightM = trunkHeightM;
            FoliageHeightM = foliageHeightM;
            FoliageWidthM = foliageWidthM;
            FoliageDensity = foliageDensity;
            RootRadiusM = rootRadiusM;
            RootDepthM = rootDepthM;
            CropCoefficient = cropCoefficient;
            LeafAreaIndex = leafAreaIndex;
        }

        public double TrunkDiameterM { get; }
        public double TrunkHeightM { get; }
        public double FoliageHeightM { get; }
        public double FoliageWidthM { get; init; }
        public double FoliageDensity { get; }
        public double RootRadiusM { get; }
        public double RootDepthM { get; }
        public double CropCoefficient { get; }

        /// <summary>Canopy LAI (m2/m2).</summary>
        public double LeafAreaIndex { get; }

        /// <summary>
        /// This state with an observed canopy size and density imprinted. The LAI is
        /// scaled by the ratio of the new density to the instance's own.
        /// </summary>
        public GrowthState WithFoliage(double foliageWidthM, double foliageHeightM,
                                       double foliageDensity)
        {
            // Example: LAI 3 at density 0.6, new density 0.3, gives 1.5. With a stored density of
            // 0 the LAI is kept as is. Trunk, roots and crop coefficient are carried over
            // unchanged.
            double lai = FoliageDensity > 0 ? LeafAreaIndex * (foliageDensity / FoliageDensity) : LeafAreaIndex;
            return new GrowthState(TrunkDiameterM, TrunkHeightM, foliageHeightM, foliageWidthM,
                                   foliageDensity, RootRadiusM, RootDepthM, CropCoefficient, lai);
        }
    }
}
