/*
 * Splits CSV text into rows of string fields in one character scan that tracks whether it is
 * inside quotes, and quotes single values for writing. Parse and Escape share no state. A value
 * quoted by Escape is read back by Parse as the same value, since Parse keeps commas, quotes and
 * line breaks found inside quotes.
 */
using System.Collections.Generic;
using System.Text;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    /// <summary>
    /// A small, dependency-free RFC-4180 reader — quoted fields with embedded
    /// commas and doubled quotes, CRLF or LF line endings.
    /// </summary>
    public static class CsvText
    {
        /// <summary>Rows as field arrays; blank lines are skipped.</summary>
        public static List<string[]> Parse(string text)
        {
            var rows = new List<string[]>();
            if (string.IsNullOrEmpty(text)) return rows;
            if (text[0] == '\uFEFF') text = text.Substring(1);     // BOM

            var field = new StringBuilder();
            var row = new List<string>();
            bool quoted = false;
            bool saw = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote gives one literal quote and skips its
                        // partner, and a lone quote ends the quoted section. So a,"b,""c"""
                        // followed by a newline reads as the two fields a and b,"c.
                        if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                        else quoted = false;
                    }
                    else field.Append(c);
                    continue;
                }
                switch (c)
                {
                    // Outside quotes every CR is dropped, so CRLF and LF line endings give the
                    // same rows.
                    case '\r':
                        continue;
                    // A quote opens quoting wherever it appears, even mid-field. It also marks the
                    // line as having content, so a line holding only "" still yields one empty
                    // field.
                    case '"':
                        quoted = true; saw = true;
                        continue;
                    case ',':
                        row.Add(field.ToString()); field.Clear(); saw = true;
                        continue;
                    case '\n':
                        row.Add(field.ToString()); field.Clear();
                        // A line that produced a single empty field and saw no quote, comma or
                        // character is blank and is dropped.
                        if (saw || row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                        row = new List<string>(); saw = false;
                        continue;
                    default:
                        field.Append(c); saw = true;
                        continue;
                }
            }
            // Text that ends without a newline still flushes its last row here.
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row.ToArray());
            }
            return rows;
        }

        /// <summary>Quote a field for CSV output when it needs it.</summary>
        public static string Escape(string value)
        {
            value = value ?? string.Empty;
            // Only comma, quote, CR and LF force quoting; for example, say "hi" becomes "say
            // ""hi""" with inner quotes doubled.
            if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
