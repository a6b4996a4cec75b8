using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>Names for the codes the animal library stores.</summary>
    public static class LivestockCatalog
    {
        static readonly Dictionary<string, string> Origins = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["TN"] = "Tunisia", ["DZ"] = "Algeria", ["MA"] = "Morocco", ["LY"] = "Libya", ["EG"] = "Egypt",
            ["ES"] = "Spain", ["FR"] = "France", ["IT"] = "Italy", ["CH"] = "Switzerland", ["NL"] = "Netherlands",
            ["DE"] = "Germany", ["GB"] = "United Kingdom", ["US"] = "United States", ["ZA"] = "South Africa",
            ["SY"] = "Syria", ["TR"] = "Turkey", ["IN"] = "India",
        };

        /// <summary>The country an origin code names; <paramref name="fallback"/> for a code not listed.</summary>
        public static string GetOrigin(string code, string fallback) =>
            code != null && Origins.TryGetValue(code, out var name) ? name : fallback;
    }
}
