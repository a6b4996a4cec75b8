using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>J23: the site simulations window runs SiteSimulationService.Run for S1-S7 (S8 opens the
/// production window, J29) on the inputs drawn in the window (SimulationInputs).</summary>
[Collection("Scene")]
public class SiteSimulationsTests
{
    private static Sample Site(params SimZoneRecord[] zones) => new(p =>
    {
        p.SimulationInputs ??= new();
        p.SimulationInputs.Zones.AddRange(zones);
    });

    [Fact]
    public void Litter_simulation_weighs_the_leaves_on_the_paving_and_books_their_cleaning()
    {
        // A 10 m square of paving around olive #6 at (-45, -5); its neighbours' crowns stay off it.
        Site(new SimZoneRecord { Id = "pv", Name = "Paving", Type = "paving", Points = Sample.Square(-50, -10, 10) });
        // The olive sheds 0.5 kg of leaves per m2 of crown a year, in May and June.
        SceneState.Current.Library.Get("olive_chemlali").Impacts = new ImpactData { LitterKgPerM2Year = 0.5, LeafDropMonths = new() { 5, 6 } };

        var run = SiteSimulationService.Run(SimKind.Litter, new SimOptions());
        run.Apply();

        // The 7 m wide crown: pi x 3.5^2 m2 x 0.5 kg, half in each month; 3 minutes a kg to clean.
        double monthKg = Math.PI * 3.5 * 3.5 * 0.5 / 2;
        Assert.Equal("Paving (paving): 19.2 kg/yr, peak May (9.6 kg), 1 cleaning h/yr", run.Lines.Single());
        Assert.Contains($"Paving,paving,0,0,0,0,{monthKg:0.###},{monthKg:0.###},0,0,0,0,0,0,{2 * monthKg * 3 / 60:0.###},", run.Csv);
        var tasks = SceneState.Current.FieldData.CareTasks;
        Assert.Equal(new[] { $"{DateTime.Today.Year}-05-15", $"{DateTime.Today.Year}-06-15" }, tasks.Select(t => t.Date));
        Assert.All(tasks, t => Assert.Equal(new[] { 6 }, t.InstanceIds));
        Assert.All(tasks, t => Assert.Equal(monthKg * 3 / 60, t.HoursPerTree["6"], 9));
    }

    [Fact]
    public void Simulations_without_their_drawn_inputs_or_plants_say_what_to_draw()
    {
        Site();
        string Message(SimKind kind) => Assert.Throws<InvalidOperationException>(() => SiteSimulationService.Run(kind, new SimOptions())).Message;
        Assert.StartsWith("Draw at least one receptor zone", Message(SimKind.Allergy));
        Assert.Equal("Draw a sight line, a camera cone or a junction triangle first.", Message(SimKind.Sightlines));
        Assert.StartsWith("Draw the targets first", Message(SimKind.Litter));
        Assert.Equal("Draw the building footprints first (zone type 'building').", Message(SimKind.Fire));

        new Sample(p => p.Plants.Clear());
        Assert.Equal("No plants in the model.", Message(SimKind.Benefits));
    }

    [Fact]
    public void Sightline_across_the_olive_row_is_blocked_by_its_trunks_and_one_between_rows_stays_clear()
    {
        new Sample(p =>
        {
            p.SimulationInputs ??= new();
            // Olives stand every 10 m along y = -5 (ids 2, 6, 10, 14); their crowns end at y = -8.5 and -11.5.
            p.SimulationInputs.Sights.Add(new SightRecord { Name = "Across", Kind = SightKind.Line, Points = new() { new[] { -70.0, -5 }, new[] { -10.0, -5 } } });
            p.SimulationInputs.Sights.Add(new SightRecord { Name = "Between", Kind = SightKind.Line, Points = new() { new[] { -70.0, -10 }, new[] { -10.0, -10 } } });
        });

        var run = SiteSimulationService.Run(SimKind.Sightlines, new SimOptions { YearTo = 2 });

        Assert.Equal("Across: blocked from year 0 by Olive #2 (trunk), Olive #6 (trunk), Olive #10 (trunk), Olive #14 (trunk)", run.Lines[0]);
        Assert.Contains("Between: stays clear over the years tested", run.Lines);
        Assert.Contains("Between,2,no,0,", run.Csv);
    }

    [Fact]
    public void Fire_risk_flags_a_crown_inside_the_immediate_zone_of_a_building()
    {
        // The wall at x = -21 stands 4 m from olive #16 at (-25, 15), whose crown is 3.5 m wide each side.
        Site(new SimZoneRecord { Id = "b", Name = "House", Type = "building", HeightM = 5, Points = Sample.Square(-21, 10, 8) });

        var run = SiteSimulationService.Run(SimKind.Fire, new SimOptions { YearTo = 3 });

        Assert.Equal(new[] { "1 flag(s):", "   Year 0 - Olive #16 (medium flammability) reaches the immediate zone of House (0.5 m from the wall)" }, run.Lines);
    }

    [Fact]
    public void A_roof_under_a_wide_dense_crown_is_shaded_once_at_15_h_with_hourly_steps()
    {
        var roof = new SimZone { Name = "Shed", Type = "building", HeightM = 3, Polygon = Sample.Square(0, 0, 2).Select(p => new RevitLandscapePlugin.Core.Geometry.PointXY(p[0], p[1])).ToList() };
        var crown = new RevitLandscapePlugin.Core.Light.Crown(1, 0, 0, 8, 20, 4, 8, 1, Enumerable.Repeat(1.0, 12).ToArray());

        var shade = EcosystemBenefits.ShadeOnBuildings(new[] { roof }, new[] { crown }, new RevitLandscapePlugin.Core.Light.LightSite { TimeStepMinutes = 60 }, new[] { 7 });

        Assert.Equal(1.0, shade.Single().RoofShadedShareAt15);
    }

    [Fact]
    public void Heat_comfort_takes_the_hottest_afternoon_hour_of_the_weather_file()
    {
        // Three July days at 30 C; 2 July 15:00-16:00 reaches 44 C, and a 46 C night hour is not an afternoon.
        var epw = new System.Text.StringBuilder(string.Concat(Enumerable.Range(1, 8).Select(i => $"HEADER {i}\n")));
        for (int day = 1; day <= 3; day++)
            for (int hour = 1; hour <= 24; hour++)
            {
                var f = Enumerable.Repeat("0", 35).ToArray();
                (f[0], f[1], f[2], f[3]) = ("2020", "7", day.ToString(), hour.ToString());
                (f[6], f[8], f[13], f[21]) = (day == 2 && hour == 16 ? "44" : day == 3 && hour == 3 ? "46" : "30", "20", "850", "1.5");
                epw.Append(string.Join(",", f)).Append('\n');
            }
        var s = Site();
        var path = Path.Combine(s.Folder, "july.epw");
        File.WriteAllText(path, epw.ToString());
        SceneState.Current.SimulationInputs.EpwPath = path;

        var run = SiteSimulationService.Run(SimKind.HeatComfort, new SimOptions());

        Assert.Equal("2 Jul 15.5 h: air 44 C, RH 20 %, wind 1.5 m/s (hottest afternoon of the EPW)", run.Lines[0]);
    }
}
