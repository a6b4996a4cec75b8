/*
 * Holds per-species wind and pollination data as JSON objects and parses free month text into
 * month numbers 1 to 12. WindData and PollinationData map each property to a snake_case JSON name
 * and drop null properties when written, so a partly filled record serializes to only its known
 * fields. Their computed flags are excluded from JSON, and IsEmpty reports when no field carries a
 * value. MonthText.Parse tries a purely numeric reading first, then falls back to month-name
 * matching, which yields either a range or a set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Models
{
    public sealed class WindData
    {
        [JsonPropertyName("tolerance_class"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ToleranceClass { get; set; }
        [JsonPropertyName("rooting_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RootingType { get; set; }
        [JsonPropertyName("porosity_leaf_on_pct"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? PorosityLeafOnPercent { get; set; }
        [JsonPropertyName("porosity_leaf_off_pct"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? PorosityLeafOffPercent { get; set; }
        [JsonPropertyName("leaf_off_months"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? LeafOffMonths { get; set; }
        [JsonPropertyName("green_wood_density"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? GreenWoodDensity { get; set; }
        [JsonPropertyName("green_wood_mor_mpa"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? GreenWoodMorMpa { get; set; }
        [JsonPropertyName("drag_coefficient_10ms"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? DragCoefficient { get; set; }
        [JsonPropertyName("vogel_exponent"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? VogelExponent { get; set; }
        [JsonPropertyName("overturning_coefficient_creg"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? OverturningCoefficient { get; set; }

        [JsonPropertyName("sources"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, FieldSource>? Sources { get; set; }

        /// <summary>
        /// True when any of the four mechanical fields is set; GreenWoodDensity alone does not
        /// count.
        /// </summary>
        [JsonIgnore]
        public bool HasMechanics => GreenWoodMorMpa is not null || DragCoefficient is not null
            || VogelExponent is not null || OverturningCoefficient is not null;

        /// <summary>
        /// A blank RootingType and an empty list or Sources count the same as null, so only a real
        /// value makes the record non-empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            ToleranceClass is null && string.IsNullOrWhiteSpace(RootingType)
            && PorosityLeafOnPercent is null && PorosityLeafOffPercent is null
            && (LeafOffMonths is null || LeafOffMonths.Count == 0)
            && GreenWoodDensity is null && !HasMechanics
            && (Sources is null || Sources.Count == 0);
    }

    public sealed class PollinationData
    {
        [JsonPropertyName("sex_system"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SexSystem { get; set; }
        [JsonPropertyName("plant_sex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PlantSex { get; set; }
        [JsonPropertyName("vector"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Vector { get; set; }
        [JsonPropertyName("shedding_months"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? SheddingMonths { get; set; }
        [JsonPropertyName("receptive_months"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? ReceptiveMonths { get; set; }
        [JsonPropertyName("compatible_pollinizers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? CompatiblePollinizers { get; set; }
        [JsonPropertyName("max_effective_distance_m"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? MaxEffectiveDistanceM { get; set; }
        [JsonPropertyName("ratio_females_per_male_min"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? RatioMin { get; set; }
        [JsonPropertyName("ratio_females_per_male_max"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? RatioMax { get; set; }
        [JsonPropertyName("kernel_a"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? KernelA { get; set; }
        [JsonPropertyName("kernel_b"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? KernelB { get; set; }
        [JsonPropertyName("pollen_diameter_um"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? PollenDiameterUm { get; set; }
        [JsonPropertyName("release_height_fraction"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? ReleaseHeightFraction { get; set; }
        [JsonPropertyName("relative_pollen_output"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? RelativePollenOutput { get; set; }

        [JsonPropertyName("sources"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, FieldSource>? Sources { get; set; }

        /// <summary>
        /// Every field must be null, blank or empty; a single value or a single source entry makes
        /// the record non-empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(SexSystem) && string.IsNullOrWhiteSpace(PlantSex)
            && string.IsNullOrWhiteSpace(Vector)
            && (SheddingMonths is null || SheddingMonths.Count == 0)
            && (ReceptiveMonths is null || ReceptiveMonths.Count == 0)
            && (CompatiblePollinizers is null || CompatiblePollinizers.Count == 0)
            && MaxEffectiveDistanceM is null && RatioMin is null && RatioMax is null
            && KernelA is null && KernelB is null && PollenDiameterUm is null
            && ReleaseHeightFraction is null && RelativePollenOutput is null
            && (Sources is null || Sources.Count == 0);
    }

    // Parses "Mar-May", "5,6,7" or "May, Jul" into 1..12 month numbers.
    // Only numbers and month names are recognised; other words give no months.
    public static class MonthText
    {
        /// <summary>
        /// Three-letter prefixes, so full names such as "March" or "September" match too. The index
        /// plus one is the month number.
        /// </summary>
        static readonly string[] Names =
            { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

        public static List<int> Parse(string? text)
        {
            var result = new List<int>();
            // Null or blank text gives an empty list, never null.
            if (string.IsNullOrWhiteSpace(text)) return result;

            // numeric months "5,6,7;8" -> distinct, ordered
            var numeric = text.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => int.TryParse(t.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) ? m : 0)
                .Where(m => m >= 1 && m <= 12).ToList();
            // The numeric result is used only when the whole trimmed text is digits and
            // separators. For example, "5,6,13" gives 5 and 6 because 13 is dropped. Text such as
            // "May 5" goes on to the name search and gives 5.
            if (numeric.Count > 0 && text.Trim().All(ch => char.IsDigit(ch) || ch == ',' || ch == ' ' || ch == ';'))
                return numeric.Distinct().OrderBy(m => m).ToList();

            var lower = text.ToLowerInvariant();
            var hits = new List<(int pos, int month)>();
            for (int i = 0; i < 12; i++)
            {
                int from = 0;
                while ((from = lower.IndexOf(Names[i], from, System.StringComparison.Ordinal)) >= 0)
                {
                    // A hit counts only where no letter comes right before it, so "may" inside
                    // "dismay" is skipped.
                    if (from == 0 || !char.IsLetter(lower[from - 1]))
                        hits.Add((from, i + 1));
                    // Moves past this match so the next search finds a later occurrence.
                    from += 3;
                }
            }
            if (hits.Count == 0) return result;
            // Sorting by position makes the first and last hits the written start and end of a
            // range.
            hits.Sort((a, b) => a.pos.CompareTo(b.pos));

            int start = hits[0].month, end = hits[hits.Count - 1].month;
            // A range needs two hits and a hyphen, en dash or " to " anywhere in the text. Only
            // the first and last hits are used, so "Jan, Mar-May" gives 1 to 5.
            if (hits.Count >= 2 && (lower.Contains("-") || lower.Contains("\u2013") || lower.Contains(" to ")))
            {
                // explicit range start-end; wraps around the year if end < start (e.g. November-January)
                int m = start;
                // Walks forward from the start month, so "Oct-Feb" gives 10, 11, 12, 1, 2 in that
                // order, not sorted. The guard stops after 12 months, and an equal start and end
                // give just that one month.
                for (int guard = 0; guard < 12; guard++)
                {
                    result.Add(m);
                    if (m == end) break;
                    m = (m % 12) + 1;
                }
                return result;
            }
            // Without a range, each named month counts once, sorted: "Jul, May, jul" gives 5 and
            // 7.
            return hits.Select(h => h.month).Distinct().OrderBy(m => m).ToList();
        }
    }
}
