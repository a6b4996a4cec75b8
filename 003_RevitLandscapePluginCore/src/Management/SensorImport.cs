using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Bringing sensor data into the farm (1.5.6): reading farm sensor exports as they
    /// come — CSV/XLSX exports and logger tables — not an agronomic interpretation,
    /// the raw series.
    ///
    /// What comes with the client's files is checked, not trusted. A date is a date or
    /// nothing, and a reading outside its quantity's physical range is a machine fault,
    /// not a measurement: it is thrown out with a counter rather than put into a series
    /// that would draw a lie. The same file loaded twice brings nothing new beyond
    /// replacing what is already in the farm's series: the key of a reading is its
    /// series (source, quantity, name, zone, depth) and its minute, so re-loading a day
    /// replaces instead of duplicating.
    /// </summary>
    public static class SensorImport
    {
        // Formats not to guess. A date is not recognised from a culture, but from the
        // agreement between its parts, and a 03/05/2026 is read day first unless it has
        // been told MonthFirst. ISO is the only format that needs no telling.
        private static readonly string[] DayFirst =
        {
            "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy H:mm", "dd/MM/yyyy",
            "d/M/yyyy HH:mm", "d/M/yyyy H:mm", "d/M/yyyy",
            "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd-MM-yyyy", "dd.MM.yyyy HH:mm",
            "dd.MM.yyyy", "dd/MM/yy HH:mm", "dd/MM/yy"
        };

        /// <summary>
        /// Tried only when the profile says MonthFirst; it is the only list with an AM/PM form.
        /// </summary>
        private static readonly string[] MonthFirstFormats =
        {
            "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm", "M/d/yyyy H:mm", "M/d/yyyy h:mm tt",
            "MM/dd/yyyy", "M/d/yyyy"
        };

        /// <summary>
        /// Tried before either culture list. These forms come back as UTC, while the day-first and
        /// month-first forms keep an unspecified kind.
        /// </summary>
        private static readonly string[] Iso =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ",
            "yyyy-MM-dd", "yyyy/MM/dd HH:mm", "yyyy/MM/dd"
        };

        // ----------------------------------------------------------------- file reading

        /// <summary>
        /// A file as rows of cells, whichever it is: an export can be CSV, a logger<br />
        /// can give an Excel file. An .xlsx is a zip of XML with the strings relegated
        /// to a table — it is opened as is, without Excel and without a library.
        /// </summary>
        public static List<string[]> ReadTable(string path)
        {
            return Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? ReadXlsx(File.ReadAllBytes(path))
                : ReadCsv(File.ReadAllText(path));
        }

        /// <summary>CSV with the separator it declares: ; , tab or |, with the quoting that a
        /// text carrying its separator is due.</summary>
        public static List<string[]> ReadCsv(string text)
        {
            // Blank and whitespace-only lines are dropped before the separator is chosen, so they
            // never become rows.
            List<string> lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n').Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count == 0) return new List<string[]>();

            // ";" or "," ? The one that gives the most cells on the median line.
            // The farm's sensors giving decimals with the comma, ";" becomes the dialect
            // much more often than one would expect.
            List<string> sample = lines.Take(20).ToList();
            // The median is taken over at most 20 lines, at index Count/2. A tie keeps the earlier
            // separator in this order, so "a;b,c" splits on ';'.
            char sep = new[] { ';', ',', '\t', '|' }
                .OrderByDescending(c => sample.Select(l => Split(l, c).Length)
                    .OrderBy(x => x).ToList()[sample.Count / 2])
                .First();
            return lines.Select(l => Split(l, sep)).ToList();
        }

        /// <summary>
        /// Quotes are removed, not kept, and cells are trimmed. With ';', the line "a;b";"x""y"
        /// gives the cells a;b and x"y.
        /// </summary>
        private static string[] Split(string line, char sep)
        {
            List<string> cells = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // A doubled quote counts as a literal only inside a quoted cell.
                    if (q && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else q = !q;
                }
                else if (c == sep && !q) { cells.Add(cur.ToString().Trim()); cur.Clear(); }
                else cur.Append(c);
            }
            // The last cell is always added, so "a;" gives two cells and an empty line gives one.
            cells.Add(cur.ToString().Trim());
            return cells.ToArray();
        }

        /// <summary>The first sheet of an .xlsx, read without Excel: the shared strings
        /// are the table apart, each sheet's cells refer to them by their index, and a
        /// cell is named by the letter of its column. Only the first sheet, which is
        /// where a logger or a farm puts its data.</summary>
        public static List<string[]> ReadXlsx(byte[] bytes)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                List<string> strings = new List<string>();
                // Shared strings are optional; a workbook without them has only inline or literal
                // values.
                ZipArchiveEntry shared = zip.GetEntry("xl/sharedStrings.xml");
                if (shared != null)
                    using (Stream s = shared.Open())
                        strings = XDocument.Load(s).Root.Elements(ns + "si").Select(si =>
                            string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();

                // The first sheet by its name: sorting the names as text alone would put
                // sheet10 before sheet2, so the shorter name goes first.
                ZipArchiveEntry first = zip.Entries.Where(e => e.FullName
                        .StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                        && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (first == null) return new List<string[]>();
                List<string[]> rows = new List<string[]>();
                using (Stream s = first.Open())
                {
                    // Rows missing from the sheet XML are not emitted, so list positions need not
                    // match sheet row numbers.
                    foreach (XElement row in XDocument.Load(s).Descendants(ns + "row"))
                    {
                        SortedDictionary<int, string> cells = new SortedDictionary<int, string>();
                        int next = 0;
                        foreach (XElement c in row.Elements(ns + "c"))
                        {
                            string r = (string)c.Attribute("r");
                            // Without an "r" reference, a cell takes the column after the previous
                            // one.
                            int col = r != null ? ColumnIndex(r) : next;
                            next = col + 1;
                            // A <v> value comes first; otherwise the inline-string text runs are
                            // joined.
                            string v = c.Element(ns + "v") is XElement el
                                ? el.Value
                                : string.Concat(c.Descendants(ns + "t").Select(t => t.Value));
                            // t="s" marks a shared-string index; an index out of range keeps the
                            // raw text.
                            if ((string)c.Attribute("t") == "s"
                                && int.TryParse(v, out int si) && si < strings.Count)
                                v = strings[si];
                            // If two cells name the same column, the later one wins.
                            cells[col] = v ?? string.Empty;
                        }
                        if (cells.Count == 0) continue;
                        // The width is the highest column plus one, and gaps are filled with "".
                        // Cells in A and C give three entries with "" in the middle.
                        string[] line = new string[cells.Keys.Max() + 1];
                        for (int i = 0; i < line.Length; i++)
                            line[i] = cells.TryGetValue(i, out string v) ? v : string.Empty;
                        rows.Add(line);
                    }
                }
                return rows;
            }
        }

        /// <summary>"K37" → 10 — the index of the column named by a cell.</summary>
        private static int ColumnIndex(string reference)
        {
            // "AA" gives 1*26+1 = 27, which becomes 26. Reading stops at the first non-letter, and
            // a reference with no letters gives -1.
            int col = 0;
            foreach (char c in reference)
            {
                if (!char.IsLetter(c)) break;
                col = col * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            }
            return col - 1;
        }

        /// <summary>A number of either convention: spaces, non-breaking ones too, are
        /// dropped as thousands groups, and a single comma with no dot is a decimal
        /// point. Anything else is read invariant; NaN and infinity are no number.</summary>
        public static double? Number(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
            // "1 234,5" becomes 1234.5. "1,234" becomes 1.234. With two commas, or a comma and a
            // dot, the value is parsed as is, and thousands separators are not allowed.
            if (s.Count(c => c == ',') == 1 && !s.Contains('.')) s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture,
                       out double v)
                   && !double.IsNaN(v) && !double.IsInfinity(v)
                ? (double?)v : null;
        }

        /// <summary>A measurement time from the forms sensors use: ISO, d/m/y and m/d/y,
        /// a decimal day serial (Excel), and a time column apart when one carries only
        /// the time of day. Nothing is guessed between the cultures: a date whose parts
        /// cannot be told apart is d/m/y unless the form says otherwise.</summary>
        public static DateTime? Time(string date, string timeOfDay, bool monthFirst)
        {
            if (string.IsNullOrWhiteSpace(date)) return null;
            string d = date.Trim();
            DateTime? at = null;
            // The order matters: ISO first, then the culture list the profile chose, then a day
            // serial.
            if (DateTime.TryParseExact(d, Iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime iso))
                at = iso;
            else if (DateTime.TryParseExact(d, monthFirst ? MonthFirstFormats : DayFirst,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local))
                at = local;
            else
            {
                // Days count from 1899-12-30, so 44927 is 2023-01-01 and 45000.5 is 2023-03-15
                // 12:00. Both bounds are exclusive.
                double? serial = Number(d);
                // An Excel date: a decimal day serial, nothing else the column carried
                // and parseable only as a number. 20000 is 1954 — a figure below it in
                // a date column is an index, not a day.
                if (serial is double x && x > 20000 && x < 80000)
                    at = new DateTime(1899, 12, 30).AddDays(x);
            }
            if (at == null) return null;
            // A separate time of day replaces any time the date carried. If it cannot be read, the
            // date's own time stays.
            if (!string.IsNullOrWhiteSpace(timeOfDay))
            {
                string t = timeOfDay.Trim();
                // "14:30" is read as a time span. A fraction such as 0,75 is read as 18:00.
                if (TimeSpan.TryParse(t, CultureInfo.InvariantCulture, out TimeSpan span))
                    at = at.Value.Date + span;
                else if (Number(t) is double fraction && fraction >= 0 && fraction < 1)
                    at = at.Value.Date.AddDays(fraction);
            }
            return at;
        }

        // ------------------------------------------------------------------- the map

        /// <summary>Puts column names to the meaning they carry. It is only a
        /// suggestion — the profile is shown and corrected before anything is drawn.
        /// <paramref name="rows"/> decides which row of the file is the header (the
        /// first of the first ten whose cells are mostly text), on which column a time
        /// is, and on which a reading is — a column whose values are not numbers is
        /// never offered as one.</summary>
        public static (int Header, SensorImportProfile Profile) Guess(List<string[]> rows)
        {
            // Falls back to row 0 when none of the first ten rows qualifies.
            int head = 0;
            for (int i = 0; i < Math.Min(10, rows.Count); i++)
                if (rows[i].Count(c => !string.IsNullOrWhiteSpace(c) && Number(c) is null)
                    >= Math.Max(2, rows[i].Length / 2)) { head = i; break; }
            string[] names = head < rows.Count ? rows[head] : new string[0];
            // Only 30 data rows are sampled for every guess below.
            List<string[]> data = rows.Skip(head + 1).Take(30).ToList();

            // Equal header rows give equal signatures, whatever their data.
            SensorImportProfile p = new SensorImportProfile
            {
                Signature = string.Join("|", names.Select(n => n.Trim())),
            };
            // The match is a case-insensitive substring match, and the first matching heading
            // wins.
            int ti = Array.FindIndex(names, n => Regex.IsMatch(n ?? string.Empty, "date|time|heure|horodat|timestamp|تاريخ|وقت|jour|day",
                    RegexOptions.IgnoreCase));
            // The fallback needs dates, read day first, in more than half the sampled rows. With
            // no such column, or no data, FirstOrDefault gives column 0.
            if (ti < 0)
                // A time whose heading a file does not carry: the column whose cells read as dates is it.
                ti = Enumerable.Range(0, names.Length).FirstOrDefault(i =>
                    data.Count(r => i < r.Length && Time(r[i], null, false) != null) > data.Count / 2);
            p.TimeColumn = Math.Max(0, ti);
            // A logger may keep the time of day apart — a Date column and a Time column:
            // a column that is only a time joins the reading's date, it is not its reading.
            int tod = Array.FindIndex(names, n => Regex.IsMatch(n ?? string.Empty, "^(time|heure|hour|وقت)$",
                RegexOptions.IgnoreCase));
            // A lone "Time" heading is itself the time column, so no separate time of day is set.
            if (tod >= 0 && tod != p.TimeColumn) p.TimeOfDayColumn = tod;
            // A date whose second field goes above twelve while the first never does is
            // month first; anything else is read day first.
            var firsts = data.Select(r => p.TimeColumn < r.Length
                    ? Regex.Match(r[p.TimeColumn], @"^(\d{1,2})[/.-](\d{1,2})[/.-]\d{2,4}")
                    : System.Text.RegularExpressions.Match.Empty)
                .Where(m => m.Success).ToList();
            // "05/13/2026" with no first field above 12 makes the file month first. "13/05/2026",
            // all-ambiguous "03/05" dates, or no d/m/y match at all leave it day first.
            p.MonthFirst = firsts.Count > 0
                && firsts.All(m => int.Parse(m.Groups[1].Value) <= 12)
                && firsts.Any(m => int.Parse(m.Groups[2].Value) > 12);
            for (int i = 0; i < names.Length; i++)
            {
                if (i == p.TimeColumn || i == p.TimeOfDayColumn) continue;
                // Of 30 sampled rows, 15 must be numbers. With no data rows the threshold is 1, so
                // no column is offered.
                if (data.Count(r => i < r.Length && Number(r[i]) != null)
                    < Math.Max(1, data.Count / 2)) continue;
                // Kind may be null for an unrecognised name. The column is still listed, but Run
                // skips it.
                string kind = SensorKinds.Guess(names[i]);
                p.Columns.Add(new SensorColumn
                {
                    Index = i, Name = names[i], Kind = kind,
                    DepthCm = kind != null && SensorKinds.IsSoil(kind)
                        ? SensorKinds.Depth(names[i]) : null,
                });
            }
            return (head, p);
        }

        /// <summary>The rows of a file through the map — which may have been changed
        /// since it was last given. A series is the measured quantity in its place of
        /// measurement: the same quantity at a different depth or in another zone is
        /// another series, and joins nothing already in the farm. A reading outside the
        /// quantity's physical range is thrown out with a count; a row without a time
        /// is counted and skipped, and an empty cell writes nothing.</summary>
        public static SensorImportResult Run(List<SensorSeries> farm, List<string[]> rows,
            int headerRow, SensorImportProfile p, string source, string zoneId, DateTime today)
        {
            SensorImportResult res = new SensorImportResult();
            // One series per mapped column — a farm's export lays a depth per column,
            // and the depth is part of what the series is.
            Dictionary<SensorColumn, (SensorSeries S, Dictionary<long, int> At)> des =
                new Dictionary<SensorColumn, (SensorSeries, Dictionary<long, int>)>();
            foreach (SensorColumn col in p.Columns.Where(c => c.Kind != null))
            {
                // Depth is compared exactly, and a null depth matches only a null depth.
                SensorSeries s = farm.FirstOrDefault(x => x.Source == source
                    && x.Kind == col.Kind && x.Name == col.Name && x.ZoneId == zoneId
                    && x.DepthCm == col.DepthCm);
                if (s == null)
                {
                    s = new SensorSeries
                    { Name = col.Name, Source = source, Kind = col.Kind,
                      DepthCm = col.DepthCm, ZoneId = zoneId };
                    farm.Add(s);
                }
                // Stamped on every mapped series, even one no row reaches.
                s.ImportedOn = ManagementDates.Of(today);
                Dictionary<long, int> at = new Dictionary<long, int>();
                // The minute index is built from what is already there, so re-loading replaces
                // values. If stored minutes repeat, the last position wins.
                for (int i = 0; i < s.T.Count; i++) at[s.T[i]] = i;
                des[col] = (s, at);
                res.Series.Add(s);
            }
            foreach (string[] c in rows.Skip(headerRow + 1))
            {
                DateTime? t = p.TimeColumn < c.Length
                    ? Time(c[p.TimeColumn],
                        p.TimeOfDayColumn is int tod && tod < c.Length ? c[tod] : null,
                        p.MonthFirst)
                    : null;
                // Counted once per row, not per column.
                if (t == null) { res.RowsWithoutTime++; continue; }
                // Readings within one minute share a key: 10:00:10 then 10:00:50 leave one value,
                // the later one.
                long m = SensorSeries.Minutes(t.Value);
                foreach (var d in des)
                {
                    double? v = d.Key.Index < c.Length ? Number(c[d.Key.Index]) : null;
                    if (v == null) continue;
                    var phys = SensorKinds.Range(d.Key.Kind);
                    // Both bounds are inclusive.
                    if (v.Value < phys.Min || v.Value > phys.Max) { res.Rejected++; continue; }
                    SensorSeries s = d.Value.S;
                    Dictionary<long, int> at = d.Value.At;
                    // Also counts a minute repeated inside the same file.
                    if (at.TryGetValue(m, out int i)) { s.V[i] = v.Value; res.Replaced++; }
                    else
                    {
                        at[m] = s.T.Count;
                        s.T.Add(m); s.V.Add(v.Value);
                        res.Added++;
                    }
                    // From and To cover only stored readings, not rejected ones.
                    if (res.From == null || t < res.From) res.From = t;
                    if (res.To == null || t > res.To) res.To = t;
                }
            }
            // Appending keeps the index positions valid during the loop; the order is fixed only
            // afterwards.
            foreach (SensorSeries s in res.Series) Sort(s);
            // A series the new rows could not feed is not an empty series in the farm.
            farm.RemoveAll(s => s.T.Count == 0);
            res.Series.RemoveAll(s => s.T.Count == 0);
            return res;
        }

        // ---- a reading logged one at a time (a gateway, a hand-written integration) --

        /// <summary>The same series as <see cref="Run"/> — the same range rule, the
        /// same minute key, the same counts — for readings that arrive one at a time
        /// instead of in a file. A reading sent again for the same minute replaces
        /// the one already there.</summary>
        public static SensorImportResult Merge(List<SensorSeries> farm,
            IEnumerable<SensorReading> readings, DateTime today)
        {
            SensorImportResult res = new SensorImportResult();
            // Series are keyed by identity, each with its own minute index.
            Dictionary<SensorSeries, Dictionary<long, int>> at =
                new Dictionary<SensorSeries, Dictionary<long, int>>();
            foreach (SensorReading r in readings)
            {
                // A null reading or an unknown kind counts as rejected.
                if (r == null || !SensorKinds.All.Contains(r.Kind)) { res.Rejected++; continue; }
                var phys = SensorKinds.Range(r.Kind);
                if (r.Value < phys.Min || r.Value > phys.Max) { res.Rejected++; continue; }
                // A depth sent with a non-soil reading is dropped, so it never splits a series.
                double? depth = SensorKinds.IsSoil(r.Kind) ? r.DepthCm : null;
                string device = string.IsNullOrWhiteSpace(r.Device) ? "Sensor" : r.Device;
                // ZoneId is not compared, so a reading can join a series that carries a zone.
                SensorSeries s = farm.FirstOrDefault(x =>
                    x.Source == r.Source && x.Name == device && x.Kind == r.Kind
                    && x.DepthCm == depth);
                if (s == null)
                {
                    s = new SensorSeries
                    { Name = device, Source = r.Source, Kind = r.Kind, DepthCm = depth };
                    farm.Add(s);
                }
                // On first contact in this call, the series is indexed, stamped and listed once.
                if (!at.TryGetValue(s, out Dictionary<long, int> m))
                {
                    at[s] = m = new Dictionary<long, int>();
                    for (int i = 0; i < s.T.Count; i++) m[s.T[i]] = i;
                    s.ImportedOn = ManagementDates.Of(today);
                    res.Series.Add(s);
                }
                long key = SensorSeries.Minutes(r.Time);
                if (m.TryGetValue(key, out int n)) { s.V[n] = r.Value; res.Replaced++; }
                else
                {
                    m[key] = s.T.Count;
                    s.T.Add(key); s.V.Add(r.Value);
                    res.Added++;
                }
                if (res.From is null || r.Time < res.From) res.From = r.Time;
                if (res.To is null || r.Time > res.To) res.To = r.Time;
            }
            // Every series listed here received at least one reading, so none needs removing.
            foreach (SensorSeries s in res.Series) Sort(s);
            return res;
        }

        private static void Sort(SensorSeries s)
        {
            // OrderBy is stable, and T and V follow the same permutation, so pairs stay aligned.
            // Both lists are replaced, not reordered in place.
            List<int> o = Enumerable.Range(0, s.T.Count).OrderBy(i => s.T[i]).ToList();
            s.T = o.Select(i => s.T[i]).ToList();
            s.V = o.Select(i => s.V[i]).ToList();
        }

        // --------------------------------------------------------------- reductions

        /// <summary>A series by its days: a sum for what fell, a mean for everything else —
        /// the same rule as the agronomic weather.</summary>
        public static List<SensorDay> Daily(SensorSeries s, DateTime from, DateTime to)
        {
            Dictionary<DateTime, SensorDay> d = new Dictionary<DateTime, SensorDay>();
            bool sum = SensorKinds.Sums(s.Kind);
            for (int i = 0; i < s.T.Count; i++)
            {
                DateTime t = SensorSeries.Time(s.T[i]);
                // Only readings from 'from' up to the end of the day of 'to' count.
                if (t < from || t >= to.AddDays(1)) continue;
                DateTime day = t.Date;
                if (!d.TryGetValue(day, out SensorDay row))
                    d[day] = row = new SensorDay { Day = day, Min = double.MaxValue,
                        Max = double.MinValue };
                // Readings of 10 and 14 give a mean of 12. Rain of 0.2 and 0.4 gives a sum of 0.6.
                row.Value += s.V[i]; row.Count++;
                row.Min = Math.Min(row.Min, s.V[i]);
                row.Max = Math.Max(row.Max, s.V[i]);
            }
            // Every day holds at least one reading, so Count is never zero.
            foreach (SensorDay row in d.Values) if (!sum) row.Value /= row.Count;
            // Days without readings are absent, not zero.
            return d.Values.OrderBy(x => x.Day).ToList();
        }
    }
}
