using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HandlebarsDotNet;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Renders the HTML site report from the embedded full-report-template.html.
    /// Mustache subset matching the Python engine (generate_report.py
    /// render_template): {{path.to.value}}, {{#list}}…{{/list}},
    /// {{#if}}…{{else}}…{{/if}}, {{#each}}…{{/each}},
    /// {{> partial}} (global partials are registered from the template's
    /// <c>text/x-handlebars-partial</c> script blocks), equality helper
    /// {{#if (eq a b)}} and the number helper {{fmt v}} that renders numbers
    /// in invariant formatting (Python fmt_number).
    /// </summary>
    public static class ReportTemplateEngine
    {
        /// <summary>
        /// The resource name must match the manifest resource name exactly, or the method throws.
        /// </summary>
        public static string LoadEmbeddedTemplate()
        {
            using (var s = typeof(ReportTemplateEngine).Assembly.GetManifestResourceStream(
                       "full-report-template.html"))
            {
                if (s == null)
                    throw new InvalidOperationException("The report template is missing from the assembly.");
                using (var r = new StreamReader(s))
                    return r.ReadToEnd();
            }
        }

        /// <summary>A diagonal watermark word overlaid on every page of a
        /// rendered report; null or empty to leave documents clean.</summary>
        public static string Watermark { get; set; }

        private static string WithWatermark(string html)
        {
            // An empty watermark or empty document leaves the HTML unchanged.
            if (string.IsNullOrEmpty(Watermark)) return html;
            if (string.IsNullOrEmpty(html)) return html;

            // Encoding stops a watermark containing '<' or '&' from breaking the markup.
            var word = WebUtility.HtmlEncode(Watermark);
            var css = "<style>.cz-free{position:fixed;inset:0;display:flex;align-items:center;"
                      + "justify-content:center;pointer-events:none;z-index:9999}"
                      + ".cz-free span{transform:rotate(-30deg);font:700 72px/1 system-ui,sans-serif;"
                      + "color:rgba(46,125,50,.13);white-space:nowrap}"
                      + "@media print{.cz-free{position:fixed}}</style>";
            var mark = "<div class=\"cz-free\" aria-hidden=\"true\"><span>" + word + "</span></div>";
            // A last, case-insensitive match puts the overlay inside the final body. Without a
            // closing body tag, it is appended to the end.
            var bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            return bodyEnd < 0
                ? html + css + mark
                : html.Substring(0, bodyEnd) + css + mark + html.Substring(bodyEnd);
        }

        /// <summary>
        /// Partials are found only with this exact attribute order and double quotes. The lazy body
        /// stops at the first closing script tag, so adjacent partials stay separate. Singleline
        /// lets a body span lines.
        /// </summary>
        private static readonly Regex PartialBlock = new Regex(
            @"<script type=""text/x-handlebars-partial"" id=""(?<id>[^""]+)"">(?<body>.*?)</script>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        public static string Render(object data, string templateText = null)
        {
            // A null template falls back to the embedded resource.
            templateText = templateText ?? LoadEmbeddedTemplate();

            // Arabic variant: the template markup is translated wholesale
            // first (chrome, data tables and data-bound paragraphs read
            // report.lang directly), then every number / unit token is
            // wrapped in a left-to-right island so it cannot scramble inside
            // the mixed-direction text.
            if (data is IDictionary<string, object> root
                && root.TryGetValue("report", out var rep)
                && rep is IDictionary<string, object> section
                && section.TryGetValue("lang", out var langValue)
                && ReportLanguages.FromCode(Convert.ToString(langValue, CultureInfo.InvariantCulture)) is var lang
                && ReportTranslator.For(lang) is { } translator)
            {
                // Translation runs on the raw template before compiling, so translated text still
                // receives data substitutions.
                templateText = translator.TranslateTemplate(templateText);
            }

            var handlebars = Handlebars.Create();
            // Compares invariant string forms ordinally, so 3 and "3" are equal. Fewer than two
            // arguments gives false.
            handlebars.RegisterHelper("eq", (context, arguments) =>
                arguments.Length >= 2
                    && string.Equals(
                        Convert.ToString(arguments[0], CultureInfo.InvariantCulture),
                        Convert.ToString(arguments[1], CultureInfo.InvariantCulture),
                        StringComparison.Ordinal));
            handlebars.RegisterHelper("fmt", (writer, context, arguments) =>
                writer.WriteSafeString(FormatNumber(arguments.Length > 0 ? arguments[0] : null)));

            // Register every partial (none, one or many), then strip the
            // partial-definition blocks from the document.
            foreach (Match match in PartialBlock.Matches(templateText))
                handlebars.RegisterTemplate(match.Groups["id"].Value, match.Groups["body"].Value);
            // Definitions are removed so they are not emitted into the rendered page.
            var main = PartialBlock.Replace(templateText, string.Empty);

            var compiled = handlebars.Compile(main);
            // The watermark is added before number isolation. In Arabic, a number-plus-unit inside
            // the watermark word is therefore wrapped too.
            var html = WithWatermark(compiled(data));
            // Only the literal code "ar" turns on isolation, whether or not a translator was found
            // above.
            return IsArabic(data) ? IsolateNumbers(html) : html;
        }

        private static bool IsArabic(object data)
        {
            return data is IDictionary<string, object> root
                && root.TryGetValue("report", out var rep)
                && rep is IDictionary<string, object> section
                && section.TryGetValue("lang", out var langValue)
                && string.Equals(
                    Convert.ToString(langValue, CultureInfo.InvariantCulture), "ar",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The unit suffix is required: "12.5 mm/day" or "30%" is wrapped, a bare "2024" is not.
        /// The look-arounds stop a match from starting or ending inside a word or a longer number.
        /// </summary>
        private static readonly Regex NumberWithUnit = new Regex(
            @"(?<![\p{L}\d.,])[-−+]?\d(?:[\d,.\u00A0\u202F]*\d)?"
            + @"(?:\s?(?:%|‰|°\s?[NSEWC]\b|°|[A-Za-zµ][A-Za-z0-9²³/·.µ]*(?:\s?/\s?[A-Za-z²³]+)?))"
            + @"(?![\p{L}\d])",
            RegexOptions.Compiled);
        /// <summary>
        /// The capturing group makes Split keep the tags. Existing bdi elements pass through whole,
        /// so a second run does not nest wrappers.
        /// </summary>
        private static readonly Regex HtmlPart = new Regex(
            @"(<svg[\s\S]*?</svg>|<script[\s\S]*?</script>|<style[\s\S]*?</style>"
            + @"|<title[\s\S]*?</title>|<bdi[^>]*>[\s\S]*?</bdi>|<[^>]+>)",
            RegexOptions.Compiled);

        /// <summary>Wrap every number-plus-unit token in text content (tags,
        /// inline SVG, style and script blocks are left untouched) in a
        /// left-to-right open/close island, so a trailing or preceding "%",
        /// "°N", "m²" or "mm/day" never pulls an LTR value across the
        /// right-to-left paragraph boundary (UBA independent isolates).
        /// </summary>
        public static string IsolateNumbers(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            var parts = HtmlPart.Split(html);
            var builder = new StringBuilder(html.Length + 1024);
            foreach (var part in parts)
            {
                // Split yields empty strings between adjacent tags.
                if (part.Length == 0) continue;
                if (part[0] == '<')
                {
                    builder.Append(part);
                    continue;
                }
                builder.Append(NumberWithUnit.Replace(part,
                    m => "<bdi dir=\"ltr\">" + m.Value + "</bdi>"));
            }
            return builder.ToString();
        }

        /// <summary>Python fmt_number parity: null → "—", non-finite →
        /// "—", otherwise fixed two decimals in invariant culture, with an
        /// exact "-0.00" normalised to "0.00".</summary>
        public static string FormatNumber(object value)
        {
            if (value == null) return "—";
            double d;
            switch (value)
            {
                case double v: d = v; break;
                case float v: d = v; break;
                case int v: d = v; break;
                case long v: d = v; break;
                case decimal v: d = (double)v; break;
                case string s:
                    // A blank string counts as missing; an unparseable string is returned
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(s)) return "—";
                    if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return s;
                    break;
                // Other types such as short, byte or bool are printed as they are, without two
                // decimals.
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (double.IsNaN(d) || double.IsInfinity(d)) return "—";
            var text = d.ToString("0.00", CultureInfo.InvariantCulture);
            // A small negative such as -0.004 rounds to "-0.00", which is shown as "0.00".
            return text == "-0.00" ? "0.00" : text;
        }
    }
}
