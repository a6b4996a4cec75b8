using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Builds the report view model on the same engines the app's panels run. Sections the user
    /// unchecked are not touched at all, and pages and sheet numbers close up around them.
    /// </summary>
    public sealed partial class ReportAssembler
    {
        private Dictionary<string, object> Chip(string speciesId)
        {
            var style = SpeciesStyle(speciesId);
            return D(("fill", style.FillHex), ("ring", style.RingHex), ("cycled", style.Cycled),
                ("common", CommonName(speciesId)), ("scientific", Scientific(speciesId)));
        }

        private ReportImage Image(string key)
            => _in.Images.TryGetValue(key, out var image) ? image : null;

        // ------------------------------------------------- pagination & the package

        /// <summary>Sections are off by name; the count in "Page x of y" drops with them.</summary>
        private bool On(ReportText.SectionDef section)
            => _in.ExcludedSections == null || !_in.ExcludedSections.Contains(section.Key);

        /// <summary>A numbered section keeps its number when an earlier one is turned off.</summary>
        private string NumberOf(ReportText.SectionDef section)
        {
            // With nothing optional and nothing excluded, the fixed numbers already match the
            // printed order.
            bool crops = _in.Crops != null && _in.Crops.Count > 0;
            bool animals = _in.Animals?.HasAnimals == true;
            if (!crops && !animals && (_in.ExcludedSections == null || _in.ExcludedSections.Count == 0))
            {
                return section.Num;
            }

            // Summary, site data and design always hold 1 to 3. Then come the analyses still on,
            // in their defined order, so excluding the first one makes the next one number 4.
            var ordered = new List<ReportText.SectionDef> { ReportText.Summary, ReportText.SiteData, ReportText.Design };
            ordered.AddRange(ReportText.Analyses.Where(On));
            if (crops)
            {
                ordered.Add(ReportText.Crops);
            }

            if (animals)
            {
                ordered.Add(ReportText.Animals);
            }

            ordered.Add(ReportText.Appendix);

            // A section missing from the rebuilt list keeps its own fixed number.
            int idx = ordered.FindIndex(s => s.Key == section.Key);
            return idx < 0 ? section.Num : (idx + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A new sheet of the section. heading is another name for the subtitle; wide sheets use the
        /// full page width, and the first sheet of the report is marked as such.
        /// </summary>
        private Dictionary<string, object> Sheet(ReportText.SectionDef section, string kind,
            bool showTitle = true, string subtitle = null, bool wide = false, string heading = null, bool first = false)
        {
            // "_sec" is internal and lets sheets be found again by section key when pages are
            // numbered.
            var s = D(("kind", kind), ("a3", _a3), ("showTitle", showTitle), ("subtitle", subtitle ?? heading),
                ("wide", wide), ("first", first),
                ("section", D(("num", NumberOf(section)), ("title", section.Title), ("short", section.Short),
                              ("contents", section.Contents.ToList()))), ("_sec", section.Key));
            _sheets.Add(s);
            return s;
        }

        /// <summary>Returns the sheet itself.</summary>
        private Dictionary<string, object> NextOf(Dictionary<string, object> sheet) => sheet;

        /// <summary>
        /// "long" marks values longer than 6 characters so the tile can shrink them. "123456" is
        /// not long, "1234567" is.
        /// </summary>
        private static List<Dictionary<string, object>> Stats(
            params (string value, string unit, string label, string tone)[] items)
            => items.Select(i => D(("value", i.value), ("unit", i.unit), ("label", i.label), ("tone", i.tone ?? ""),
                                   ("long", (i.value ?? "").Length > 6))).ToList();

        /// <summary>
        /// A table cell. A right-aligned cell (num, right, rightAlign or align "right") is a figure;
        /// css names extra classes for the template, such as "fw-semibold" or "small".
        /// </summary>
        private static Dictionary<string, object> Cell(string text, bool num = false, string align = null, string css = null,
            bool right = false, bool rightAlign = false)
            => D(("text", text), ("num", num || right || rightAlign || align == "right"), ("css", css));

        /// <summary>
        /// A cell tagged with what it shows (a key such as "sites.distance", also its class in
        /// the template) and, for a figure, the unit printed after it.
        /// </summary>
        private static Dictionary<string, object> Cell(string text, string key, string unit = null)
            => D(("text", text), ("num", unit != null), ("key", key), ("css", Slug(key)), ("unit", unit));

        /// <summary>A cell showing the range of the values in the format, with its key and unit.</summary>
        private static Dictionary<string, object> RangeCell(List<double> values, string format, string key, string unit = null)
            => Cell(Range(values, v => Num(v, format)), key, unit);

        /// <summary>"3 × " before a group's plants; nothing for a single one.</summary>
        private static string Count(int count) => count > 1 ? count.ToString(CultureInfo.InvariantCulture) + " × " : string.Empty;

        /// <summary>The plants of the ids: one plant's label, or the species and the compact id list.</summary>
        private string Numbers(IEnumerable<int> ids) => GroupName(ids.Distinct().ToList());

        /// <summary>Lower case, with every run of other characters than letters and digits made one "-".</summary>
        private static string Slug(string text)
            => System.Text.RegularExpressions.Regex.Replace((text ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

        private static Dictionary<string, object> Badge(string status, string label)
            => D(("badge", D(("status", status), ("label", label))));

        /// <summary>A column head; numeric, right and rightAlign are other names for num.</summary>
        private static Dictionary<string, object> Col(string label, bool num = false, bool numeric = false,
            bool right = false, bool rightAlign = false)
            => D(("label", label), ("num", num || numeric || right || rightAlign));

        private static List<Dictionary<string, object>> InfoBars(IEnumerable<(string kind, string title, string text)> bars)
            => bars.Select(b => D(("kind", b.kind), ("title", b.title), ("text", b.text))).ToList();

        private static List<Dictionary<string, object>> InfoBars(params (string kind, string title, string text)[] bars)
            => InfoBars((IEnumerable<(string kind, string title, string text)>)bars);

        /// <summary>The maps of a sheet, as the template reads them.</summary>
        private List<Dictionary<string, object>> ViewMaps(List<ReportImage> maps) => maps.Select(MapDict).ToList();

        private Dictionary<string, object> MapDict(ReportImage image) => D(
            ("title", image.Title), ("unit", image.Unit), ("src", image.Src), ("ramp", image.Ramp),
            ("ticks", image.Ticks.ToList()),
            ("legendItems", image.LegendItems.Select(l => D(("label", l.label), ("fill", l.fill), ("ring", l.ring))).ToList()),
            ("showNorth", true),
            ("hasRange", image.Min.HasValue && image.Max.HasValue),
            ("scaleText", image.ScaleText ?? string.Empty), ("howTo", image.HowTo ?? string.Empty),
            ("min", image.Min.HasValue ? Num(image.Min.Value, "0.##") : "—"),
            ("max", image.Max.HasValue ? Num(image.Max.Value, "0.##") : "—"),
            ("avg", image.Average.HasValue ? Num(image.Average.Value, "0.##") : "—"));

        /// <summary>Splits a list into pages of the given size; an empty list still gets one page.</summary>
        private static List<List<T>> Chunk<T>(IReadOnlyList<T> items, int size)
        {
            var chunks = new List<List<T>>();
            // Size must be positive; with zero the index never advances.
            for (int i = 0; i < items.Count; i += size)
            {
                chunks.Add(items.Skip(i).Take(size).ToList());
            }

            // An empty schedule still prints one (empty) page.
            if (chunks.Count == 0)
            {
                chunks.Add(new List<T>());
            }

            return chunks;
        }

        // ------------------------------------------------------------------ package

        private Dictionary<string, object> Assemble()
        {
            BuildSiteData();
            BuildDesign();
            BuildOrchard();
            BuildZoneChapters();
            BuildAnalyses();
            BuildAppendix();

            // The summary is written last (so its report-wide tiles see the whole study) but reads
            // first, and "Page x of y" counts include it from the very first page.
            var summary = BuildSummary();
            // The summary must be at the front before the numbering loop below runs, or every page
            // number would be off by one.
            _sheets.Remove(summary);
            _sheets.Insert(0, summary);

            // Front matter rides in front of the summary.
            InsertFrontMatter();

            // Sheet order here is the printed order. Sheets are added in build order, then the
            // summary goes to the front and the front matter ahead of it.
            for (int i = 0; i < _sheets.Count; i++)
            {
                _sheets[i]["pageN"] = i + 2; // cover is page 1
            }

            // Site data is its own sheet; Tolerance / Water / Irrigation cite it by the right page.
            var siteData = _sheets.FirstOrDefault(x => (string)x["_sec"] == ReportText.SiteData.Key);
            // The site-reference line is added only when a site data sheet exists. The three
            // citing sections also need sheets of their own.
            if (siteData != null)
            {
                foreach (string key in new[] { ReportText.Tolerance.Key, ReportText.Water.Key, ReportText.Irrigation.Key })
                {
                    var s = _sheets.FirstOrDefault(x => (string)x["_sec"] == key);
                    if (s != null)
                    {
                        s["siteRefPage"] = siteData["pageN"];
                        s["siteRef"] = $"Site data used (soil, water, climate): page {siteData["pageN"]}";
                    }
                }
            }

            foreach (var (cell, key) in _statusPages)
            {
                int idx = _sheets.FindIndex(s => (string)s["_sec"] == key);
                // This uses the same "+2" rule as pageN. A section with no sheet, such as an
                // unchecked one, gets page 0.
                cell["page"] = idx >= 0 ? idx + 2 : 0;
            }
            // This must run after the numbering loop, because it copies pageN from the target
            // sheet.
            foreach (var (from, to) in _continuations)
            {
                from["continuesOn"] = to["pageN"];
            }

            // Cover tiles are built only now, so the issue count covers every section that was
            // built.
            var cover = D(("stats", CoverStats()));
            FillFrontMatter(cover);

            // pageTotal counts the cover as well. For example, 12 sheets print as "of 13".
            var result = D(
                ("report", D(("lang", ReportLanguages.Code(_in.Language ?? ReportLanguage.English)), ("dir", ReportLanguages.Direction(_in.Language ?? ReportLanguage.English)), ("a3", _a3),
                              ("dateText", Date(_in.ReportDate)), ("author", _in.AuthorName),
                              ("scope", _in.Scope != null && _in.Scope.IsPartial ? _in.Scope.Label : null))),
                ("project", D(("name", _in.ProjectName), ("description", _in.ProjectDescription), ("revitTitle", _in.RevitTitle ?? "—"))),
                ("site", D(("label", string.IsNullOrWhiteSpace(_in.SiteLabel) ? "Project site" : _in.SiteLabel),
                           ("latText", LatText()), ("lonText", LonText()))),
                ("analysis", D(("dateText", Date(_in.AnalysisDate)), ("yearText", YearText()))),
                ("app", D(("version", _in.AppVersion))),
                ("company", D(("logo", _in.CompanyLogoSrc), ("name", _in.CompanyName))),
                ("client", D(("logo", _in.ClientLogoSrc), ("name", _in.ClientName))),
                ("cover", cover),
                ("maps", D(("plan", D(("src", Image("plan")?.Src))))),
                ("sheets", _sheets),
                ("pageTotal", _sheets.Count + 1));

            if (_in.SignoffRoles.Count > 0)
            {
                result["signoff"] = D(("roles", _in.SignoffRoles));
            }

            return result;
        }

        private void BuildAnalyses()
        {
            // Unchecked sections are skipped; issues raised by a section are tagged with its key.
            void Run(ReportText.SectionDef section, Action build)
            {
                if (!On(section))
                {
                    return;
                }

                // Only issues appended during this build are tagged. Issues that already name a
                // section keep it.
                int before = _issues.Count;
                build();
                for (int i = before; i < _issues.Count; i++)
                {
                    _issues[i].Section = _issues[i].Section ?? section.Key;
                }
            }

            Run(ReportText.Collision, BuildCollision);
            Run(ReportText.Light, BuildLight);
            Run(ReportText.Water, BuildWater);
            Run(ReportText.Irrigation, BuildIrrigation);
            Run(ReportText.Salinity, BuildSalinity);
            Run(ReportText.Nutrients, BuildNutrients);
            Run(ReportText.Tolerance, BuildTolerance);
            Run(ReportText.Maintenance, BuildMaintenance);
            Run(ReportText.Wind, BuildWind);
            Run(ReportText.Pollination, BuildPollination);
            Run(ReportText.Production, BuildProduction);
            Run(ReportText.Budget, BuildBudget);
            Run(ReportText.Crops, BuildCrops);
            Run(ReportText.Animals, BuildAnimals);
        }

        // ----------------------------------------------------------------- header text

        private static string Date(DateTime date) => date.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// Offsets within 1e-9 of zero read as "now". A positive offset gets an explicit "+", so
        /// 2.5 shows as "+2.5 y".
        /// </summary>
        private string YearText()
            => Math.Abs(_in.YearOffset) < 1e-9 ? "now"
                : (_in.YearOffset > 0 ? "+" : "") + Num(_in.YearOffset, "0.#") + " y";

        /// <summary>
        /// The value is shown unsigned with a hemisphere letter, e.g. -33.8688 becomes "33.87° S".
        /// Zero counts as N.
        /// </summary>
        private string LatText()
            => _in.Latitude.HasValue
                ? $"{Math.Abs(_in.Latitude.Value):0.00}° {(_in.Latitude.Value >= 0 ? "N" : "S")}" : "—";

        private string LonText()
            => _in.Longitude.HasValue
                ? $"{Math.Abs(_in.Longitude.Value):0.00}° {(_in.Longitude.Value >= 0 ? "E" : "W")}" : "—";

        // --------------------------------------------------------------------- cover

        private List<Dictionary<string, object>> CoverStats()
        {
            int count = Plants.Count();
            // Species IDs are compared ignoring case, the same way the legend groups them, so the
            // tile and the legend rows agree.
            int speciesCount = _in.Instances.Select(i => i.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            double fieldArea = _in.AreaBoundaries.Values.Sum(b => PolygonGeometry.AbsoluteArea(b));

            return Stats(
                (count.ToString(CultureInfo.InvariantCulture), null, "Plants", null),
                (speciesCount.ToString(CultureInfo.InvariantCulture), null, "Species", null),
                (fieldArea > 0 ? Group(fieldArea) : "—", fieldArea > 0 ? "m²" : null, "Field area", null),
                (_issues.Count.ToString(CultureInfo.InvariantCulture), null, "Issues found",
                    _issues.Count > 0 ? "problem" : null));
        }

        // --------------------------------------------------------------- plant design

        private List<Dictionary<string, object>> BuildDesign()
        {
            // One row per species with its total count, ordered by common name.
            var legend = _in.Instances.GroupBy(i => i.SpeciesId, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => CommonName(g.Key), StringComparer.OrdinalIgnoreCase).ToList();
            var legendRows = legend.Select(g =>
            {
                var chip = Chip(g.Key);
                chip["qty"] = g.Count();
                return chip;
            }).ToList();

            var pages = PaginateSchedule(legend);

            var plan = Sheet(ReportText.Design, "plan", true, "Plan and legend");
            plan["plan"] = D(("src", Image("plan")?.Src));
            // More than 8 species switch the legend to two columns.
            plan["legendColumns"] = legendRows.Count > 8 ? 2 : 1;
            plan["species"] = legendRows;
            plan["siteFacts"] = _in.SiteFacts.Select(f => D(("k", f.Key), ("v", f.Value))).ToList();

            Dictionary<string, object> previous = null;
            // Each schedule page is linked to the next one, so it can print "continues on page n"
            // once pages are numbered.
            for (int p = 0; p < pages.Count; p++)
            {
                var sched = Sheet(ReportText.Design, "schedule", true, p == 0 ? "Plant schedule" : "Plant schedule · continued");
                sched["rows"] = pages[p];
                if (previous != null)
                {
                    _continuations.Add((previous, sched));
                }

                previous = sched;
            }

            // This returns the plan sheet together with every schedule page.
            return _sheets.Where(s => (string)s["_sec"] == ReportText.Design.Key).ToList();
        }

        // ------------------------------------------------ per-plant rows (orchard) and beds

        /// <summary>
        /// One project-local plant per row, plus the measurements the live model can truthfully give
        /// — the same numbers the app's per-plant panel states, at the plant's age on the horizon.
        /// An area fill gets only a root depth; its other measurement columns are left empty rather than invented.
        /// </summary>
        private List<Dictionary<string, object>> PlantRows(IEnumerable<PlantInstanceDefinition> instances)
        {
            var rows = new List<Dictionary<string, object>>();
            // Rows are ordered by ID, so a merged row's first member is always its lowest ID.
            foreach (var inst in instances.OrderBy(i => i.Id))
            {
                var style = SpeciesStyle(inst.SpeciesId);
                double? height = null, canopy = null, rootWidth = null, rootDepth = null;
                string notes = string.Empty;

                // An area fill gets no height, canopy or root width. Only its root depth is filled
                // in, and only when the species is in the library.
                if (IsArea(inst.Id))
                {
                    notes = "Field / area fill, " + Num(PolygonGeometry.AbsoluteArea(_in.AreaBoundaries[inst.Id]), "0.#") + " m²";
                    if (_in.Library != null && _in.Library.Contains(inst.SpeciesId))
                    {
                        var data = _in.Library.Get(inst.SpeciesId);
                        // The age is clamped at zero, so a plant not yet planted at the horizon is
                        // measured as new.
                        var g = GrowthModel.Compute(data, Math.Max(0, inst.AgeAt(_in.YearOffset)));
                        rootDepth = PlantGeometry.ResolveRoots(inst, g).DepthM;
                        // Only the "estimated" flag from this call is used. The depth shown comes
                        // from the root model above.
                        IrrigationDefaults.LoadDefault().AreaFillRootDepth(data, out bool estimated);
                        notes += estimated ? " - root depth is a default (estimated)" : string.Empty;
                    }
                }
                else if (_in.Library != null && _in.Library.Contains(inst.SpeciesId))
                {
                    var g = GrowthModel.Compute(_in.Library.Get(inst.SpeciesId), Math.Max(0, inst.AgeAt(_in.YearOffset)));
                    // Height is measured from the plant's own base, not from the site datum.
                    height = PlantGeometry.FoliageCylinder(inst, g).ZTopMeters - inst.ZMeters;
                    canopy = g.FoliageWidthM;
                    rootWidth = PlantGeometry.RootCylinder(inst, g).RadiusMeters;
                    rootDepth = PlantGeometry.ResolveRoots(inst, g).DepthM;
                    if (!string.IsNullOrEmpty(inst.HedgeId))
                    {
                        notes = "Hedge";
                    }
                }

                rows.Add(D(
                    ("n", inst.Id),
                    ("code", $"{style.Code}-{inst.Id}"),
                    ("x", inst.XMeters),
                    ("y", inst.YMeters),
                    ("age", Num(Math.Max(0, inst.AgeAt(_in.YearOffset)), "0.#")),
                    ("heightM", height),
                    ("canopyWidthM", canopy),
                    ("rootRadiusM", rootWidth),
                    ("rootDepthM", rootDepth),
                    ("zone", _in.ZoneNameOf(inst) ?? "—"),
                    ("notes", notes),
                    ("_area", IsArea(inst.Id)),
                    ("_code", style.Code)));
            }

            return _combine ? CombineScheduleRows(rows) : rows;
        }

        /// <summary>
        /// Merges rows that match in age, every measurement, zone and notes; area fills are never merged.
        /// A merged row carries its quantity and a compact list of the plant IDs.
        /// </summary>
        private static List<Dictionary<string, object>> CombineScheduleRows(List<Dictionary<string, object>> rows)
        {
            // Sizes are compared at two decimals, so 2.004 and 2.001 both key as "2". A missing
            // measurement keys as "-".
            string Size(object v)
                => v is double d ? d.ToString("0.##", CultureInfo.InvariantCulture) : "-";

            // Each area row keys on its own ID, so it never groups with another row.
            string Key(Dictionary<string, object> r)
                => r["_area"] is true
                    ? "area|" + r["n"]
                    : string.Join("|", r["age"], Size(r["heightM"]), Size(r["canopyWidthM"]), Size(r["rootRadiusM"]),
                        Size(r["rootDepthM"]), r["zone"], r["notes"]);

            var output = new List<Dictionary<string, object>>();
            foreach (var group in rows.GroupBy(Key))
            {
                var grouped = group.ToList();
                // A row that matches nothing stays as it is, without qty or isCombined.
                if (grouped.Count == 1)
                {
                    output.Add(grouped[0]);
                    continue;
                }

                // The merged row copies the first row's ID, position and values. Its code drops
                // the ID suffix, since the IDs go in "ids".
                var combined = new Dictionary<string, object>(grouped[0])
                {
                    ["isCombined"] = true,
                    ["qty"] = grouped.Count,
                    ["code"] = (string)grouped[0]["_code"],
                    ["ids"] = CompactIds(grouped.Select(r => (int)r["n"]).OrderBy(i => i).ToList(), 4)
                };
                output.Add(combined);
            }

            return output;
        }
    }
}
