/*
 * Builds a plain-text collision report: a header with the analysis year offset, each plant's age
 * at that offset, then a root section and a foliage section. Format indexes the instances by Id so
 * that AppendSection can turn each pair's ids into labels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Services
{
    public static class CollisionReportFormatter
    {
        public static string Format(
            IReadOnlyList<PlantInstanceDefinition> instances,
            List<CollisionPairResult> results,
            double analysisYearOffset)
        {
            // Instance Ids must be unique, and every id in the results must appear here, or the
            // lookups further down throw.
            var byId = instances.ToDictionary(i => i.Id);
            var sb = new StringBuilder();

            // The format "0.#" keeps at most one decimal, so 2.0 prints as "+2" and 2.5 prints as
            // "+2.5".
            sb.AppendLine($"Analysis year: +{analysisYearOffset:0.#} years from now");
            sb.AppendLine();
            sb.AppendLine("Plant ages at this year:");
            foreach (var instance in instances)
            {
                sb.AppendLine($"  {instance.Label}: {instance.AgeAt(analysisYearOffset):0.#} years old");
            }

            AppendSection(sb, byId, results, CollisionType.Root, "Root collisions");
            AppendSection(sb, byId, results, CollisionType.Foliage, "Foliage collisions");

            return sb.ToString();
        }

        private static void AppendSection(
            StringBuilder sb,
            Dictionary<int, PlantInstanceDefinition> byId,
            List<CollisionPairResult> results,
            CollisionType type,
            string title)
        {
            sb.AppendLine();
            sb.AppendLine($"{title}:");

            // Pairs that never collide within the horizon are left out, so an empty section gets
            // the "None detected" line.
            var lines = results
                .Where(r => r.Type == type && r.CollidesWithinHorizon)
                .ToList();

            if (lines.Count == 0)
            {
                sb.AppendLine("  None detected within the 40-year horizon.");
                return;
            }

            // Pairs are listed by their first collision year, earliest first; a null year sorts
            // ahead of every value.
            foreach (var r in lines.OrderBy(r => r.FirstCollisionYearOffsetFromNow))
            {
                var a = byId[r.InstanceAId].Label;
                var b = byId[r.InstanceBId].Label;
                // A missing year falls back to 0, but it is printed only for pairs not already
                // colliding at this year.
                var offset = r.FirstCollisionYearOffsetFromNow ?? 0;

                var timing = r.CollidesAtSelectedYear
                    ? "COLLIDING at this year"
                    : $"predicted starting +{offset:0.#} years from now";

                // Distance and overlap details are added only for root pairs that collide at the
                // selected year.
                var detail = type == CollisionType.Root && r.CollidesAtSelectedYear
                    ? $" (trunks {r.DistanceMeters:0.##} m apart, roots overlap {r.OverlapPercent:0.#} % of the smaller - {RootOverlap.Label(r.Rating)})"
                    : string.Empty;

                sb.AppendLine($"  {a} x {b} - {timing}{detail}");
            }
        }
    }
}
