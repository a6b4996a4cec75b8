/*
 * MeasureField describes one value a gardener can type: its key, its label, its unit and an upper
 * bound. FarmMeasurement is one dated record that stores such numbers by string key in Values,
 * along with optional text, a zone or plant, and an author.
 */
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One measurement a gardener types in the field.
    /// </summary>
    public sealed class MeasureField
    {
        /// <summary>
        /// Unit defaults to empty and Max to double.MaxValue, which leaves the value with no
        /// ceiling.
        /// </summary>
        public MeasureField(string key, string label, string unit = "", double max = double.MaxValue)
        {
            Key = key;
            Label = label;
            Unit = unit;
            Max = max;
        }

        public string Key { get; }
        public string Label { get; }
        public string Unit { get; }
        public double Max { get; }
    }

    public sealed class FarmMeasurement
    {
        /// <summary>
        /// Each new record gets a fresh id unless deserialization overwrites it.
        /// </summary>
        public string Id { get; set; } = Worker.NewId();
        public string Date { get; set; }
        public string Kind { get; set; }

        public string ZoneId { get; set; }
        public int? PlantId { get; set; }
        public Dictionary<string, double> Values { get; set; } = new Dictionary<string, double>();
        public string Text { get; set; }
        public string Note { get; set; }
        public string Author { get; set; }
        public bool ByOwner { get; set; }

        public bool OnCloud { get; set; }

        /// <summary>
        /// Returns null, rather than zero, when Values is null or the key is absent, so "not
        /// measured" stays distinct from a measured 0.
        /// </summary>
        public double? Value(string key) =>
            Values != null && Values.TryGetValue(key, out double v) ? v : (double?)null;
    }
}
