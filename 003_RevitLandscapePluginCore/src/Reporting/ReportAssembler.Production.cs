/*
 * Builds the production section of the report from the main forecast and the scenario forecasts
 * stored in _in.Production. BuildProduction works through a sequence of blocks: key figures, a
 * stacked-bar harvest chart, a revenue chart when prices exist, a year-by-year table, a scenario
 * comparison, yield maps, limiting factors, assumptions and sources. Each block emits its sheets
 * through shared helpers such as Sheet, TableSheets and MapSheets. FactorLabel and FactorAdvice
 * turn limiting-factor keys into readable names and advice. ProductionStatus reads the same main
 * forecast to give the one-line status row for this section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        void BuildProduction()
        {
            var sec = ReportText.Production;
            var input = _in.Production;
            var f = input?.Main;
            // Without a main forecast or any plant, only the NotRun marker is emitted. Past this
            // line f is non-null, so input is non-null too and later code reads input.Forecasts
            // without a check.
            if (f == null || f.Plants.Count == 0) { NotRun(sec); return; }
            // Matches the low-end forecast with no system override and no cultivar swap; its
            // result is used as the pessimistic bound.
            static bool Main(ProductionForecast x)
                => x.Scenario.Pick == RangePick.Min && x.Scenario.SystemOverride == null
                   && (x.Scenario.CultivarSwap == null || x.Scenario.CultivarSwap.Count == 0);
            static bool Spread(ProductionForecast x)
                => x.Scenario.Pick == RangePick.Max && x.Scenario.SystemOverride == null
                   && (x.Scenario.CultivarSwap == null || x.Scenario.CultivarSwap.Count == 0);
            // Either lookup may return null, and then the range lines, range column and related
            // outputs are left out.
            var pess = input.Forecasts.FirstOrDefault(Main);
            var opt = input.Forecasts.FirstOrDefault(Spread);
            var cur = f.Currency ?? string.Empty;
            bool priced = f.Products.Any(p => p.Price.HasValue);
            var shownProducts = f.Products.Where(p => p.Price.HasValue).ToList();
            // Products with a price get their own columns; when none is priced, up to five
            // products that are not by-products are shown instead.
            if (shownProducts.Count == 0) shownProducts = f.Products.Where(p => !p.ByProduct).Take(5).ToList();
            // Zero-based index of year 10, or of the last year when the horizon is shorter: a
            // 6-year horizon gives index 5, labelled "year 6".
            int year10 = Math.Min(f.Horizon, 10) - 1;

            // key figures
            var stats = Stats(
                (YearText(f.Milestones.FirstHarvestYear), null, "First harvest", null),
                (YearText(f.Milestones.FullProductionYear), null, "Full production (all trees)", null),
                (Tonnes(f.SiteKg[year10]), "t", $"Harvest in year {year10+1}", null),
                (Tonnes(f.SiteKg.Sum()), "t", $"Total over {f.Horizon} years", null),
                (priced ? Group(f.CumulativeRevenue.LastOrDefault()) : "—", priced ? cur : null, "Gross revenue, total", null));

            // stacked bars of the central scenario + optimistic/pessimistic dashed lines
            var years = f.Years.Select(y => y.ToString(CultureInfo.InvariantCulture)).ToList();
            // Plants sharing a label are merged and their kg summed per year and converted to
            // tonnes. For example, two "Olive" entries with 800 and 400 kg in year 3 give 1.2 t.
            // Groups are sorted by total so the largest takes the first palette colour.
            var groups = f.Plants.GroupBy(p => p.Label)
                .Select(g => (Label: g.Key, Values: Enumerable.Range(0, f.Horizon).Select(i => g.Sum(x => x.Kg[i]) / 1000.0).ToArray()))
                .OrderByDescending(g => g.Values.Sum()).ToList();
            var series = groups.Select(g => g.Values).ToList();
            // Colours cycle with the modulo, so groups beyond the palette length reuse colours
            // from the start.
            var barKey = groups.Select((g, i) => D(("color", ProductionColors[i % ProductionColors.Length]), ("label", g.Label))).ToList();
            var lines = new List<double[]>();
            var lineColors = new List<string>();
            // The dashed lines are drawn only when both bounds exist and cover exactly the main
            // horizon, so each line value lines up with a bar on the same year axis.
            if (pess != null && opt != null && pess.Horizon == f.Horizon && opt.Horizon == f.Horizon)
            {
                // upper = optimistic (same color, dashed), lower = pessimistic
                lines.Add(opt.SiteKg.Select(k => k / 1000.0).ToArray());
                // The optimistic line is added before the pessimistic one, and both use one grey,
                // matching the single key entry below.
                lines.Add(pess.SiteKg.Select(k => k / 1000.0).ToArray());
                lineColors.Add("#5a6068");
                lineColors.Add("#5a6068");
                barKey.Add(D(("color", "#5a6068"), ("label", "Optimistic (top) and pessimistic (bottom), dashed")));
            }
            var charts = new List<Dictionary<string, object>>
            {
                D(("title", "Production - " + f.Scenario.Name), ("unit", "t of fresh harvest"),
                  ("svg", SvgCharts.StackedBarsWithLines(years, series, ProductionColors, lines, lineColors, f.Horizon > 20 ? 5 : f.Horizon > 10 ? 2 : 1)),
                  ("key", barKey))
            };
            // The revenue chart is added only when at least one product has a price; its bars use
            // the left scale and the cumulative line the right scale.
            if (priced)
                charts.Add(D(("title", "Gross revenue per year and cumulative"), ("unit", cur),
                    ("svg", SvgCharts.BarsAndLine(years, f.Revenue, f.CumulativeRevenue, "#f9a825", "#2e7d32",
                        f.Horizon > 20 ? 5 : f.Horizon > 10 ? 2 : 1)),
                    ("key", new List<Dictionary<string, object>>
                        { D(("color", "#f9a825"), ("label", "Per year (left scale)")),
                          D(("color", "#2e7d32"), ("label", "Cumulative (right scale)")) })));
            // This sheet carries the key figures, the charts and the notes, and is flagged as
            // having no table of its own.
            var stable = Sheet(sec, "charts", true, "Production and revenue");
            stable["stats"] = stats; stable["charts"] = charts; stable["noTable"] = true;
            var tableNotes = new List<(string Type, string Title, string Text)>
            {
                ("warn", "These figures are estimates", "They come from the plant library's yield values (see the assumptions table: values tagged \"needs review\" are low-confidence estimates) and the site analyses. Real harvests vary with the weather, the market and the care given.")
            };
            // A missing price is explained to the user together with where in the menus to enter
            // it.
            if (!priced) tableNotes.Add(("info", "No price",
                "No selling price entered: revenue is not computed (Analyze > Production > Scenarios and prices)."));
            stable["tableNotes"] = InfoBars(tableNotes);

            // year by year
            int every = f.Horizon > 20 ? 5 : f.Horizon > 10 ? 2 : 1;
            // Rows are sampled with the same step as the chart labels, but the last year is always
            // kept. For example, a horizon of 12 gives every = 2, so indices 0, 2, …, 10 are kept
            // and 11 is added.
            var years0 = Enumerable.Range(0, f.Horizon).Where(i => i % every == 0 || i == f.Horizon - 1).ToList();
            var cols = new List<Dictionary<string, object>> { Col("Year"), Col("Year #", true), Col("Fresh harvest (t)", true) };
            // The range column depends only on both bounds existing; the cell check below shows a
            // dash for years past a bound's horizon.
            if (pess != null && opt != null) cols.Add(Col("Range, pessimistic - optimistic (t)", true));
            foreach (var p in shownProducts) cols.Add(Col(p.Name + " (" + p.Unit + ")", true));
            cols.Add(Col("Harvest labour (worker-h)", true));
            if (priced) { cols.Add(Col("Revenue (" + cur + ")", true)); cols.Add(Col("Cumulative (" + cur + ")", true)); }
            var rows = years0.Select(i =>
            {
                var cells = new List<Dictionary<string, object>>
                {
                    Cell((f.StartYear + i).ToString(CultureInfo.InvariantCulture)),
                    Cell((i + 1).ToString(CultureInfo.InvariantCulture), false, "right", "table-primary fw-semibold"),
                    Cell(Num(f.SiteKg[i] / 1000.0, "0.00"), false, "right", "fw-semibold")
                };
                if (pess != null && opt != null)
                    cells.Add(Cell(i < pess.Horizon && i < opt.Horizon
                        ? RangeText(pess.SiteKg[i] / 1000.0, opt.SiteKg[i] / 1000.0) : "—", false, "right"));
                foreach (var p in shownProducts)
                {
                    // Looked up again by ProductId in f.Products; a dash is shown if no match is
                    // found.
                    var s = f.Products.FirstOrDefault(x => x.ProductId == p.ProductId);
                    cells.Add(Cell(s != null ? Num(s.Quantity[i]) : "—", false, "right"));
                }
                cells.Add(Cell(Num(f.HarvestHours[i]), false, "right"));
                if (priced) { cells.Add(Cell(Group(f.Revenue[i]), false, "right")); cells.Add(Cell(Group(f.CumulativeRevenue[i]), false, "right")); }
                return D(("cells", cells));
            }).ToList();
            TableSheets(sec, cols, rows, "Year by year - " + f.Scenario.Name,
                "No harvest", "No productive plant.");

            // scenario comparison
            if (input.Forecasts.Count > 1)
            {
                var srows = new List<Dictionary<string, object>>();
                void Srow(string name, Func<ProductionForecast, string> val)
                {
                    var cells = new List<Dictionary<string, object>> { Cell(name) };
                    // One value cell per forecast in list order, and the main forecast's column is
                    // set in bold.
                    cells.AddRange(input.Forecasts.Select(x => Cell(val(x), false, "right", x == f ? "fw-semibold" : null)));
                    srows.Add(D(("cells", cells)));
                }
                var scols = new List<Dictionary<string, object>> { Col("") };
                scols.AddRange(input.Forecasts.Select(x => Col(x.Scenario.Name, true)));
                Srow("First harvest", x => YearText(x.Milestones.FirstHarvestYear));
                Srow("Full production (all trees)", x => YearText(x.Milestones.FullProductionYear));
                // A milestone row appears only if at least one forecast reaches that year.
                // Forecasts with shorter horizons show a dash: horizons 15 and 25 give rows for
                // years 5, 10 and 20 but none for year 30.
                foreach (var n in new[] { 5, 10, 20, 30 }.Where(n => input.Forecasts.Any(x => n <= x.Horizon)))
                    Srow($"Harvest, year {n} (t)", x => n <= x.Horizon ? Num(x.SiteKg[n - 1] / 1000.0, "0.00") : "—");
                // The label uses the main horizon, while each column sums its own forecast's full
                // horizon.
                Srow($"Total over {f.Horizon} years (t)", x => Tonnes(x.SiteKg.Sum()));
                if (priced) Srow("Gross revenue, total (" + cur + ")", x => Group(x.CumulativeRevenue.LastOrDefault()));
                // The first entry of each forecast's LimitingSummary is taken as its main factor,
                // and "None" is shown when that summary is empty.
                Srow("Main limiting factor",
                    x => x.LimitingSummary().Select(kv => FactorLabel(kv.Key)).FirstOrDefault() ?? "None");
                TableSheets(sec, scols, srows, "Scenarios compared", "No scenario", "Only one scenario.");
            }

            // maps
            var maps = PresentPrefix("yield_y");
            if (maps.Count > 0)
            {
                var explain = new List<string>
                {
                    "Forecast fresh harvest in t/ha: each tree's crop spread over the ground it occupies (half the distance to its nearest neighbour). Same colour scale for every year.",
                    "Young trees light up as they come into bearing; old trees fade as they decline."
                };
                MapSheets(sec, maps, "Yield maps", (p, _) => D(("explain", explain)));
            }

            // limiting factors
            var limiting = f.LimitingSummary();
            var lcols = new List<Dictionary<string, object>>
            {
                Col("Limiting factor"), Col("Trees limited by it", true),
                Col($"Harvest lost over {f.Horizon} years (t)", true), Col("Typical cause"), Col("What helps")
            };
            // ProductionRows holds the main forecast and the input so its row builders can be
            // passed directly to Select.
            var rowsOf = new ProductionRows { f = f, input = input };
            var lrows = limiting.Select(rowsOf.FactorRow).ToList();
            var notesSheet = TableSheets(sec, lcols, lrows, "Limiting factors and what helps",
                "Nothing limits the yield", "No site factor lowers the forecast below the library values.");
            // At most four forecast warnings are attached as notes to the first sheet that
            // TableSheets returns.
            if (f.Warnings.Count > 0)
                notesSheet[0]["tableNotes"] = InfoBars(f.Warnings.Take(4).Select(w => ("warn", "Check", w)));

            // assumptions & sources
            var acols = new List<Dictionary<string, object>>
            {
                Col("Plant"), Col("System"), Col("Value"), Col("min / typ / max"), Col("Source"), Col("Confidence")
            };
            var arows = f.Assumptions.Select(rowsOf.AssumptionRow).ToList();
            // scenario settings, inserted above the library values
            var scenNotes = new List<(string Name, string Val)>
            {
                ("Scenario", f.Scenario.Name),
                ("Year 1", f.StartYear.ToString(CultureInfo.InvariantCulture)),
                ("Horizon", f.Horizon.ToString() + " years")
            };
            foreach (var p in f.Products.Where(p => p.Price.HasValue))
            {
                // The scenario price entry is looked up only to read its date, which is appended
                // in parentheses when it is not blank.
                var pr = f.Scenario.Prices?.FirstOrDefault(x => x.ProductId == p.ProductId);
                scenNotes.Add(("Price, " + p.Name,
                    Num(p.Price.Value, "0.##") + " " + cur + " / " + p.Unit + (string.IsNullOrWhiteSpace(pr?.Date) ? string.Empty : " (" + pr.Date + ")")));
            }
            // Each setting is inserted at index 0, so the list ends up reversed above the library
            // rows. With Scenario, Year 1, Horizon and one price, the price row is on top and
            // Scenario sits just above the first library value.
            foreach (var (name, val) in scenNotes)
                arows.Insert(0, D(("cells", new List<Dictionary<string, object>>
                {
                    Cell("Project"), Cell(string.Empty), Cell(name), Cell(val), Cell("Your setting"), Cell("—")
                })));
            TableSheets(sec, acols, arows, "Assumptions", "No assumption", "No library value used.");
            // The sources table is added only when the forecast cites at least one source; a
            // missing title becomes empty and a missing link becomes a dash.
            if (f.Sources.Count > 0)
            {
                var scols = new List<Dictionary<string, object>> { Col("Title"), Col("Link") };
                var srows = f.Sources.Select(s => D(("cells", new List<Dictionary<string, object>>
                {
                    Cell(s.Title ?? string.Empty), Cell(s.Url ?? "—")
                }))).ToList();
                TableSheets(sec, scols, srows, "Sources of the production values", "No source", "No cited source.");
            }
        }

        /// <summary>"1.20–1.85": a pessimistic to optimistic range in tonnes.</summary>
        static string RangeText(double low, double high) => Num(low, "0.00") + "–" + Num(high, "0.00");

        /// <summary>The harvest a factor takes away, in tonnes.</summary>
        static string FormatFactorShare(double kgLost) => Tonnes(kgLost);

        /// <summary>
        /// Keys with the "tolerance:" prefix are mapped by their suffix, and an unknown suffix has
        /// its underscores turned into spaces, so "tolerance:frost_days" becomes "frost days". Keys
        /// without the prefix use a separate table, and unknown ones are returned unchanged.
        /// "chilling" and "tolerance:chilling" get the same label, while plain "soil_depth" is
        /// labelled as the rainfed shallow-soil case.
        /// </summary>
        static string FactorLabel(string key)
        {
            if (key.StartsWith("tolerance:", StringComparison.Ordinal))
            {
                var c = key.Substring("tolerance:".Length);
                switch (c)
                {
                    case "soil_type": return "Soil type";
                    case "soil_depth": return "Soil depth";
                    case "drainage": return "Drainage";
                    case "compaction": return "Compaction";
                    case "soil_ph": return "Soil pH";
                    case "soil_salinity": return "Soil salinity";
                    case "water_salinity": return "Water salinity";
                    case "light": return "Light";
                    case "temp_min": return "Cold";
                    case "temp_max": return "Heat";
                    case "thermal_shock": return "Thermal shock";
                    case "humidity": return "Humidity";
                    case "chilling": return "Winter chilling";
                    default: return c.Replace('_', ' ');
                }
            }
            switch (key)
            {
                case "water": return "Water supply";
                case "pollination": return "Pollination";
                case "shade": return "Shading";
                case "competition": return "Competition";
                case "chilling": return "Winter chilling";
                case "soil_depth": return "Shallow soil (rainfed)";
                default: return key;
            }
        }

        /// <summary>
        /// Several keys share one advice text, and chilling and soil depth are handled in both
        /// their plain and "tolerance:" forms. Any key not listed falls back to a pointer to the
        /// Tolerance section.
        /// </summary>
        static string FactorAdvice(string key)
        {
            switch (key)
            {
                case "water": return "Irrigate, or irrigate more (lower deficit); mulch and keep the soil free of weeds to save water.";
                case "pollination": return "Add pollinizers or males within reach, upwind in the bloom season (Wind pollination section).";
                case "competition": return "Wider spacing, thinning or pruning so crowns and roots do not overlap.";
                case "chilling":
                case "tolerance:chilling": return "Choose a low-chill cultivar for this site; little can be done for an existing tree.";
                case "soil_depth":
                case "tolerance:soil_depth": return "Plant on deep soil or raised beds; irrigation lessens the shallow-soil loss.";
                case "shade":
                case "tolerance:light": return "Prune or move what shades the trees; keep fruit trees out of building shade.";
                case "tolerance:soil_salinity":
                case "tolerance:water_salinity": return "Leach the salts with extra water, improve drainage, use better water.";
                case "tolerance:soil_ph": return "Correct the pH (sulphur or lime) or choose a better-suited rootstock / cultivar.";
                case "tolerance:temp_min":
                case "tolerance:temp_max":
                case "tolerance:thermal_shock": return "Windbreaks, shade nets or mulch (Tolerance section); choose a hardier cultivar.";
                default: return "See the Tolerance section for this factor.";
            }
        }


        /// <summary>
        /// Returns one of four states: "notrun" without a main forecast, "nodata" when it has no
        /// plants, and otherwise "ok" or "attention". The summary gives the year-10 harvest, or the
        /// last year's when the horizon is shorter, in tonnes with one decimal. It also gives the
        /// first harvest year, or a dash when there is none.
        /// </summary>
        Dictionary<string, object> ProductionStatus()
        {
            var f = _in.Production?.Main;
            if (f == null)
                return StatusRow("Production", ReportText.Production.Key, "notrun", "Not run", "Run Analyze > Production, then the full report again.");
            if (f.Plants.Count == 0)
                return StatusRow("Production", ReportText.Production.Key, "nodata", "No data",
                    "No plant has production values in the library.");
            int year10 = Math.Min(f.Horizon, 10) - 1;
            var txt = string.Format("{0} t in year {1}, first harvest {2} (estimate).",
                                    Num(f.SiteKg[year10] / 1000.0, "0.0"), year10 + 1,
                                    f.Milestones.FirstHarvestYear?.ToString(CultureInfo.InvariantCulture) ?? "—");
            // Any warning switches the row to "attention" and appends how many library values need
            // checking, worded through Plural.
            return f.Warnings.Count <= 0
                ? StatusRow("Production", ReportText.Production.Key, "ok", "Computed", txt)
                : StatusRow("Production", ReportText.Production.Key, "attention", "Attention",
                    txt + " " + Plural(f.Warnings.Count, "library value") + " to check.");
        }
    }
}
