/*
 * Builds the site section's water, climate and map content as lists of label/value dictionaries
 * and SVG strings. WaterRows groups irrigation zones by an identical water profile and derives EC,
 * SAR and per-ion levels, which are graded by fixed slight/severe thresholds and merged with
 * tolerance-check levels. ClimateItems and SwingChart read the same climate summary, and the chart
 * compares each month's day/night swing with the lowest thermal-shock limit among the tolerance
 * rows. Thumbnail fits every placed plant and zone boundary into one metre-based viewBox and
 * highlights a single zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Reporting;

public sealed partial class ReportAssembler
{
    /// <summary>One water-quality section per water used on the site, with the zones
    /// that share it - not one per irrigation zone, which would repeat the same table.</summary>
    private List<Dictionary<string, object>> WaterRows(List<ReportSiteZone> zones)
    {
        var rows = new List<Dictionary<string, object>>();
        // Zones without a water profile are dropped, and zones whose profiles match field for
        // field share one row.
        foreach (var group in zones.Where(z => z.Water != null).GroupBy(z => WaterKey(z.Water)))
        {
            // The profiles in a group are equal in every key field, so the first one stands for
            // all of them.
            var water = group.First().Water;
            var names = new HashSet<string>(group.Select(z => z.Name), StringComparer.Ordinal);
            // The worst salinity level among tolerance rows for this group's zones flags the EC
            // cell; a null zone name matches only a zone named with the empty string.
            var worst = FlagOf(WorstLevel("water_salinity", r => names.Contains(r.ZoneName ?? string.Empty)));

            double? ec = Entered(water.ElectricalConductivityDsPerM);
            string ecNote = null;
            // A lifted comparison on a null TDS is false, so EC is estimated only when EC is
            // missing and TDS is positive, and the note shows the estimate's range.
            if (!ec.HasValue && water.TdsMgPerL > 0)
            {
                var range = SalinityUnits.EcRangeFromTds(water.TdsMgPerL.Value);
                ec = range.Central;
                ecNote = "from TDS: " + N(range.Low, "0.0#") + "-" + N(range.High, "0.0#") + ", measure EC directly";
            }
            double? sar = null;
            // SAR needs sodium and a positive calcium-plus-magnesium total, which also keeps the
            // square root and the division away from zero.
            if (water.SodiumPpm > 0 && water.CalciumPpm + water.MagnesiumPpm > 0)
            {
                // The divisors turn mg/L into meq/L. For example, Na 230, Ca 40.08 and Mg 24.3
                // give 10.0, 2.0 and 2.0 meq/L, so SAR = 10 / √2 ≈ 7.1.
                var na = water.SodiumPpm / 22.99;
                sar = na / Math.Sqrt((water.CalciumPpm / 20.04 + water.MagnesiumPpm / 12.15) / 2.0);
            }
            // A missing flow falls back to the site's source capacity, and the flow cell's note
            // then names the irrigation settings.
            var flow = water.FlowM3h ?? _in.SourceCapacityM3h;

            rows.Add(D(
                ("zones", string.Join(", ", group.Select(z => z.Name))),
                ("cells", (object)new List<Dictionary<string, object>>
                {
                    // Cell order is fixed (source, flow, EC, TDS, pH, SAR, then the ions), so the
                    // report columns must follow it.
                    Value(WaterSources.DisplayName(water.SourceType)),
                    Value(N(flow, "0.##"), "m³/h", note: water.FlowM3h == null && flow != null ? "irrigation settings" : null),
                    Value(N(ec, "0.0#"), "dS/m", worst ?? Fao(ec, 0.7, 3.0), ecNote),
                    Value(water.TdsMgPerL > 0 ? Group(water.TdsMgPerL.Value) : (ec.HasValue ? "≈ " + Group(SalinityUnits.TdsFromEc(ec.Value)) : null), "mg/L"),
                    Value(water.PH > 0 ? Num(water.PH, "0.0") : null, level: water.PH > 0 && (water.PH < 6.5 || water.PH > 8.4) ? "marginal" : null),
                    Value(N(sar, "0.0"), level: Worse(Fao(sar, 3.0, 9.0), Infiltration(sar, ec)), note: InfiltrationNote(sar, ec)),
                    Value(N(Entered(water.SodiumPpm), "0"), "mg/L"),
                    Value(N(Entered(water.ChloridePpm), "0"), "mg/L", Fao(Entered(water.ChloridePpm), 142, 355)),
                    Value(N(Entered(water.BoronPpm), "0.0#"), "mg/L", Fao(Entered(water.BoronPpm), 0.7, 3.0)),
                    Value(N(Entered(water.BicarbonatePpm), "0"), "mg/L", Fao(Entered(water.BicarbonatePpm), 92, 519)),
                    Value(N(Entered(water.NitrateNPpm), "0.#"), "mg/L", Fao(Entered(water.NitrateNPpm), 5, 30))
                })));
        }
        return rows;
    }

    /// <summary>The infiltration restriction for this SAR at this EC, as a report level.</summary>
    private static string Infiltration(double? sar, double? ec)
    {
        if (!sar.HasValue || !ec.HasValue) return null;
        // Both nulls have been ruled out above, so the restriction is looked up with real SAR and
        // EC values; the third argument is passed as null.
        var infiltration = SalinityToxicity.Infiltration(sar, ec.Value, null);
        return infiltration == Restriction.Severe ? "problem"
            : infiltration == Restriction.SlightToModerate ? "caution" : null;
    }

    /// <summary>
    /// Gives the text that matches Infiltration's level, or null when there is no restriction or
    /// SAR or EC is missing.
    /// </summary>
    private static string InfiltrationNote(double? sar, double? ec)
    {
        var infiltration = Infiltration(sar, ec);
        return infiltration == "problem" ? "infiltration: severe"
            : infiltration == "caution" ? "infiltration: slight to moderate" : null;
    }

    /// <summary>
    /// "problem" outranks "caution"; when neither side is one of these, the first non-null value is
    /// returned.
    /// </summary>
    private static string Worse(string a, string b) =>
        a == "problem" || b == "problem" ? "problem" : (a == "caution" || b == "caution" ? "caution" : (a ?? b));

    /// <summary>
    /// A value above severe is a problem, and one from slight up to severe, both ends included, is
    /// a caution. With 0.7 and 3.0, an EC of 3.0 is still "caution" and 3.01 is "problem".
    /// </summary>
    private static string Fao(double? value, double slight, double severe)
    {
        if (!value.HasValue) return null;
        return value.Value > severe ? "problem" : (value.Value >= slight ? "caution" : null);
    }

    /// <summary>
    /// Each field is written in invariant culture and null becomes an empty string, so the key does
    /// not change with locale and equal profiles get equal keys.
    /// </summary>
    private static string WaterKey(IrrigationWaterProfile w) => string.Join("|", new object[]
    {
        w.SourceType, w.FlowM3h, w.PH, w.ElectricalConductivityDsPerM, w.TdsMgPerL,
        w.CalciumPpm, w.MagnesiumPpm, w.SodiumPpm, w.ChloridePpm, w.BoronPpm,
        w.SulfatePpm, w.BicarbonatePpm, w.NitrateNPpm
    }.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)));

    private List<Dictionary<string, object>> ClimateItems()
    {
        // Accepts every tolerance row, so the climate flags take the worst level across all plants
        // and zones.
        bool All(ReportToleranceRow r) => true;
        // The summary may be null, and every item then shows an empty value instead of failing.
        var c = _in.ClimateSummary;
        // The humidity range is shown only when both the minimum and the maximum are known.
        var humidity = (c?.HumidityMinPercent == null || c.HumidityMaxPercent == null)
            ? null : Num(c.HumidityMinPercent.Value, "0") + "–" + Num(c.HumidityMaxPercent.Value, "0");
        // Speed is appended only when known, and the m/s unit below is given on the same
        // condition.
        var wind = c?.WindDirection == null ? null
            : c.WindDirection + (c.WindMeanSpeedMs == null ? string.Empty : " · " + Num(c.WindMeanSpeedMs.Value, "0.#"));
        return new List<Dictionary<string, object>>
        {
            D(("label", "Annual rainfall"), ("value", Value(N(c?.AnnualRainfallMm, "0"), "mm"))),
            D(("label", "Annual reference evapotranspiration (ET0)"), ("value", Value(N(c?.AnnualEt0Mm, "0"), "mm"))),
            D(("label", "Coldest temperature"), ("value", Value(N(c?.DesignMinTempC, "0.#"), "°C", FlagOf(WorstLevel("temp_min", All))))),
            D(("label", "Hottest temperature"), ("value", Value(N(c?.DesignMaxTempC, "0.#"), "°C", FlagOf(WorstLevel("temp_max", All))))),
            D(("label", "Relative humidity"), ("value", Value(humidity, "%", FlagOf(WorstLevel("humidity", All))))),
            D(("label", "Dominant wind"), ("value", Value(wind, c?.WindMeanSpeedMs == null ? null : "m/s"))),
            D(("label", "Design gust"), ("value", Value(N(c?.WindDesignGustMs, "0.#"), "m/s"))),
            D(("label", "Climate data source"), ("value", Value(c?.Source)))
        };
    }

    /// <summary>One bar per month: from the mean night minimum up to the mean
    /// day maximum, with the month's day/night swing printed above it. A bar that goes
    /// over the most sensitive plant's tolerated swing is drawn with a red outline.</summary>
    private Dictionary<string, object> SwingChart()
    {
        var c = _in.ClimateSummary;
        // With no summary or no monthly minimum or maximum array there is nothing to plot, and the
        // chart is left out.
        if (c == null || c.MonthlyTminC == null || c.MonthlyTmaxC == null) return null;
        const double plotWidth = 378, left = 34, plotH = 134;

        // Only months with both a minimum and a maximum count toward the axis range.
        var months = Enumerable.Range(0, 12)
            .Where(l => l < c.MonthlyTminC.Length && c.MonthlyTminC[l].HasValue
                        && l < c.MonthlyTmaxC.Length && c.MonthlyTmaxC[l].HasValue).ToList();
        if (months.Count == 0) return null;

        var limits = (_in.Tolerance?.Rows ?? new List<ReportToleranceRow>())
            .Where(r => r.Result.ThermalShock != null)
            .Select(r => r.Result.ThermalShock.LimitC).ToList();
        string N1(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // The lowest thermal-shock limit among the rows is the swing the most sensitive plant
        // tolerates.
        double? tightest = limits.Count > 0 ? limits.Min() : (double?)null;
        // The axis snaps outward to multiples of 5 °C, with 5 more on top. For example, a lowest
        // minimum of -3.2 and a highest maximum of 31 give lo = -5 and hi = 40.
        double lo = Math.Floor(months.Min(l => c.MonthlyTminC[l].Value) / 5) * 5;
        double hi = Math.Ceiling(months.Max(l => c.MonthlyTmaxC[l].Value) / 5) * 5 + 5;
        // Maps a temperature to a y coordinate, with hi at 12 and lo at 12 + plotH = 146. With lo
        // = -5 and hi = 40, 20 °C lands at 12 + 20/45·134 ≈ 71.6.
        double Up(double v) => 12 + (hi - v) / (hi - lo) * plotH;

        var sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + N1(left + plotWidth + 8) + " " + N1(190) + "\" width=\"100%\" role=\"img\">");
        // The gradient runs bottom to top inside each bar, from blue at the night minimum to amber
        // at the day maximum.
        sb.Append("<defs><linearGradient id=\"swg\" x1=\"0\" y1=\"1\" x2=\"0\" y2=\"0\"><stop offset=\"0\" stop-color=\"#1e6fd9\"/><stop offset=\"1\" stop-color=\"#f9a825\"/></linearGradient></defs>");
        // The small epsilon makes sure the hi gridline is drawn despite floating-point drift in
        // the 5-degree steps.
        for (double v = lo; v <= hi + 1e-9; v += 5)
        {
            sb.Append("<line x1=\"" + N1(left) + "\" x2=\"" + N1(left + plotWidth) + "\" y1=\"" + N1(Up(v)) + "\" y2=\"" + N1(Up(v)) + "\" stroke=\"#e3e6ea\"/>");
            sb.Append("<text x=\"" + N1(left - 5) + "\" y=\"" + N1(Up(v) + 3.5) + "\" text-anchor=\"end\" font-size=\"10\" fill=\"#5b6270\">" + N1(v) + "</text>");
        }
        sb.Append("<text x=\"" + N1(left - 5) + "\" y=\"13\" text-anchor=\"end\" font-size=\"10\" fill=\"#5b6270\">°C</text>");
        double cell = plotWidth / 12;
        // All twelve month labels are drawn, but a month without both values gets no bar.
        foreach (var l in Enumerable.Range(0, 12))
        {
            double cx = left + cell * l + cell / 2;
            sb.Append("<text x=\"" + N1(cx + 4) + "\" y=\"168\" text-anchor=\"end\" font-size=\"9.5\" fill=\"#5b6270\" transform=\"rotate(-35 " + N1(cx + 4) + " 168)\">" + MonthNames[l] + "</text>");
            if (!c.MonthlyTminC[l].HasValue || !c.MonthlyTmaxC[l].HasValue) continue;
            double top = Up(c.MonthlyTmaxC[l].Value), bottom = Up(c.MonthlyTminC[l].Value);
            var swing = c.MonthlySwingC?[l];
            // The outline is red only when the swing is strictly above the tightest limit; with no
            // limits or no swing, the bar stays plain.
            bool tooSwingy = tightest.HasValue && swing.HasValue && swing.Value > tightest.Value;
            // The bar takes 56% of its 31.5-unit cell and is centred in it; a height of at least 1
            // keeps a month whose minimum equals its maximum visible.
            sb.Append("<rect x=\"" + N1(cx - cell * 0.28) + "\" y=\"" + N1(top) + "\" width=\"" + N1(cell * 0.56) + "\" height=\"" + N1(Math.Max(1, bottom - top)) + "\" rx=\"3\" fill=\"url(#swg)\"" + (tooSwingy ? " stroke=\"#c5221f\" stroke-width=\"2\"" : string.Empty) + "/>");
            if (swing.HasValue)
                sb.Append("<text x=\"" + N1(cx) + "\" y=\"" + N1(top - 4) + "\" text-anchor=\"middle\" font-size=\"10\" font-weight=\"" + (tooSwingy ? "700" : "400") + "\" fill=\"" + (tooSwingy ? "#c5221f" : "#1f2328") + "\">" + N1(swing.Value) + "</text>");
        }
        sb.Append("</svg>");

        var caption = "Bars run from the mean night minimum to the mean day maximum. The number above is the month's largest day/night swing (°C).";
        if (tightest.HasValue) caption += " Red: over the most sensitive plant's tolerated swing (" + N1(tightest.Value) + " °C).";
        // The flag warns that some swings are based on monthly means.
        if (c.SwingFromMeans) caption += " Some months only have the mean swing: the real extremes are larger.";

        return D(("svg", sb.ToString()), ("caption", caption));
    }

    // ------------------------------------------------------------------ maps

    /// <summary>An SVG of the plan with one zone picked out: the boundaries of every zone
    /// that draws one, a dot per placed plant (the zone's own a different shade), and the
    /// zone itself lightly washed and outlined in a strong green. Coordinates are metres.</summary>
    private string Thumbnail(ReportSiteZone zone)
    {
        // Plant positions help set the viewBox, along with boundaries of at least three points.
        var placed = _in.Instances.Select(i => new PointXY(i.XMeters, i.YMeters)).ToList();
        var bounds = (_in.SiteZones ?? new List<ReportSiteZone>())
            .Where(z => z.Boundary != null && z.Boundary.Count >= 3)
            .Select(z => (Zone: z, Points: z.Boundary)).ToList();
        var all = placed.Concat(bounds.SelectMany(o => o.Points)).ToList();
        // With no plants and no drawable boundary, there is no extent to fit, so no thumbnail is
        // made.
        if (all.Count == 0) return null;

        double minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
        // Span is at least 1 m, so a single plant still gives a nonzero viewBox, dot size and
        // stroke width.
        double span = Math.Max(1, Math.Max(maxX - minX, maxY - minY));
        double pad = span * 0.06;
        minX -= pad;
        minY -= pad;
        maxX += pad;
        maxY += pad;
        double width = maxX - minX, height = maxY - minY;
        // Dot radius and stroke widths scale with span. A 110 m span gives 6.6 m of padding, 2 m
        // dots and strokes of 1 m for the zone and about 0.69 m for the others.
        double dot = span / 55.0;

        var sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
           .Append(width.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
           .Append(height.ToString("0.##", CultureInfo.InvariantCulture))
           .Append("\" preserveAspectRatio=\"xMidYMid meet\">");
        sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"#f6f7f9\"/>");
        foreach (var (other, points) in bounds)
        {
            // The picked zone is matched by Id, and its boundary is the only one filled.
            bool isZone = other.Id == zone.Id;
            // Y is flipped as maxY minus y because plan coordinates grow upward while SVG
            // coordinates grow downward.
            sb.Append("<path d=\"M").Append(string.Join(" L", points.Select(p => S(p.X - minX) + ',' + S(maxY - p.Y)))).Append(" Z\"")
              .Append(isZone ? " fill=\"#43a047\" fill-opacity=\".22\" stroke=\"#2e7d32\"" : " fill=\"none\" stroke=\"#b8c0c7\"")
              .Append(" stroke-width=\"" + (span / (isZone ? 110.0 : 160.0)).ToString("0.###", CultureInfo.InvariantCulture) + "\"/>");
        }
        // Plants whose Id is listed in the zone count as its own, whatever their position.
        var mineIds = new System.Collections.Generic.HashSet<int>(zone.PlantIds);
        void Dots(IEnumerable<PointXY> points, string colour)
        {
            foreach (var p in points)
                sb.Append("<circle cx=\"").Append(S(p.X - minX)).Append("\" cy=\"").Append(S(maxY - p.Y))
                  .Append("\" r=\"").Append(S(dot)).Append("\" fill=\"").Append(colour).Append("\"/>");
        }
        // Other plants are drawn first, so the zone's own dots sit on top.
        Dots(_in.Instances.Where(i => !mineIds.Contains(i.Id))
            .Select(i => new PointXY(i.XMeters, i.YMeters)), "#b8c0c7");
        Dots(_in.Instances.Where(i => mineIds.Contains(i.Id))
            .Select(i => new PointXY(i.XMeters, i.YMeters)), "#1b5e20");
        sb.Append("</svg>");
        return sb.ToString();

        // Coordinates are written in invariant culture with at most two decimals, so the SVG never
        // uses a comma as the decimal separator.
        string S(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
