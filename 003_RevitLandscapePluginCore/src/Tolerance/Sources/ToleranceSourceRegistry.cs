/*
 * Holds the catalogue of tolerance data sources, keyed case-insensitively, which
 * ToleranceImportMerger uses to refuse unknown or unbundleable sources and to rank competing
 * values. LoadDefault reads the embedded JSON once and caches it, while FromJson builds a registry
 * from any JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    /// <summary>
    /// One external data source the tolerance tables can be built from.
    /// </summary>
    public sealed class ToleranceSource
    {
        [JsonPropertyName("key")] public string Key { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("licence")] public string Licence { get; set; }
        [JsonPropertyName("bundleAllowed")] public bool BundleAllowed { get; set; }
        /// <summary>
        /// Lower wins: the merger replaces a value only when the new source's priority is strictly
        /// smaller, so 1 beats 2 and a tie keeps the existing value unless both are manual.
        /// </summary>
        [JsonPropertyName("priority")] public int Priority { get; set; }
        [JsonPropertyName("verify")] public bool Verify { get; set; }
        [JsonPropertyName("notes")] public string Notes { get; set; }
        [JsonPropertyName("factors")] public List<string> Factors { get; set; } = new List<string>();
    }

    public sealed class ToleranceSourceRegistry
    {
        private sealed class FileShape
        {
            [JsonPropertyName("sources")] public List<ToleranceSource> Sources { get; set; }
        }

        private static ToleranceSourceRegistry _default;
        private readonly Dictionary<string, ToleranceSource> _byKey;

        public ToleranceSourceRegistry(IEnumerable<ToleranceSource> sources)
        {
            _byKey = new Dictionary<string, ToleranceSource>(StringComparer.OrdinalIgnoreCase);
            // A later source whose key matches an earlier one, ignoring case, replaces it.
            foreach (var source in sources) _byKey[source.Key] = source;
        }

        public IEnumerable<ToleranceSource> All => _byKey.Values;

        /// <summary>The registry embedded in the Core assembly, read once.</summary>
        public static ToleranceSourceRegistry LoadDefault()
        {
            // The first successful load is cached in _default and returned from then on; a failed
            // load caches nothing.
            if (_default != null) return _default;
            const string resource = "tolerance-sources.json";
            using var stream = typeof(ToleranceSourceRegistry).Assembly.GetManifestResourceStream(resource);
            if (stream == null) throw new InvalidOperationException($"Embedded {resource} is missing from the Core assembly.");
            using var reader = new StreamReader(stream);
            _default = FromJson(reader.ReadToEnd());
            return _default;
        }

        public static ToleranceSourceRegistry FromJson(string json)
        {
            // A JSON null or a missing sources array gives an empty registry.
            var shape = JsonSerializer.Deserialize<FileShape>(json);
            return new ToleranceSourceRegistry(shape?.Sources ?? new List<ToleranceSource>());
        }

        public ToleranceSource Get(string key)
            => string.IsNullOrEmpty(key) || !_byKey.TryGetValue(key, out var source) ? null : source;

        /// <summary>
        /// An unknown key gets the lowest priority, so an unknown source always loses. Kept as one
        /// helper so that rule cannot drift between its callers.
        /// </summary>
        public int PriorityOf(string key) => Get(key)?.Priority ?? int.MaxValue;

        /// <summary>
        /// Compares against the literal key "manual", whether or not such a source is registered; a
        /// null key is not manual.
        /// </summary>
        public bool IsManual(string key) => string.Equals(key, "manual", StringComparison.OrdinalIgnoreCase);
    }
}
