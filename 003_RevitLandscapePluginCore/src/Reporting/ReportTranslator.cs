using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Translates a generated landscape report into the report's display
    /// language.
    ///
    /// The template and the value map are English.  The built page is
    /// translated after it has been rendered, against a phrase table.  Two
    /// mechanisms make that tractable:
    ///
    /// 1. Exact phrases — a label, a heading or a classification, looked up
    ///    whole, case-sensitively, keyed by their English text.
    ///
    /// 2. Sentence patterns with <c>{0}</c>/<c>{1}</c> captures — a sentence
    ///    is translated whole, with its numbers and species names threaded
    ///    through.  This is what lets "Planted 6 Jan 2025 with 1,106 plants."
    ///    come out as a grammatical sentence rather than a patchwork.
    ///
    /// Text that is not covered is left in English <i>and recorded</i>, so the
    /// coverage check can tell what still needs a translation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Placeholders are <c>{n}</c>, or <c>{n:num}</c> for a capture that starts
    /// with a number; a regex metacharacter in the source phrase is taken
    /// literally.
    /// </para>
    /// </remarks>
    public sealed class ReportTranslator
    {
        private static readonly Dictionary<ReportLanguage, ReportTranslator> Cache =
            new Dictionary<ReportLanguage, ReportTranslator>();

        private readonly Dictionary<string, string> _exact = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<Pattern> _patterns = new List<Pattern>();
        private readonly string[] _months;
        private readonly string[] _monthsLong;

        /// <summary>Text the table did not cover.</summary>
        public HashSet<string> Missing { get; } = new HashSet<string>(StringComparer.Ordinal);

        public ReportLanguage Language { get; }

        private ReportTranslator(ReportLanguage language, IDictionary<string, string> phrases,
            string[] months, string[] monthsLong)
        {
            Language = language;
            _months = months;
            _monthsLong = monthsLong;

            foreach (var pair in phrases)
            {
                // Keys starting with an underscore and empty targets are never loaded. An empty
                // translation therefore leaves the English text and records it as missing, rather
                // than blanking it.
                if (pair.Key.StartsWith("_", StringComparison.Ordinal)
                    || string.IsNullOrEmpty(pair.Value))
                    continue;

                if (Placeholder.IsMatch(pair.Key))
                {
                    // Longest literal text first, so a sentence pattern can
                    // only ever win when it actually covers more.
                    var literal = Placeholder.Replace(pair.Key, string.Empty).Length;
                    // Each {n} becomes a lazy named group p{n} anchored at both ends; {n:num} must
                    // start with a digit, optionally after a minus. For example, "Planted {0} with
                    // {1:num} plants." matches "Planted 6 Jan 2025 with 1,106 plants." with p0 =
                    // "6 Jan 2025" and p1 = "1,106". Braces are unescaped after Regex.Escape so
                    // that Placeholder can still find the placeholders.
                    var pattern = "^" + Placeholder.Replace(
                        Regex.Escape(pair.Key).Replace("\\{", "{").Replace("\\}", "}"),
                        m => $"(?<p{m.Groups[1].Value}>{(m.Groups[2].Success ? "-?\\d.*?" : ".+?")})")
                        + "$";
                    _patterns.Add(new Pattern
                    {
                        Regex = new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant),
                        Target = pair.Value,
                        Literal = literal,
                    });
                }
                else
                {
                    // Exact keys are compared ordinally, so "alive" and "Alive" are separate
                    // phrases.
                    _exact[pair.Key] = pair.Value;
                }
            }
            // After the sort, Direct takes the first pattern that matches.
            _patterns.Sort((a, b) => b.Literal.CompareTo(a.Literal));
        }

        /// <summary>The cached translator for a language, or null for English.</summary>
        public static ReportTranslator For(ReportLanguage language)
        {
            if (language == ReportLanguage.English) return null;
            // Load runs inside the lock, so each language is parsed once. If Load throws, nothing
            // is cached and the next call tries again.
            lock (Cache)
            {
                if (!Cache.TryGetValue(language, out var translator))
                {
                    translator = Load(language);
                    Cache[language] = translator;
                }
                return translator;
            }
        }

        /// <summary>
        /// From JSON text rather than the embedded resource, so the same
        /// routine exercises the table exactly as it ships.
        /// </summary>
        public static ReportTranslator FromJson(ReportLanguage language, string json)
        {
            var file = JsonSerializer.Deserialize<PhraseFile>(json) ?? new PhraseFile();
            // A month list is used only when it has exactly 12 entries. The short and long lists
            // fall back to English independently.
            return new ReportTranslator(
                language,
                file.Phrases ?? new Dictionary<string, string>(),
                MonthsOf(file, language),
                file.MonthsLong != null && file.MonthsLong.Length == 12 ? file.MonthsLong : EnglishMonthsLong);
        }

        private static ReportTranslator Load(ReportLanguage language)
        {
            var resource = "report-lang-" + ReportLanguages.Code(language) + ".json";
            using (var stream = typeof(ReportTranslator).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                    throw new InvalidOperationException(
                        "The report translation file " + resource + " is missing from the assembly.");
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return FromJson(language, reader.ReadToEnd());
            }
        }

        private static string[] MonthsOf(PhraseFile file, ReportLanguage language)
        {
            if (file.Months != null && file.Months.Length == 12) return file.Months;
            // A language without its own month names keeps the English ones.
            return EnglishMonths;
        }

        // ------------------------------------------------------------------
        // Public entry points
        // ------------------------------------------------------------------

        /// <summary>A single range boundary or caption, translated whole.</summary>
        public string Translate(string text)
        {
            // data: URIs and markup come back unchanged, as do null and blank text.
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("data:", StringComparison.Ordinal)
                || text.TrimStart().StartsWith("<", StringComparison.Ordinal))
                return text;
            // Whitespace is part of the report's formatting, not of the text.
            var leading = text.Substring(0, text.Length - text.TrimStart().Length);
            var trailing = text.Substring(text.TrimEnd().Length);
            var core = text.Trim();
            var translated = Lookup(core, 0);
            if (translated == null)
            {
                // No phrase matched whole.  Months are still translated, and
                // the text is only a miss when it has words and nothing in it
                // changed.
                translated = Months(core);
                // Text with no run of three letters, or whose months changed, is never recorded as
                // missing.
                if (HasWord.IsMatch(core) && translated == core)
                    Missing.Add(core);
            }
            return leading + translated + trailing;
        }

        /// <summary>
        /// Looks a stretch of text up as a whole: an exact phrase, a sentence
        /// pattern, a trailing-punctuation variant, or a longest-match split
        /// over a recognised boundary such as "<c>, </c>".  Returns null when
        /// none of them match — the caller then knows the text as a whole is
        /// not a known phrase.
        /// </summary>
        private string Lookup(string text, int depth)
        {
            // The depth limit bounds the recursion through pattern captures, comma splits and
            // sentence splits.
            if (depth > 4 || text.Length == 0) return null;

            var direct = Direct(text, depth);
            if (direct != null) return direct;

            var last = text[text.Length - 1];

            // "Ash decline." and a one-word label like "Alive" are the same
            // phrase at a sentence end or not; treat the trailing mark as
            // presentation.
            if (text.Length > 1 && (last == '.' || last == ';' || last == ':')
                && !text.EndsWith("..", StringComparison.Ordinal))
            {
                var bare = Direct(text.Substring(0, text.Length - 1), depth);
                if (bare != null) return bare + last;
            }

            // Otherwise peel the mark off before splitting on commas, and put
            // it back after the joined translation.
            var trimmed = (last == '.' || last == ';' || last == ':') && text.Length > 1
                ? text.Substring(0, text.Length - 1) : text;
            var mark = trimmed.Length == text.Length ? string.Empty : text.Substring(text.Length - 1);

            // "Bed Edge, Potted Palm, Ornamental Grass" may be one phrase, not
            // several, so a longer run of parts is tried first.  A comma is
            // only a boundary when no full stop is anywhere in the stretch.
            if (trimmed.IndexOf(", ", StringComparison.Ordinal) > 0
                && trimmed.IndexOf(". ", StringComparison.Ordinal) < 0)
            {
                var parts = trimmed.Split(new[] { ", " }, StringSplitOptions.None);
                var translated = new List<string>();
                var at = 0;
                var whole = true;
                while (at < parts.Length && whole)
                {
                    string found = null;
                    var used = 0;
                    // The widest run of up to six parts is tried first. With parts A, B, C the
                    // order is "A, B, C", then "A, B", then "A". used is set inside the body,
                    // before the decrement, so it holds the width that matched.
                    for (var width = Math.Min(parts.Length - at, 6); width >= 1 && found == null; width--)
                    {
                        found = Direct(string.Join(", ", parts, at, width), depth + 1);
                        used = width;
                    }
                    // A single part that cannot be matched abandons the whole comma split, and any
                    // parts already translated are discarded. The text then falls through to the
                    // sentence split.
                    if (found == null) { whole = false; break; }
                    translated.Add(found);
                    at += used;
                }
                if (whole)
                    return string.Join(Language == ReportLanguage.Arabic ? "، " : ", ", translated) + mark;
            }

            // Several sentences: each is looked up on its own, and the text
            // between them is kept as it stands.
            var sentences = SentenceSplit.Split(text).Where(p => p.Length > 0).ToArray();
            if (sentences.Length > 1)
            {
                var any = false;
                var sb = new StringBuilder();
                var at = 0;
                foreach (var part in sentences)
                {
                    // Each part is found in the original text, so the whitespace and newlines
                    // between sentences are copied unchanged.
                    var found = text.IndexOf(part, at, StringComparison.Ordinal);
                    if (found < 0) return null;
                    sb.Append(text, at, found - at);
                    at = found + part.Length;

                    // A sentence with no translation is recorded as missing here, even when the
                    // text as a whole later comes back null.
                    var translated = Lookup(part, depth + 1);
                    if (translated != null) { any = true; sb.Append(translated); }
                    else
                    {
                        sb.Append(Months(part));
                        if (HasWord.IsMatch(part)) Missing.Add(part);
                    }
                }
                sb.Append(text, at, text.Length - at);
                // Returning null when no sentence matched lets the caller treat the text as one
                // miss, not as a rebuilt copy of itself.
                return any ? sb.ToString() : null;
            }

            return null;
        }

        private string Direct(string text, int depth)
        {
            if (text.Length == 0) return null;

            string phrase;
            if (_exact.TryGetValue(text, out phrase)) return phrase;

            foreach (var pattern in _patterns)
            {
                var match = pattern.Regex.Match(text);
                if (!match.Success) continue;
                return Placeholder.Replace(pattern.Target, m =>
                {
                    var inner = match.Groups["p" + m.Groups[1].Value].Value;
                    // A capture may itself be a known phrase ("to a valve",
                    // "the planting hole") — take it whole before falling back
                    // to its months only.
                    return Lookup(inner, depth + 1) ?? Months(inner);
                });
            }
            return null;
        }

        private string Months(string text)
        {
            // This compares references, not contents. A file with no usable month list gets the
            // EnglishMonths array itself, which turns off every month replacement here, long names
            // included.
            if (_months == EnglishMonths || text.Length == 0) return text;
            // The lookarounds in MonthWord stop an abbreviation from matching inside a longer
            // word.
            if (MonthOnly.IsMatch(text))
                return MonthWord.Replace(text, m => _months[Array.IndexOf(EnglishMonths, m.Value)]);

            // Long month names first, beside a figure: a sentence such as
            // "Planted 6 January 2025 with 1,106 plants." or "August 2025 to
            // September 2025" carries the month next to a number.
            text = LongMonthByNumber.Replace(text, m =>
            {
                // Group 1 is the figure before the month and group 2 the month after it; group 3
                // is the month before a figure and group 4 that figure. For example, "6 January"
                // keeps "6 " and swaps the name. IndexOf never returns -1 because the alternatives
                // list the same names as the array.
                var en = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                var name = _monthsLong[Array.IndexOf(EnglishMonthsLong, en)];
                return m.Groups[2].Success ? m.Groups[1].Value + name : name + m.Groups[4].Value;
            });

            // Then the abbreviations.  The order matters: "May" is both a
            // long and a short name, and the long form must win.
            return MonthByNumber.Replace(text, m =>
            {
                var en = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                var name = _months[Array.IndexOf(EnglishMonths, en)];
                return m.Groups[2].Success ? m.Groups[1].Value + name : name + m.Groups[4].Value;
            });
        }

        // ------------------------------------------------------------------
        // Tree translation
        // ------------------------------------------------------------------

        /// <summary>
        /// Translates every string in the report's data map.  The map is made
        /// of <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/>
        /// and list nodes; dictionaries and object lists are changed in place.
        /// </summary>
        public object TranslateTree(object root)
        {
            // Reference equality means two equal but distinct dictionaries are both walked.
            return Walk(null, root, new HashSet<object>(ReferenceEqualityComparer.Instance));
        }

        // Strings that are read back by their data value rather than by eye,
        // and must therefore stay in English whatever the display language.
        private static readonly HashSet<string> SkipKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "src", "svg", "kind", "status", "_sec", "fill", "ring", "color", "textColor",
            "letter", "ramp", "tone", "mark", "markColor", "lang", "dir", "logo", "width",
            "id", "key", "badgeClass",
        };

        private object Walk(string key, object node, HashSet<object> seen)
        {
            switch (node)
            {
                case null:
                    return null;
                case string s:
                    // Inside SVG, only a month abbreviation that forms a whole text node, as in
                    // ">Jan<", is replaced.
                    if (key == "svg")
                        return SvgMonth.Replace(s, m => ">" + _months[Array.IndexOf(EnglishMonths, m.Groups[1].Value)] + "<");
                    // Skip keys apply only to string values. A dictionary under a skipped key is
                    // still walked with its own keys, but a list of strings under one inherits the
                    // key and stays English.
                    if (key != null && SkipKeys.Contains(key)) return s;
                    return Translate(s);
                case Dictionary<string, object> dict:
                    // Guarded against cycles, which would otherwise hang the
                    // whole run; a node already visited is returned as is.
                    if (!seen.Add(dict)) return dict;
                    // The keys are copied first because values are reassigned during the loop.
                    foreach (var k in dict.Keys.ToList())
                    {
                        var v = dict[k];
                        // Numbers, booleans and other values are left unchanged.
                        if (v is string || v is Dictionary<string, object> || v is System.Collections.IEnumerable)
                            dict[k] = Walk(k, v, seen);
                    }
                    return dict;
                case List<string> list:
                    // This builds a new list rather than changing the old one. The caller's
                    // dictionary receives it through the assignment.
                    return list.Select(s => (string)Walk(key, s, seen)).ToList();
                case List<Dictionary<string, object>> rows:
                    // Shared row objects must be walked once: retranslating a
                    // finished row corrupts it.
                    if (seen.Add(rows)) foreach (var row in rows) Walk(key, row, seen);
                    return rows;
                case List<object> list:
                    if (seen.Add(list))
                        for (var i = 0; i < list.Count; i++) list[i] = Walk(key, list[i], seen);
                    return list;
                // Arrays, sets and other enumerables are replaced by a new List<object>, so their
                // type changes. They are not tracked by the cycle guard.
                case System.Collections.IEnumerable en when !(node is string):
                    var items = new List<object>();
                    foreach (var item in en) items.Add(Walk(key, item, seen));
                    return items;
                default:
                    return node;
            }
        }

        /// <summary>
        /// Translates the template source itself, for the fixed labels and
        /// headings that are written there rather than carried in the data map.
        /// Only text between tags is touched, and only outside <c>{{ }}</c>
        /// placeholders, comments and <c>&lt;style&gt;</c> blocks — a
        /// handlebars expression or a stylesheet must not be translated.
        /// </summary>
        public string TranslateTemplate(string template)
        {
            // The capturing group keeps the delimiters in the split result, so every tag,
            // placeholder, comment and style block is a piece of its own.
            var pieces = TemplateToken.Split(template);
            var sb = new StringBuilder(template.Length + 4096);
            foreach (var piece in pieces)
            {
                // Comments and style blocks also start with "<", so they pass through verbatim.
                var verbatim = piece.Length > 1 && (piece.StartsWith("{{", StringComparison.Ordinal)
                    || piece.StartsWith("<", StringComparison.Ordinal));
                sb.Append(verbatim ? piece : Translate(piece));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------

        private static readonly string[] EnglishMonths = new[]
            { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        /// <summary>
        /// The style alternative comes before the generic tag, so a stylesheet body is one verbatim
        /// piece rather than text between tags.
        /// </summary>
        private static readonly Regex TemplateToken = new Regex(
            "(\\{\\{[\\s\\S]*?\\}\\}|<!--[\\s\\S]*?-->|<style[\\s\\S]*?</style>|<[^>]+>)",
            RegexOptions.Compiled);

        /// <summary>A run of letters — the only thing a miss is reported for,
        /// so that an unknown number or code does not show as untranslated.</summary>
        private static readonly Regex HasWord = new Regex("[A-Za-z]{3,}", RegexOptions.Compiled);

        private static readonly Regex Placeholder = new Regex(@"\{(\d+)(:num)?\}", RegexOptions.Compiled);
        /// <summary>
        /// The lookbehind keeps the full stop, question mark or semicolon with its sentence; only
        /// the whitespace after it separates.
        /// </summary>
        private static readonly Regex SentenceSplit = new Regex(@"(?<=[.!?;])\s+|\n+", RegexOptions.Compiled);
        private static readonly Regex MonthWord = new Regex(
            @"(?<![A-Za-z])(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)(?![A-Za-z])", RegexOptions.Compiled);
        /// <summary>
        /// This matches text made only of month abbreviations, figures and separators, such as
        /// "Jan–Mar 2025"; every abbreviation in it is replaced.
        /// </summary>
        private static readonly Regex MonthOnly = new Regex(
            @"^\s*((Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[\s,–\-/0-9]*)+$", RegexOptions.Compiled);
        /// <summary>A month abbreviation beside a figure: "6 Jan 2025",
        /// "Apr 30 2026".  A letter on the far side never matches, so an
        /// English stem inside a longer word is left alone.</summary>
        private static readonly Regex MonthByNumber = new Regex(
            @"(\d\s*)(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)(?![A-Za-z])"
            + @"|(?<![A-Za-z])(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)(\s*\d)",
            RegexOptions.Compiled);
        private static readonly Regex SvgMonth = new Regex(
            @">(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)<", RegexOptions.Compiled);

        private static readonly string[] EnglishMonthsLong = new[]
            { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

        private static readonly Regex LongMonthByNumber = new Regex(
            @"(\d\s*)(January|February|March|April|May|June|July|August|September|October|November|December)(?![A-Za-z])"
            + @"|(?<![A-Za-z])(January|February|March|April|May|June|July|August|September|October|November|December)(\s*\d)",
            RegexOptions.Compiled);

        private sealed class Pattern
        {
            public Regex Regex;
            public string Target;
            public int Literal;
        }

        /// <summary>Compared by reference for the cycle guard.</summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// Property names are spelled out rather than left to a JSON naming
        /// policy.
        /// </summary>
        private sealed class PhraseFile
        {
            [JsonPropertyName("months")] public string[] Months { get; set; }
            [JsonPropertyName("months_long")] public string[] MonthsLong { get; set; }
            [JsonPropertyName("phrases")] public Dictionary<string, string> Phrases { get; set; }
        }
    }
}
