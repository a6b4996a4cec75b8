/*
 * Nested helper classes of ReportAssembler each hold the state for one report section: production
 * factors and assumptions, salinity, zone tolerance, the climate chart, site plan dots,
 * pollination, collisions, shading and budget. They expose small callbacks that turn rows into
 * dictionary models of cells, badges, stats and notes. Their public fields must be filled in
 * before any callback runs. Several keep an owner reference to reach species names, labels and the
 * _byId map that decides whether a plant is reported. The grouping views pair a GroupKey with
 * GroupCells, which takes shared text and badges from a group's first row and shows numeric
 * columns as a Range over every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Solar;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        sealed partial class ProductionRows
        {
            /// <summary>
            /// Both fields must be set before use: FactorRow reads the plants of f, and
            /// AssumptionRow resolves species names through input.
            /// </summary>
            public ProductionForecast f;
            public ReportProductionInput input;

            /// <summary>
            /// One limiting factor: how many plants it limits, its share, the most common detail
            /// among those plants and the advice for it.
            /// </summary>
            internal Dictionary<string, object> FactorRow(KeyValuePair<string, double> kv)
            {
                // The null-conditional skips plants with no limiting factor, so only plants
                // limited by this exact key are counted.
                var limited = f.Plants.Where(p => p.Limiting?.Key == kv.Key).ToList();
                // Picks the detail shared by the most limited plants; on a tie the group seen
                // first in plant order wins. This needs at least one plant limited by kv.Key,
                // because First throws on an empty sequence.
                string detail = limited.GroupBy(p => p.Limiting.Detail).OrderByDescending(g => g.Count()).First().Key ?? string.Empty;
                // Five cells in order: factor label, plant count, share, most common detail and
                // advice; only the count and the share are passed true.
                return D(new (string, object)[]
                {
                    ("cells", new List<Dictionary<string, object>>
                    {
                        Cell(FactorLabel(kv.Key), false),
                        Cell(limited.Count.ToString(CultureInfo.InvariantCulture), true),
                        Cell(FormatFactorShare(kv.Value), true),
                        Cell(detail, false),
                        Cell(FactorAdvice(kv.Key), false)
                    })
                });
            }

            /// <summary>
            /// One production assumption; an assumption that needs review shows a caution badge in
            /// place of its basis.
            /// </summary>
            internal Dictionary<string, object> AssumptionRow(ProductionAssumption a)
            {
                // The species name, system, field, value and source always come first, with a dash
                // when there is no source, so every row ends up with six cells.
                var cells = new List<Dictionary<string, object>>
                {
                    Cell(input.NameOf(a.SpeciesId), false),
                    Cell(a.System ?? string.Empty, false),
                    Cell(a.Field, false),
                    Cell(a.Value, false),
                    Cell(a.Source ?? "—", false)
                };
                // The sixth cell is either the caution badge or the basis text, never both, which
                // keeps the column count fixed.
                if (a.NeedsReview)
                {
                    cells.Add(Badge("caution", "Needs review"));
                }
                else
                {
                    // Status wins over confidence: "sourced" and "derived" map directly, then
                    // confidence H or M becomes a word, and any other confidence is shown raw. For
                    // example, status "estimated" with confidence "L" shows "L", and a null
                    // confidence shows a dash.
                    string basis = a.Status == "sourced" ? "Sourced"
                        : a.Status == "derived" ? "Derived"
                        : a.Confidence == "H" ? "High"
                        : a.Confidence == "M" ? "Medium"
                        : a.Confidence ?? "—";
                    cells.Add(Cell(basis, false));
                }
                return D(new (string, object)[] { ("cells", cells) });
            }
        }

        /// <summary>
        /// The final-value helpers read the P50 band at index last in the Ece and Yield series, so
        /// last must be a valid index into both. Plants count only when their id is in the owner's
        /// _byId map.
        /// </summary>
        sealed class SalinityView
        {
            public ReportAssembler owner;
            public int last;
            public SalinitySiteRun run;
            public List<string> colors;
            public List<SalinityUnit> shown;

            internal bool HasReportedPlant(SalinityUnit u) => u.PlantIds.Any(owner._byId.ContainsKey);

            internal int ReportedPlantCount(SalinityUnit u) => u.PlantIds.Count(owner._byId.ContainsKey);

            internal double FinalEce(SalinityUnit u) => u.Result.Ece[last].P50;

            internal double FinalYield(SalinityUnit u) => u.Result.Yield[last].P50;

            /// <summary>
            /// Uses the same count as ReportedPlantCount: plant ids found in _byId.
            /// </summary>
            internal int PlantCountForOrder(SalinityUnit u) => u.PlantIds.Count(owner._byId.ContainsKey);

            /// <summary>
            /// Adds the offset y to the run's start year, so y = 0 labels the start year itself.
            /// </summary>
            internal string YearLabel(int y) => (run.StartYear + y).ToString(CultureInfo.InvariantCulture);

            /// <summary>
            /// colors needs an entry for every index i passed in, and the threshold is formatted
            /// with the pattern "0.#".
            /// </summary>
            internal Dictionary<string, object> LegendEntry(SalinityUnit u, int i)
                => D(new (string, object)[] { ("color", colors[i]), ("label", u.Name + " (threshold " + Num(u.Response.EceThreshold, "0.#") + " dS/m)") });

            /// <summary>
            /// shown must hold at least one unit; a match needs both the species and the zone of
            /// the first shown unit to be equal.
            /// </summary>
            internal bool MatchesFirstShown(SalinityUnit x) => x.SpeciesId == shown[0].SpeciesId && x.ZoneId == shown[0].ZoneId;

            internal double FinalEceOf(SalinityUnit x) => x.Result.Ece[last].P50;
        }

        sealed class SalinityThresholdCheck
        {
            public SalinityUnit u;

            /// <summary>
            /// Strictly greater, so a band whose P50 equals the threshold does not count as above
            /// it.
            /// </summary>
            internal bool AboveThreshold(SalinityBand x) => x.P50 > u.Response.EceThreshold;
        }

        sealed class ZoneToleranceView
        {
            public ReportSiteZone zone;
            public ReportAssembler owner;

            /// <summary>
            /// Zone names must match exactly, including case.
            /// </summary>
            internal bool InZone(ReportToleranceRow r) => string.Equals(r.ZoneName, zone.Name, StringComparison.Ordinal);

            /// <summary>
            /// Passes InZone as the filter, so the worst level is taken only over this zone's rows
            /// before it is mapped to a flag.
            /// </summary>
            internal string ZoneFlag(string factor) => FlagOf(owner.WorstLevel(factor, InZone));
        }

        sealed class ClimateChart
        {
            public ReportClimateSummary c;
            public double hi;
            public double lo;
            public double plotH;

            /// <summary>
            /// Callers must check this before MonthMin or MonthMax, because both read .Value and
            /// throw when the month's value is missing.
            /// </summary>
            internal bool HasMonth(int i) => c.MonthlyTminC[i].HasValue && c.MonthlyTmaxC[i].HasValue;

            internal double MonthMin(int i) => c.MonthlyTminC[i].Value;

            internal double MonthMax(int i) => c.MonthlyTmaxC[i].Value;

            /// <summary>
            /// Maps hi to y = 22 and lo to 22 + plotH; Math.Max avoids dividing by zero when hi
            /// equals lo. For example, hi 30, lo 10, plotH 100 and t 20 give 22 + 10 / 20 * 100 =
            /// 72.
            /// </summary>
            internal double YOf(double t) => 22.0 + (hi - t) / Math.Max(1e-06, hi - lo) * plotH;
        }

        sealed class SitePlanDots
        {
            public double minX;
            public double maxY;
            public StringBuilder sb;
            public double dot;
            public HashSet<int> mineIds;

            /// <summary>
            /// Moves the origin to minX and flips y against maxY, because SVG y grows downward.
            /// With minX 100 and maxY 50, the point (102.5, 40) becomes "2.5 10".
            /// </summary>
            internal string Point(double x, double y)
                => (x - minX).ToString("0.##", CultureInfo.InvariantCulture) + " " + (maxY - y).ToString("0.##", CultureInfo.InvariantCulture);

            internal string PointOf(PointXY p) => Point(p.X, p.Y);

            /// <summary>
            /// Draws the points as round dots in one path, thinned to about 700 dots at most.
            /// </summary>
            internal void AppendDots(IEnumerable<PointXY> pts, string colour)
            {
                // The step uses integer division: 1000 points give step 1 and all 1000 dots, 1500
                // give step 2 and 750 dots, and 2100 give step 3 and 700 dots.
                var list = pts.ToList();
                int step = Math.Max(1, list.Count / 700);
                var d = new StringBuilder();
                // Each point becomes "M x y h0", a zero-length subpath that the round line cap
                // draws as a dot whose diameter is the stroke width.
                for (int i = 0; i < list.Count; i += step)
                    d.Append('M').Append(Point(list[i].X, list[i].Y)).Append("h0");
                // With no points, no path element is written at all.
                if (d.Length > 0)
                    sb.Append(string.Format("<path d=\"{0}\" stroke=\"{1}\" stroke-width=\"{2}\" stroke-linecap=\"round\"/>", d, colour, (dot * 1.6).ToString("0.###", CultureInfo.InvariantCulture)));
            }

            /// <summary>
            /// These two tests split instances by whether their id is in mineIds.
            /// </summary>
            internal bool NotMine(PlantInstanceDefinition i) => !mineIds.Contains(i.Id);

            internal bool IsMine(PlantInstanceDefinition i) => mineIds.Contains(i.Id);
        }

        sealed class PollinationView
        {
            public ReportAssembler owner;
            public List<Dictionary<string, object>> stats;
            public List<(string, string, string)> notes;
            public List<string> explain;

            internal bool IsReported(PollinationRow r) => owner._byId.ContainsKey(r.Id);

            /// <summary>
            /// Stats and at most four notes appear only on page 0, while the explanation repeats on
            /// every page; the image list a is not read.
            /// </summary>
            internal Dictionary<string, object> PageModel(int p, List<ReportImage> a)
                => D(new (string, object)[] { ("stats", p == 0 ? stats : null), ("notes", p == 0 ? InfoBars(notes.Take(4)) : null), ("explain", explain) });

            /// <summary>
            /// Rows join one group only when species, age text, role, class and note all match, so
            /// GroupCells can take those values from the first row.
            /// </summary>
            internal string GroupKey(PollinationRow r)
                => string.Format("{0}|{1}|{2}|{3}|{4}", owner.SpeciesOf(r.Id), owner.AgeText(r.Id), r.Role, r.Class, r.Note);

            internal List<Dictionary<string, object>> GroupCells(List<PollinationRow> g)
            {
                var first = g[0];
                var (badgeClass, badgeText) = CoverageBadge(first);
                // Only receiving rows (Receiver or Both) show the measures; a source-only group
                // shows dashes.
                bool receives = first.Role == PollinationRole.Receiver || first.Role == PollinationRole.Both;
                // The distance range covers only rows that have a nearest source, and it becomes a
                // dash when none has one.
                var optional = g.Where(HasOptionalMeasure).Select(OptionalMeasure).ToList();
                return new List<Dictionary<string, object>>
                {
                    Cell(owner.GroupName(g.Select(RowInstanceId).ToList()), false),
                    Badge(badgeClass, badgeText),
                    Cell(receives ? Range(g.Select(FirstMeasure), FormatFirstMeasure) : "—", true),
                    Cell(receives && optional.Count > 0 ? Range(optional, FormatOptionalMeasure) : "—", true),
                    Cell(receives ? Range(g.Select(SecondMeasure), FormatSecondMeasure) : "—", true),
                    Cell(first.Note ?? string.Empty, false)
                };
            }

            // The measures of a row: its coverage index, the distance to its main source when it
            // has one, and the sources within the species' maximum distance.
            private static double FirstMeasure(PollinationRow r) => r.CoverageIndex;
            private static string FormatFirstMeasure(double v) => Num(v, "0.00");
            private static bool HasOptionalMeasure(PollinationRow r) => r.NearestSourceDistance.HasValue;
            private static double OptionalMeasure(PollinationRow r) => r.NearestSourceDistance.Value;
            private static string FormatOptionalMeasure(double v) => Num(v, "0.#");
            private static double SecondMeasure(PollinationRow r) => r.SourcesInRange;
            private static string FormatSecondMeasure(double v) => Num(v, "0");
            /// <summary>
            /// Supplies the instance ids that GroupName uses to name the group.
            /// </summary>
            private static int RowInstanceId(PollinationRow r) => r.Id;
        }

        sealed class CollisionView
        {
            public List<Dictionary<string, object>> stats;
            public List<(string, string, string)> notes;
            public ReportAssembler owner;

            internal Dictionary<string, object> PageModel(int p, List<ReportImage> a)
                => D(new (string, object)[]
                {
                    ("stats", stats),
                    ("notes", InfoBars(notes)),
                    ("explain", new List<string>
                    {
                        "Roots collide when two root zones overlap underground. The overlap is the shared root volume as a share of the smaller one: under 10 % is fine (green), then yellow, orange from 25 % and red from 50 %. Foliage collides when two canopies overlap above ground.",
                        "Both grow with age, so the check is also run forward in time. \"Colliding now\" is true at the analysis year; \"In 2.5 y\" is the first year it will happen."
                    })
                });

            /// <summary>The pair ordered by species name, so the same two species always read the same way round.</summary>
            internal (int, int) OrderedPair(CollisionPairResult r)
            {
                // Case-insensitive comparison of species names: if A's species sorts after B's,
                // the ids are swapped. For example, "Quercus" and "Acer" become Acer first.
                if (string.Compare(owner.SpeciesOf(r.InstanceAId), owner.SpeciesOf(r.InstanceBId), StringComparison.OrdinalIgnoreCase) > 0)
                    return (r.InstanceBId, r.InstanceAId);
                return (r.InstanceAId, r.InstanceBId);
            }

            internal string GroupKey(CollisionPairResult r)
            {
                var (a, b) = OrderedPair(r);
                // The rating is part of the key only for root collisions; foliage uses 0, so
                // foliage pairs of the same species pair group together whatever their rating.
                return string.Format("{0}|{1}|{2}|{3}|{4}", owner.SpeciesOf(a), owner.SpeciesOf(b), r.Type, r.Type == CollisionType.Root ? (int)r.Rating : 0, r.CollidesAtSelectedYear);
            }

            internal List<Dictionary<string, object>> GroupCells(List<CollisionPairResult> g)
            {
                var first = g[0];
                var pairs = g.Select(OrderedPair).ToList();
                // One pair shows the first plant's label; several show "N pairs: " followed by the
                // ordered first ids.
                string from = g.Count == 1 ? owner.LabelOf(pairs[0].Item1) : string.Format("{0} pairs: {1}", g.Count, IdsLabel(pairs.Select(p => p.Item1)));
                bool root = first.Type == CollisionType.Root;
                return new List<Dictionary<string, object>>
                {
                    Cell(from, false),
                    Cell(g.Count == 1 ? owner.LabelOf(pairs[0].Item2) : IdsLabel(pairs.Select(p => p.Item2)), false),
                    Badge(root ? "problem" : "caution", root ? "Root" : "Foliage"),
                    Cell(Range(g.Select(x => x.DistanceMeters), v => Num(v, "0.#")), true),
                    root
                        ? Badge(first.Rating >= RootCollisionRating.Red ? "problem" : first.Rating >= RootCollisionRating.Orange ? "caution" : "attention",
                            Range(g.Select(x => x.OverlapPercent), v => Num(v, "0")) + " % - " + RootOverlap.Label(first.Rating))
                        : Cell("-", true),
                    first.CollidesAtSelectedYear
                        ? Badge("problem", "Colliding now")
                        : Badge("attention", "In " + Range(g.Select(x => x.FirstCollisionYearOffsetFromNow.GetValueOrDefault()), v => Num(v, "0.#")) + " y")
                };
            }

            internal string IdsLabel(IEnumerable<int> ids)
            {
                // Duplicates are removed and ids sorted, and at least one id is needed because
                // sorted[0] is read.
                var sorted = ids.Distinct().OrderBy(i => i).ToList();
                // Several ids share one label built from the common name of the first id's species
                // and the compacted id list.
                if (sorted.Count != 1)
                    return owner.CommonName(owner.SpeciesOf(sorted[0])) + " " + CompactIds(sorted, 2);
                return owner.LabelOf(sorted[0]);
            }
        }

        sealed class ShadingView
        {
            public ReportAssembler owner;
            public bool statsPending;
            public List<Dictionary<string, object>> stats;
            public ReportImage dliImage;
            public List<Dictionary<string, object>> flagged;
            public string flaggedMore;
            public List<(string, string, string)> notes;
            public List<string> explain;

            /// <summary>
            /// Keeps only results whose instance is in _byId and is not an area.
            /// </summary>
            internal bool IsReportedPlant(UnderShadedResult r) => owner._byId.ContainsKey(r.InstanceId) && !owner.IsArea(r.InstanceId);

            internal string Label(UnderShadedResult r) => owner.LabelOf(r.InstanceId);

            /// <summary>
            /// The first tuple item must be a key of _byId, since the indexer throws otherwise; the
            /// key pairs that plant's species with the second item.
            /// </summary>
            internal (string, string) SpeciesKey((int, string, string, string, string, string, string) f) => (owner._byId[f.Item1].SpeciesId, f.Item2);

            /// <summary>
            /// Stats and notes go on the first page only; the flagged list goes with the page that
            /// carries the daily light chart.
            /// </summary>
            internal Dictionary<string, object> PageModel(int p, List<ReportImage> pieces)
            {
                // statsPending lets the stats and notes appear once, on the first call for page 0;
                // later calls, even for page 0 again, leave them out.
                bool first = statsPending && p == 0;
                if (first) statsPending = false;
                // The flagged list goes only with the page whose pieces include the daily light
                // image, and nowhere when there is no such image.
                bool withChart = dliImage != null && pieces.Contains(dliImage);
                return D(new (string, object)[]
                {
                    ("stats", first ? stats : null),
                    ("flagged", withChart ? flagged : null),
                    ("flaggedMore", withChart ? flaggedMore : null),
                    ("notes", first ? InfoBars(notes) : null),
                    ("explain", explain)
                });
            }

            /// <summary>
            /// The light status class is part of the key, so plants that differ only in light
            /// status fall into separate groups.
            /// </summary>
            internal string GroupKey(UnderShadedResult r)
                => string.Format("{0}|{1}|{2}|{3}", owner.SpeciesOf(r.InstanceId), owner.AgeText(r.InstanceId), r.Verdict, LightStatus(r).Item1);

            internal List<Dictionary<string, object>> GroupCells(List<UnderShadedResult> g)
            {
                var first = g[0];
                var (verdictClass, verdictText) = VerdictBadge(first.Verdict);
                var (lightClass, lightText) = LightStatus(first);
                return new List<Dictionary<string, object>>
                {
                    Cell(owner.GroupName(g.Select(x => x.InstanceId).ToList()), false),
                    Cell(Range(g.Select(x => x.ReceivedSunHours), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(x => x.ShadedHours), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(x => x.RequiredSunHours), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(x => x.ReceivedDliMolPerM2Day), v => Num(v, "0.#")) + " / " + Range(g.Select(x => x.RequiredDliMolPerM2Day), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(x => x.PaclPercent), v => Num(v, "0")), true),
                    Badge(verdictClass, verdictText),
                    Badge(lightClass, lightText)
                };
            }
        }

        sealed partial class BudgetView
        {
            /// <summary>
            /// The probe pairs column titles with functions that return null for lines outside the
            /// matching part of the plan, which lets one line list feed every column.
            /// </summary>
            public BudgetPlan plan;
            public int years;
            public string cur;
            public List<(string, Func<BudgetLine, double?>)> probe;
            public ReportAssembler owner;

            internal double? EstablishmentTotal(BudgetLine l)
            {
                if (!plan.Establishment.Contains(l)) return null;
                return l.Total;
            }

            /// <summary>
            /// Year indices start at 0, so TotalInYear(0) is the first running year.
            /// </summary>
            internal double? FirstYearRunning(BudgetLine l)
            {
                if (!plan.Running.Contains(l)) return null;
                return l.TotalInYear(0);
            }

            /// <summary>
            /// Index 4 is the fifth year.
            /// </summary>
            internal double? FifthYearRunning(BudgetLine l)
            {
                if (!plan.Running.Contains(l)) return null;
                return l.TotalInYear(4);
            }

            /// <summary>
            /// Index years - 1 is the last year, so years must be at least 1.
            /// </summary>
            internal double? FinalYearRunning(BudgetLine l)
            {
                if (!plan.Running.Contains(l)) return null;
                return l.TotalInYear(years - 1);
            }

            /// <summary>
            /// cur must not be null, because its Length is read; a non-empty currency is added in
            /// brackets, turning "Total" into "Total (EUR)".
            /// </summary>
            internal Dictionary<string, object> Column((string, Func<BudgetLine, double?>) p)
                => Col(p.Item1 + (cur.Length > 0 ? " (" + cur + ")" : string.Empty), true);
        }
    }
}
