/*
 * Result containers for the ecosystem benefit estimates: per-tree yearly records of biomass, with
 * derived carbon and CO2, leaf area and intercepted rain; per-building shade figures; and a site
 * result that totals the trees for a year and writes every tree-year row as CSV. CarbonKg and
 * Co2Kg are computed from BiomassKg each time they are read, so biomass is the only carbon figure
 * a producer sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations
{
    public sealed class BenefitYear
    {
        public double Year { get; set; }
        public double BiomassKg { get; set; }                 // dry above-ground biomass of the tree
        /// <summary>Biomass is about half carbon; stored carbon and the CO2 it represents.</summary>
        public double CarbonKg => BiomassKg * 0.5;
        /// <summary>
        /// Worked example: 100 kg of biomass gives 50 kg of carbon and 50 × 3.67 = 183.5 kg of CO2.
        /// </summary>
        public double Co2Kg => CarbonKg * 3.67;               // = stored CO2, kg
        /// <summary>
        /// Unlike the stored figures, this is a settable value and stays 0 unless the producer
        /// fills it.
        /// </summary>
        public double Co2SequesteredKg { get; set; }          // CO2 taken up that year
        public double LeafAreaM2 { get; set; }
        public double InterceptedLiters { get; set; }
    }


    public sealed class TreeBenefits
    {
        public int PlantId { get; set; }
        public string Label { get; set; }
        public string SpeciesName { get; set; }
        public List<BenefitYear> Years { get; set; } = new List<BenefitYear>();
        public string Equation { get; set; }
    }


    /// <summary>Shade the trees give one building: hours of shade per day on its walls and
    /// on its roof.</summary>
    public sealed class BuildingShade
    {
        public SimZone Building { get; set; }
        public double WallShadeHoursPerDay { get; set; }
        public double RoofShadeHoursPerDay { get; set; }
        /// <summary>Share of the roof shaded after 15 years.</summary>
        public double RoofShadedShareAt15 { get; set; }
        /// <summary>
        /// Building.Area is read on every access, so Building must be set. For example, a share of
        /// 0.4 on a 200 m² roof gives 80 m².
        /// </summary>
        public double RoofShadedAreaM2At15 => RoofShadedShareAt15 * Building.Area;
    }


    public sealed class BenefitsResult
    {
        public SimulationMeta Meta { get; set; } = new SimulationMeta { Name = "Ecosystem benefits", Mode = "estimate" };
        public List<TreeBenefits> Trees { get; set; } = new List<TreeBenefits>();
        public List<BuildingShade> Buildings { get; set; } = new List<BuildingShade>();
        public List<double> YearsAxis { get; set; } = new List<double>();

        /// <summary>Site totals for a year: stored CO2 and intercepted rain.</summary>
        public double SiteCo2Kg(double year) => Trees.Sum(t => t.Years.FirstOrDefault(y => y.Year == year)?.Co2Kg ?? 0);
        /// <summary>
        /// Year is matched by exact double equality, so it must be one of the stored values. A tree
        /// with no matching record adds 0.
        /// </summary>
        public double SiteInterceptedLiters(double year) => Trees.Sum(t => t.Years.FirstOrDefault(y => y.Year == year)?.InterceptedLiters ?? 0);

        public string Csv()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Tree,Species,Year,Dry biomass (kg),Carbon (kg),CO2 stored (kg),CO2 taken up that year (kg),Leaf area (m2),Rain intercepted (L/yr),Equation");
            // Writes one row per tree per year, with Year formatted without decimals in the
            // invariant culture.
            foreach (var t in Trees) foreach (var y in t.Years)
                sb.Append(Q(t.Label)).Append(',').Append(Q(t.SpeciesName)).Append(',').Append(y.Year.ToString("0", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(F(y.BiomassKg)).Append(',').Append(F(y.CarbonKg)).Append(',').Append(F(y.Co2Kg)).Append(',').Append(F(y.Co2SequesteredKg)).Append(',')
                  .Append(F(y.LeafAreaM2)).Append(',').Append(F(y.InterceptedLiters)).Append(',').AppendLine(Q(t.Equation));
            return sb.ToString();
        }

        /// <summary>
        /// Rounds to at most two decimals and drops trailing zeros, so 183.5 prints as "183.5" and
        /// 2.0 prints as "2".
        /// </summary>
        private static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Quotes a field only when it contains a comma or a double quote, and doubles the inner
        /// quotes. A null or empty string becomes an empty field.
        /// </summary>
        private static string Q(string s) => string.IsNullOrEmpty(s) ? string.Empty : s.IndexOfAny(new[] { ',', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
