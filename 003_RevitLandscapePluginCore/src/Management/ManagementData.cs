using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Climate;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>Everything the management layer stores, as one JSON file.</summary>
    public sealed class ManagementData
    {
        /// <summary>
        /// Season baseline — set once, at the plan and budget approval. The stored budget is
        /// never re-priced against today's wages and stock value; that is the whole point of
        /// a baseline.
        /// </summary>
        public PlanBaseline Baseline { get; set; }

        /// <summary>
        /// The engineer's fixed season advice. Never a timed action.
        /// </summary>
        public FarmAdvice Advice { get; set; }

        /// <summary>
        /// Lists and settings start non-null so a new data object is usable at once. A key missing
        /// from the file keeps this empty default, but an explicit null in the file replaces it.
        /// </summary>
        public ManagementSettings Settings { get; set; } = new ManagementSettings();
        public List<Worker> Workers { get; set; } = new List<Worker>();
        public List<InventoryItem> Inventory { get; set; } = new List<InventoryItem>();
        public List<StockMovement> Movements { get; set; } = new List<StockMovement>();
        public List<Treatment> Treatments { get; set; } = new List<Treatment>();
        public List<WorkTask> Tasks { get; set; } = new List<WorkTask>();
        public List<TimeEntry> Time { get; set; } = new List<TimeEntry>();
        public List<MillDelivery> MillDeliveries { get; set; } = new List<MillDelivery>();
        public List<ProcessingBatch> Batches { get; set; } = new List<ProcessingBatch>();
        public List<ProcessingChain> Chains { get; set; } = new List<ProcessingChain>();
        public List<Observation> Observations { get; set; } = new List<Observation>();
        public List<FarmVisit> Visits { get; set; } = new List<FarmVisit>();
        public List<FarmMeasurement> Measurements { get; set; } = new List<FarmMeasurement>();
        /// <summary>
        /// Measured sensor series (rainfall, water use) per zone or per farm, kept as history.
        /// </summary>
        public List<SensorSeries> Sensors { get; set; } = new List<SensorSeries>();

        /// <summary>
        /// The weather-archive cache: one measured year per farm location.
        /// </summary>
        public List<YearWeather> YearWeather { get; set; } = new List<YearWeather>();
        /// <summary>
        /// Year and comparative management reviews, retained whole.
        /// </summary>
        public List<YearReview> Reviews { get; set; } = new List<YearReview>();

        /// <summary>
        /// Linear search that returns null when no item has this id. With duplicate ids, the first
        /// one in list order wins.
        /// </summary>
        public InventoryItem Item(string id)
        {
            return Inventory.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>
        /// Same lookup for workers: null when none matches, first match on duplicates. Inactive
        /// workers are still found.
        /// </summary>
        public Worker WorkerById(string id)
        {
            return Workers.FirstOrDefault(w => w.Id == id);
        }

        /// <summary>
        /// Deletes a measurement. One the cloud already holds is kept in
        /// Settings.CloudMeasurementsDeleted, so the next sync retracts it there too.
        /// </summary>
        public void RemoveMeasurement(FarmMeasurement m)
        {
            if (m == null || !Measurements.Remove(m)) return;
            if (m.OnCloud) Settings.CloudMeasurementsDeleted.Add(m);
        }
    }
}
