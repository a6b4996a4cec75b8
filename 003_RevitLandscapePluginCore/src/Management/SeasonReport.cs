/*
 * Builds one farm year from the recorded data and renders it as a short text or a printable HTML
 * page. Summarise keeps the records dated 1 January to 31 December of the year and puts each
 * harvest, treatment, task, observation and processing batch on a row per zone, or on a whole-farm
 * row when no zone applies. It also totals stock taken out and pay per worker. OwnerText and Html
 * then read that SeasonSummary, and Html also looks items, workers and chains up in the data.
 * Every number is formatted with the invariant culture, so the output does not depend on the
 * machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The farm's year, gathered from what has been recorded and printed as
    /// plain text for the owner or as a page that can be opened in a browser and printed.
    /// </summary>
    public static class SeasonReport
    {
        /// <summary>The season for <paramref name="site"/> and <paramref name="year"/> - gathered from the loaded records.</summary>
        public static SeasonSummary Summarise(ManagementData data, ManagementSite site,
            IEnumerable<HarvestRecord> harvests, IEnumerable<(string Id, string Name)> zones, int year, string farmName)
        {
            // A null data becomes a fresh ManagementData, so the settings and record collections
            // below are read from an empty instance.
            data ??= new ManagementData();
            // Both ends of the window are inclusive. The local In returns false for any date text
            // that ManagementDates.Parse cannot read.
            DateTime from = new DateTime(year, 1, 1), to = new DateTime(year, 12, 31);
            bool In(string d) { var x = ManagementDates.Parse(d); return x != null && x >= from && x <= to; }

            // The currency comes from the farm settings and is used by every money figure in both
            // renderings.
            var s = new SeasonSummary { Year = year, From = from, To = to, Farm = farmName, Currency = data.Settings.Currency };

            // --- parcels: every zone is a row, plus the whole farm for the rest ---
            var hs = (harvests ?? Enumerable.Empty<HarvestRecord>()).Where(h => In(h.Date) ||
                  (RevitLandscapePlugin.Core.Production.ProductionEngine.YearOf(h.Date) == year && ManagementDates.Parse(h.Date) == null)).ToList();
            // Each zone becomes a row with its area and plant count from the site, whether or not
            // anything happened on it; empty rows are filtered out at the end.
            var zs = (zones ?? Enumerable.Empty<(string, string)>()).ToList();
            var parcels = zs.Select(z => new SeasonParcel
            {
                ZoneId = z.Id, Name = z.Name ?? z.Id,
                AreaHa = site.ZoneAreaHa(z.Id), Plants = site.PlantsOfZone(z.Id).Count(),
            }).ToList();
            // This is the catch-all row, and Html looks for this exact name to translate it.
            var farmWide = new SeasonParcel { ZoneId = null, Name = "Whole farm / no zone" };
            // A null or unknown zone id resolves to the whole-farm row. With duplicate zone ids,
            // the first matching row is used.
            SeasonParcel Parcel(string zone) => parcels.FirstOrDefault(p => p.ZoneId == zone) ?? farmWide;

            foreach (var h in hs)
            {
                // The harvest's own zone wins. If it has none, the zone of its plant instance is
                // used, and if there is neither, the harvest lands on the whole-farm row.
                string zone = h.ZoneId ?? (h.InstanceId == null ? null : site.ZoneOfPlant(h.InstanceId.Value));
                var p = Parcel(zone);
                // Only the unit "t" is converted; every other unit is taken as kilograms. For
                // example, 2.5 t gives 2500 kg.
                double kg = h.Unit == "t" ? h.Quantity * 1000 : h.Quantity;
                p.HarvestKg   += kg;
                // A missing price counts as 0. For example, 2500 kg at 0.8 adds 2000 to the row's
                // value.
                p.HarvestValue += kg * (h.PriceReceived ?? 0);
            }

            // --- treatments and what they cost: a unit cost per item,
            //     the average of its arrivals ---
            var cost = UnitCosts(data);
            // Treatments are filtered by their own date only.
            foreach (var t in data.Treatments.Where(t => In(t.Date)))
            {
                // The season count grows once per treatment, however many rows it touches.
                s.Treatments++;
                // Listed zones are deduplicated because several ids can resolve to the same row,
                // for example two unknown ids both falling back to the whole-farm row. With no
                // zones, the zone of the first listed plant is used, otherwise the whole-farm row.
                var targets = t.ZoneIds.Count > 0
                    ? t.ZoneIds.Select(Parcel).Distinct().ToList()
                    : new List<SeasonParcel> { t.PlantIds.Count > 0 ? Parcel(site.ZoneOfPlant(t.PlantIds[0])) : farmWide };
                foreach (var p in targets) p.Treatments.Add(t);
                // Inputs are shared evenly among the rows they were put on.
                double input = t.Products.Sum(x => x.Quantity * (cost.TryGetValue(x.ItemId ?? "", out double u) ? u : 0));
                // For example, an input cost of 90 on three rows adds 30 to each.
                foreach (var p in targets) p.InputCost += input / targets.Count;
            }

            // Every task is examined, and the date filter depends on its status.
            foreach (var t in data.Tasks)
            {
                var targets = t.ZoneIds.Count > 0 ? t.ZoneIds.Select(Parcel).Distinct().ToList() : new List<SeasonParcel> { farmWide };
                // Done tasks count by the day they were done, open tasks by their due day. Any
                // other status is ignored.
                if (t.Status == "done" && In(t.DoneOn))
                {
                    // Hours are split evenly like inputs. A task without hours adds 0.
                    foreach (var p in targets) { p.TasksDone.Add(t); p.TaskHours += (t.Hours ?? 0) / targets.Count; }
                }
                else if (t.Status == "open" && In(t.Due))
                {
                    // Lateness is measured against the day the report is run, not the end of the
                    // season.
                    bool late = ManagementDates.Parse(t.Due) is DateTime d && d < DateTime.Today;
                    foreach (var p in targets) { p.TasksOpen++; if (late) p.TasksLate++; }
                    // Season totals count each open task once, while each row it targets counts it
                    // again.
                    s.TasksOpen++; if (late) s.TasksLate++;
                }
            }

            // --- observations: tied to the row they were entered on ---
            foreach (var o in data.Observations.Where(o => In(o.Date))) Parcel(o.ZoneId).Observations.Add(o);

            // --- the year's outside contacts: who came, why, and what it cost ---
            s.Visits.AddRange(data.Visits.Where(v => In(v.Date)).OrderBy(v => v.Date));

            foreach (var b in data.Batches.Where(b => In(b.Date)))
            {
                s.Batches.Add(b);
                var chain = ProcessingEngine.Chain(data, b.ChainId);
                // A batch whose value cannot be worked out adds 0.
                s.ProcessingValue += ProcessingEngine.Value(chain, b) ?? 0;
                // DefaultIfEmpty(null) puts a batch with no zones on the whole-farm row once. A
                // batch with several zones is listed under each of them.
                foreach (var zone in b.ZoneIds.DefaultIfEmpty(null)) Parcel(zone).Batches.Add(b);
            }

            // --- the stock book, by item, with what it cost ---
            foreach (var g in data.Movements.Where(m => m.Quantity < 0 && In(m.Date) && m.Reason != "adjustment")
                                            .GroupBy(m => m.ItemId))
            {
                var item = data.Item(g.Key);
                // Movements for an item that no longer exists are skipped.
                if (item == null) continue;
                // The sign is flipped to give the amount used. For example, movements of -5 and -3
                // give 8.
                double q = -g.Sum(m => m.Quantity);
                // The cost uses the same average purchase price as treatments, or 0 if the item
                // has no priced arrivals.
                s.Inputs.Add((item, q, q * (cost.TryGetValue(item.Id, out double u) ? u : 0)));
            }

            // --- labour: days worked against the wage in force ---
            foreach (var w in data.Workers)
            {
                // Each pay entry returned for the year counts as one day worked.
                var pay = ManagementEngine.Pay(data, w.Id, from, to);
                // Workers with no pay entries in the window get no labour row.
                if (pay.Count == 0) continue;
                s.Labour.Add((w, pay.Count, pay.Sum(p => p.Kg), pay.Sum(p => p.Total)));
            }

            // A zone row stays if anything was recorded on it or it has plants.
            s.Parcels.AddRange(parcels.Where(p => p.HarvestKg > 0 || p.Treatments.Count > 0 || p.TasksDone.Count > 0
                                                  || p.TasksOpen > 0 || p.Observations.Count > 0 || p.Batches.Count > 0 || p.Plants > 0));
            // The whole-farm row is appended last, and only when it holds a harvest, treatment,
            // done task or observation.
            if (farmWide.HarvestKg > 0 || farmWide.Treatments.Count > 0 || farmWide.TasksDone.Count > 0 || farmWide.Observations.Count > 0)
                s.Parcels.Add(farmWide);
            // The season totals read from the summary by the renderings are not assigned in this
            // method.
            return s;
        }

        /// <summary>Each item's average purchase price, from its arrivals.</summary>
        public static Dictionary<string, double> UnitCosts(ManagementData data) =>
            data.Movements.Where(m => m.Quantity > 0 && m.UnitCost != null)
                .GroupBy(m => m.ItemId)
                .ToDictionary(g => g.Key,
                              g => g.Sum(m => m.Quantity * m.UnitCost.Value) / g.Sum(m => m.Quantity));

        // ------------------------------------------------------------------
        // Renderings.
        // ------------------------------------------------------------------

        /// <summary>A short plain-text account an owner can send.</summary>
        public static string OwnerText(SeasonSummary s, Func<string, string> t = null)
        {
            // Without a translator, the English labels are printed as they are.
            t ??= (x) => x;
            string cur = s.Currency;
            var b = new StringBuilder();
            b.AppendLine($"*{s.Farm} - {T(t, "Season")} {s.Year}*");
            b.AppendLine($"{T(t, "Harvest")}: {Kg(s.HarvestKg)}");
            // Only rows with a harvest are listed. The kg/ha figure appears only when the row has
            // a value for it.
            foreach (var p in s.Parcels.Where(p => p.HarvestKg > 0))
                b.AppendLine($"  {p.Name}: {Kg(p.HarvestKg)}" + (p.KgPerHa is double kh ? $" ({N(kh, "#,0")} kg/ha)" : string.Empty));
            // The sales line is left out when harvest and processing value together are not above
            // zero.
            if (s.HarvestValue + s.ProcessingValue > 0)
                b.AppendLine($"{T(t, "Sales")}: {Money(s.HarvestValue + s.ProcessingValue, cur)}");
            b.AppendLine($"{T(t, "Inputs")}: {Money(s.InputCost, cur)} · {T(t, "Labour")}: {Money(s.LabourCost, cur)}");
            if (s.Visits.Count > 0)
                b.AppendLine($"{T(t, "Visits")}: {s.Visits.Count}" + (s.VisitCost > 0 ? $" · {Money(s.VisitCost, cur)}" : string.Empty));
            // The cost-per-kg line appears only when the summary has a value for it.
            if (s.CostPerKg is double cpk) b.AppendLine($"{T(t, "Cost per kg")}: {N(cpk, "0.00")} {cur}");
            b.AppendLine($"{T(t, "Sprays")}: {s.Treatments} · {T(t, "Tasks done")}: {s.TasksDone}" + (s.TasksLate > 0 ? $" · {T(t, "late")}: {s.TasksLate}" : string.Empty));
            // Open issues are counted from observations on the rows kept in the summary.
            int issues = s.Parcels.SelectMany(p => p.Observations).Count(o => o.Open);
            if (issues > 0) b.AppendLine($"{T(t, "Open issues")}: {issues}");
            // TrimEnd drops the newline that follows the last line.
            return b.ToString().TrimEnd();
        }

        /// <summary>The season as a printable page - summary tiles and tables, in the
        /// farm's language and writing direction.</summary>
        public static string Html(SeasonSummary s, ManagementData data, ManagementSite site,
            Func<string, string> t = null, bool rtl = false, string lang = "en")
        {
            t ??= (x) => x;
            string cur = s.Currency;
            var h = new StringBuilder();
            // The lang and dir attributes come from the parameters, and the CSS uses start/end
            // alignment so tables follow the chosen direction.
            h.Append($"<!doctype html><html lang=\"{lang}\" dir=\"{(rtl ? "rtl" : "ltr")}\"><head><meta charset=\"utf-8\">" +
                     $"<title>{Escape(s.Farm)} - {Escape(T(t, "Season report"))} {s.Year}</title><style>{Css}</style></head><body>");
            h.Append($"<header><div class=\"k\">{Escape(T(t, "Season report"))}</div>" +
                     $"<h1>{Escape(s.Farm)} · {s.Year}</h1>" +
                     $"<div class=\"sub\">{Escape(T(t, "Farm records from the WelroVia Farm section"))} · {DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}</div></header>");

            // The six tiles fill the six-column grid set in the CSS.
            h.Append("<section class=\"tiles\">");
            Tile(Kg(s.HarvestKg), "Harvest");
            Tile(Money(s.HarvestValue + s.ProcessingValue, cur), "Sales");
            Tile(Money(s.InputCost + s.LabourCost, cur), "Inputs and labour");
            Tile(s.CostPerKg is double cpk ? N(cpk, "0.00") + " " + cur + "/kg" : "-", "Cost per kg");
            Tile(s.Treatments.ToString(CultureInfo.InvariantCulture), "Sprays");
            // The tile shows done tasks over all tasks counted. For example, 8 done and 2 open
            // gives "8 / 10".
            Tile($"{s.TasksDone} / {s.TasksDone + s.TasksOpen}", "Tasks done");
            h.Append("</section>");
            // The owner text is embedded escaped, and the pre-wrap style keeps its line breaks.
            h.Append($"<pre class=\"owner\">{Escape(OwnerText(s, t))}</pre>");

            foreach (var p in s.Parcels)
            {
                // Only the catch-all row name is translated. Zone names are printed as entered.
                h.Append($"<section class=\"parcel\"><h2>{Escape(p.Name == "Whole farm / no zone" ? T(t, p.Name) : p.Name)}</h2><div class=\"facts\">");
                var facts = new List<string>();
                if (p.AreaHa is double ha) facts.Add($"{N(ha, "0.##")} ha");
                if (p.Plants > 0) facts.Add($"{p.Plants} {T(t, "plants")}");
                facts.Add($"{T(t, "Harvest")}: {Kg(p.HarvestKg)}");
                if (p.KgPerHa is double kh && p.HarvestKg > 0) facts.Add($"{N(kh, "#,0")} kg/ha");
                if (p.KgPerPlant is double kp && p.HarvestKg > 0) facts.Add($"{N(kp, "0.#")} kg/{T(t, "plant")}");
                if (p.InputCost > 0) facts.Add($"{T(t, "Spray inputs")}: {Money(p.InputCost, cur)}");
                if (p.TaskHours > 0) facts.Add($"{N(p.TaskHours, "0")} h {T(t, "of work")}");
                // Each fact is escaped and wrapped in bdi so mixed-direction text keeps its order
                // inside a right-to-left page.
                h.Append(string.Join(" · ", facts.Select(f => $"<bdi>{Escape(f)}</bdi>"))).Append("</div>");

                if (p.Treatments.Count > 0)
                {
                    h.Append($"<h3>{Escape(T(t, "Sprays and fertilisers"))}</h3>");
                    // There is one table row per product of each treatment, ordered by treatment
                    // date. The dose unit comes from the item, and "-" marks a missing dose or
                    // harvest date.
                    Table(new[] { "Date", "Product", "Dose per ha", "Against", "Operator", "Earliest harvest" },
                          p.Treatments.OrderBy(x => x.Date).SelectMany(x => x.Products.Select(pr => new[]
                          {
                              x.Date, data.Item(pr.ItemId)?.Name ?? "?",
                              pr.DosePerHa is double d ? N(d, "0.##") + " " + data.Item(pr.ItemId)?.Unit : "-",
                              x.Target ?? string.Empty, data.WorkerById(x.OperatorId)?.Name ?? string.Empty,
                              ManagementEngine.EarliestHarvest(data, x) is DateTime eh ? ManagementDates.Of(eh) : "-"
                          })), new[] { false, false, true, false, false, false });
                }
                if (p.TasksDone.Count > 0)
                {
                    h.Append($"<h3>{Escape(T(t, "Work done"))}</h3>");
                    // Done tasks are ordered by their done date. A task without hours shows "-".
                    Table(new[] { "Done", "Task", "Hours" },
                          p.TasksDone.OrderBy(x => x.DoneOn).Select(x => new[] { x.DoneOn, x.Title, x.Hours is double ho ? N(ho, "0.#") : "-" }), new[] { false, false, true });
                }
                // Open tasks have no table; only their count, and how many are late, is shown.
                if (p.TasksOpen > 0)
                    h.Append($"<p class=\"warn\">{Escape($"{T(t, "Still open")}: {p.TasksOpen}" + (p.TasksLate > 0 ? $" ({T(t, "late")}: {p.TasksLate})" : string.Empty))}</p>");
                if (p.Batches.Count > 0)
                {
                    h.Append($"<h3>{Escape(T(t, "Processing"))}</h3>");
                    // The per-row batch table omits the value column that the season-wide
                    // processing table adds.
                    Table(new[] { "Date", "Chain", "Input", "Main output", "Yield", "Grade" },
                          p.Batches.OrderBy(b => b.Date).Select(b => BatchRow(data, b, t)), new[] { false, false, true, true, true, false });
                }
                if (p.Observations.Count > 0)
                {
                    h.Append($"<h3>{Escape(T(t, "Observations"))}</h3><ul>");
                    // Dates are forced left-to-right so they read correctly in right-to-left
                    // pages.
                    foreach (var o in p.Observations.OrderBy(o => o.Date))
                        h.Append($"<li><bdi dir=\"ltr\">{Escape(o.Date)}</bdi> - {Escape(o.Text)}" +
                                 (o.Open ? $" <b>({Escape(T(t, "open"))})</b>" : string.Empty) + "</li>");
                    h.Append("</ul>");
                }
                h.Append("</section>");
            }

            if (s.Inputs.Count > 0)
            {
                h.Append($"<section><h2>{Escape(T(t, "Inputs used"))}</h2>");
                // The costliest inputs come first. Category names go through
                // InventoryCategories.Label before translation.
                Table(new[] { "Item", "Category", "Quantity", "Cost" },
                      s.Inputs.OrderByDescending(i => i.Cost).Select(i => new[] { i.Item.Name, T(t, InventoryCategories.Label(i.Item.Category)), N(i.Qty, "#,0.##") + " " + i.Item.Unit, Money(i.Cost, cur) }),
                      new[] { false, false, true, true });
                h.Append("</section>");
            }

            if (s.Visits.Count > 0)
            {
                h.Append($"<section><h2>{Escape(T(t, "External visits"))}</h2>");
                // The "Who came" cell joins the translated visit kind with the name and the
                // company when they are present.
                Table(new[] { "Date", "Who came", "Why", "What they found or did", "Cost" },
                      s.Visits.Select(v => new[]
                      {
                          v.Date,
                          T(t, VisitKinds.Label(v.Kind)) + (string.IsNullOrWhiteSpace(v.Name) ? string.Empty : " - " + v.Name)
                              + (string.IsNullOrWhiteSpace(v.Company) ? string.Empty : " (" + v.Company + ")"),
                          v.Reason ?? string.Empty,
                          v.Findings ?? string.Empty,
                          v.Cost is double c ? Money(c, cur) : "-"
                      }), new[] { false, false, false, false, true });
                h.Append("</section>");
            }

            if (s.Animals.Count > 0)
            {
                h.Append($"<section><h2>{Escape(T(t, "Animals"))}</h2>");
                // Heads, litres and eggs are whole numbers with thousands separators, and a zero
                // sale value shows "-".
                Table(new[] { "Group", "Born", "Deaths", "Sold", "Sales", "Bought", "Milk (L)", "Eggs", "Treatments", "Sick or injured" },
                      s.Animals.Select(a => new[] { a.Group, N(a.Born, "#,0"), N(a.Deaths, "#,0"), N(a.SoldHeads, "#,0"), a.SoldValue > 0 ? Money(a.SoldValue, cur) : "-", N(a.BoughtHeads, "#,0"), N(a.MilkL, "#,0"), N(a.Eggs, "#,0"), a.Treatments.ToString(System.Globalization.CultureInfo.InvariantCulture), a.SickReports.ToString(System.Globalization.CultureInfo.InvariantCulture) }),
                      new[] { false, true, true, true, true, true, true, true, true, true });
                h.Append("</section>");
            }
            if (s.Labour.Count > 0)
            {
                h.Append($"<section><h2>{Escape(T(t, "Labour and pay"))}</h2>");
                // Workers are listed by pay, highest first.
                Table(new[] { "Worker", "Days", "Kg picked", "Pay" },
                      s.Labour.OrderByDescending(l => l.Cost).Select(l => new[] { l.Worker.Name, l.Days.ToString(CultureInfo.InvariantCulture), N(l.Kg, "#,0"), Money(l.Cost, cur) }),
                      new[] { false, true, true, true });
                h.Append("</section>");
            }
            if (s.Batches.Count > 0)
            {
                h.Append($"<section><h2>{Escape(T(t, "Processing"))}</h2>");
                // Each batch row repeats the six BatchRow cells and appends its value, recomputed
                // from the chain.
                Table(new[] { "Date", "Chain", "Input", "Main output", "Yield", "Grade", "Value" },
                      s.Batches.OrderBy(b => b.Date).Select(b =>
                      {
                          var chain = ProcessingEngine.Chain(data, b.ChainId);
                          var v = ProcessingEngine.Value(chain, b);
                          return BatchRow(data, b, t).Concat(new[] { v is double x ? Money(x, cur) : "-" }).ToArray();
                      }),
                      new[] { false, false, true, true, true, false, true });
                h.Append("</section>");
            }

            // The footer states in text how the costs and values were derived.
            h.Append($"<footer>{Escape(T(t, "Costs: inputs at their purchase price (lots), labour from the logged days. Harvest value from the price entered on each harvest; processing value = main output x price - fee."))}</footer></body></html>");
            return h.ToString();

            // The value is escaped and forced left-to-right so numbers and units keep their order.
            // The label is translated.
            void Tile(string value, string label) => h.Append($"<div class=\"tile\"><div class=\"v\"><bdi dir=\"ltr\">{Escape(value)}</bdi></div><div class=\"l\">{Escape(T(t, label))}</div></div>");
            // Headers are translated. The num array flags right-aligned columns and is indexed by
            // column, so it must be at least as long as each header and row. The row sequences are
            // lazy and are only enumerated here.
            void Table(string[] head, IEnumerable<string[]> rows, bool[] num = null)
            {
                h.Append("<table><thead><tr>");
                for (int i = 0; i < head.Length; i++) h.Append($"<th class=\"{(num != null && num[i] ? "n" : string.Empty)}\">{Escape(T(t, head[i]))}</th>");
                h.Append("</tr></thead><tbody>");
                foreach (var r in rows)
                {
                    h.Append("<tr>");
                    for (int i = 0; i < r.Length; i++)
                        h.Append(num != null && num[i] ? $"<td class=\"n\"><bdi dir=\"ltr\">{Escape(r[i])}</bdi></td>" : $"<td>{Escape(r[i])}</td>");
                    h.Append("</tr>");
                }
                h.Append("</tbody></table>");
            }
        }

        /// <summary>
        /// Returns six cells matching the batch table headers. When the chain cannot be found, its
        /// id stands in for the name, the input unit is empty, and the main output shows "-".
        /// </summary>
        private static string[] BatchRow(ManagementData data, ProcessingBatch b, Func<string, string> t)
        {
            var c = ProcessingEngine.Chain(data, b.ChainId);
            var main = c?.Main;
            double? y = ProcessingEngine.Yield(c, b);
            // The grades from ProcessingEngine are each translated and joined with commas.
            string g = string.Join(", ", ProcessingEngine.Grades(c, b).Select(x => T(t, x.Grade)));
            return new[] { b.Date, T(t, c?.Name ?? b.ChainId),
                N(b.InputQuantity, "#,0") + " " + c?.InputUnit,
                main != null && b.Outputs.TryGetValue(main.Id, out var mq) ? N(mq, "#,0.#") + " " + main.Unit : "-",
                y is double yy ? N(yy * 100, "0.0") + " %" : "-", g };
        }

        /// <summary>
        /// When the translator returns null, the untranslated key is used.
        /// </summary>
        private static string T(Func<string, string> t, string x) => t(x) ?? x;
        /// <summary>
        /// The invariant culture keeps "," as the thousands separator and "." as the decimal point.
        /// </summary>
        private static string N(double v, string f) => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// From 10000 kg up, the amount is shown in tonnes. For example, 12345 kg gives "12.3 t"
        /// and 9999 kg gives "9,999 kg".
        /// </summary>
        private static string Kg(double kg) => kg >= 10000 ? N(kg / 1000, "#,0.#") + " t" : N(kg, "#,0") + " kg";
        /// <summary>
        /// Money is rounded to whole units. For example, 1234.6 gives "1,235" followed by the
        /// currency text.
        /// </summary>
        private static string Money(double v, string c) => N(v, "#,0") + " " + c;
        /// <summary>
        /// A null string is escaped as an empty string.
        /// </summary>
        internal static string Escape(string x) => WebUtility.HtmlEncode(x ?? string.Empty);

        /// <summary>
        /// The page is laid out for A4 with 14 mm margins, and break-inside keeps each parcel
        /// section from splitting across pages where the browser allows.
        /// </summary>
        private const string Css =
            "\r\nbody{font-family:'Segoe UI',Tahoma,Arial,sans-serif;color:#1f2a24;margin:0;padding:28px 36px;font-size:13px}" +
            "\r\nheader{border-bottom:3px solid #2e7d32;padding-bottom:12px;margin-bottom:16px}" +
            "\r\n.k{color:#2e7d32;font-weight:600;letter-spacing:.06em;text-transform:uppercase;font-size:11px}" +
            "\r\nh1{margin:4px 0;font-size:24px}.sub{color:#5f6b64}" +
            "\r\n.tiles{display:grid;grid-template-columns:repeat(6,1fr);gap:8px;margin-bottom:14px}" +
            "\r\n.tile{border:1px solid #dfe5e0;border-radius:10px;padding:10px}.tile .v{font-size:17px;font-weight:700}.tile .l{color:#5f6b64;font-size:11px}" +
            "\r\n.owner{background:#f3f7f3;border-radius:10px;padding:10px 12px;white-space:pre-wrap;font-family:inherit}" +
            "\r\n.parcel{break-inside:avoid-page}" +
            "\r\nh2{font-size:17px;margin:22px 0 4px;color:#1b5e20}h3{font-size:13px;margin:12px 0 4px}" +
            "\r\n.facts{color:#3c4a42}" +
            "\r\ntable{width:100%;border-collapse:collapse;margin:4px 0 8px}th,td{border-bottom:1px solid #e5e9e6;padding:4px 6px;text-align:start}" +
            "\r\nth{font-size:11px;color:#5f6b64;font-weight:600}.n{text-align:end}" +
            "\r\n.warn{color:#b26a00}footer{margin-top:24px;color:#7a857f;font-size:11px}" +
            "\r\n@page{size:A4;margin:14mm}@media print{body{padding:0}}";
    }
}
