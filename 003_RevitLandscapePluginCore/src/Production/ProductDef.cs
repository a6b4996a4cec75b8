using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>One product of a species' harvest (fruit, oil, seed) and its share of the fruit weight.</summary>
    public sealed class ProductDef
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>kg, t or l.</summary>
        [JsonPropertyName("unit")]
        public string Unit { get; set; } = "kg";

        /// <summary>Share of the fruit weight, in percent; missing means the whole fruit.</summary>
        [JsonPropertyName("ratio_pct")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue RatioPct { get; set; }

        /// <summary>Density for a product sold by the litre.</summary>
        [JsonPropertyName("kg_per_l")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? KgPerL { get; set; }

        /// <summary>Sold on its own and reported apart from the harvest.</summary>
        [JsonPropertyName("by_product")]
        public bool ByProduct { get; set; }

        /// <summary>Products of one group are alternatives for the same fruit (e.g. table olives or oil).</summary>
        [JsonPropertyName("sale_group")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SaleGroup { get; set; }

        /// <summary>False for a flagged subset of another product, which must not be summed with it.</summary>
        [JsonPropertyName("additive")]
        public bool Additive { get; set; } = true;
    }

    /// <summary>A reference price of a product, with where and when it applied.</summary>
    public sealed record PriceDefault
    {
        [JsonPropertyName("product")]
        public string Product { get; set; }

        [JsonPropertyName("value")]
        public double Value { get; set; }

        [JsonPropertyName("currency")]
        public string Currency { get; set; }

        [JsonPropertyName("unit")]
        public string Unit { get; set; }

        /// <summary>Market and stage the price refers to, e.g. "farm gate, Spain".</summary>
        [JsonPropertyName("scope")]
        public string Scope { get; set; }

        [JsonPropertyName("date")]
        public string Date { get; set; }
    }

    /// <summary>One point of a water-yield curve: water supply as a share of the crop's demand, and the relative yield.</summary>
    public sealed class WaterYieldPoint
    {
        [JsonPropertyName("supply")]
        public double Supply { get; set; }

        [JsonPropertyName("yield")]
        public double Yield { get; set; }
    }

    /// <summary>A cited source of production values.</summary>
    public sealed class SourceRef
    {
        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Url { get; set; }
    }
}
