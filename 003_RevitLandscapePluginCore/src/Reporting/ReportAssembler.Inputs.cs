/*
 * Holds the inputs a landscape report is built from, along with helpers that turn budget lines and
 * plant groups into row dictionaries for rendering. BudgetView builds table rows in two forms: a
 * group summary row that totals each column across a group of lines, and a per-line row that shows
 * either setup or recurring figures. PlantPageLayout keeps the plant rows already split into pages
 * and gives a different row budget to the first page than to later pages. ReportInputs and its
 * companion classes carry the project, site, climate and analysis data; most analysis sections are
 * nullable, and most collections start out empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        private sealed partial class BudgetView
        {
            /// <summary>
            /// Builds the summary row for one group of budget lines. The first cell is the group
            /// key, then there is one summed cell for each label and selector pair in probe, and a
            /// final cell counts the lines still awaiting a price.
            /// </summary>
            internal Dictionary<string, object> GroupRow(IGrouping<string, BudgetLine> g)
            {
                var cells = new List<Dictionary<string, object>> { Cell(g.Key, false) };
                foreach (var (label, qty) in probe!)
                {
                    // Null quantities are dropped before summing, so values 10, null and 5 give
                    // 15. A column where every line is null shows a dash instead of 0.
                    var byYear = g.Select(qty).Where(v => v.HasValue).Select(v => v!.Value).ToList();
                    cells.Add(Cell(byYear.Count > 0 ? Group(byYear.Sum()) : "—", true));
                }
                // Only lines flagged NeedsPrice are counted. A line with no unit price that is not
                // flagged does not raise the caution badge.
                int unpriced = g.Count(l => l.NeedsPrice && !l.UnitPrice.HasValue);
                cells.Add(unpriced > 0
                    ? Badge("caution", unpriced.ToString(CultureInfo.InvariantCulture))
                    : Cell("0", true));
                return D(("cells", cells));
            }

            /// <summary>
            /// Builds one row for a single line, and the setup flag decides which total columns get
            /// filled. Setup rows fill only the total column. Recurring rows fill the first-year
            /// and last-year columns, and both of those show a dash when years is 0.
            /// </summary>
            internal Dictionary<string, object> LineRow(BudgetLine l, bool setup)
            {
            // Setup lines, or any line when years is 0, show Qty. Otherwise the first entry of
            // QtyByYear is shown, falling back to Qty when that array is null or empty. For
            // example, with QtyByYear [4, 6, 8] and years 3 the row shows 4, and the year columns
            // use TotalInYear(0) and TotalInYear(2).
            double? qty = setup || years == 0
                              ? l.Qty
                              : l.QtyByYear is { Length: > 0 } q ? q[0] : l.Qty;
                return D(("cells", new List<Dictionary<string, object>>
                {
                    Cell(l.Category ?? string.Empty, false),
                    Cell(l.Item ?? string.Empty, false),
                    Cell(qty.HasValue ? Num(qty.Value, "0.##") : "—", true),
                    Cell(l.Unit ?? string.Empty, false),
                    l.NeedsPrice && l.UnitPrice == null
                        ? Badge("caution", "Price not entered")
                        : Cell(l.UnitPrice.HasValue ? Num(l.UnitPrice.Value, "0.##") : "—", true),
                    Cell(setup ? owner.Money(l.Total) : "—", true),
                    Cell(!setup && years > 0 ? owner.Money(l.TotalInYear(0)) : "—", true),
                    Cell(!setup && years > 0 ? owner.Money(l.TotalInYear(years - 1)) : "—", true),
                    Cell(BudgetLine.SourceLabel(l.Source) is "AUTO" ? "Model"
                         : BudgetLine.SourceLabel(l.Source) is "ESTIMATE" ? "Estimate" : "To fill", false)
                }));
            }

            /// <summary>
            /// Row for a one-time setup line, with only the overall total filled.
            /// </summary>
            internal Dictionary<string, object> SetupRow(BudgetLine l) => LineRow(l, true);

            /// <summary>
            /// Row for a recurring line, showing the first-year and last-year totals.
            /// </summary>
            internal Dictionary<string, object> RecurringRow(BudgetLine l) => LineRow(l, false);
        }

        /// <summary>
        /// Pagination state for the plant list. Each inner list holds the rows of one page. The
        /// parameterless constructor leaves every field null or zero, so the caller must set pages,
        /// owner and the budgets before calling any member.
        /// </summary>
        private sealed class PlantPageLayout
        {
            public List<List<Dictionary<string, object>>> pages;
            public int firstBudget;
            public int otherBudget;
            public ReportAssembler owner;
            public Func<PlantInstanceDefinition, double> areaOf;

            public PlantPageLayout()
            {
            }

            /// <summary>
            /// firstBudget applies only while exactly one page exists; after StartPage adds a
            /// second page, otherBudget is used. With zero pages it also returns otherBudget.
            /// </summary>
            internal int CurrentBudget() => pages.Count == 1 ? firstBudget : otherBudget;

            /// <summary>
            /// Indexes the last page, so StartPage must have run at least once; with no pages the
            /// index is -1 and the list indexer throws.
            /// </summary>
            internal List<Dictionary<string, object>> CurrentPage() => pages[pages.Count - 1];

            internal void StartPage() => pages.Add(new List<Dictionary<string, object>>());

            /// <summary>
            /// Makes the header row that opens a species group. It includes the species chip, the
            /// plant count, a pluralised count label and the continued flag passed in by the
            /// caller.
            /// </summary>
            internal Dictionary<string, object> GroupHeader(string speciesId, int count, bool continued)
            {
                return D(
                    ("isGroup", true),
                    ("species", owner.Chip(speciesId)),
                    ("continued", continued),
                    ("count", count),
                    ("countText", Plural(count, "plant")));
            }

            /// <summary>
            /// Area instances are measured from their boundary polygon in AreaBoundaries, looked up
            /// by instance id, so an id that IsArea accepts must have an entry there or the
            /// dictionary indexer throws. Every other instance uses its canopy area.
            /// </summary>
            internal double FootprintArea(PlantInstanceDefinition i)
            {
                return owner.IsArea(i.Id)
                           ? PolygonGeometry.AbsoluteArea(owner._in.AreaBoundaries[i.Id])
                           : owner.CanopyArea(i);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct SectionScope
        {
            public List<Dictionary<string, object>> srows;
        }
    }

    /// <summary>
    /// One zone chapter. PlantIds and Facts start empty, so they are non-null unless a caller sets
    /// them to null.
    /// </summary>
    public sealed class ReportZone
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public List<PointXY>? Boundary { get; set; }
        public List<int> PlantIds { get; set; } = new();
        public List<KeyValuePair<string, string>> Facts { get; set; } = new();
    }

    /// <summary>
    /// A site zone with its own optional soil and irrigation water profiles.
    /// </summary>
    public sealed class ReportSiteZone
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public List<PointXY>? Boundary { get; set; }
        public List<int> PlantIds { get; set; } = new();
        public SoilProfile? Soil { get; set; }
        public IrrigationWaterProfile? Water { get; set; }
    }

    /// <summary>
    /// A map image plus the metadata for its legend and scale. Min, Max and Average are nullable,
    /// so a map can omit any of those statistics.
    /// </summary>
    public sealed class ReportImage
    {
        public string? Src { get; set; }
        public string? Title { get; set; }

        public string? Unit { get; set; }

        public string? Ramp { get; set; }

        public double? Min { get; set; }

        public double? Max { get; set; }

        public double? Average { get; set; }

        public string? HowTo { get; set; }

        public List<string> Ticks { get; set; } = new();

        /// <summary>Legend entries: the label, the fill colour and the ring colour.</summary>
        public List<(string label, string fill, string ring)> LegendItems { get; set; } = new();

        public string? ScaleText { get; set; }

        /// <summary>
        /// Metres of pipe and drip line drawn as placed in the model on this map; 0 when the map
        /// only shows the suggested layout.
        /// </summary>
        public double PlacedMeters { get; set; }
    }

    /// <summary>
    /// Display data for one species. ReportInputs.Species keys these entries by species id,
    /// ignoring case.
    /// </summary>
    public sealed class ReportSpecies
    {
        public string? SpeciesId { get; set; }
        public string? Code { get; set; }
        public string? FillHex { get; set; }
        public string? RingHex { get; set; }
        public bool Cycled { get; set; }
    }

    /// <summary>
    /// Climate figures for the report. Every value is nullable, and each monthly array element is
    /// itself nullable, so single months can be missing.
    /// </summary>
    public sealed class ReportClimateSummary
    {
        public string? Source { get; set; }
        public double? AnnualRainfallMm { get; set; }
        public double? AnnualEt0Mm { get; set; }
        public double? DesignMinTempC { get; set; }
        public double? DesignMaxTempC { get; set; }
        public double? HumidityMinPercent { get; set; }
        public double? HumidityMaxPercent { get; set; }
        public string? WindDirection { get; set; }
        public double? WindMeanSpeedMs { get; set; }
        public double? WindDesignGustMs { get; set; }
        public double?[]? MonthlyTminC { get; set; }
        public double?[]? MonthlyTmaxC { get; set; }
        public double?[]? MonthlySwingC { get; set; }
        public bool SwingFromMeans { get; set; }
    }

    public sealed class ReportClimate
    {
        public string? Name { get; set; }
        public string? ShortName { get; set; }
        public string? KindLabel { get; set; }
        public bool UserSelected { get; set; }
        public string? Coordinates { get; set; }
        public double? DistanceKm { get; set; }
        public string? Period { get; set; }
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Joins the station description into one sentence, with parts separated by "; " and a
        /// final period. A null Name or KindLabel adds nothing to the text. For example, DistanceKm
        /// 12.345 with no coordinates and no period produces "Name - Kind; 12.3 km from the site."
        /// Because the number is formatted with the invariant culture, it always uses a dot as the
        /// decimal separator.
        /// </summary>
        public string Describe()
        {
            List<string> bits = new()
            {
                Name + " - " + KindLabel + (UserSelected ? " (user-selected)" : string.Empty),
            };
            if (!string.IsNullOrWhiteSpace(Coordinates)) bits.Add("describes " + Coordinates);
            bits.Add(DistanceKm.HasValue
                         ? DistanceKm.Value.ToString("0.#", CultureInfo.InvariantCulture) + " km from the site"
                         : "distance to the site unknown");
            if (!string.IsNullOrWhiteSpace(Period)) bits.Add("period " + Period);
            return string.Join("; ", bits) + ".";
        }
    }

    public sealed class ReportInputs
    {
        public const int CombineRowsAutoThreshold = 60;
        public const int OrchardAutoThreshold = 100;

        public double YearOffset { get; set; }

        /// <summary>
        /// Starts as A4, the zero value, until it is set.
        /// </summary>
        public ReportPaper Paper { get; set; }

        public bool? CombineIdenticalRows { get; set; }

        public ReportClimateSummary? ClimateSummary { get; set; }

        public double? SourceCapacityM3h { get; set; }

        public BloomCalendarData? Bloom { get; set; }

        public ReportBudgetInput? Budget { get; set; }

        public ReportProductionInput? Production { get; set; }

        public string ProjectName { get; set; } = "Landscape project";
        public string? ProjectDescription { get; set; }
        public string? RevitTitle { get; set; }
        public string? SiteLabel { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string AppVersion { get; set; } = "0.1";
        public string? AuthorName { get; set; }
        public string? CompanyName { get; set; }
        public string? ClientName { get; set; }
        public string? CompanyLogoSrc { get; set; }
        public string? ClientLogoSrc { get; set; }
        public List<string> SignoffRoles { get; set; } = new();

        /// <summary>
        /// DateTime.Today is read when each instance is created, so both dates default to the day
        /// this object was built, not the day the report is rendered.
        /// </summary>
        public DateTime ReportDate { get; set; } = DateTime.Today;
        public DateTime AnalysisDate { get; set; } = DateTime.Today;

        public HashSet<string> ExcludedSections { get; set; } = new();
        public List<string> DetailFiles { get; set; } = new();
        public List<ReportZone> ZoneChapters { get; set; } = new();
        public bool IncludeContents { get; set; } = true;
        public ReportProfile? Profile { get; set; }
        public bool? RowNumbers { get; set; }
        public ReportLanguage? Language { get; set; }
        public ReportScope? Scope { get; set; }
        public List<ReportSiteZone> SiteZones { get; set; } = new();
        public PlantLibrary? Library { get; set; }

        public List<PlantInstanceDefinition> Instances { get; set; } = new();
        public List<PlantInstanceDefinition>? ContextInstances { get; set; }
        /// <summary>
        /// The keys ignore case, so species ids that differ only in letter case resolve to the same
        /// entry.
        /// </summary>
        public Dictionary<string, ReportSpecies> Species { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, List<PointXY>> AreaBoundaries { get; set; } = new();
        /// <summary>
        /// By default this returns null for every instance, meaning no zone name until a caller
        /// supplies a lookup.
        /// </summary>
        public Func<PlantInstanceDefinition, string?> ZoneNameOf { get; set; } = _ => null;

        public List<CollisionPairResult>? Collision { get; set; }
        public ReportShadowInput? Shadow { get; set; }

        public List<KeyValuePair<string, string>> SiteFacts { get; set; } = new();
        public List<WeeklyWaterNeedResult>? WaterYear { get; set; }
        public string? ClimateName { get; set; }
        public ReportClimate? Climate { get; set; }
        /// <summary>
        /// Defaults to 0.8 when the caller does not set it.
        /// </summary>
        public double IrrigationEfficiency { get; set; } = 0.8;
        public IrrigationDesign? Irrigation { get; set; }

        public NutrientAnalysisReport? Nutrient { get; set; }
        public ReportToleranceInput? Tolerance { get; set; }
        public ReportMaintenanceInput? Maintenance { get; set; }

        public List<CropFieldYear>? Crops { get; set; }
        public AnimalReportData? Animals { get; set; }
        public SalinitySiteRun? Salinity { get; set; }
        public WindRiskRun? Wind { get; set; }
        public PollinationRun? Pollination { get; set; }
        public Dictionary<string, ReportImage> Images { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// MemberwiseClone copies only references. Lists, dictionaries and section objects are
        /// therefore shared with the original: assigning a property on the copy leaves the original
        /// alone, but changing a shared collection changes both.
        /// </summary>
        public ReportInputs ShallowCopy() => (ReportInputs)MemberwiseClone();
    }

    public sealed class ReportBudgetInput
    {
        /// <summary>
        /// Initialized to null with a suppressed warning, so it must be assigned before anything
        /// reads it.
        /// </summary>
        public BudgetPlan Plan { get; set; } = null!;

        public IncomePlan? Income { get; set; }

        public bool FullDetail { get; set; }

        public List<string> Notes { get; set; } = new();
    }

    public sealed class ReportProductionInput
    {
        public List<ProductionForecast> Forecasts { get; set; } = new();

        /// <summary>
        /// Prefers the first forecast whose scenario uses the typical pick, has no system override
        /// and has no cultivar swap (null or empty). If none match, it takes the first forecast,
        /// and it returns null when the list is empty.
        /// </summary>
        public ProductionForecast? Main =>
            Forecasts.FirstOrDefault(f => f.Scenario.Pick == RangePick.Typ
                                          && f.Scenario.SystemOverride is null
                                          && (f.Scenario.CultivarSwap is null || f.Scenario.CultivarSwap.Count == 0))
            ?? Forecasts.FirstOrDefault();

        public Dictionary<string, string>? SpeciesNames { get; set; } = new();

        /// <summary>
        /// Returns the mapped name only when the map has the id and the name is non-empty.
        /// Otherwise it returns the id itself, or "?" when the id is null. For example, an id
        /// mapped to an empty string returns the id.
        /// </summary>
        public string NameOf(string? speciesId)
            => speciesId is not null && SpeciesNames is not null
               && SpeciesNames.TryGetValue(speciesId, out string? n) && !string.IsNullOrEmpty(n)
                   ? n
                   : speciesId ?? "?";
    }

    public sealed class ReportScope
    {
        public string? Label { get; set; }

        public bool IsPartial { get; set; }
    }

    public sealed class ReportToleranceInput
    {
        public List<ReportToleranceRow> Rows { get; set; } = new();
        public List<IToleranceFactor> Factors { get; set; } = new();
        public List<string> Notes { get; set; } = new();
        public List<string> LibraryProblems { get; set; } = new();
    }

    public sealed class ReportToleranceRow
    {
        public int InstanceId { get; set; }
        public string? Label { get; set; }
        public string? SpeciesId { get; set; }
        public string? ZoneName { get; set; }
        public ToleranceResult? Result { get; set; }
    }

    public sealed class ReportMaintenanceInput
    {
        public MaintenanceScheduleResult? Result { get; set; }
        public double[]? WorkersNeededRestricted { get; set; }
        public string? RestrictedLabel { get; set; }
        public string? UnrestrictedLabel { get; set; }
    }

    /// <summary>
    /// Shadow analysis inputs: the day window in hours, the number of shade structures, per-plant
    /// under-shading results and the months that were analysed.
    /// </summary>
    public sealed class ReportShadowInput
    {
        public double SunriseHour { get; set; }
        public double SunsetHour { get; set; }
        public int ShadeStructureCount { get; set; }
        public List<UnderShadedResult> Results { get; set; } = new();
        public List<int> SeasonMonths { get; set; } = new();
    }
}
