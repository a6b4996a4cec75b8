using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Livestock
{
    // A real condition with its reported driver weights. The headline rate is on
    // in-scope stock, by life stage where the source gives it.
    public sealed class DiseaseItem
    {
        [JsonPropertyName("id")]            public string Id { get; set; }
        [JsonPropertyName("name")]          public string Name { get; set; }
        // Monthly cases / deaths on in-scope stock after prevention, per 1,000 head.
        [JsonPropertyName("risk")]          public double Risk { get; set; }
        [JsonPropertyName("deaths")]        public double Deaths { get; set; }
        [JsonPropertyName("young_deaths")]  public double YoungDeaths { get; set; }
        [JsonPropertyName("prevention")]    public string Prevention { get; set; }
        // Efficacy of prevention at full coverage (cuts risk by coverage x efficacy),
        // the standing cost of that prevention per monthly case, and the cost drivers.
        [JsonPropertyName("efficacy")]      public double Efficacy { get; set; }
        [JsonPropertyName("prevention_cost")] public double PreventionCost { get; set; }
        [JsonPropertyName("treatment")]     public double Treatment { get; set; }
        // Share of the surviving cases lost to in-herd performance: a lactating animal's
        // milk lost for days, a stock animal's growth lost for good, an eggs-producing bird's
        // laying lost while she is out of action.
        [JsonPropertyName("milk_loss")]     public double MilkLoss { get; set; }
        [JsonPropertyName("growth_loss")]   public double GrowthLoss { get; set; }
        [JsonPropertyName("egg_loss")]      public double EggLoss { get; set; }
        [JsonPropertyName("notifiable")]    public bool Notifiable { get; set; }
        [JsonPropertyName("adults_only")]   public bool AdultsOnly { get; set; }
        [JsonPropertyName("young_only")]    public bool YoungOnly { get; set; }
        [JsonPropertyName("confidence")]    public string Confidence { get; set; }
        /// <summary>
        /// An absent "drivers" key leaves this empty. An explicit JSON null sets it to null.
        /// </summary>
        [JsonPropertyName("drivers")]       public Dictionary<string, double> Drivers { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>
    /// Species id to that species' conditions, read from the embedded JSON.
    /// </summary>
    public sealed class DiseaseLibrary
    {
        private static DiseaseLibrary _default;
        public static DiseaseLibrary Default
        {
            get
            {
                // Loaded once on first use and reused after that.
                if (_default != null) return _default;
                // The resource name must match exactly. A missing resource returns a null stream,
                // and the StreamReader constructor throws on null.
                using (Stream s = typeof(DiseaseLibrary).Assembly.GetManifestResourceStream("disease-library.json"))
                using (var r = new StreamReader(s))
                    _default = System.Text.Json.JsonSerializer.Deserialize<DiseaseLibrary>(r.ReadToEnd());
                return _default;
            }
        }

        [JsonPropertyName("species")]
        public Dictionary<string, List<DiseaseItem>> Species { get; set; } = new Dictionary<string, List<DiseaseItem>>();

        public List<DiseaseItem> For(string speciesId)
            => speciesId != null && Species.TryGetValue(speciesId, out var list) ? list : new List<DiseaseItem>();
    }
}
