using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// Everything the production model keeps that is not data the species
    /// library or a zone parameter already holds: per-plant history, harvests,
    /// prices, assumptions, and the last saved forecasts.
    /// </summary>
    public sealed class ProjectProductionData
    {
        /// <summary>
        /// The default is read from the clock when the object is built, so a file without the key
        /// takes the year it is loaded in. OnYear behaves the same way.
        /// </summary>
        public int StartYear { get; set; } = DateTime.Today.Year;
        public int HorizonYears { get; set; } = 30;
        public string Currency { get; set; } = "TND";

        /// <summary>The calendar year the dated harvest records belong to.</summary>
        public int OnYear { get; set; } = DateTime.Today.Year;

        /// <summary>zone id -> management system chosen by the worker for that plot.</summary>
        public Dictionary<string, string> ZoneSystems { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// zone id -> management level ("low"/"medium"/"high").
        /// </summary>
        public Dictionary<string, string> ZoneManagementLevels { get; set; }
            = new Dictionary<string, string>();

        /// <summary>
        /// zone id -> how that zone is gathered ("hand"/"assisted"/"mechanical").
        /// Drives both the harvest hours and the quality grade.
        /// </summary>
        public Dictionary<string, string> ZoneHarvestMethods { get; set; }
            = new Dictionary<string, string>();

        public string DefaultHarvestMethod { get; set; } = HarvestMethods.Hand;
        public string DefaultManagementLevel { get; set; } = "medium";

        public List<PlantProductionRecord> Plants { get; set; } = new List<PlantProductionRecord>();
        /// <summary>
        /// Starts with the three built-in scenarios. A file that carries a scenarios list replaces
        /// them wholesale rather than merging.
        /// </summary>
        public List<ProductionScenario> Scenarios { get; set; } = ProductionScenario.Defaults();
        public List<HarvestRecord> Harvests { get; set; } = new List<HarvestRecord>();
        public List<ForecastRecord> Forecasts { get; set; } = new List<ForecastRecord>();

        /// <summary>
        /// If ids repeat, the first match wins; returns null when the plant has no record yet.
        /// </summary>
        public PlantProductionRecord RecordOf(int instanceId) =>
            Plants.FirstOrDefault(p => p.InstanceId == instanceId);

        /// <summary>
        /// Adds to Plants only on a miss, so repeated calls for one id return the same record.
        /// </summary>
        public PlantProductionRecord GetOrAdd(int instanceId)
        {
            var r = RecordOf(instanceId);
            if (r == null)
            {
                r = new PlantProductionRecord { InstanceId = instanceId };
                Plants.Add(r);
            }
            return r;
        }
    }
}
