using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>
/// The analyses of the rail's "Check" picker (MainWindow CheckLight, CheckWater, CheckNutrients,
/// CheckTolerance, CheckCollision, CheckMaintenance), each through the service call its handler
/// makes before the WPF results window. The sample orchard: olives #1-#16 (40 y) 10 m apart in the
/// old grove (-55..-25, -15..15), apples #17-#46 (3 y) 6 m x 8 m apart in the new block.
/// </summary>
[Collection("Scene")]
public class AnalysisTests
{
    internal static ProjectPlant Plant(int id, string species, double x, double y, double age, string zone = "new")
        => new() { Id = id, Label = "Plant " + id, SpeciesId = species, XMeters = x, YMeters = y, PlantedYearsAgo = age, ZoneId = zone };

    [Fact]
    public void Light_and_shade_finds_the_olive_that_shades_a_young_apple()
    {
        // A one-year apple 4 m north of olive #8 (-45, 15), and another far from every tree.
        new Sample(p =>
        {
            p.Plants.Add(Plant(100, "apple_gala", -45, 19, 1, "old"));
            p.Plants.Add(Plant(101, "apple_gala", 100, 100, 1));
        });
        var results = ShadowAnalysisService.Analyze(0, new DateTime(2025, 6, 21), out _, out var day);

        // 34.74 deg N on 21 June: declination 23.45 sin(360 x 456/365) = 23.45 deg, sunset hour angle
        // acos(-tan 34.74 x tan 23.45) = 107.5 deg, 7.17 h either side of noon.
        Assert.Equal(4.83, day.Sunrise, 2);
        Assert.Equal(19.17, day.Sunset, 2);
        var shaded = results.Single(r => r.InstanceId == 100);
        var alone = results.Single(r => r.InstanceId == 101);
        Assert.Contains(8, shaded.ShadedByInstanceIds);
        Assert.True(shaded.ReceivedSunHours < alone.ReceivedSunHours);
        // The lone apple has the sun every usable hour, and a summer day is longer than the 12 h
        // an apple takes.
        Assert.Empty(alone.ShadedByInstanceIds);
        Assert.Equal(alone.TotalDaylightSamplesHours, alone.ReceivedSunHours);
        Assert.Equal(UnderShadedIssue.OverExposed, alone.Issue);
    }

    [Fact]
    public void Water_need_of_a_July_week_follows_the_climate_and_the_zone_water()
    {
        new Sample();
        var results = WaterAnalysisService.AnalyzeWeek(0, 27, 0.9);

        // Week 27 is centred on 5 July: ET0 6.9 mm/day x 7, July's 1 mm of rain over 31/7 weeks.
        double et0 = 6.9 * 7, rain = 1 / (31 / 7.0);
        // Olive #1: Kc 0.7, root radius 5 m, neighbours 10 m away (no overlap). Old grove water
        // of 6 dS/m: leaching 6 / (10 - 6), capped at 0.5, outweighs the 10 % efficiency loss.
        var olive = results.Single(r => r.InstanceId == 1);
        double oliveArea = Math.PI * 5 * 5;
        Assert.Equal(et0 * 0.7 * oliveArea, olive.GrossEtcLiters, 6);
        Assert.Equal(0.8 * rain * oliveArea, olive.EffectiveRainfallLiters, 6);
        Assert.Equal(0.5, olive.LeachingRequirementFraction);
        Assert.Equal((et0 * 0.7 - 0.8 * rain) * oliveArea / 0.5, olive.AppliedWaterLiters, 6);
        // Apple #17, 3 of 6 years: Kc 0.5 + 0.45/2, root radius 0.3 + 1.7/2. New block water of
        // 1.5 dS/m: leaching 1.5 / 8.5.
        var apple = results.Single(r => r.InstanceId == 17);
        double appleArea = Math.PI * 1.15 * 1.15;
        Assert.Equal((et0 * 0.725 - 0.8 * rain) * appleArea / (1 - 1.5 / 8.5), apple.AppliedWaterLiters, 6);

        // A design's hydrozones stay with its project: the next one opened (no water test in the
        // old grove) starts with none, as the program does, so its olive #1 needs no leaching where
        // this design's asked 40 %, and takes the dialog's spray 75 %, not the design's drip 90 %.
        IrrigationService.Run();
        new Sample(p => p.Zones[0].Water = null);
        olive = WaterAnalysisService.AnalyzeWeek(0, 27, 0.75).Single(r => r.InstanceId == 1);
        Assert.Equal(0, olive.LeachingRequirementFraction);
        Assert.Equal((et0 * 0.7 - 0.8 * rain) * oliveArea / 0.75, olive.AppliedWaterLiters, 6);
    }

    [Fact]
    public void Nutrient_need_credits_the_soil_test_and_warns_of_the_zone_tests()
    {
        new Sample(p =>
        {
            p.CurrentAnalysisMonth = 7;
            p.Zones[0].Soil!.NitrogenPpm = 15;
            p.Zones[0].Soil!.PhosphorusPpm = 10;
            p.Zones[0].Water!.BicarbonatePpm = 200;
        });
        var report = NutrientAnalysisService.Analyze();

        // Olive #1, a mature evergreen: 2 lb N per 1000 sq ft a year over its 3.5 m crown.
        double sqFt = 10.7639 / 1000, grams = 453.592 / 52;
        double oliveGross = 2 * Math.PI * 3.5 * 3.5 * sqFt * grams;
        var olive = report.Results.Single(r => r.InstanceId == 1);
        Assert.Equal(oliveGross, olive.GrossNitrogenGramsPerWeek, 6);
        // A 15 ppm test is half of the 30 ppm that credits the full 50 %.
        Assert.Equal(0.25 * oliveGross, olive.SoilCreditGramsPerWeek, 6);
        Assert.Equal(0.75 * oliveGross, olive.NetNitrogenGramsPerWeek, 6);
        // Apple #17, deciduous at 3 of 6 years: 5 -> 3 lb gives 4 lb over a 0.9 m crown; no N test.
        var apple = report.Results.Single(r => r.InstanceId == 17);
        Assert.Equal(4 * Math.PI * 0.9 * 0.9 * sqFt * grams, apple.NetNitrogenGramsPerWeek, 6);
        Assert.Equal(0, apple.SoilCreditGramsPerWeek);
        Assert.Collection(report.SiteAdvisories,
            a => Assert.StartsWith("[Old grove] Irrigation water bicarbonate is high (200 ppm)", a),
            a => Assert.StartsWith("[Old grove] Soil phosphorus tests low (10 ppm)", a));
    }

    [Fact]
    public void Tolerance_rates_salinity_from_the_embedded_salt_classes()
    {
        new Sample();
        var run = ToleranceAnalysisService.Run(includeTreeShade: false);
        var olive = run.Rows.Single(r => r.InstanceId == 1).Result;
        var apple = run.Rows.Single(r => r.InstanceId == 17).Result;

        // Moderately tolerant olive: ECe threshold 4.0 dS/m, 9 %/dS/m; in water (leaching factor
        // 1.5) 2.67 dS/m and 13.5 %/dS/m. Sensitive apple: 1.0 and 19, in water 0.67 and 28.5.
        Assert.Equal(ToleranceLevel.Green, olive.LevelOf("soil_salinity"));    // 2.0 <= 4.0
        Assert.Equal(ToleranceLevel.Red, olive.LevelOf("water_salinity"));     // 100 - 13.5 x 3.33 = 55 % < 75 %
        Assert.Equal(ToleranceLevel.Green, apple.LevelOf("soil_salinity"));    // 1.0 at the threshold
        Assert.Equal(ToleranceLevel.Orange, apple.LevelOf("water_salinity"));  // 100 - 28.5 x 0.83 = 76 %
        Assert.Equal(ToleranceLevel.Red, olive.Overall);
        Assert.Equal(ToleranceLevel.Orange, apple.Overall);
        Assert.Contains("relative yield 55%", olive.ReasonSummary());
        // The sample climate holds no temperatures.
        Assert.Contains(run.Notes, n => n.StartsWith("No climate temperatures"));
    }

    [Fact]
    public void Collision_finds_the_roots_of_an_olive_planted_between_four_others()
    {
        // A new olive at (-50, 0), 7.07 m from olives #2, #3, #6 and #7.
        new Sample(p => p.Plants.Add(Plant(100, "olive_chemlali", -50, 0, 40, "old")));
        var results = PlantCollisionService.Analyze(0);

        // Roots of 5 m radius at 5 sqrt2 m: the lens is 25 (pi/2 - 1) m2, 1/2 - 1/pi = 18.2 % of a
        // root zone, over the 10 % yellow mark; crowns of 3.5 m don't meet.
        var roots = results.Where(r => r.CollidesAtSelectedYear).ToList();
        Assert.Equal(new[] { 2, 3, 6, 7 }, roots.Select(r => r.InstanceAId).OrderBy(i => i));
        Assert.All(roots, r =>
        {
            Assert.Equal(100, r.InstanceBId);
            Assert.Equal(CollisionType.Root, r.Type);
            Assert.Equal(100 * (0.5 - 1 / Math.PI), r.OverlapPercent, 6);
            Assert.Equal(RootCollisionRating.Yellow, r.Rating);
        });
        var text = CollisionReportFormatter.Format(SceneState.Current!.Instances, results, 0);
        Assert.Contains("Olive #2 x Plant 100 - COLLIDING at this year (trunks 7.07 m apart, roots overlap 18.2 % of the smaller - Yellow)", text);
        Assert.EndsWith("Foliage collisions:" + Environment.NewLine + "  None detected within the 40-year horizon." + Environment.NewLine, text);
    }

    [Fact]
    public void Maintenance_counts_the_pruning_hours_of_February()
    {
        new Sample();
        var result = MaintenanceAnalysisService.Analyze(MaintenanceWorkforceProfile.WithHeatRestriction(8, null));

        // January: 30 apples' winter pruning of 0.5 h plus 15 % rest allowance, and one 5 min
        // setup. February adds 16 olives' pruning of 0.6 h.
        double january = 30 * 0.5 * 1.15 + 5 / 60.0;
        double february = january + 16 * 0.6 * 1.15 + 5 / 60.0;
        Assert.Equal(january, result.MonthlyTotalHours[0], 9);
        Assert.Equal(february, result.MonthlyTotalHours[1], 9);
        // 20 working days less 10 % weather, 8 h at 85 % productive.
        Assert.Equal(february / (20 * 0.9 * 8 * 0.85), result.WorkersNeededByMonth[1], 9);
        Assert.Equal(0.6 * 1.15 * 2 + 5 / 60.0 * 2 / 16, result.Operations
            .Where(o => o.InstanceId == 1 && o.OperationName == "pruning").Sum(o => o.Hours), 9);
    }

    // ---- the rules the analyses rest on ----

    [Theory]
    [InlineData(0)]   // no dataset chosen
    [InlineData(11)]  // a dataset a month short
    public void Water_and_irrigation_refuse_a_climate_without_twelve_months(int months)
    {
        new Sample(p => p.ClimateDataset = months == 0 ? null
            : new ClimateDataset { Name = "short", Monthly = p.ClimateDataset!.Monthly.Take(months).ToList() });
        Assert.Throws<ClimateMissingException>(() => WaterAnalysisService.AnalyzeWeek(0, 27, 0.75));
        Assert.Throws<ClimateMissingException>(() => IrrigationService.Run());
    }

    [Fact]
    public void Weeks_out_of_range_read_the_first_or_last_week()
    {
        new Sample();
        var schedule = ClimateService.RequireSchedule();
        Assert.Equal(1.9 * 7, schedule.GetWeeklyEt0Mm(0));     // before week 1: January
        Assert.Equal(1.8 * 7, schedule.GetWeeklyEt0Mm(53));    // after week 52: December
        Assert.Equal(12, schedule.GetMonthForWeek(53));
        Assert.Equal(2, schedule.GetMonthForWeek(6));          // day 39
        Assert.Equal(35 / 4.0, schedule.GetWeeklyRainfallMm(6)); // February's 35 mm over 4 weeks
    }

    [Fact]
    public void An_empty_scene_has_nothing_to_irrigate_and_needs_no_climate_for_nutrients()
    {
        new Sample(p => p.Plants.Clear());
        var ex = Assert.Throws<InvalidOperationException>(() => IrrigationService.Run());
        Assert.Equal("There are no plantings to irrigate yet.", ex.Message);
        new Sample(p => { p.Plants.Clear(); p.ClimateDataset = null; });
        Assert.Empty(NutrientAnalysisService.Analyze().Results);
    }

    [Fact]
    public void A_tree_planted_in_two_years_is_left_out_until_it_is_planted()
    {
        new Sample(p => p.Plants.Add(Plant(100, "olive_chemlali", 60, 0, -2)));
        Assert.DoesNotContain(ShadowAnalysisService.Analyze(0, new DateTime(2025, 6, 21), out _, out _), r => r.InstanceId == 100);
        Assert.DoesNotContain(ToleranceAnalysisService.Run(false).Rows, r => r.InstanceId == 100);
        Assert.DoesNotContain(NutrientAnalysisService.Analyze().Results, r => r.InstanceId == 100);
        Assert.False(MaintenanceAnalysisService.Analyze().AnnualHoursByInstance.ContainsKey(100));
        Assert.Contains(ShadowAnalysisService.Analyze(2, new DateTime(2025, 6, 21), out _, out _), r => r.InstanceId == 100);
    }

    [Fact]
    public void Young_apples_3_2_m_apart_are_predicted_to_collide_at_maturity()
    {
        new Sample(p =>
        {
            p.Plants.Add(Plant(100, "apple_gala", 60, 0, 0));
            p.Plants.Add(Plant(101, "apple_gala", 63.2, 0, 0));
        });
        var results = PlantCollisionService.Analyze(0).Where(r => r.InstanceAId == 100).ToList();
        var roots = results.Single(r => r.Type == CollisionType.Root);
        // Root radius 0.3 -> 2.0 m over 6 years: at 5.75 y the lens is 8.2 % of a root zone, at
        // 6 y 10.4 %, past the 10 % mark. Crowns of 1.5 m never meet across 3.2 m.
        Assert.False(roots.CollidesAtSelectedYear);
        Assert.Equal(6.0, roots.FirstCollisionYearOffsetFromNow);
        Assert.Null(results.Single(r => r.Type == CollisionType.Foliage).FirstCollisionYearOffsetFromNow);
        Assert.Contains("Plant 100 x Plant 101 - predicted starting +6 years from now",
            CollisionReportFormatter.Format(SceneState.Current!.Instances, results, 0));
    }

    [Fact]
    public void A_midday_heat_ban_shortens_the_July_working_day()
    {
        new Sample();
        var qatar = MaintenanceAnalysisService.Analyze(
            MaintenanceWorkforceProfile.WithHeatRestriction(8, HeatRestriction.Presets[0]));
        // July: 30 apples' protection spray of 0.03 h plus allowance, one 5 min setup. The Qatar
        // ban (10:00-15:30, June to mid-September) leaves 8.5 h of the 05-19 window: 8 paid hours
        // less 1.5 h for the split shift = 6.5 h. February keeps the full 8 h day.
        double july = 30 * 0.03 * 1.15 + 5 / 60.0;
        Assert.Equal(july, qatar.MonthlyTotalHours[6], 9);
        Assert.Equal(july / (22 * 6.5 * 0.85), qatar.WorkersNeededByMonth[6], 9);
        Assert.Equal(qatar.MonthlyTotalHours[1] / (20 * 0.9 * 8 * 0.85), qatar.WorkersNeededByMonth[1], 9);
    }

    [Fact]
    public void A_tolerance_run_is_outdated_once_a_zone_soil_test_changes()
    {
        new Sample();
        var run = ToleranceAnalysisService.Run(false);
        Assert.False(ToleranceAnalysisService.IsOutdated(run));
        SceneState.Current!.Zones[0].Soil!.SalinityEceDsPerM = 5;
        Assert.True(ToleranceAnalysisService.IsOutdated(run));
    }
}
