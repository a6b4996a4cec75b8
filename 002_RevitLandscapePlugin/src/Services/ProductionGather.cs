/*
 * Holds what one gather pass collected from the scene. It keeps one plant input and one tree
 * position per producing instance, zone names by id, notes on skipped or failed steps, and the
 * names of the analyses that were applied.
 */
using System;
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Production;
using static RevitLandscapePlugin.Core.Production.YieldMap;

namespace RevitLandscapePlugin.Services
{
    public sealed class ProductionGather
    {
        public List<ProductionPlantInput> Plants { get; set; } = new List<ProductionPlantInput>();
        public List<Tree> Trees { get; set; } = new List<Tree>();
        public Dictionary<string, string> ZoneNames { get; set; } = new Dictionary<string, string>();
        public List<string> Notes { get; set; } = new List<string>();
        public HashSet<string> Analyses { get; set; } = new HashSet<string>();
        public DateTime At { get; set; } = DateTime.Now;
    }
}
