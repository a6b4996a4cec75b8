using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Reporting;

namespace RevitLandscapePlugin.Core.Irrigation
{
    public sealed class IrrigationIssueGroup
    {
        public IssueSeverity Severity { get; set; }
        public string Species { get; set; }
        public List<int> PlantIds { get; set; } = new List<int>();
        public string Detail { get; set; }
        public string Text { get; set; }

        /// <summary>The line written, once for the whole group: "Species ×count · ids: detail"; a single issue keeps its text.</summary>
        public string Describe()
        {
            // A group of one plant, or with no plant, keeps the issue's own text. Larger groups
            // list species, count, compacted ids and the shared detail.
            if (PlantIds.Count <= 1) { return Text; }
            return string.Format("{0} ×{1} · {2}: {3}", Species, PlantIds.Count, ReportAssembler.CompactIds(PlantIds, 4), Detail);
        }
    }

    /// <summary>
    /// Issues listed once per cause. Plant issues are grouped by severity, species and detail into one line;
    /// issues without a plant stay one per severity and text.
    /// </summary>
    public static class IrrigationIssueGroups
    {
        public static List<IrrigationIssueGroup> Group(IrrigationDesign design)
        {
            // Grouping first avoids ToDictionary throwing on a repeated plant id. The first
            // plant's species is used.
            var species = design.Plants.GroupBy(p => p.PlantId).ToDictionary(g => g.Key, g => g.First().Species);
            string Species(int? id) => id.HasValue && species.TryGetValue(id.Value, out var name) ? (name ?? string.Empty) : string.Empty;
            // Plant issues merge on severity, species and detail, so differing texts merge and
            // only the first is kept. The prefixes keep plant and plant-less keys apart.
            string Cause(IrrigationIssue i) => i.PlantId.HasValue ? "plant|" + (int)i.Severity + "|" + Species(i.PlantId) + "|" + i.Detail
                                                                  : "single|" + (int)i.Severity + "|" + i.Text;

            return design.Issues
                .GroupBy(Cause)
                .Select(group =>
                {
                    var first = group.First();
                    return new IrrigationIssueGroup
                    {
                        Severity = first.Severity,
                        Species = first.PlantId.HasValue ? Species(first.PlantId) : null,
                        PlantIds = group.Where(i => i.PlantId.HasValue).Select(i => i.PlantId.Value).Distinct().OrderBy(i => i).ToList(),
                        Detail = first.PlantId.HasValue ? first.Detail : first.Text,
                        Text = first.Text,
                    };
                })
                .OrderByDescending(g => g.Severity).ThenByDescending(g => g.PlantIds.Count)
                .ToList();
        }
    }
}
