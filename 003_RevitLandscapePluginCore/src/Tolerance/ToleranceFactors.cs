/*
 * Implements the individual tolerance factors and the default ordered list of them that
 * ToleranceEvaluator runs. A factor returns NoData when the species has no table or band for it,
 * or when the site has no class or value. Otherwise a categorical factor maps a 0..3 table code
 * straight to a ToleranceLevel. A numeric factor hands the site value to the species'
 * NumericTolerance band, together with the side to check. Rated reasons go through
 * FactorText.WithSource, which appends the site's source tag in brackets; ToleranceExplainer
 * strips that tag again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>The site value behind a factor, tagged with where it came from.</summary>
    internal static class FactorText
    {
        /// <summary>
        /// The tag is added only when the site reports a non-empty source for this factor key. For
        /// example, a pH reason with source "measured" gains " [measured]".
        /// </summary>
        public static string WithSource(string reason, SiteConditions site, string key)
        {
            var source = site.SourceOf(key);
            return string.IsNullOrEmpty(source) ? reason : reason + " [" + source + "]";
        }
    }
    /// <summary>
    /// Soil type is categorical: the tolerance table holds 0..3 per soil class
    /// ("0 = optimal, 1-3 = tolerance level"), so it maps straight to a level.
    /// </summary>
    public sealed class SoilTypeFactor : IToleranceFactor
    {
        public string Key => "soil_type";
        public string DisplayName => "Soil type";
        public string Unit => string.Empty;

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions)
        {
            if (species?.SoilType == null || species.SoilType.Count == 0)
                return ToleranceFactorResult.NoData("Soil type: no tolerance data for this species");

            // The site class and each table key are both passed through SoilClasses.Normalize, so
            // spellings that normalize alike match; a null result means the site has no usable
            // class.
            string soil = SoilClasses.Normalize(site.SoilType);
            if (soil == null)
                return ToleranceFactorResult.NoData("Soil type: no soil class at this location");

            // The first table key that matches wins. The -1 start value survives when nothing
            // matches, and any code outside 0..3 is reported as no rating instead of being cast to
            // a level.
            int code = -1;
            foreach (var kv in species.SoilType)
                if (SoilClasses.Normalize(kv.Key) == soil) { code = kv.Value; break; }

            if (code < 0 || code > 3)
                return ToleranceFactorResult.NoData("Soil type: no rating for " + SoilClasses.DisplayName(soil));

            // The cast relies on the table codes 0..3 lining up with ToleranceLevel's numeric
            // values. Non-Green results get the level label appended, for example " - Orange",
            // which the explainer later strips.
            var level = (ToleranceLevel)code;
            string reason = level == ToleranceLevel.Green
                ? "Soil type " + SoilClasses.DisplayName(soil) + " OK"
                : "Soil type " + SoilClasses.DisplayName(soil) + " - " + ToleranceLevels.Label(level);
            // Uncertainty comes from the species' soil-type metadata; missing metadata counts as
            // certain.
            return new ToleranceFactorResult(level, FactorText.WithSource(reason, site, Key),
                uncertain: species.SoilTypeMeta?.IsUncertain ?? false);
        }
    }

    /// <summary>Usable soil depth (m) vs the species' minimum root depth.</summary>
    public sealed class SoilDepthFactor : IToleranceFactor
    {
        public string Key => "soil_depth";
        public string DisplayName => "Soil depth";
        public string Unit => "m";

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions)
        {
            var band = species?.SoilDepth;
            if (band == null || !band.HasData)
                return ToleranceFactorResult.NoData("Soil depth: no tolerance data for this species");

            // With no depth entered, the site counts as unlimited and is rated Green rather than
            // NoData. This keeps the factor from marking the result incomplete, and this reason
            // carries no source tag.
            if (!site.UsableDepthM.HasValue)
                return new ToleranceFactorResult(ToleranceLevel.Green,
                    "Soil depth: no depth limit entered (unlimited)", uncertain: band.IsUncertain);

            // Only a site shallower than the minimum root depth is a problem.
            var r = band.Evaluate(site.UsableDepthM.Value, DisplayName, Unit, ToleranceSide.LowOnly, conversions);
            // The band's Uncertain and LimitUnknown flags pass through unchanged; only the reason
            // gains the source tag.
            return new ToleranceFactorResult(r.Level, FactorText.WithSource(r.Reason, site, Key), r.Uncertain, r.LimitUnknown);
        }
    }

    /// <summary>
    /// A 4-level categorical factor with a single site classification:
    /// drainage, compaction.
    /// </summary>
    public sealed class CategoricalToleranceFactor : IToleranceFactor
    {
        /// <summary>
        /// These delegates pick, per factor, the species table, its metadata and the site's class
        /// field, and set how class names are normalized and displayed. The registry supplies them
        /// for drainage and compaction.
        /// </summary>
        private readonly Func<SpeciesTolerance, Dictionary<string, int>> _table;
        private readonly Func<SpeciesTolerance, ToleranceMeta> _meta;
        private readonly Func<SiteConditions, string> _siteClass;
        private readonly Func<string, string> _normalize;
        private readonly Func<string, string> _display;

        public CategoricalToleranceFactor(string key, string displayName,
                                          Func<SpeciesTolerance, Dictionary<string, int>> table,
                                          Func<SpeciesTolerance, ToleranceMeta> meta,
                                          Func<SiteConditions, string> siteClass,
                                          Func<string, string> normalize,
                                          Func<string, string> display)
        {
            Key = key;
            DisplayName = displayName;
            _table = table;
            _meta = meta;
            _siteClass = siteClass;
            _normalize = normalize;
            _display = display;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string Unit => string.Empty;

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions)
        {
            // The table is fetched only for a non-null species; a null or empty table gives
            // NoData.
            var table = species == null ? null : _table(species);
            if (table == null || table.Count == 0)
                return ToleranceFactorResult.NoData(DisplayName + ": no tolerance data for this species");

            // The site class is normalized with the same function as the table keys below, so both
            // sides are compared in normalized form.
            string cls = _normalize(_siteClass(site));
            if (cls == null)
                return ToleranceFactorResult.NoData(DisplayName + ": no class entered for this location");

            int code = -1;
            foreach (var kv in table)
                if (_normalize(kv.Key) == cls) { code = kv.Value; break; }

            // As with soil type, a missing match (-1) or an out-of-range code is no rating rather
            // than a level.
            if (code < 0 || code > 3)
                return ToleranceFactorResult.NoData(DisplayName + ": no rating for " + _display(cls));

            var level = (ToleranceLevel)code;
            string reason = level == ToleranceLevel.Green
                ? DisplayName + " " + _display(cls) + " OK"
                : DisplayName + " " + _display(cls) + " - " + ToleranceLevels.Label(level);
            // Reason format matches SoilTypeFactor: "OK" for Green, otherwise the level label,
            // then the source tag.
            return new ToleranceFactorResult(level, FactorText.WithSource(reason, site, Key), uncertain: _meta(species)?.IsUncertain ?? false);
        }
    }

    /// <summary>
    /// A numeric factor evaluated against a site value located in one field of
    /// <see cref="SiteConditions"/>. Used for soil pH, salinity, light and temperature.
    /// </summary>
    public sealed class NumericToleranceFactor : IToleranceFactor
    {
        /// <summary>
        /// The block builder also receives the site and the conversions, so a band can be derived
        /// when the species has none. The water-salinity and light entries in the registry use
        /// this.
        /// </summary>
        private readonly Func<SpeciesTolerance, SiteConditions, ToleranceConversions, NumericTolerance> _block;
        private readonly Func<SiteConditions, double?> _siteValue;
        /// <summary>
        /// The side decides which half of the band counts: LowOnly ignores values above the range,
        /// HighOnly ignores values below it, and Both checks either way.
        /// </summary>
        private readonly ToleranceSide _side;

        public NumericToleranceFactor(string key, string displayName, string unit, ToleranceSide side,
                                      Func<SpeciesTolerance, SiteConditions, ToleranceConversions, NumericTolerance> block,
                                      Func<SiteConditions, double?> siteValue)
        {
            Key = key;
            DisplayName = displayName;
            Unit = unit;
            _side = side;
            _block = block;
            _siteValue = siteValue;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string Unit { get; }

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions)
        {
            var band = species == null ? null : _block(species, site, conversions);
            if (band == null || !band.HasData)
                return ToleranceFactorResult.NoData(DisplayName + ": no tolerance data for this species");

            // A species band with no site value is NoData, unlike soil depth, where a missing
            // value is rated Green.
            var value = _siteValue(site);
            if (!value.HasValue)
                return ToleranceFactorResult.NoData(DisplayName + ": no site value at this location");

            var r = band.Evaluate(value.Value, DisplayName, Unit, _side, conversions);
            return new ToleranceFactorResult(r.Level, FactorText.WithSource(r.Reason, site, Key), r.Uncertain, r.LimitUnknown);
        }
    }

    /// <summary>
    /// Relative humidity: the daily minimum is checked against the low side and the
    /// daily maximum against the high side; the worse of the two counts.
    /// </summary>
    public sealed class HumidityToleranceFactor : IToleranceFactor
    {
        public string Key => "humidity";
        public string DisplayName => "Humidity";
        public string Unit => "% RH";

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions)
        {
            var band = species?.Humidity;
            if (band == null || !band.HasData)
                return ToleranceFactorResult.NoData("Humidity: no tolerance data for this species");

            // NoData only when both the daily minimum and the daily maximum are missing; either
            // one alone is enough to rate the factor.
            if (!site.HumidityMinPercent.HasValue && !site.HumidityMaxPercent.HasValue)
                return ToleranceFactorResult.NoData("Humidity: no site value at this location");

            // The minimum is checked only against the low side and the maximum only against the
            // high side, each under its own display name. The higher-numbered level wins, and a
            // tie keeps the minimum's result. For example, if the maximum rates higher than the
            // minimum, the maximum's reason and flags are reported.
            ToleranceFactorResult best = null;
            if (site.HumidityMinPercent.HasValue)
                best = band.Evaluate(site.HumidityMinPercent.Value, "Humidity (min)", Unit, ToleranceSide.LowOnly, conversions);
            if (site.HumidityMaxPercent.HasValue)
            {
                var hi = band.Evaluate(site.HumidityMaxPercent.Value, "Humidity (max)", Unit, ToleranceSide.HighOnly, conversions);
                if (best == null || (int)hi.Level > (int)best.Level) best = hi;
            }
            // best cannot be null here, because the check above ensures at least one of the two
            // values was present.
            return new ToleranceFactorResult(best.Level, FactorText.WithSource(best.Reason, site, Key), best.Uncertain, best.LimitUnknown);
        }
    }

    /// <summary>The default set of tolerance factors.</summary>
    public static class ToleranceFactorRegistry
    {
        /// <summary>The ordered set of factors the evaluator runs over.</summary>
        public static IReadOnlyList<IToleranceFactor> CreateDefault()
        {
            // This array order is the evaluation order and the PerFactor insertion order. Water
            // salinity falls back to a band derived from the species' soil-salinity band, and
            // light to a band looked up from its light label. Both replace a null conversions
            // object with the default tables, which covers factors called outside the evaluator.
            return new IToleranceFactor[]
            {
                new SoilTypeFactor(),
                new SoilDepthFactor(),
                new CategoricalToleranceFactor("drainage", "Drainage",
                    t => t.Drainage, t => t.DrainageMeta,
                    s => s.Drainage, RevitLandscapePlugin.Core.Roots.SoilDrainage.Normalize,
                    RevitLandscapePlugin.Core.Roots.SoilDrainage.DisplayName),
                new CategoricalToleranceFactor("compaction", "Compaction",
                    t => t.Compaction, t => t.CompactionMeta,
                    s => s.Compaction, RevitLandscapePlugin.Core.Roots.SoilCompaction.Normalize,
                    RevitLandscapePlugin.Core.Roots.SoilCompaction.DisplayName),
                new NumericToleranceFactor("soil_ph", "Soil pH", "pH", ToleranceSide.Both,
                    (t, s, c) => t.SoilPh, s => s.SoilPh),
                new NumericToleranceFactor("soil_salinity", "Soil salinity", "dS/m", ToleranceSide.Both,
                    (t, s, c) => t.SoilSalinity, s => s.SoilSalinityEce),
                new NumericToleranceFactor("water_salinity", "Water salinity", "dS/m", ToleranceSide.Both,
                    (t, s, c) => t.WaterSalinity ?? (c ?? ToleranceConversions.LoadDefault()).DeriveWaterSalinity(t.SoilSalinity),
                    s => s.WaterSalinityEcw),
                new NumericToleranceFactor("light", "Light", "% of full sun", ToleranceSide.Both,
                    (t, s, c) => t.Light ?? (string.IsNullOrEmpty(t.LightLabel) ? null
                        : (c ?? ToleranceConversions.LoadDefault()).FromLightLabel(t.LightLabel)),
                    s => s.LightPercent),
                new NumericToleranceFactor("temp_min", "Minimum temperature", "degC", ToleranceSide.LowOnly,
                    (t, s, c) => t.TempMin, s => s.TempMinC),
                new NumericToleranceFactor("temp_max", "Maximum temperature", "degC", ToleranceSide.HighOnly,
                    (t, s, c) => t.TempMax, s => s.TempMaxC),
                new ThermalShockFactor(),
                new ChillingFactor(),
                new HumidityToleranceFactor()
            };
        }
    }
}
