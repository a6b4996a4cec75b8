using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// These keys are saved in WorkTask.Category, so they must stay stable.
    /// </summary>
    public static class TaskCategories
    {
        public const string Pruning = "pruning";
        public const string Irrigation = "irrigation";
        public const string Fertiliser = "fertiliser";
        public const string Leaching = "leaching";
        public const string Spraying = "spraying";
        public const string Harvest = "harvest";
        public const string Planting = "planting";
        public const string Inspection = "inspection";
        public const string Animals = "animals";
        public const string Other = "other";

        public static readonly string[] All =
        {
            Pruning, Irrigation, Fertiliser, Leaching, Spraying, Harvest,
            Planting, Inspection, Animals, Other
        };
    }

    /// <summary>
    /// One product used in a treatment: a catalogue item plus the rate and the lot, so a
    /// withdrawn batch can be traced to where it was used.
    /// </summary>
    public sealed class TreatmentProduct
    {
        /// <summary>
        /// Refers to InventoryItem.Id.
        /// </summary>
        public string ItemId { get; set; }
        /// <summary>
        /// In the item's Unit. It is stored separately and not derived from DosePerHa.
        /// </summary>
        public double Quantity { get; set; }
        public string LotNo { get; set; }

        /// <summary>Optional per-product rate, in the item's unit per hectare.</summary>
        public double? DosePerHa { get; set; }
    }

    /// <summary>
    /// One treatment: when, where and with which products.
    /// </summary>
    public sealed class Treatment
    {
        public string Id { get; set; } = Worker.NewId();
        /// <summary>
        /// A yyyy-MM-dd string, kept apart from Time.
        /// </summary>
        public string Date { get; set; }

        /// <summary>Time of day, HH:mm.</summary>
        public string Time { get; set; }

        /// <summary>Short target text ("Variety rows, parcel 1"); <see cref="ZoneIds"/> says
        /// which zones were actually treated.</summary>
        public string Target { get; set; }

        /// <summary>Zones that were treated.</summary>
        public List<string> ZoneIds { get; set; } = new List<string>();

        /// <summary>Revit element ids of the individual trees that were treated — finer than
        /// zone.</summary>
        public List<int> PlantIds { get; set; } = new List<int>();

        /// <summary>The worker who applied the treatment.</summary>
        public string OperatorId { get; set; }
        public string Equipment { get; set; }
        /// <summary>
        /// Hectares. At a rate of 2 kg per ha over 1.5 ha, the product used is 3 kg.
        /// </summary>
        public double? AreaHa { get; set; }
        public double? WaterLitres { get; set; }
        /// <summary>
        /// Measured at application, in the same units as the spray limits in ManagementSettings.
        /// Null when not recorded.
        /// </summary>
        public double? WindMs { get; set; }
        public double? TempC { get; set; }

        public double? HumidityPercent { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Starts empty, never null on a new treatment.
        /// </summary>
        public List<TreatmentProduct> Products { get; set; } = new List<TreatmentProduct>();
    }
}
