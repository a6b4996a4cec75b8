using System;
using System.Linq;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    public sealed class SpeciesToleranceRecord
    {
        public string ScientificName { get; set; }
        public string SourceKey      { get; set; }
        public SpeciesTolerance Tolerance { get; set; }
    }

    public static class ScientificNames
    {
        public static string Normalize(string name)
        {
            // A blank name gives an empty key, which the merger never indexes, so such a name
            // never matches.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // The hybrid sign and a standalone "x" are dropped. For example, "Platanus ×
            // hispanica" becomes "platanus hispanica".
            var tokens = name.Replace('×', ' ')
                             .Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var kept = new System.Collections.Generic.List<string>();
            foreach (var raw in tokens)
            {
                string t = raw.Trim().Trim('(', ')', '\'', '"').ToLowerInvariant();
                if (t.Length == 0 || t == "x") continue;
                // An authority may follow the epithet ("L.", "Hook.f.", "DC."). Keeping only the first
                // two tokens lets one record serve every record of that binomial, whose authors differ.
                if (!t.All(char.IsLetter) && !t.Contains("-")) break;
                // A hyphenated epithet is kept whole, since its hyphen does not stop the scan.
                kept.Add(t);
                if (kept.Count == 2) break;
            }
            return string.Join(" ", kept);
        }
    }
}
