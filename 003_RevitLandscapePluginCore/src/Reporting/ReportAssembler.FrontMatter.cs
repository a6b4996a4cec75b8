/*
 * Builds the front matter of a landscape report and lays out its paged plant schedule.
 * PaginateSchedule splits species groups into page-sized row lists with repeated heads, sub-totals
 * and a final total, and CanopyArea supplies each group's canopy figure. InsertFrontMatter runs
 * while the body sheets exist but before page numbers are known. It reserves enough contents and
 * map-list sheets at the start of _sheets. Once every sheet has its "pageN", FillFrontMatter fills
 * the cover, the contents cards from ContentCards and the map rows from MapEntries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        // ---------------------------------------------------------------------
        // Plant schedule — sub-totals
        // Plants grouped by species with a sub-total count row after each group.
        // ---------------------------------------------------------------------
        /// <summary>Schedule rows planned page by page: group head · rows · sub-total, and
        /// the plant total always stays on the last page (below 4 spare rows a group
        /// starts a fresh page rather than leaving an orphan head).</summary>
        private List<List<Dictionary<string, object>>> PaginateSchedule(
            List<IGrouping<string, PlantInstanceDefinition>> species)
        {
            // First and later pages share one row budget chosen by paper size; Budget() still
            // tells them apart so only one line needs to change if they ever differ.
            int firstBudget = _a3 ? A3Rows : A4Rows;
            int otherBudget = firstBudget;
            var pages = new List<List<Dictionary<string, object>>> { new List<Dictionary<string, object>>() };
            void NewPage() => pages.Add(new List<Dictionary<string, object>>());
            int Budget() => pages.Count > 1 ? otherBudget : firstBudget;

            foreach (var grp in species)
            {
                var rows = PlantRows(grp);
                int count = grp.Count();
                // A group head is only worth placing if some of its rows can follow it. For
                // example, with a 20-row budget and 17 rows used, 3 spare rows is below 4, so the
                // head moves to a new page.
                if (pages.Last().Count > 0 && Budget() - pages.Last().Count < 4) NewPage();
                pages.Last().Add(D(("speciesHead", grp.Key), ("count", count), ("continued", false)));
                for (int j = 0; j < rows.Count; j++)
                {
                    // Reserving two rows for the last plant keeps its sub-total on the same page,
                    // so a sub-total never opens a page by itself.
                    int need = j == rows.Count - 1 ? 2 : 1;               // last row + sub-total
                    if (Budget() - pages.Last().Count < need)
                    {
                        NewPage();
                        // The repeated head on a spilled page counts against that page's budget
                        // like any other row.
                        pages.Last().Add(D(("speciesHead", grp.Key), ("count", count), ("continued", true)));
                    }
                    pages.Last().Add(rows[j]);
                }
                // Canopy is summed per instance, so one species group mixes the footprints of
                // plants at different ages.
                double canopy = grp.Sum(CanopyArea);
                pages.Last().Add(D(("isSubtotal", true),
                                   ("species", D(("common", CommonName(grp.Key)))),
                                   ("count", count),
                                   ("countText", Plural(count, "plant", null)),
                                   ("canopyArea", Num(canopy, "0.#"))));
            }
            // The total needs one free row. On a full page it starts a page of its own.
            if (Budget() - pages.Last().Count < 1) NewPage();
            pages.Last().Add(D(("isTotal", true),
                               ("plantCount", _in.Instances.Count),
                               ("plantCountText", Plural(_in.Instances.Count, "plant", null)),
                               ("speciesCountText", Plural(species.Count, "species", "species"))));
            return pages;
        }

        /// <summary>Canopy footprint (projected area of the foliage) in m², from the
        /// species growth model at the instance's age.</summary>
        private double CanopyArea(PlantInstanceDefinition instance)
        {
            // A species missing from the library, or no library at all, adds 0 m² rather than
            // failing the schedule.
            if (_in.Library == null || !_in.Library.Contains(instance.SpeciesId)) return 0;
            // Ages before planting are clamped to 0 so the growth model is never asked for a
            // negative age.
            var state = GrowthModel.Compute(_in.Library.Get(instance.SpeciesId),
                                            Math.Max(0, instance.AgeAt(_in.YearOffset)));
            // Foliage is treated as a circle: a 4 m foliage width gives r = 2 and about 12.57 m².
            double r = state.FoliageWidthM / 2.0;
            return Math.PI * r * r;
        }
        /// <summary>Sub-entries (per-zone rows) that fit one printed contents card;
        /// A3 holds more than A4.</summary>
        private int SubEntriesPerCard => _a3 ? 6 : 4;
        /// <summary>Map-list rows per list-of-maps sheet.</summary>
        private int MapRowsPerSheet => _a3 ? 64 : 44;

        /// <summary>Whether a page belongs to the front matter, not a report section.</summary>
        private static bool IsFront(Dictionary<string, object> sheet)
        {
            // Every sheet must carry a "_sec" string; the indexer throws if the key is absent.
            var k = (string)sheet["_sec"];
            return k == ReportText.Contents.Key || k == ReportText.MapList.Key;
        }

        /// <summary>Contents sheets go to the front of the document: a contents page
        /// (spilled across more where the first is full) and, when there is anything to
        /// list, the list of maps. Every page number is resolved after the body paginates,
        /// so the lists are built once the sections are known.</summary>
        private void InsertFrontMatter()
        {
            // Without contents, no front sheets are created, and FillFrontMatter later only fills
            // the cover.
            if (!_in.IncludeContents) return;

            // Maps are counted before any front sheet exists. MapEntries skips front sheets
            // anyway, so the count covers body pages only.
            int maps = MapEntries().Count;
            // Each front sheet is taken out of _sheets here and put back by the single InsertRange
            // at the end, so it ends up at the start exactly once.
            _contentsSheet = Sheet(ReportText.Contents, "contents");
            _sheets.Remove(_contentsSheet);
            var fronts = new List<Dictionary<string, object>> { _contentsSheet };

            // Zone keys are left out of the section count because ContentCards lists zone pages
            // after Design as Design sub-entries.
            int sectionCount = _sheets.Where(s => !((string)s["_sec"]).StartsWith("zone-", StringComparison.Ordinal))
                                      .Select(s => (string)s["_sec"]).Distinct().Count();
            // One extra contents sheet is added for each further CardsPerSheet sections: with 8
            // cards per sheet and 12 sections, the loop runs once (row = 8).
            for (int row = CardsPerSheet; row < sectionCount; row += CardsPerSheet)
            {
                var more = Sheet(ReportText.Contents, "contents");
                _sheets.Remove(more);
                _contentsMore.Add(more);
                fronts.Add(more);
            }
            if (maps > 0)
            {
                // Ceiling division: on A4 (44 rows), 44 maps need 1 sheet and 45 maps need (45 +
                // 43) / 44 = 2.
                int pages = (maps + MapRowsPerSheet - 1) / MapRowsPerSheet;
                for (int i = 0; i < pages; i++)
                {
                    var ml = Sheet(ReportText.MapList, "maplist");
                    _sheets.Remove(ml);
                    _mapListSheets.Add(ml);
                    fronts.Add(ml);
                }
            }
            // Final order is the contents sheet, its continuation sheets, then the map-list
            // sheets, all ahead of the body.
            _sheets.InsertRange(0, fronts);
        }

        /// <summary>Maps in document order: (page sheet, title). Title is null for a whole
        /// page section (site/zone plan), otherwise the map part's row title.</summary>
        private List<(Dictionary<string, object> s, string title)> MapEntries()
        {
            var list = new List<(Dictionary<string, object>, string)>();
            // Document order is the order of _sheets, so map numbers follow page order.
            foreach (var s in _sheets.Where(s => !IsFront(s)))
            {
                // Only a plan with a non-null "src" counts as a map, so a sheet with an empty plan
                // slot adds no entry.
                if (s.TryGetValue("plan", out var p) && p is Dictionary<string, object> pd
                    && pd.TryGetValue("src", out var pv) && pv != null)
                {
                    var key = (string)s["_sec"];
                    var sec = (Dictionary<string, object>)s["section"];
                    // Whole-page plans get a fixed title, "Site plan" or "Zone plan · " plus the
                    // zone's short name, rather than null.
                    list.Add((s, key.StartsWith("zone-", StringComparison.Ordinal)
                        ? "Zone plan · " + sec["short"]
                        : "Site plan"));
                }
                // A sheet can add its whole-page plan and several map parts. A part without a
                // string "title" adds a null title, which later shows as "Map".
                if (s.TryGetValue("maps", out var m) && m is List<Dictionary<string, object>> ms)
                    foreach (var part in ms)
                        list.Add((s, part.TryGetValue("title", out var t) ? t as string : null));
            }
            return list;
        }

        /// <summary>Cover tiles, analyses list and contents entries carry their page
        /// numbers at render time — only known once everything paginated.</summary>
        private void FillFrontMatter(Dictionary<string, object> cover)
        {
            var cards = ContentCards();
            // The page total counts one page beyond _sheets: with 7 cards and 22 sheets, the text
            // reads "7 sections · 23 pages".
            int a4 = _sheets.Count + 1;
            string sectionsPages = $"{cards.Count} sections · {a4} pages";

            cover["sectionsPages"] = sectionsPages;
            cover["analyses"] = AnalysesInReport();
            cover["sep"] = _in.Language == ReportLanguage.Arabic ? "، " : ", ";

            // Step the title size down for longer project names.
            int tlen = (_in.ProjectName ?? string.Empty).Length;
            // More than 44 characters gives "s", 27 to 44 gives "m", and anything shorter keeps
            // the default size; a 30-character name gives "m".
            cover["titleSize"] = tlen > 44 ? "s" : tlen > 26 ? "m" : string.Empty;

            // Species IDs are grouped case-insensitively. The most-planted species come first, and
            // ties are ordered by common name.
            var speciesRows = _in.Instances.GroupBy(i => i.SpeciesId, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => CommonName(g.Key), StringComparer.OrdinalIgnoreCase)
                .Select(g => Chip(g.Key)).ToList();
            cover["species"] = speciesRows.Take(10).ToList();
            // Only ten chips are shown. With 13 species the rest read "+3 more", and with 10 or
            // fewer the value is null.
            cover["moreSpecies"] = speciesRows.Count > 10 ? $"+{speciesRows.Count - 10} more" : null;
            // Satellite imagery where one was attached, else the top-view fallback.
            var plan = Image("cover_plan");
            // When no cover image is attached, the plain plan image is used and "satellite" stays
            // false, so the caption drops "north up".
            cover["planSrc"] = plan?.Src ?? Image("plan")?.Src;
            cover["satellite"] = plan != null;
            cover["sitePlanCaption"] = plan != null
                ? "plants coloured by species · north up"
                : "Top view · plants coloured by species";
            string page = _summarySheet != null && _summarySheet.TryGetValue("pageN", out var pn)
                ? Convert.ToString(pn, CultureInfo.InvariantCulture) : null;
            // Each tile dictionary is copied before "l" is rewritten, so _coverTiles keeps its
            // "{page}" placeholder. Without a summary page number, the " · p {page}" suffix is
            // removed instead.
            cover["tiles"] = (_coverTiles ?? new List<Dictionary<string, object>>()).Select(t =>
                new Dictionary<string, object>(t)
                {
                    ["l"] = page != null
                        ? ((string)t["l"]).Replace("{page}", page)
                        : ((string)t["l"]).Replace(" · p {page}", string.Empty)
                }).ToList();

            if (_contentsSheet == null) return;
            _contentsSheet["cards"] = cards.Take(CardsPerSheet).ToList();
            // A contents sheet with 8 or fewer cards is laid out in 3 columns. Continuation sheets
            // always use 4.
            _contentsSheet["columns"] = cards.Count <= 8 ? 3 : 4;
            for (int i = 0; i < _contentsMore.Count; i++)
            {
                // Sheet i + 1 takes the next CardsPerSheet cards. Any sheet beyond the cards gets
                // an empty list.
                _contentsMore[i]["cards"] = cards.Skip(CardsPerSheet * (i + 1)).Take(CardsPerSheet).ToList();
                _contentsMore[i]["columns"] = 4;
                _contentsMore[i]["sectionsPages"] = sectionsPages;
                _contentsMore[i]["continued"] = true;
            }
            _contentsSheet["sectionsPages"] = sectionsPages;

            // This link points to the first map-list sheet only, and is set only when maps exist.
            if (_mapListSheets.Count > 0) _contentsSheet["mapListPage"] = _mapListSheets[0]["pageN"];

            var maps = MapEntries();
            _contentsSheet["mapCount"] = maps.Count;
            _contentsSheet["mapListLabel"] = $"List of maps · {maps.Count} maps";
            for (int p = 0; p < _mapListSheets.Count; p++)
            {
                // Numbering runs on across sheets: on A4 the first row of the second sheet is
                // number 45.
                var rows = maps.Skip(p * MapRowsPerSheet).Take(MapRowsPerSheet)
                    .Select((entry, i) =>
                    {
                        var sec = (Dictionary<string, object>)entry.s["section"];
                        string num = sec["num"] as string;
                        return D(("n", p * MapRowsPerSheet + i + 1), ("title", entry.title ?? "Map"),
                                 ("page", entry.s["pageN"]), ("section", sec["title"]),
                                 ("sectionNum", num));
                    }).ToList();
                _mapListSheets[p]["rows"] = rows;
                _mapListSheets[p]["mapCountText"] = $"{maps.Count} maps";
                // Only sheets after the first are flagged as continued.
                _mapListSheets[p]["continued"] = p > 0;
            }
        }

        private List<string> AnalysesInReport()
        {
            var present = new HashSet<string>(_sheets.Select(s => (string)s["_sec"]));
            // Titles keep the order of ReportText.Analyses, not the page order.
            var titles = ReportText.Analyses.Where(a => present.Contains(a.Key)).Select(a => a.Title).ToList();
            // Null rather than an empty list when no analysis section is present.
            return titles.Count == 0 ? null : titles;
        }

        private List<Dictionary<string, object>> ContentCards()
        {
            // Sections the status page covers carry their status, label and reason;
            // sections without one get their standard description.
            var reasons = _statusPages.GroupBy(p => p.Section)
                .ToDictionary(g => g.Key, g => g.First().Row);
            var cards = new List<Dictionary<string, object>>();
            Dictionary<string, object> current = null;
            string curKey = null;
            var subs = new List<(string title, object page)>();

            void Close()
            {
                if (current == null) return;
                // A single sub-entry is dropped, since it would just repeat the card. From two up,
                // at most SubEntriesPerCard are shown: 6 sub-entries on A4 show 4 plus "+2 more".
                var keep = subs.Count >= 2 ? subs : new List<(string title, object page)>();
                current["subs"] = keep.Count == 0 ? null :
                    keep.Take(SubEntriesPerCard).Select(x => D(("title", x.title), ("page", x.page))).ToList();
                current["subsMore"] = keep.Count > SubEntriesPerCard ? $"+{keep.Count - SubEntriesPerCard} more" : null;
                cards.Add(current);
            }

            // A card covers a run of consecutive sheets with the same key. A key that comes back
            // after another section starts a second card.
            foreach (var s in _sheets.Where(s => !IsFront(s)))
            {
                var key = (string)s["_sec"];
                var sec = (Dictionary<string, object>)s["section"];
                var pageNo = s["pageN"];

                // Zone result pages that follow the Design section are listed as
                // sub-entries of Design.
                s.TryGetValue("subtitle", out var subtitle0);
                string subtitle = subtitle0 as string;
                // Zone pages do not change curKey, so a whole run of zones after Design stays
                // folded into it. Zone pages anywhere else fall through and become cards of their
                // own.
                if (key.StartsWith("zone-", StringComparison.Ordinal) && curKey == ReportText.Design.Key && current != null)
                {
                    string zoneTitle = "Zone " + sec["num"] + " · " + sec["short"];
                    // Sub-entries are kept unique by title, and each entry keeps the first page it
                    // appeared on.
                    if (!subs.Any(x => x.title == zoneTitle)) subs.Add((zoneTitle, pageNo));
                    current["end"] = pageNo;
                    continue;
                }
                if (key != curKey)
                {
                    Close();
                    curKey = key;
                    subs = new List<(string, object)>();
                    current = D(("num", sec["num"]), ("title", sec["title"]), ("page", pageNo), ("end", pageNo), ("key", key));
                    if (reasons.TryGetValue(key, out var reason))
                    {
                        current["status"] = reason["status"];
                        current["label"] = reason["label"];
                        current["finding"] = reason["reason"];
                    }
                    else current["finding"] = Description(key);     // nothing was flagged
                }
                current["end"] = pageNo;
                // Subtitles containing "continued" mark spill pages and are never listed as
                // sub-entries.
                if (!string.IsNullOrEmpty(subtitle) && !subtitle.Contains("continued") && !subs.Any(x => x.title == subtitle))
                    subs.Add((subtitle, pageNo));
            }
            // The loop only closes a card when the key changes, so the last open card is closed
            // here.
            Close();
            foreach (var card in cards)
            {
                int a = Convert.ToInt32(card["page"], CultureInfo.InvariantCulture);
                int b = Convert.ToInt32(card["end"], CultureInfo.InvariantCulture);
                card["rangeLabel"] = _in.Language == ReportLanguage.Arabic ? "ص" :
                    (_in.Language == ReportLanguage.French || _in.Language == ReportLanguage.Spanish) ? "p." : "pp.";
                // A range is shown only for cards spanning pages: page 5 to end 8 gives "5–8", and
                // a single-page card gives null.
                card["range"] = b > a ? $"{a}–{b}" : null;
            }
            return cards;
        }

        private static string Description(string key)
        {
            // Keys without a fixed text fall through to null, which leaves such a card with no
            // finding.
            if (key == ReportText.Summary.Key) return "Key figures, top issues and status of every analysis.";
            if (key == ReportText.SiteData.Key) return "Soil, irrigation water and climate entered for the site, flagged against the plants' tolerance.";
            if (key == ReportText.Design.Key) return "Site plan, plant key and zones.";
            if (key == ReportText.Budget.Key) return "Setup and running costs by category, from the model's quantities and your prices.";
            if (key == ReportText.Crops.Key) return "Water, harvest, salt and fertiliser plan of each crop field.";
            if (key == ReportText.Animals.Key) return "Climate, housing, feeding and herd simulation of the animals, with the engineer's recommendations.";
            if (key == ReportText.Appendix.Key) return "Methods and limits, data quality and glossary.";
            return null;
        }
    }
}
