using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>One quality grade, cut by where the measurement falls.</summary>
    public sealed class ProcessingGrade
    {
        [JsonPropertyName("up_to")]
        public double? UpTo { get; set; }

        [JsonPropertyName("at_least")]
        public double? AtLeast { get; set; }

        [JsonPropertyName("label")]
        public string Label { get; set; }
    }

    /// <summary>
    /// One batch through the works: what went in, when, through whom, and what
    /// came out, with the numbers the grower is paid on at each measurement point.
    /// </summary>
    public sealed class ProcessingBatch
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>The chain it went through.</summary>
        public string ChainId { get; set; }

        public string Date { get; set; }

        /// <summary>Who did the work.</summary>
        public string Processor { get; set; }

        /// <summary>The lots it came from.</summary>
        public List<string> LotNos { get; set; } = new List<string>();

        public List<string> ZoneIds { get; set; } = new List<string>();

        /// <summary>The main input, in the chain's input unit.</summary>
        public double InputQuantity { get; set; }

        /// <summary>Quantity by product, in the chain's main unit.</summary>
        public Dictionary<string, double> Outputs { get; set; }
            = new Dictionary<string, double>();

        /// <summary>Measurements by key, such as acidity.</summary>
        public Dictionary<string, double> Measures { get; set; }
            = new Dictionary<string, double>();

        /// <summary>Price per unit of the main output. Optional.</summary>
        public double? Price { get; set; }

        /// <summary>Fee taken by the processor, per unit of input.</summary>
        public double? FeePerInputUnit { get; set; }

        public string Note { get; set; }
    }

    /// <summary>
    /// The chains in use: the built-in library plus what the grower added.
    /// Chains are open: adding one is a new entry in the data, no recompile.
    /// </summary>
    public sealed class ProcessingLibrary
    {
        private static ProcessingLibrary _default;

        public static ProcessingLibrary Default
        {
            get
            {
                if (_default != null) return _default;
                // The library is read from the embedded resource on first access only; every later
                // call returns the same instance, so a change to its chains is seen by all
                // callers.
                using (Stream s = typeof(ProcessingLibrary).Assembly
                    .GetManifestResourceStream("processing-library.json"))
                using (StreamReader r = new StreamReader(s))
                    _default = JsonSerializer.Deserialize<ProcessingLibrary>(r.ReadToEnd());
                return _default;
            }
        }

        [JsonPropertyName("chains")]
        public List<ProcessingChain> Chains { get; set; } = new List<ProcessingChain>();

        public ProcessingChain Find(string id)
        {
            return Chains.FirstOrDefault(c => c.Id == id);
        }
    }

    public static class ProcessingEngine
    {
        /// <summary>Every chain in use: built-in plus the farm's own.</summary>
        public static List<ProcessingChain> AllChains(ManagementData data)
        {
            // The farm's own chains come first, and a built-in chain with the same Id is left out,
            // so a farm chain replaces the library one of that Id.
            List<ProcessingChain> own = data?.Chains ?? new List<ProcessingChain>();
            return own.Concat(ProcessingLibrary.Default.Chains
                .Where(c => own.All(o => o.Id != c.Id))).ToList();
        }

        public static ProcessingChain Chain(ManagementData data, string id)
        {
            return AllChains(data).FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// The chains that can make something of this crop: by crop, by what
        /// the farm has actually run before, and the farm's own chains.
        /// </summary>
        public static List<ProcessingChain> ChainsFor(ManagementData data,
            IEnumerable<string> scientificNames)
        {
            List<string> names = scientificNames
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();

            List<ProcessingChain> all = AllChains(data);
            // Catch-all chains ("*") are kept out here so they can only come in through the
            // fallback below.
            List<ProcessingChain> specific = all.Where(c =>
                !c.Crops.Contains("*") && names.Any(c.AppliesTo)).ToList();

            List<ProcessingChain> list = specific
                .Concat(all.Where(c => data != null && (data.Batches?.Any(b => b.ChainId == c.Id) ?? false)))
                .Concat(all.Where(c => c.Custom))
                .Distinct().ToList();

            // A crop nobody has described yet still gets the catch-alls.
            if (list.Count == 0 || names.Any(n => !specific.Any(c => c.AppliesTo(n))))
                list.AddRange(all.Where(c => c.Crops.Contains("*") && !list.Contains(c)));

            return list;
        }

        /// <summary>Which grade a measurement falls in, by its thresholds.</summary>
        public static string Grade(ProcessingMeasure m, double? value)
        {
            if (m?.Grades == null || m.Grades.Count == 0 || !value.HasValue) return null;
            // The first grade that fits wins, so the order in the data matters. Both bounds are
            // inclusive, and a grade with neither bound takes any value. For example, with "up to
            // 0.8" before "up to 2", 0.8 grades as the first and 1.5 as the second.
            foreach (ProcessingGrade g in m.Grades)
            {
                if (g.UpTo.HasValue && value.Value > g.UpTo.Value) continue;
                if (g.AtLeast.HasValue && value.Value < g.AtLeast.Value) continue;
                return g.Label;
            }
            return null;
        }

        /// <summary>Every measurement on the batch, graded.</summary>
        public static List<(ProcessingMeasure Measure, string Grade)> Grades(
            ProcessingChain chain, ProcessingBatch b)
        {
            // Measurements the batch lacks, or that fall in no grade, are left out. A null chain
            // gives an empty list.
            return chain?.Measures
                .Where(m => b.Measures.ContainsKey(m.Key))
                .Select(m => (m, Grade(m, b.Measures[m.Key])))
                .Where(x => x.Item2 != null).ToList()
                ?? new List<(ProcessingMeasure, string)>();
        }

        /// <summary>Main output over input.</summary>
        public static double? Yield(ProcessingChain chain, ProcessingBatch b)
        {
            ProcessingOutput main = chain?.Main;
            double q;
            // Zero or negative input gives null rather than a division by zero. For example, 500
            // kg of oil from 2500 kg of olives gives 0.2.
            if (main == null || b.InputQuantity <= 0
                || !b.Outputs.TryGetValue(main.Id, out q)) return null;
            return q / b.InputQuantity;
        }

        /// <summary>What it was worth: main output at the price, less the fee.</summary>
        public static double? Value(ProcessingChain chain, ProcessingBatch b)
        {
            ProcessingOutput main = chain?.Main;
            double q;
            if (main == null || !b.Price.HasValue
                || !b.Outputs.TryGetValue(main.Id, out q)) return null;
            // The fee is charged on the input whatever came out, so the value can be negative. For
            // example, 400 × 8 − 2000 × 0.15 = 2900. Without a main output the result is null even
            // when a fee applies.
            return q * b.Price.Value - b.InputQuantity * (b.FeePerInputUnit ?? 0);
        }

        /// <summary>
        /// Checks worth asking before a batch is saved: an output that is far
        /// off what the chain gives usually means the wrong unit went in.
        /// </summary>
        public static List<ManagementWarning> Check(ProcessingChain chain, ProcessingBatch b)
        {
            List<ManagementWarning> w = new List<ManagementWarning>();
            if (chain == null)
            {
                w.Add(new ManagementWarning
                {
                    Severity = ManagementSeverity.Risk,
                    Text = "Unknown processing chain."
                });
                return w;
            }
            // No early return here: the output checks below skip themselves when there is no
            // input.
            if (b.InputQuantity <= 0)
                w.Add(new ManagementWarning
                {
                    Severity = ManagementSeverity.Risk,
                    Text = "Give the " + chain.Input.ToLowerInvariant()
                           + " (" + chain.InputUnit + ")."
                });

            foreach (ProcessingOutput o in chain.Outputs)
            {
                double q;
                // Only Ratio[0] (low) and Ratio[2] (high) are read here. The band is widened by 20
                // % each way, so [0.12, …, 0.22] warns below 0.096 or above 0.264.
                if (o.Ratio == null || o.Ratio.Length < 3 || b.InputQuantity <= 0
                    || !b.Outputs.TryGetValue(o.Id, out q)) continue;
                double y = q / b.InputQuantity;
                if (y < o.Ratio[0] * 0.8 || y > o.Ratio[2] * 1.2)
                    w.Add(new ManagementWarning
                    {
                        Severity = ManagementSeverity.Watch,
                        Text = $"{o.Name}: {y * 100:0.#} % of the input, usual "
                               + $"{o.Ratio[0] * 100:0.#}-{o.Ratio[2] * 100:0.#} %. "
                               + "Check the ticket and the units."
                    });
            }
            return w;
        }

        /// <summary>
        /// Carries the old mill store into batches, once. The store had a mill,
        /// a date and one output; a batch holds all of it, so nothing it said is lost.
        /// </summary>
        public static void Migrate(ManagementData data)
        {
            // Migrated batches keep the old Ids, which is what lets the duplicate check below hold
            // on a rerun. Every one is filed under the "olive_oil" chain.
            if (data?.MillDeliveries == null || data.MillDeliveries.Count == 0) return;
            foreach (MillDelivery old in data.MillDeliveries)
            {
                ProcessingBatch b = new ProcessingBatch
                {
                    Id = old.Id,
                    ChainId = "olive_oil",
                    Date = old.Date,
                    Processor = old.Mill,
                    LotNos = old.LotNos.ToList(),
                    ZoneIds = old.ZoneIds.ToList(),
                    InputQuantity = old.OliveKg,
                    Price = old.PricePerKgOil,
                    FeePerInputUnit = old.MillingFeePerKg,
                    Note = old.Note
                };
                // A weight in kg is preferred; a volume is turned into kg at 0.916 kg per litre,
                // so 100 L becomes 91.6 kg.
                double? oil = old.OilKg ?? (old.OilLitres.HasValue
                    ? old.OilLitres.Value * 0.916 : (double?)null);
                // With no oil figure the batch gets no "oil" output, and Yield and Value return
                // null for it.
                if (oil.HasValue) b.Outputs["oil"] = oil.Value;
                if (old.AcidityPercent.HasValue) b.Measures["acidity"] = old.AcidityPercent.Value;
                // Reruns must not double it.
                if (!data.Batches.Any(x => x.Id == b.Id)) data.Batches.Add(b);
            }
            // Emptied only after every delivery is copied; a later call then returns at the top.
            data.MillDeliveries.Clear();
        }
    }
}
