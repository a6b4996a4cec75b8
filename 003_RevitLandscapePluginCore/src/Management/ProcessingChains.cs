using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// What one harvested kilogram usually becomes, and which measurements matter.
    /// </summary>
    public sealed class ProcessingChain
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        /// <summary>What this conversion comes from and what it yields per kilogram; shown beside its name.</summary>
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("custom")] public bool Custom { get; set; }
        /// <summary>Accepted bases as they are reported by plans: the generic product or its species.</summary>
        [JsonPropertyName("crops")] public List<string> Crops { get; set; } = new List<string>();
        /// <summary>True when the chain is for this plant, whether the plant is the product itself or its species.</summary>
        public bool AppliesTo(string scientificName)
        {
            // A "*" entry applies the chain to every plant, even one with no name.
            if (Crops.Contains("*")) return true;
            if (string.IsNullOrWhiteSpace(scientificName)) return false;
            string name = scientificName.Trim();
            // Matching is exact or on the leading word, so "Olea" matches "Olea europaea" but not
            // "Oleaceae".
            return Crops.Any(c => name.Equals(c, StringComparison.OrdinalIgnoreCase)
                               || name.StartsWith(c + " ", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>The step that has to exist in a harvest; it stands first in every chain.</summary>
        [JsonPropertyName("input")] public string Input { get; set; } = "Harvest";
        /// <summary>How the input step is measured.</summary>
        [JsonPropertyName("input_unit")] public string InputUnit { get; set; } = "kg";
        /// <summary>The step that turns the harvest into <see cref="Outputs"/>.</summary>
        [JsonPropertyName("processor")] public string Processor { get; set; } = "Processor";
        /// <summary>
        /// Outputs may be empty. Main is then null.
        /// </summary>
        [JsonPropertyName("outputs")] public List<ProcessingOutput> Outputs { get; set; } = new List<ProcessingOutput>();
        /// <summary>The headline output — the one marked main, else the first.</summary>
        [JsonIgnore]
        public ProcessingOutput Main => Outputs.FirstOrDefault(o => o.Main) ?? Outputs.FirstOrDefault();
        /// <summary>What the processor did to it — graded ripeness, colour, brix.</summary>
        [JsonPropertyName("measures")] public List<ProcessingMeasure> Measures { get; set; } = new List<ProcessingMeasure>();
    }

    public sealed class ProcessingOutput
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("unit")] public string Unit { get; set; } = "kg";
        /// <summary>One value per unit of the input.</summary>
        [JsonPropertyName("ratio")] public double[] Ratio { get; set; }
        [JsonPropertyName("main")] public bool Main { get; set; }
        /// <summary>When set, the volumetric factor between litres and kilograms.</summary>
        [JsonPropertyName("litre_kg")] public double? LitreKg { get; set; }
    }

    /// <summary>
    /// A question the processor answers about the harvest handed over, e.g. what graded each
    /// piece.
    /// </summary>
    public sealed class ProcessingMeasure
    {
        [JsonPropertyName("key")] public string Key { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("unit")] public string Unit { get; set; }
        [JsonPropertyName("grades")] public List<ProcessingGrade> Grades { get; set; } = new List<ProcessingGrade>();
    }
}
