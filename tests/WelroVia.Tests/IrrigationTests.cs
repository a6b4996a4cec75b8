using System.IO.Compression;
using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>
/// Irrigation design (MainWindow.DesignIrrigation): IrrigationService.Run, then the design
/// window's XLSX and DXF exports through Core IrrigationExport, written and read back.
/// </summary>
[Collection("Scene")]
public class IrrigationTests
{
    [Fact]
    public void Irrigation_design_zones_the_orchard_and_exports_its_drippers()
    {
        var s = new Sample(p => p.CurrentAnalysisMonth = 7);
        var run = IrrigationService.Run();
        var design = run.Design;

        // One drip hydrozone per soil zone: the 16 olives, the 30 apples (drip efficiency 0.9).
        Assert.Equal(new[] { 16, 30 }, design.Zones.Select(z => z.PlantIds.Count).OrderBy(n => n));
        Assert.All(design.Zones, z => { Assert.Equal("drip", z.Method); Assert.Equal(0.9, z.Efficiency); });
        Assert.Contains(1, design.Zones.Single(z => z.SoilZone == "Old grove").PlantIds);
        // An olive wets 40 % of its 5 m root circle (31.4 m2) with 16 L/h drippers that wet
        // 0.8 x sqrt(16/4) = 1.6 m across on sandy loam (2.01 m2 each): 16 of them.
        var olive = design.Plants.Single(p => p.PlantId == 1).Now;
        Assert.Equal((16, 16.0), (olive.Emitters, olive.FlowLph));
        // An apple takes the tree minimum of two drippers, at 8 L/h: with 2 or 4 L/h the 3-day
        // event would outrun the 8 h window.
        var apple = design.Plants.Single(p => p.PlantId == 17).Now;
        Assert.Equal((2, 8.0), (apple.Emitters, apple.FlowLph));
        int emitters = 16 * 16 + 30 * 2;

        string xlsx = Path.Combine(s.Folder, "orchard_irrigation.xlsx");
        IrrigationExport.WriteXlsx(xlsx, design);
        using (var zip = ZipFile.OpenRead(xlsx))
        {
            string Part(string name) { using var r = new StreamReader(zip.GetEntry(name)!.Open()); return r.ReadToEnd(); }
            Assert.Equal(new[] { "Zones", "Plants", "Emitters", "Growth stages", "Schedule", "System", "Assumptions" },
                Regex.Matches(Part("xl/workbook.xml"), "<sheet name=\"([^\"]+)\"").Select(m => m.Groups[1].Value));
            Assert.Equal(1 + 2, Regex.Matches(Part("xl/worksheets/sheet1.xml"), "<row ").Count);
            Assert.Equal(1 + emitters, Regex.Matches(Part("xl/worksheets/sheet3.xml"), "<row ").Count);
            Assert.Contains("<t xml:space=\"preserve\">1-16</t>", Part("xl/worksheets/sheet3.xml"));
        }

        string dxf = Path.Combine(s.Folder, "orchard_irrigation.dxf");
        IrrigationExport.WriteDxf(dxf, design);
        var counts = IrrigationExport.DxfPointCounts(File.ReadAllText(dxf));
        Assert.Equal(emitters, counts[IrrigationExport.LayerEmitters]);
        Assert.Equal(46, counts[IrrigationExport.LayerPlants]);

        // The design stays with its project: in the next one opened the salinity simulation finds
        // no drip program for plant #1, as when that project is opened first.
        new Sample();
        Assert.Null(SalinitySimulationService.Plants().Single(p => p.Id == 1).Method);
    }

    /// <summary>A lawn on slow soil: its event is split into cycle-and-soak cycles, and the valve
    /// still runs the event's minutes once.</summary>
    [Fact]
    public void A_lawn_split_into_cycles_runs_its_event_minutes_once()
    {
        var lawn = new IrrigationPlant
        {
            Id = 1, Kind = PlantingKind.AreaFill, AreaM2 = 400, InfiltrationMmPerH = 2, RootDepthM = 0.2,
            GrossEtcLitersByWeek = Enumerable.Repeat(400 * 5 * 7.0, 52).ToArray(),
        };
        var design = IrrigationEngine.Design(new[] { lawn }, null, null);

        var peak = design.Schedules[0].Months.Where(m => m.IntervalDays.HasValue).OrderByDescending(m => m.EtcMmPerDay).First();
        Assert.True(peak.Cycles > 1);
        Assert.Equal(peak.MinutesPerEvent / 60, design.System.Valves.Max(v => v.RunHoursOnPeakDay), 9);
    }
}
