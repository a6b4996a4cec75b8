/*
 * Packs sheets into an .xlsx workbook, which is a zip written onto the caller's stream. Write
 * first settles legal, case-insensitively unique sheet names. It then writes the content types,
 * the package and workbook relationships, the workbook, a fixed style sheet and one worksheet part
 * per sheet, numbered from 1 in list order. SheetXml lays out each sheet with its header in row 1
 * and its data from row 2. Cell picks the XML cell form from the runtime type of each value. Every
 * name, formula and text passes through X before it enters the XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security;

namespace RevitLandscapePlugin.Core.Irrigation
{
    /// <summary>How a cell is shown: plain, a price still to fill (yellow), an estimate to check (amber), a total (bold).</summary>
    public enum XlsxStyle { Normal, ToFill, Estimate, Total }

    /// <summary>A cell with a style and, optionally, a formula; Value is the cached result shown until Excel recalculates.</summary>
    public sealed class XlsxCell
    {
        public XlsxCell(object value, XlsxStyle style, string formula = null)
        {
            Value = value;
            Style = style;
            Formula = formula;
        }

        public object Value { get; }
        public XlsxStyle Style { get; }
        /// <summary>An Excel formula without the leading '='.</summary>
        public string Formula { get; }
    }

    /// <summary>One worksheet: a bold header row and rows of plain values or <see cref="XlsxCell"/>s.</summary>
    public sealed class XlsxSheet
    {
        public XlsxSheet(string name, IEnumerable<string> header)
        {
            Name = name;
            // A null header becomes an empty list, so row 1 is written with no cells.
            Header = (header ?? Enumerable.Empty<string>()).ToList();
        }

        public string Name { get; }
        public List<string> Header { get; }
        /// <summary>
        /// Each entry is either an XlsxCell or a plain value written unstyled; a null row still
        /// produces an empty row element.
        /// </summary>
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    /// <summary>Writes sheets as a minimal Office Open XML workbook (inline strings, four cell styles).</summary>
    public static class SimpleXlsx
    {
        /// <summary>A cell reference: column index from 0, row from 1; (0, 1) is "A1", (27, 3) is "AB3".</summary>
        public static string Ref(int column, int row)
        {
            // Column letters count from 1 with no zero digit. For column 27, c starts at 28:
            // (28-1)%26 is 1, giving 'B', and c becomes 27/26 = 1. Then (1-1)%26 is 0, giving 'A',
            // and c becomes 0, so the result is "AB".
            var letters = new StringBuilder();
            for (int c = column + 1; c > 0; c = (c - 1) / 26)
                letters.Insert(0, (char)('A' + (c - 1) % 26));
            return letters.ToString() + row.ToString(CultureInfo.InvariantCulture);
        }

        public static void Write(Stream stream, IEnumerable<XlsxSheet> sheets)
        {
            // Names are computed once so that the workbook part and the worksheet numbering use
            // the same order.
            var list = sheets.ToList();
            var names = UniqueNames(list);
            // Passing true leaves the caller's stream open after the archive is disposed;
            // disposing the archive finishes the zip.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                var overrides = new StringBuilder();
                // Each worksheet part needs its own content-type override, numbered exactly as the
                // entries written at the end.
                for (int i = 0; i < list.Count; i++)
                    overrides.Append("<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                Entry(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                    + overrides + "</Types>");
                Entry(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                    + "</Relationships>");

                var wbSheets = new StringBuilder();
                var wbRels = new StringBuilder();
                // Sheet i gets sheetId and relationship id i+1, and its target is the part
                // sheet{i+1}.xml; these three must stay in step.
                for (int i = 0; i < list.Count; i++)
                {
                    wbSheets.Append("<sheet name=\"" + X(names[i]) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>");
                    wbRels.Append("<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>");
                }
                // The styles relationship takes the next free id after the sheets, so it cannot
                // collide with any of them.
                wbRels.Append("<Relationship Id=\"rId" + (list.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
                // fullCalcOnLoad makes Excel recompute every formula on opening, replacing the
                // cached values written with them.
                Entry(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<sheets>" + wbSheets + "</sheets><calcPr fullCalcOnLoad=\"1\"/></workbook>");
                Entry(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + wbRels + "</Relationships>");
                // Cell formats: 0 normal, 1 header (bold, grey), 2 to fill (yellow), 3 estimate (amber), 4 total (bold).
                Entry(zip, "xl/styles.xml",
                    "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"5\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
                    + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFFFF2A8\"/></patternFill></fill>"
                    + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFFFD28A\"/></patternFill></fill>"
                    + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFE7ECE8\"/></patternFill></fill></fills>"
                    + "<borders count=\"1\"><border/></borders>"
                    + "<cellStyleXfs count=\"1\"><xf/></cellStyleXfs>"
                    + "<cellXfs count=\"5\"><xf xfId=\"0\"/>"
                    + "<xf xfId=\"0\" fontId=\"1\" fillId=\"4\" applyFont=\"1\" applyFill=\"1\"/>"
                    + "<xf xfId=\"0\" fillId=\"2\" applyFill=\"1\"/>"
                    + "<xf xfId=\"0\" fillId=\"3\" applyFill=\"1\"/>"
                    + "<xf xfId=\"0\" fontId=\"1\" applyFont=\"1\"/></cellXfs></styleSheet>");
                // Written last, with the same i+1 numbering the overrides and relationships
                // already refer to.
                for (int i = 0; i < list.Count; i++)
                    Entry(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", SheetXml(list[i]));
            }
        }

        static string SheetXml(XlsxSheet sheet)
        {
            var s = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            s.Append("<row r=\"1\">");
            for (int c = 0; c < sheet.Header.Count; c++)
                s.Append(Cell(c, 1, sheet.Header[c], 1, null));
            s.Append("</row>");
            for (int r = 0; r < sheet.Rows.Count; r++)
            {
                // Data starts under the header, so Rows[0] becomes row 2 and Rows[4] becomes row
                // 6.
                int rowNo = r + 2;
                s.Append("<row r=\"" + rowNo + "\">");
                var row = sheet.Rows[r] ?? new object[0];
                for (int c = 0; c < row.Length; c++)
                {
                    var cell = row[c] as XlsxCell;
                    // Only XlsxCell entries carry a style or formula; any other value gets format
                    // 0 and no formula.
                    s.Append(cell != null
                        ? Cell(c, rowNo, cell.Value, StyleIndex(cell.Style), cell.Formula)
                        : Cell(c, rowNo, row[c], 0, null));
                }
                s.Append("</row>");
            }
            s.Append("</sheetData></worksheet>");
            return s.ToString();
        }

        static int StyleIndex(XlsxStyle style)
        {
            // Returns an index into cellXfs. Index 1, the header format, is not reachable from
            // XlsxStyle, and Normal or any unlisted value maps to 0.
            switch (style)
            {
                case XlsxStyle.ToFill: return 2;
                case XlsxStyle.Estimate: return 3;
                case XlsxStyle.Total: return 4;
                default: return 0;
            }
        }

        static string Cell(int column, int row, object value, int style, string formula)
        {
            string r = Ref(column, row);
            // Format 0 is the default, so the s attribute is left off.
            string st = style == 0 ? string.Empty : " s=\"" + style + "\"";
            string f = string.IsNullOrEmpty(formula) ? string.Empty : "<f>" + X(formula) + "</f>";
            switch (value)
            {
                case null:
                    // A styled or formula cell still appears; a plain empty one is left out.
                    return f.Length == 0 && style == 0 ? string.Empty : "<c r=\"" + r + "\"" + st + ">" + f + "</c>";
                // Booleans are written as t="b" with 1 or 0.
                case bool b:
                    return "<c r=\"" + r + "\"" + st + " t=\"b\">" + f + "<v>" + (b ? "1" : "0") + "</v></c>";
                // A double NaN or infinity has no number form in a cell, so it keeps its style and
                // formula but gets no value.
                case double d when double.IsNaN(d) || double.IsInfinity(d):
                    return "<c r=\"" + r + "\"" + st + ">" + f + "</c>";
                case double _:
                case float _:
                case decimal _:
                case int _:
                case long _:
                case short _:
                case byte _:
                    // The invariant culture keeps '.' as the decimal separator, so 1.5 is written
                    // "1.5" whatever the machine's locale.
                    return "<c r=\"" + r + "\"" + st + ">" + f + "<v>" + Convert.ToString(value, CultureInfo.InvariantCulture) + "</v></c>";
                default:
                    // A text value with a formula is the formula's cached string result, so it is
                    // written as t="str" with the formula. Otherwise the text goes in inline, with
                    // xml:space="preserve" keeping leading and trailing spaces.
                    if (f.Length > 0)
                        return "<c r=\"" + r + "\"" + st + " t=\"str\">" + f + "<v>" + X(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</v></c>";
                    return "<c r=\"" + r + "\"" + st + " t=\"inlineStr\"><is><t xml:space=\"preserve\">"
                        + X(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</t></is></c>";
            }
        }

        /// <summary>Excel sheet names: at most 31 characters, none of []:*?/\, unique ignoring case.</summary>
        static List<string> UniqueNames(List<XlsxSheet> sheets)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            for (int i = 0; i < sheets.Count; i++)
            {
                // Each forbidden character becomes '_' before trimming, so "Pump/Valves" becomes
                // "Pump_Valves".
                var name = new string((sheets[i].Name ?? string.Empty).Select(ch => "[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch).ToArray()).Trim();
                // A name that is null, blank or only spaces falls back to its 1-based position,
                // such as "Sheet3".
                if (name.Length == 0) name = "Sheet" + (i + 1);
                if (name.Length > 31) name = name.Substring(0, 31);
                string candidate = name;
                // Add returns false for a name already used, ignoring case, so "Zones" and "ZONES"
                // clash. The later one becomes "ZONES (2)", then " (3)" and so on. A 31-character
                // base is cut to 27 so that " (2)" still fits within 31.
                for (int n = 2; !used.Add(candidate); n++)
                {
                    string suffix = " (" + n + ")";
                    candidate = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
                }
                result.Add(candidate);
            }
            return result;
        }

        static string X(string text)
        {
            // Control characters other than tab and line breaks are not allowed in XML 1.0.
            var clean = new string((text ?? string.Empty).Where(ch => ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r').ToArray());
            // Escape turns <, >, &, " and ' into entities, which keeps the text valid both as
            // element content and inside attribute quotes.
            return SecurityElement.Escape(clean);
        }

        static void Entry(ZipArchive zip, string path, string xml)
        {
            var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
            // The encoder writes no byte-order mark, so the XML declaration is the first thing in
            // the part. Disposing the writer closes the entry stream before the next entry is
            // created, which create mode requires.
            using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            {
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                w.Write(xml);
            }
        }
    }
}
