using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Pollination
{
    /// <summary>
    /// Four-class coverage status:
    /// below 25% red, 25-50% orange, 50-100% yellow, 100% and above green.
    /// </summary>
    public static class CoverageClasses
    {
        public const string SourceHex = "#1e6fd9";

        /// <summary>
        /// NaN fails every comparison and falls to Red, as does any negative index. Bounds are
        /// inclusive, so exactly 0.25 is Orange and exactly 1.0 is Green.
        /// </summary>
        public static CoverageClass Of(double ci)
        {
            if (ci >= 1.0) return CoverageClass.Green;
            if (ci >= 0.5) return CoverageClass.Yellow;
            if (ci >= 0.25) return CoverageClass.Orange;
            return CoverageClass.Red;
        }

        public static string Label(CoverageClass c)
        {
            switch (c)
            {
                case CoverageClass.Red: return "Not covered";
                case CoverageClass.Orange: return "Poorly covered";
                case CoverageClass.Yellow: return "Partly covered";
                case CoverageClass.Green: return "Covered";
                // Reached by NotRated, which is also the starting class of a new row.
                default: return "Not rated";
            }
        }

        public static string Hex(CoverageClass c)
        {
            switch (c)
            {
                case CoverageClass.Red: return "#c5221f";
                case CoverageClass.Orange: return "#e8710a";
                case CoverageClass.Yellow: return "#f2c94c";
                case CoverageClass.Green: return "#2e9e44";
                default: return "#9aa0a6";
            }
        }
    }

    /// <summary>One tree with its position, species and crown size.</summary>
    public sealed class PollinationPlant
    {
        public int Id { get; set; }
        public string Label { get; set; }

        public double X { get; set; }
        public double Y { get; set; }

        public PlantSpeciesData Species { get; set; }

        public double HeightM { get; set; }
        public double CrownRadiusM { get; set; }
        public double MatureCrownAreaM2 { get; set; }

        /// <summary>
        /// Computed from CrownRadiusM alone; MatureCrownAreaM2 plays no part.
        /// </summary>
        public double CrownAreaM2 => Math.PI * CrownRadiusM * CrownRadiusM;
    }

    /// <summary>
    /// How pollen falls once it has left the source tree.
    ///
    ///   power law  K(r) = a * r^-b
    ///   Wald       K(r) = sqrt(lambda / 2 pi r^3) exp(-lambda (r-mu)^2 / 2 mu^2 r)
    ///              the inverse Gaussian, with
    ///              mu = releaseHeight * u / Vt  (release height x release wind / settling speed)
    ///              and lambda = (releaseHeight / turbulence)^2
    /// </summary>
    public sealed class DispersalKernel
    {
        public string Kind { get; private set; }
        public double A { get; private set; }
        public double B { get; private set; }
        public double Mu { get; private set; }
        public double Lambda { get; private set; }

        public static DispersalKernel PowerLaw(double a, double b) =>
            new DispersalKernel { Kind = "power", A = a, B = b };

        /// <summary>
        /// Settling speed from Stokes' law for a grain of the given diameter.
        /// </summary>
        public static DispersalKernel Wald(double releaseHeightM, double windAtReleaseMs,
            double grainDiameterUm)
        {
            // Height and wind are floored at 0.5 so Mu stays positive and finite.
            double h = Math.Max(0.5, releaseHeightM);
            double settle = StokesSettling(grainDiameterUm);        // m/s
            double u = Math.Max(0.5, windAtReleaseMs);
            // Because turbulence scales with h, Lambda = (1/0.4)^2 = 6.25 for every height and
            // only Mu varies. Example: h 10 m, u 3 m/s and a 30 um grain settling at about 0.027
            // m/s give Mu near 1100 m.
            double turbulence = 0.4 * h;                            // sigma_w, open terrain
            return new DispersalKernel
            {
                Kind = "WALD",
                Mu = h * u / settle,
                Lambda = (h / turbulence) * (h / turbulence),
            };
        }

        /// <summary>Terminal settling speed of a small grain (Stokes, low Reynolds number).</summary>
        public static double StokesSettling(double diameterUm)
        {
            // Grain density.
            const double rho = 1000.0;     // kg/m3
            const double viscosity = 1.8e-5; // dynamic viscosity of air, Pa s
            // The 5 um floor keeps the settling speed at or above about 0.00076 m/s, so the
            // division for Mu never meets zero.
            double d = Math.Max(5.0, diameterUm) * 1e-6;
            double radius = d / 2;
            return 2.0 * rho * 9.81 * radius * radius / (9.0 * viscosity);
        }

        /// <summary>K(r), the share released that lands at distance r from the source.</summary>
        public double Value(double r)
        {
            // The 0.1 m floor keeps r^-B and the r^3 denominator away from zero at the source
            // itself.
            r = Math.Max(0.1, r);
            // Any Kind other than "power" is evaluated with the WALD formula.
            if (Kind == "power")
            {
                return A * Math.Pow(r, -B);
            }
            return Math.Sqrt(Lambda / (2.0 * Math.PI * r * r * r))
                 * Math.Exp(-Lambda * (r - Mu) * (r - Mu) / (2.0 * Mu * Mu * r));
        }

        /// <summary>
        /// The distance r at which the kernel falls to the given share of its
        /// value at r0, found by bisection.
        /// </summary>
        public double DistanceWhereFallsTo(double share, double r0 = 5.0)
        {
            // A share of 1 or more leaves hi at r0, and r0 is returned.
            double target = Value(r0) * share;
            // the kernel is monotone decreasing beyond its mode, so bisect
            double lo = r0, hi = r0;
            while (Value(hi) > target && hi < 100000) hi *= 1.5;
            // Value(lo) stays above target and Value(hi) at or below it, unless the expansion
            // stopped at the 100000 m cap, in which case the result lies near that cap. Sixty
            // halvings shrink the bracket far below a metre.
            for (int i = 0; i < 60; i++)
            {
                double m = (lo + hi) / 2;
                if (Value(m) > target) lo = m; else hi = m;
            }
            return (lo + hi) / 2;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the host locale.
        /// </summary>
        public string Describe() =>
            Kind == "power"
                ? string.Format(CultureInfo.InvariantCulture, "power law K(r) = {0:0.##} r^-{1:0.##} (pollen-trap fit)", A, B)
                : string.Format(CultureInfo.InvariantCulture, "WALD (mu {0:0} m, lambda {1:0.#}) - no trap data, mechanistic estimate", Mu, Lambda);
    }

    /// <summary>
    /// 16-sector wind rose during bloom, with the calm share and the angular
    /// spread used to weight pollen transport by direction.
    /// </summary>
    public sealed class BloomWind
    {
        /// <summary>Share of hours per source sector.</summary>
        public double[] Frequency { get; set; } = new double[16];
        /// <summary>Share of hours below the wind threshold.</summary>
        public double Calm { get; set; } = 1.0;
        /// <summary>Mean wind speed, m/s.</summary>
        public double MeanSpeed { get; set; }
        /// <summary>Kappa of the angular spread.</summary>
        public double Kappa { get; set; } = PollinationAnalyzer.DefaultKappa;
        public int Hours { get; set; }

        /// <summary>
        /// All calm, so Weight returns 1 in every direction; the 3 m/s mean speed is a fixed
        /// default.
        /// </summary>
        public static BloomWind Uniform() => new BloomWind { Calm = 1.0, MeanSpeed = 3.0 };

        /// <summary>
        /// Weight of a straight line to a receiver which lies at the given
        /// compass bearing from the source. The 16 sectors are the source's
        /// wind rose; the line carries pollen downwind, i.e. at
        /// source-sector + 180 deg. Calm is isotropic.
        /// </summary>
        public double Weight(double bearingDeg)
        {
            // Each sector term is a von Mises density without its 2 pi factor, so over all
            // bearings it averages f. When Calm plus the sector shares sum to 1, the weight
            // averages 1, matching an all-calm rose. Frequency must hold at least 16 entries.
            double w = Calm;
            double i0 = BesselI0(Kappa);
            for (int s = 0; s < 16; s++)
            {
                double f = Frequency[s];
                if (f <= 0) continue;
                // Adding 180 deg turns the sector the wind comes from into the direction pollen
                // travels; the cosine makes the 360 deg wrap harmless.
                double downwind = WindClimate.SectorCenterDeg(s) + 180.0;
                double da = (bearingDeg - downwind) * Math.PI / 180.0;
                w += f * Math.Exp(Kappa * Math.Cos(da)) / i0;
            }
            return w;
        }

        /// <summary>The sector with the highest share of hours.</summary>
        public int DominantSector
        {
            get
            {
                // Ties go to the lowest sector index, so an all-zero rose reports sector 0.
                return Enumerable.Range(0, 16).OrderByDescending(s => Frequency[s]).First();
            }
        }

        /// <summary>
        /// Power series of (x/2)^(2k)/(k!)^2. It stops once a term drops below 1e-15 of the sum, or
        /// after 59 terms; I0(0) = 1.
        /// </summary>
        public static double BesselI0(double x)
        {
            double sum = 1.0, term = 1.0;
            for (int k = 1; k < 60; k++)
            {
                term *= (x / 2) * (x / 2) / (k * k);
                sum += term;
                if (term < 1e-15 * sum) break;
            }
            return sum;
        }

        /// <summary>Share of a von Mises wind-direction spread lying within +/-90 deg of the mean.</summary>
        public static double DownwindShare(double kappa)
        {
            double down = 0, total = 0;
            for (int i = 0; i < 3600; i++)
            {
                // Midpoint rule over 3600 bins. Kappa 0 gives exactly one half, and the share
                // rises toward 1 as kappa grows.
                double a = -Math.PI + (i + 0.5) * 2 * Math.PI / 3600;
                double w = Math.Exp(kappa * Math.Cos(a));
                total += w;
                if (Math.Abs(a) < Math.PI / 2) down += w;
            }
            return down / total;
        }

        public static double KappaForDownwindShare(double share)
        {
            // Bisection on [0, 20]. A share of one half or less returns about 0, and a share
            // beyond DownwindShare(20) returns about 20. Each step runs the full 3600-bin sum.
            double lo = 0.0, hi = 20.0;
            for (int i = 0; i < 60; i++)
            {
                double m = (lo + hi) / 2;
                if (DownwindShare(m) < share) lo = m; else hi = m;
            }
            return (lo + hi) / 2;
        }
    }

    /// <summary>One row of the pollination table.</summary>
    public sealed class PollinationRow
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public string SpeciesId { get; set; }
        public string SpeciesName { get; set; }
        public double X { get; set; }
        public double Y { get; set; }

        public PollinationRole Role { get; set; }
        public CoverageClass Class { get; set; } = CoverageClass.NotRated;

        public double CoverageIndex { get; set; }
        public int? NearestSourceId { get; set; }
        public double? NearestSourceDistance { get; set; }
        public int SourcesInRange { get; set; }

        public string Note { get; set; }
    }

    /// <summary>Dispersal model for one receiver species.</summary>
    public sealed class ReceiverModel
    {
        public string SpeciesId { get; set; }
        public string SpeciesName { get; set; }
        public DispersalKernel Kernel { get; set; }
        public BloomWind Wind { get; set; }

        public double RMax { get; set; }
        public bool RMaxDefault { get; set; }
        public double CutDistance { get; set; }
        public double? RatioMin { get; set; }
        public double? RatioMax { get; set; }

        public List<int> ReceptiveMonths { get; set; } = new List<int>();

        /// <summary>Output scale of a single source of the species.</summary>
        public double QSpecies { get; set; } = 1.0;
        /// <summary>
        /// The kernel value of one source at RMax, scaled by QSpecies; Kernel must be set or this
        /// throws.
        /// </summary>
        public double ReferenceValue => QSpecies * Kernel.Value(RMax);
    }

    public sealed class PollinationRun
    {
        public List<PollinationRow> Rows { get; set; } = new List<PollinationRow>();
        public List<string> Notes { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Keys are case-insensitive, like the species-id grouping used for the bloom calendar.
        /// </summary>
        public Dictionary<string, ReceiverModel> Models { get; set; } = new Dictionary<string, ReceiverModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Pollen output per source and month key.</summary>
        public Dictionary<(int SourceId, string Month), double> SourceOutput { get; set; } =
            new Dictionary<(int, string), double>();

        public List<PollinationPlant> Plants { get; set; } = new List<PollinationPlant>();
    }

    public sealed class MaleProposal
    {
        public bool IsNew { get; set; }
        public int? ConvertInstanceId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// The result of a directional placement search for one compass sector.
    /// </summary>
    public sealed class PlacementResult
    {
        public int Sector { get; set; }
        public List<MaleProposal> Proposals { get; set; } = new List<MaleProposal>();
        public double MinCiBefore { get; set; }
        public double MinCiAfter { get; set; }
        public double CoveredShareBefore { get; set; }
        public double CoveredShareAfter { get; set; }

        public int Receivers { get; set; }
        public int Sources { get; set; }

        /// <summary>
        /// The emission ratio range the proposals should target; null when unknown.
        /// </summary>
        public double? RatioMin { get; set; }
        public double? RatioMax { get; set; }

        /// <summary>
        /// With no sources this gives positive infinity even when there are no receivers either,
        /// rather than NaN.
        /// </summary>
        public double FemalesPerMale => Sources > 0 ? (double)Receivers / Sources : double.PositiveInfinity;
        public List<string> Notes { get; set; } = new List<string>();
    }
}
