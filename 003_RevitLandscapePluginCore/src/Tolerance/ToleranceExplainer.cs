using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Turns an evaluation into words. The factor reasons are machine strings
    /// ("pH 5.2 below range 6.0-7.2 [measured]"); this is the single place that parses
    /// the number and unit out of them, so every view agrees on how a site value is shown.
    /// </summary>
    public static class ToleranceExplainer
    {
        /// <summary>
        /// "pH 5.2 below range 6.0-7.2" -> "5.2", and
        /// "Min Temp - 8.4 C beyond survival limit -2" -> "-8.4 C".
        /// </summary>
        static readonly Regex Value = new Regex(
            @"^(?<name>.+?)\s(?<v>-?\d+(?:\.\d+)?)(?<u>\s?[^\s\d][^\s]*)?\s(?<rest>.*)$",
            RegexOptions.Compiled);

        /// <summary>
        /// These patterns are unanchored and take the number after the first occurrence of the
        /// keyword. "survival limit" also contains "limit", so Limit matches either wording.
        /// </summary>
        static readonly Regex Tolerated = new Regex(@"tolerated (?<v>-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
        static readonly Regex Optimal = new Regex(@"optimal (?<v>-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
        static readonly Regex Limit = new Regex(@"(?:limit|survival limit) (?<v>-?\d+(?:\.\d+)?)", RegexOptions.Compiled);

        /// <summary>
        /// These are the only values GroupOf returns, in inspector order.
        /// </summary>
        public static readonly string[] Groups = { "Soil", "Water", "Light", "Temp." };

        /// <summary>Which group a factor belongs to in the inspector.</summary>
        public static string GroupOf(string key)
        {
            // Every key not listed here, including any new factor key, lands in "Temp.".
            switch (key)
            {
                case "soil_type":
                case "soil_depth":
                case "compaction":
                case "drainage":
                case "soil_ph":
                case "soil_salinity":
                    return "Soil";
                case "water_salinity":
                    return "Water";
                case "light":
                    return "Light";
                default:
                    return "Temp.";
            }
        }

        /// <summary>
        /// What is missing when a factor could not be rated.
        /// </summary>
        public static string NeedOf(string key)
        {
            switch (key)
            {
                case "soil_type":
                case "drainage":
                case "compaction":
                    return "No soil test";
                case "soil_depth":
                case "soil_ph":
                case "soil_salinity":
                    return "No soil test";
                case "water_salinity":
                    return "No water test";
                case "light":
                    return "No light data";
                case "temp_min":
                case "temp_max":
                case "humidity":
                case "chilling":
                case "thermal_shock":
                    return "No temperatures";
                default:
                    return "No data";
            }
        }

        /// <summary>The site value inside a factor reason ("5.2", "-8.4 C", "78% RH").</summary>
        public static string SiteValue(string reason)
        {
            // Strip runs first so the source tag and the OK or level suffix are not parsed. The
            // result is null when no number is found.
            var m = Value.Match(Strip(reason));
            if (!m.Success) return null;
            var unit = m.Groups["u"].Value.Trim();
            // A lone dash captured as the unit is not shown.
            return m.Groups["v"].Value + (unit.Length > 0 && unit != "-" ? " " + unit : string.Empty);
        }

        /// <summary>
        /// The text for an inspector factor row: for a rated factor the site value and
        /// its unit ("5.2", "-12 C"); "Optimal" for a green one and "No data" for one
        /// that could not be rated. The source tag is not part of this string.
        /// </summary>
        public static string CellText(ToleranceLevel level, string reason)
        {
            // Green and NoData return fixed words before any parsing. A reason with no number
            // falls back to the level word.
            if (level == ToleranceLevel.Green) return "Optimal";
            if (level == ToleranceLevel.NoData) return "No data";
            return SiteValue(reason) ?? Word(level);
        }

        /// <summary>
        /// The same value against the limit it was compared with: "5.2 < 6.0 min",
        /// "-12 C > -20 C", "40% < 60%". Null for a factor with no data.
        /// </summary>
        public static string Comparison(ToleranceLevel level, string reason)
        {
            if (level == ToleranceLevel.Green) return "Optimal";
            if (level == ToleranceLevel.NoData) return null;

            var body = Strip(reason);
            var v = Value.Match(body);
            if (!v.Success) return Word(level);

            // The bound shown depends on the level: Red uses the survival limit, Orange the
            // tolerated bound, and Yellow the optimal bound.
            var limit = level == ToleranceLevel.Red
                ? Limit.Match(body)
                : level == ToleranceLevel.Orange ? Tolerated.Match(body) : Optimal.Match(body);
            // When the reason has no bound of the expected kind, only the bare site value is
            // shown.
            if (!limit.Success) return SiteValue(reason) ?? Word(level);

            // Only the word " below " gives "<". Any other reason is shown as ">".
            bool below = body.Contains(" below ");
            var unit = v.Groups["u"].Value.Trim();
            return v.Groups["v"].Value + " " + (below ? "<" : ">") + " "
                + limit.Groups["v"].Value + (unit.Length > 0 ? " " + unit : string.Empty);
        }

        public static string Word(ToleranceLevel level)
        {
            switch (level)
            {
                case ToleranceLevel.Green: return "Optimal";
                case ToleranceLevel.Yellow: return "Tolerated";
                case ToleranceLevel.Orange: return "Stressed";
                case ToleranceLevel.Red: return "Beyond survival";
                default: return "No data";
            }
        }

        /// <summary>
        /// One sentence on the worst factor, naming the site value and how it compares,
        /// followed by how many other factors also matter.
        /// </summary>
        public static string Explain(ToleranceResult result, IEnumerable<IToleranceFactor> factors, string species)
        {
            // ToDictionary throws on duplicate keys, so factor keys must be unique.
            var names = factors.ToDictionary(f => f.Key, f => f.DisplayName);
            var rated = result.PerFactor.Where(kv => kv.Value != ToleranceLevel.Green && kv.Value != ToleranceLevel.NoData)
                .OrderByDescending(kv => (int)kv.Value).ToList();

            // This test must come before the empty-rated test, or an all-NoData result would read
            // as "every factor is fine". An empty PerFactor also lands here.
            if (result.PerFactor.Count(kv => kv.Value != ToleranceLevel.NoData) == 0)
                return "No factor can be rated yet for " + species
                    + ": enter the soil and water tests and download the climate data.";
            if (rated.Count == 0)
                return "Every factor that could be rated is within what " + species + " likes.";

            // The sentence is built around the worst factor only; the others are listed after it.
            string key = rated[0].Key;
            var level = rated[0].Value;
            string reason = result.Reasons.TryGetValue(key, out var r) ? Strip(r) : string.Empty;
            string name = names.TryGetValue(key, out var n) ? n : key;
            var v = Value.Match(reason);

            string lead;
            if (v.Success)
            {
                string unit = v.Groups["u"].Value.Trim();
                string value = v.Groups["v"].Value + (unit.Length > 0 ? " " + unit : string.Empty);
                bool below = reason.Contains(" below ");
                var optimal = Optimal.Match(reason);
                var tolerated = Tolerated.Match(reason);
                var limit = Limit.Match(reason);
                // Water salinity is worded as a property of the irrigation water, not of the
                // place.
                string subject = key == "water_salinity" ? "Its irrigation water is " + value : name + " here is " + value;

                if (level == ToleranceLevel.Red)
                    lead = subject + ": " + (below ? "below" : "beyond") + " what " + species + " survives"
                        + (limit.Success ? " (" + limit.Groups["v"].Value + (unit.Length > 0 ? " " + unit : string.Empty) + ")." : ".");
                else if (level == ToleranceLevel.Orange)
                    lead = subject + ": " + species + " grows normally " + (below ? "down to" : "up to")
                        + " " + (tolerated.Success ? tolerated.Groups["v"].Value + (unit.Length > 0 ? " " + unit : string.Empty) : "less")
                        + (limit.Success ? " and survives " + (below ? "down to" : "up to") + " " + limit.Groups["v"].Value + "." : ".");
                else
                    lead = subject + ": just outside " + species + "'s optimal range"
                        + (optimal.Success ? " (" + optimal.Groups["v"].Value + (unit.Length > 0 ? " " + unit : string.Empty) + ")" : string.Empty)
                        + ", still tolerated.";
            }
            else
            {
                // With no number to pick out, the stripped reason is quoted as it is.
                lead = name + ": " + reason + ".";
            }

            // Display names are lowercased so they can sit inside a sentence. A key with no
            // display name is used as it is.
            var others = rated.Skip(1).Select(p => names.TryGetValue(p.Key, out var on) ? on.ToLowerInvariant() : p.Key).ToList();
            // A single other factor starts the sentence, so its first letter is capitalised; this
            // needs a non-empty name. Two or more give the full count but name at most three, e.g.
            // 5 others -> "5 other factors also matter: a, b, c."
            string also = others.Count == 0 ? " Everything else that could be rated is fine."
                : others.Count == 1 ? " " + char.ToUpperInvariant(others[0][0]) + others[0].Substring(1) + " also matters."
                : string.Format(" {0} other factors also matter: {1}.", others.Count, string.Join(", ", others.Take(3)));

            return lead + also;
        }

        /// <summary>
        /// The bare reason without the source tag and without the "OK" or level label
        /// the evaluators append: "Soil type loam OK" -> "Soil type loam",
        /// "Soil type hydric - Red [measured]" -> "Soil type hydric",
        /// "Min Temp - 8.4 C OK [TMeanF]" -> "Min Temp -8.4 C".
        /// </summary>
        static string Strip(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return string.Empty;
            // The tag is cut at the first " [" past position 0, matching the " [source]" that
            // FactorText appends. The level labels must stay in step with ToleranceLevels.Label.
            int i = reason.IndexOf(" [", System.StringComparison.Ordinal);
            string body = i > 0 ? reason.Substring(0, i) : reason;
            // Each suffix is removed at most once, in this order, so "X - Red OK" would lose both.
            foreach (var suffix in new[] { " - Red", " - Orange", " - Yellow", " OK" })
            {
                if (body.EndsWith(suffix, System.StringComparison.Ordinal))
                    body = body.Substring(0, body.Length - suffix.Length);
            }
            // A minus written apart from its digits ("- 8.4") is joined to them ("-8.4").
            body = Regex.Replace(body, @"(?<=\s)-\s+(?=\d)", "-");
            return body.Trim();
        }
    }
}
