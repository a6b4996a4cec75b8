using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>J31: FullReportService.Generate gathers the analyses into ReportInputs, then renders them
/// with Core ReportAssembler and ReportTemplateEngine (the embedded full-report-template.html).
/// Generate itself asks the WPF base map for its colour image (BaseMapUnderlay.Colour returns a
/// BitmapSource), so it can't load here: the inputs are gathered as it gathers them, then rendered.</summary>
[Collection("Scene")]
public class FullReportTests
{
    /// <summary>The design, site zones, climate summary and water year, as GenerateReport fills them.</summary>
    private static ReportInputs Inputs()
    {
        var scene = SceneState.Current;
        var inputs = new ReportInputs
        {
            ProjectName = "Test orchard", AuthorName = "Amel Tester", ClientName = "Ben Salah farm",
            ReportDate = new DateTime(2025, 3, 1), Library = scene.Library,
            Instances = scene.Instances.ToList(), ZoneNameOf = i => scene.GetZoneForInstance(i)?.Name,
        };
        inputs.WaterYear = WaterAnalysisService.ComputeFullYear(0, inputs.IrrigationEfficiency).Item1;
        var members = ReportScopeService.Members();
        inputs.SiteZones = scene.Zones.Select(z => new ReportSiteZone
        {
            Id = z.Id, Name = z.Name, Soil = z.Soil, Water = z.Water, Boundary = z.Boundary.ToList(),
            PlantIds = members.TryGetValue(z.Id, out var ids) ? ids.ToList() : new List<int>(),
        }).ToList();
        var climate = ClimateService.Current;
        inputs.ClimateSummary = new ReportClimateSummary { Source = climate.Name, AnnualRainfallMm = climate.AnnualRainfallMm, AnnualEt0Mm = climate.AnnualEt0Mm };
        return inputs;
    }

    /// <summary>The rendered page's text, tags and styles removed.</summary>
    private static string Text(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(
        Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline), "<[^>]+>", " ")), "\\s+", " ");

    [Fact]
    public void Report_shows_the_orchard_its_zones_water_and_climate()
    {
        new Sample();
        var inputs = Inputs();

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Contains("Test orchard Ben Salah farm", text);
        Assert.Contains("Report date 1 Mar 2025 · Amel Tester", text);
        Assert.Contains("46 plants · 2 species", text);
        Assert.Contains("Apple 'Gala' Malus domestica 'Gala' × 30 Olive 'Chemlali' Olea europaea 'Chemlali' × 16", text);
        Assert.Contains("Old grove 16 plants Sandy loam 7.0 2.0 dS/m", text);
        // TDS from EC: 640 mg/L per dS/m up to 5 dS/m, 800 above.
        Assert.Contains("6.0 dS/m ≈ 4,800 mg/L", text);
        Assert.Contains("1.5 dS/m ≈ 960 mg/L", text);
        // The sample's monthly normals: 349 mm of rain, ET0 of 1521.6 mm.
        Assert.Contains("Annual rainfall 349 mm Annual reference evapotranspiration (ET0) 1522 mm", text);
        var peak = inputs.WaterYear!.Max(w => w.SiteTotalAppliedWaterLiters);
        Assert.Contains($"Peak week {peak.ToString("#,##0", CultureInfo.InvariantCulture)} L", text);
    }

    [Fact]
    public void Report_leaves_out_excluded_sections_and_speaks_the_chosen_language()
    {
        new Sample();
        var inputs = Inputs();
        inputs.ExcludedSections = new() { ReportText.Water.Key };
        inputs.Language = ReportLanguage.French;

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Contains("Rapport de site", text);
        Assert.DoesNotContain("Site report", text);
        Assert.DoesNotContain("Peak week", text);
        // The site data's climate table reads in French too, not only the headings.
        Assert.Contains("Pluviométrie annuelle 349 mm Évapotranspiration de référence annuelle (ET0) 1522 mm", text);
        // The chill verdict as the tolerance check writes it, with its source tag, reads whole in French.
        Assert.Equal("295 heures de froid pour un besoin de 600 : floraison médiocre, récolte réduite (estimé d'après les moyennes mensuelles) [Estimé d'après les températures mensuelles, données climatiques : Sfax-like normals]",
            ReportTranslator.For(ReportLanguage.French).Translate("295 chill hours, needs 600: poor flowering, smaller crop (estimated from monthly means) [Estimated from monthly temperatures, Climate data: Sfax-like normals]"));
        // A met need reads whole too, its short verdict beside the fuller ones above without swallowing them.
        Assert.Equal("132 heures de froid pour un besoin de 100 [Données climatiques : Nabeul normals typed in]",
            ReportTranslator.For(ReportLanguage.French).Translate("132 chill hours, needs 100 [Climate data: Nabeul normals typed in]"));
    }

    [Fact]
    public void Plants_adequate_in_every_mineral_are_listed_not_called_unrated()
    {
        new Sample();
        var inputs = Inputs();
        var ok = new MineralAssessment("Iron", MineralStatus.Adequate, "");
        inputs.Nutrient = new NutrientAnalysisReport(new() { new NutrientNeedResult(1, 38, 30, 0, 0, 30) { Phosphorus = ok, Potassium = ok, Iron = ok } }, new());

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.DoesNotContain("Phosphorus, potassium and iron are not rated", text);
        Assert.Contains("Adequate Adequate Adequate Adequate", text);
    }

    /// <summary>The salinity section as the report fills it: the last run, else the default scenario.</summary>
    private static void AddSalinity(ReportInputs inputs) => inputs.Salinity =
        SalinitySimulationService.LastRun ?? SalinitySimulationService.Run(SalinitySimulationService.DefaultScenario(20));

    [Fact]
    public void Zone_chapters_and_a_chosen_zone_report_each_zones_own_salinity()
    {
        new Sample();
        var inputs = Inputs();
        AddSalinity(inputs);
        // The dialog ticks zone chapters once two zones hold plants.
        inputs.ZoneChapters = ReportScopeService.ZoneChapters(null);

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Contains("Zone · Old grove", text);
        Assert.Contains("Zone · New block", text);
        Assert.Contains("46 trees Simulated over 20 years", text);

        var (ids, scope) = ReportScopeService.Resolve(new FullReportOptions { Scope = ReportScopeKind.Zones, ScopeZoneIds = { "new" } });
        text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(ReportScoping.Apply(inputs, ids!, scope))));

        Assert.Contains("30 trees Simulated over 20 years", text);
    }

    [Fact]
    public void A_tree_deleted_after_the_salinity_run_leaves_the_report()
    {
        var s = new Sample();
        SalinitySimulationService.Run(SalinitySimulationService.DefaultScenario(20));
        // Deleted as the plan deletes it, the scene then prepared again for the report.
        s.Project.Plants.RemoveAll(p => p.Id == 1);
        s.PrepareScene();
        var inputs = Inputs();
        AddSalinity(inputs);

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Contains("45 trees Simulated over 20 years", text);
    }

    [Fact]
    public void Report_counts_the_pollen_sources_of_the_species_the_project_carries()
    {
        // One male pistachio and three females, of species only the project carries.
        PollinationTests.Orchard(new[] { 4 }, new[] { 4 });
        var inputs = Inputs();
        inputs.Pollination = PollinationService.Run(true);

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Contains("Pistachio male Pistacia vera × 1", text);
        Assert.Contains("3 Receiving trees", text);
        Assert.Contains("1 Pollen sources", text);
    }

    [Fact]
    public void An_issue_card_keeps_the_source_tag_of_its_reason_whole()
    {
        // Typed-in normals whose humid summers (85 % RH) are beyond the olive's tolerated 70.
        new Sample(p =>
        {
            p.ClimateDataset!.Name = "Nabeul normals typed in";
            foreach (var m in p.ClimateDataset.Monthly) { m.RhMinPercent = 50; m.RhMaxPercent = 85; }
        });
        var inputs = Inputs();
        // The tolerance section as GenerateReport fills it.
        var tol = ToleranceAnalysisService.Run(true);
        inputs.Tolerance = new ReportToleranceInput { Factors = tol.Factors.ToList(), Notes = tol.Notes, LibraryProblems = tol.LibraryProblems };
        foreach (var row in tol.Rows)
            inputs.Tolerance.Rows.Add(new ReportToleranceRow { InstanceId = row.InstanceId, Label = row.Label, SpeciesId = row.SpeciesId, Result = row.Result });

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        // The colon of "Climate data: ..." is no cut: the reason, too long for a heading, stays whole under the label.
        Assert.Matches(@"Caution Caution Olive 'Chemlali' ×16 · #1–#16 · Old grove · page \d+ Humidity \(max\) 85 % RH > tolerated 70 \(limit 90\) - Orange \[Climate data: Nabeul normals typed in\] What to do", text);

        inputs.Language = ReportLanguage.French;
        text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Matches(@"Prudence Prudence Olive 'Chemlali' ×16 · #1–#16 · Old grove · page \d+ Humidité \(max\.\) 85 % HR > toléré 70 \(limite 90\) - Orange \[Données climatiques : Nabeul normals typed in\] Que faire", text);
    }

    [Fact]
    public void Orchard_blocks_judge_crowns_closing_at_the_age_on_the_report_timeline()
    {
        // Olives planted 3 years ago, 5 m apart: their crowns (5.5 m wide at 9) meet at age 9.
        new Sample(p =>
        {
            foreach (var pl in p.Plants.Where(pl => pl.SpeciesId == "olive_chemlali"))
            {
                pl.PlantedYearsAgo = 3;
                pl.XMeters = -55 + (pl.XMeters + 55) / 2;
                pl.YMeters = -15 + (pl.YMeters + 15) / 2;
            }
        });
        var inputs = Inputs();
        inputs.Profile = ReportProfile.Orchard;
        // The timeline moved 10 years ahead: the olives are 13 there.
        inputs.YearOffset = 10;

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        Assert.Matches(@"S\d · Old grove - Olive 'Chemlali' 16 \S+ 5 x 5 \d+ · \S+ in row: already; across: already", text);
    }

    [Fact]
    public void Budget_costs_by_category_count_the_lines_without_a_price_as_the_total_does()
    {
        new Sample();
        var inputs = Inputs();
        var (q, years, _, _, _) = BudgetService.Gather(null);
        var prices = new PriceList { Currency = "TND" };
        prices.Set("stake", 2.5);
        inputs.Budget = new ReportBudgetInput { Plan = BudgetEngine.Build(q, years, prices, BudgetService.Data.Settings, null) };

        var text = Text(ReportTemplateEngine.Render(ReportAssembler.Build(inputs)));

        // Only the stake is priced: the plants lack theirs, the contingency needs none, and the rows add up to the total.
        Assert.Contains("Lines without a price Plants 0 0 0 0 2 Replacement stock 0 0 0 0 2", text);
        Assert.Contains("Contingency 12 0 0 0 0 Labour", text);
        Assert.Contains($"Total 126 0 0 0 {inputs.Budget.Plan.ToFill.Count} ", text);
    }
}
