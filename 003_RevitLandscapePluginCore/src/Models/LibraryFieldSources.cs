using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Models
{
    /// <summary>
    /// Where a plant value came from, in one shape for both stores: a library
    /// row carries its own FieldSource list, and older files keep a
    /// "path -> note" map. Either way the editor gets a source name and a
    /// confidence that is always the same three words.
    /// </summary>
    public sealed class ValueSourceInfo
    {
        /// <summary>The short line: a citation key, a note, or a host name.</summary>
        public string Source { get; set; }
        public SourceConfidence Confidence { get; set; }
        /// <summary>A real address, when there is one.</summary>
        public string Url { get; set; }
        /// <summary>The full note, for the detail view and the tooltip.</summary>
        public string Note { get; set; }
    }

    public static class ValueSources
    {
        /// <summary>What does this value rest on? Row record first, then the map.</summary>
        public static ValueSourceInfo For(PlantSpeciesData species, string path)
        {
            if (species == null || string.IsNullOrEmpty(path)) return new ValueSourceInfo();

            // The row's own record wins over the data-quality map. A null record falls through to
            // the map.
            if (species.ValueSources != null && species.ValueSources.TryGetValue(path, out var record)
                && record != null)
            {
                // The display name is the note, then the source type, then the URL host.
                var name = record.Note ?? record.SourceType ?? Host(record.Url);
                return new ValueSourceInfo
                {
                    Source = name,
                    Confidence = Parse(record.Confidence),
                    Url = record.Url,
                    Note = record.Note ?? record.Url,
                };
            }

            var map = species.DataQuality;
            if (map != null)
            {
                // Lookup order: the exact path, then "everything", then "everything_else". Blank
                // notes are skipped.
                foreach (var key in new[] { path, "everything", "everything_else" })
                {
                    if (map.TryGetValue(key, out var note) && !string.IsNullOrWhiteSpace(note))
                        return new ValueSourceInfo { Source = Short(note), Confidence = Classify(note), Note = note };
                }
            }
            return new ValueSourceInfo();
        }

        /// <summary>
        /// Record where a value came from. Empty source and NONE confidence
        /// clear the record; anything else writes the exchange confidence word.
        /// </summary>
        public static void Set(PlantSpeciesData species, string path, string source, SourceConfidence confidence)
        {
            if (species == null || string.IsNullOrEmpty(path)) return;
            species.ValueSources = species.ValueSources ?? new Dictionary<string, FieldSource>();

            // A record is cleared only when both parts are empty. A blank source with a confidence
            // keeps a record whose Note is null.
            if (string.IsNullOrWhiteSpace(source) && confidence == SourceConfidence.None)
            {
                species.ValueSources.Remove(path);
                // The dictionary is set back to null when it holds no records.
                if (species.ValueSources.Count == 0) species.ValueSources = null;
                return;
            }

            species.ValueSources[path] = new FieldSource
            {
                Note = string.IsNullOrWhiteSpace(source) ? null : source.Trim(),
                Confidence = Word(confidence),
            };
        }

        // The wire confidence is wider; when read it becomes one of three words.
        public static SourceConfidence Parse(string confidence)
        {
            // "high" and "medium" read as Published and "low" reads as Estimate. Unknown words and
            // null read as None.
            switch ((confidence ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "measured": return SourceConfidence.Measured;
                case "published":
                case "high":
                case "medium": return SourceConfidence.Published;
                case "estimate":
                case "estimated":
                case "low": return SourceConfidence.Estimate;
                default: return SourceConfidence.None;
            }
        }

        public static string Word(SourceConfidence c)
        {
            switch (c)
            {
                case SourceConfidence.Measured: return "measured";
                case SourceConfidence.Published: return "published";
                case SourceConfidence.Estimate: return "estimate";
                default: return null;
            }
        }

        /// <summary>For short textual notes we did not structure ourselves: read the vocabulary.</summary>
        public static SourceConfidence Classify(string note)
        {
            // "Measured" words are tested first, so a note with both kinds reads as Measured. Any
            // other non-empty note counts as Published.
            var n = (note ?? string.Empty).ToLowerInvariant();
            if (n.Length == 0) return SourceConfidence.None;
            if (n.Contains("measured") || n.Contains("site survey") || n.Contains("on site")) return SourceConfidence.Measured;
            if (n.Contains("estimat") || n.StartsWith("ai_") || n.Contains("placeholder")
                || n.Contains("illustrative") || n.Contains("assumed") || n.Contains("guess")) return SourceConfidence.Estimate;
            return SourceConfidence.Published;
        }

        /// <summary>Shortened for the cell: the citation key before any parenthesis.</summary>
        public static string Short(string note)
        {
            if (string.IsNullOrWhiteSpace(note)) return null;
            var n = note.Trim();
            // "ai_" notes are replaced before any cutting.
            if (n.StartsWith("ai_", StringComparison.OrdinalIgnoreCase)) return "AI estimate";
            var cut = n.IndexOf('(');
            // The text is cut only when the parenthesis comes after index 3, so a note that opens
            // with a bracket stays whole. Example: "field_guide (p. 12)" becomes "Field guide".
            if (cut > 3) n = n.Substring(0, cut).Trim();
            n = n.Replace('_', ' ');
            n = char.ToUpperInvariant(n[0]) + n.Substring(1);
            // Longer text becomes 39 characters plus an ellipsis, 40 in all.
            return n.Length <= 40 ? n : n.Substring(0, 39).TrimEnd() + "…";
        }

        private static string Host(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // An address that does not parse is shown as it is.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
            return u.Host.Replace("www.", string.Empty);
        }
    }
}
