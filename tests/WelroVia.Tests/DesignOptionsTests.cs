/*
 * These tests check that a design option snapshots a project's layout into DesignGz, that Restore
 * brings that layout back, and how DesignOptions.Csv lays out a comparison of options. Restore
 * replaces the layout but leaves the project's list of options alone, which is why options
 * captured at different stages can all be compared afterwards.
 */
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace WelroVia.Tests;

/// <summary>
/// Design options (Project menu › Design options): DesignOptionsWindow saves, opens, deletes and
/// exports through Core DesignOptions; the option's metrics are the window's own analysis run.
/// </summary>
[Collection("Scene")]
public class DesignOptionsTests
{
    [Fact]
    public void Option_saved_then_opened_brings_back_the_layout_and_the_csv_compares_it()
    {
        // Sample opens the test project: 46 plants in the zones "old" and "new".
        var s = new Sample();
        var p = s.Project;
        // Capture takes the layout as it stands now; the metrics are set by hand, not computed.
        var both = new DesignOption { Name = "Two blocks", DesignGz = DesignOptions.Capture(p),
            Metrics = { Trees = 46, AreaHa = 12, Species = { "Olive", "Apple" } } };
        p.DesignOptions.Add(both);

        // Dropping the "new" zone and its plants leaves 16 olives, which the second option
        // captures.
        p.Plants.RemoveAll(x => x.ZoneId == "new");
        p.Zones.RemoveAt(1);
        var olives = new DesignOption { Name = "Olives only", DesignGz = DesignOptions.Capture(p),
            Metrics = { Trees = 16, AreaHa = 0.32, Species = { "Olive" } } };
        p.DesignOptions.Add(olives);

        // Restoring the first option undoes both removals, while the project still holds both
        // options.
        DesignOptions.Restore(p, both);
        Assert.Equal(46, p.Plants.Count);
        Assert.Equal(new[] { "old", "new" }, p.Zones.Select(z => z.Id));

        // Differences are taken against the first option: (16 − 46) / 46 ≈ −65% and (0.32 − 12) /
        // 12 ≈ −97%, and a measure with no data shows "–".
        Assert.Equal(
            "measure,\"Two blocks\",\"Olives only\"\n" +
            "\"Trees\",\"46\",\"16 (−65%)\"\n" +
            "\"Area\",\"12 ha\",\"0.32 ha (−97%)\"\n" +
            "\"Species\",\"Olive, Apple\",\"Olive\"\n" +
            "\"Pays back in\",\"–\",\"–\"\n",
            DesignOptions.Csv(p.DesignOptions));

        // delete: the option itself goes, by reference
        p.DesignOptions.Remove(olives);
        // Only the first option remains, and it is the very instance that was added.
        Assert.Same(both, Assert.Single(p.DesignOptions));
    }

    [Fact]
    public void Comparison_drops_empty_measures_and_gives_a_difference_only_against_a_known_nonzero_first()
    {
        // A name with quotes checks CSV escaping: each quote is doubled inside the quoted field.
        var a = new DesignOption { Name = "Say \"yes\"", Metrics = { Trees = 100, EstablishmentCost = 1000, PeakFunding = 0, Currency = "EUR",
            Years = { new DesignYear { YearsAhead = 5, WaterM3 = 200 } } } };
        var b = new DesignOption { Name = "B", Metrics = { Trees = 100, EstablishmentCost = 1250, PeakFunding = 10,
            Years = { new DesignYear { YearsAhead = 5, WaterM3 = 250 }, new DesignYear { YearsAhead = 7, WaterM3 = 9 } } } };
        var lines = DesignOptions.Csv(new[] { a, b }).Split('\n');

        Assert.Equal("measure,\"Say \"\"yes\"\"\",\"B\"", lines[0]);
        Assert.Contains("\"Trees\",\"100\",\"100\"", lines);
        // Water in year 5 rises from 200 to 250, which is +25%; year 7 exists only in B, so it is
        // not compared.
        Assert.Contains("\"Water in year 5\",\"200 m³\",\"250 m³ (+25%)\"", lines);
        Assert.Contains("\"Cost to establish\",\"1,000 EUR\",\"1,250 EUR (+25%)\"", lines);
        // A first value of 0 gives no base for a percentage, so only the plain value is shown.
        Assert.Contains("\"Money needed at most\",\"0 EUR\",\"10 EUR\"", lines);
        // no option has area, nitrogen or yield, and year 7 is not a compared year
        Assert.DoesNotContain(lines, l => l.StartsWith("\"Area\"") || l.StartsWith("\"Nitrogen") || l.StartsWith("\"Yield") || l.Contains("year 7"));
    }

    [Fact]
    public void Option_without_lists_or_irrigation_opens_with_empty_lists_and_keeps_the_irrigation()
    {
        // The option is saved with no hedge list and no irrigation.
        var saved = new WelroViaProject { Hedges = null!, Irrigation = null };
        var option = new DesignOption { DesignGz = DesignOptions.Capture(saved) };
        var irrigation = IrrigationSettings.CreateDefault();
        var p = new WelroViaProject { Irrigation = irrigation };
        p.Plants.Add(new ProjectPlant { Id = 1 });

        // Restore fills the missing list with an empty one and keeps the project's current
        // irrigation because the snapshot has none.
        DesignOptions.Restore(p, option);

        Assert.Empty(p.Plants);
        Assert.NotNull(p.Hedges);
        Assert.Empty(p.Hedges);
        Assert.Same(irrigation, p.Irrigation);
    }
}
