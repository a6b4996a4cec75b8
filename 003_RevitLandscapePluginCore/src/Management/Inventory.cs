using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// These keys are saved in InventoryItem.Category, so renaming one leaves saved items pointing
    /// at a key that no longer exists.
    /// </summary>
    public static class InventoryCategories
    {
        public const string Fertiliser = "fertiliser";
        public const string PlantProtection = "plant_protection";
        public const string Fuel = "fuel";
        public const string IrrigationPart = "irrigation_part";
        public const string Tool = "tool";
        public const string Machine = "machine";
        public const string AnimalFeed = "animal_feed";
        public const string VetMedicine = "vet_medicine";
        public const string Other = "other";

        public static readonly string[] All =
        {
            Fertiliser, PlantProtection, Fuel, IrrigationPart, Tool, Machine,
            AnimalFeed, VetMedicine, Other
        };

        /// <summary>
        /// Unknown or null keys show as "Other", unlike AuditStandards.Label, which echoes the key.
        /// </summary>
        public static string Label(string key)
        {
            switch (key)
            {
                case Fertiliser: return "Fertiliser";
                case PlantProtection: return "Plant protection";
                case Fuel: return "Fuel";
                case IrrigationPart: return "Irrigation part";
                case Tool: return "Tool";
                case Machine: return "Machine";
                case AnimalFeed: return "Animal feed";
                case VetMedicine: return "Vaccines and vet medicines";
                default: return "Other";
            }
        }

        /// <summary>Machines and tools are assets; everything else is consumable stock.</summary>
        public static bool IsConsumable(string key)
        {
            // Anything other than Tool or Machine counts as consumable, including null and unknown
            // categories.
            return key != Tool && key != Machine;
        }
    }

    /// <summary>
    /// A catalogue product or a stocked item. Agrochemicals carry the practical label values
    /// the user reads from the pack — not a regulatory dataset.
    /// </summary>
    public sealed class InventoryItem
    {
        /// <summary>
        /// Movements and treatment products point to this Id, so it must stay stable once stock has
        /// moved.
        /// </summary>
        public string Id { get; set; } = Worker.NewId();

        /// <summary>Set when the item was taken from the product catalogue.</summary>
        public string FeedId { get; set; }

        public string Name { get; set; }
        public string Category { get; set; } = InventoryCategories.Other;
        /// <summary>
        /// Every quantity for this item is in this unit: movements, treatment products,
        /// MaxDosePerHa and UnitCost. Changing it afterwards changes the meaning of recorded
        /// history.
        /// </summary>
        public string Unit { get; set; } = "kg";

        // Agrochemical label values the user reads from the pack —
        // not a regulatory dataset; the engineer's pack label is the authority.
        public string ActiveIngredient { get; set; }
        /// <summary>
        /// Null means the pack gives no value, which is not the same as zero.
        /// </summary>
        public int? PhiDays { get; set; }
        public int? ReentryHours { get; set; }
        public int? MaxApplicationsPerSeason { get; set; }

        /// <summary>Maximum label dose, in <see cref="Unit"/> per hectare.</summary>
        public double? MaxDosePerHa { get; set; }
        public double? NPct { get; set; }
        public double? PPct { get; set; }
        public double? KPct { get; set; }
        public bool? OrganicAllowed { get; set; }
        public List<string> AllowedCrops { get; set; } = new List<string>();

        /// <summary>0 = never low.</summary>
        public double MinStock { get; set; }

        // Machines / equipment: service tracking by engine hours.
        public double? MachineHours { get; set; }
        /// <summary>
        /// Engine-hour readings, left null for items that are not machines.
        /// </summary>
        public double? ServiceEveryHours { get; set; }
        public double? LastServiceHours { get; set; }

        public string Supplier { get; set; }

        /// <summary>The same item's id in the cloud, which shares the stock.</summary>
        public string CloudId { get; set; }

        public string Note { get; set; }
    }

    /// <summary>
    /// InventoryItem keeps no stock count; the signed quantities here record what is held. A
    /// purchase of +50 followed by a use of -12 leaves 38.
    /// </summary>
    public sealed class StockMovement
    {
        public string Id { get; set; } = Worker.NewId();
        /// <summary>
        /// Refers to InventoryItem.Id. ManagementData.Item returns null if that item has been
        /// removed.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>Why the stock moved, e.g. purchase.</summary>
        public string Reason { get; set; } = "purchase";
        /// <summary>
        /// A yyyy-MM-dd string as written by ManagementDates.Of.
        /// </summary>
        public string Date { get; set; }

        /// <summary>Signed: positive adds stock, negative subtracts.</summary>
        public double Quantity { get; set; }

        /// <summary>A treatment, chain, or supplier reference.</summary>
        public string RefId { get; set; }

        /// <summary>Batch / lot number for traceability.</summary>
        public string LotNo { get; set; }
        public string Expiry { get; set; }
        /// <summary>
        /// Cost per one unit of the item's Unit, null when unknown.
        /// </summary>
        public double? UnitCost { get; set; }
        public string Note { get; set; }
    }
}
