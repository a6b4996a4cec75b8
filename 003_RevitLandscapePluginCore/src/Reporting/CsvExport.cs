using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core.Irrigation;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Semicolon-delimited CSV sharing one XlsxSheet definition with the
    /// xlsx writer. The first line carries the sep= hint so Excel opens it
    /// in the right columns; numbers are written with the invariant culture.
    /// XlsxCell wrappers are unwrapped to their plain value.
    /// </summary>
    public static class CsvExport
    {
        public static void Write(string path, XlsxSheet sheet)
        {
            var sb = new StringBuilder();
            sb.Append("sep=;\r\n");
            sb.Append(string.Join(";", sheet.Header.Select(Field))).Append("\r\n");
            foreach (var row in sheet.Rows)
                sb.Append(string.Join(";", row.Select(v => Field(v is XlsxCell c ? c.Value : v)))).Append("\r\n");
            // UTF8Encoding(true) writes a byte-order mark so Excel reads non-ASCII text as UTF-8.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string Field(object value)
        {
            // The double and float arms must stay ahead of IFormattable so they get at most three
            // decimals: 2.50 gives "2.5" and 1.23456 gives "1.235".
            string text = value switch
            {
                null => string.Empty,
                double d => d.ToString("0.###", CultureInfo.InvariantCulture),
                float f => f.ToString("0.###", CultureInfo.InvariantCulture),
                bool b => b ? "yes" : "no",
                IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
            // RFC 4180: quote only when the field itself carries the delimiter,
            // a quote or a newline — blanket quoting muddies numbers and makes
            // Excel treat them as text
            if (text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0) return text;
            // Embedded quotes are doubled inside the quoted field, so a"b is written as "a""b".
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
