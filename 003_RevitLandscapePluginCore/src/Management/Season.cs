using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One parcel's year, in the units a grower thinks in, and what it
    /// produced. Kept for whole seasons, so this year reads against the last
    /// rather than in isolation.
    /// </summary>
    public sealed class SeasonParcel
    {
        public string ZoneId { get; set; }
        public string Name { get; set; }
        public double? AreaHa { get; set; }

        /// <summary>How many plants or trees the parcel has, for a per-plant yield.</summary>
        public int Plants { get; set; }

        public double HarvestKg { get; set; }
        public double HarvestValue { get; set; }
        public int TasksOpen { get; set; }
        public int TasksLate { get; set; }
        public double InputCost { get; set; }
        public double TaskHours { get; set; }

        /// <summary>
        /// A null or zero area gives null, because a lifted comparison with null is false. For
        /// example, 12000 kg over 1.5 ha gives 8000.
        /// </summary>
        public double? KgPerHa => AreaHa > 0 ? HarvestKg / AreaHa : (double?)null;
        /// <summary>
        /// Zero plants gives null, not a division by zero.
        /// </summary>
        public double? KgPerPlant => Plants > 0 ? HarvestKg / Plants : (double?)null;

        /// <summary>What was applied on the parcel.</summary>
        public List<Treatment> Treatments { get; } = new List<Treatment>();

        public List<WorkTask> TasksDone { get; } = new List<WorkTask>();
        public List<Observation> Observations { get; } = new List<Observation>();

        /// <summary>What was produced and what the works made of it.</summary>
        public List<ProcessingBatch> Batches { get; } = new List<ProcessingBatch>();
    }

    /// <summary>A year, rolled up: yield in kg and per hectare, cost, labour, and what moved.</summary>
    public sealed class SeasonSummary
    {
        public int Year { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public string Farm { get; set; }
        public string Currency { get; set; }

        public List<SeasonParcel> Parcels { get; } = new List<SeasonParcel>();
        /// <summary>
        /// Derived from the parcels on every read; set the parcels' figures, not a summary total.
        /// </summary>
        public double HarvestKg => Parcels.Sum(p => p.HarvestKg);
        public double HarvestValue => Parcels.Sum(p => p.HarvestValue);

        /// <summary>What the year's processing was worth.</summary>
        public double ProcessingValue { get; set; }
        /// <summary>
        /// Summed from the Inputs list, not from the parcels' own InputCost.
        /// </summary>
        public double InputCost => Inputs.Sum(i => i.Cost);
        public double LabourCost => Labour.Sum(l => l.Cost);

        /// <summary>Inputs, labour and visits, per kg harvested: what a kilo of the crop costs to put there.</summary>
        public double? CostPerKg => HarvestKg > 0
            ? (InputCost + LabourCost + VisitCost) / HarvestKg : (double?)null;

        /// <summary>What the farm visits cost.</summary>
        public double VisitCost => Visits.Sum(v => v.Cost ?? 0);

        /// <summary>
        /// Treatments, TasksLate and TasksOpen are set directly, unlike TasksDone, which is counted
        /// from the parcels' lists.
        /// </summary>
        public int Treatments { get; set; }
        public int TasksDone => Parcels.Sum(p => p.TasksDone.Count);
        public int TasksLate { get; set; }
        public int TasksOpen { get; set; }

        public List<(InventoryItem Item, double Qty, double Cost)> Inputs { get; }
            = new List<(InventoryItem, double, double)>();

        public List<(Worker Worker, int Days, double Kg, double Cost)> Labour { get; }
            = new List<(Worker, int, double, double)>();

        /// <summary>Production over the year, per product.</summary>
        public List<ProcessingBatch> Batches { get; } = new List<ProcessingBatch>();

        /// <summary>Farm visits inside the year.</summary>
        public List<FarmVisit> Visits { get; } = new List<FarmVisit>();

        public List<Livestock.AnimalSeasonRow> Animals { get; }
            = new List<Livestock.AnimalSeasonRow>();
    }
}
