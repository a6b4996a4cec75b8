/*
 * Tests for wind climate import and online fetch: each test builds its input in memory (a
 * synthetic hourly March, an EPW file, or an ERA5 JSON answer), passes it to WindAnalysisService,
 * and checks the climate it returns. March() feeds both the CSV test and the fetch test, so their
 * expected sector, calm and gust values agree. The fetch test swaps the static
 * ClimateDownloader.Era5Json delegate and restores it in finally, because that delegate is shared
 * state that other tests also read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>J25: the wind climate window imports a file (WindAnalysisService.ImportFile) or fetches the
/// ERA5 archive (WindAnalysisService.FetchOnlineAsync).</summary>
[Collection("Scene")]
public class WindClimateTests
{
    /// <summary>30 days of March 2024: 4 calm hours a night, 2 hours from the east at 2 m/s, 18 hours
    /// from the west at 6 m/s gusting 9.</summary>
    private static IEnumerable<(DateTime T, double Speed, double Dir, double? Gust)> March()
    {
        // The loop stops before 31 March, so it yields 30 × 24 = 720 hours: per day 4 calm, 2 east
        // and 18 west.
        for (var t = new DateTime(2024, 3, 1); t < new DateTime(2024, 3, 31); t = t.AddHours(1))
            yield return t.Hour < 4 ? (t, 0.2, 0, null) : t.Hour < 6 ? (t, 2, 90, null) : (t, 6, 270, 9);
    }

    [Fact]
    public void Imported_hourly_csv_gives_the_rose_calms_and_measured_gust_factor()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Farm mast.csv");
        var csv = new StringBuilder("time,wind_speed (m/s),wind_direction,wind_gusts\n");
        foreach (var (t, speed, dir, gust) in March())
            csv.Append(CultureInfo.InvariantCulture, $"{t:yyyy-MM-ddTHH:mm},{speed},{dir},{gust}\n");
        File.WriteAllText(path, csv.ToString());

        var climate = WindAnalysisService.ImportFile(path);

        // The climate name is the file name without its extension.
        Assert.Equal("Farm mast", climate.Name);
        Assert.Equal(720, climate.Hours);
        Assert.Equal("2024-2024", climate.Period);
        // The 0.2 m/s hours count as calm, so 4 of 24 hours per day gives the calm fraction.
        Assert.Equal(4 / 24.0, climate.CalmFraction, 9);
        // 270° lands in sector 12 and 90° in sector 4, as expected with 16 sectors of 22.5°.
        Assert.Equal(18 / 24.0, climate.SectorFrequency[12], 9);   // W
        Assert.Equal(2 / 24.0, climate.SectorFrequency[4], 9);     // E
        Assert.Equal(6, climate.SectorMeanSpeed[12], 9);
        Assert.Equal(12, climate.DominantSector);
        Assert.True(climate.GustFactorMeasured);
        // The measured factor is the gust over the mean speed of the west hours: 9 / 6 = 1.5.
        Assert.Equal(1.5, climate.GustFactor, 9);
        Assert.Equal(9, climate.MaxGust, 9);
    }

    [Fact]
    public void Import_refuses_files_that_cannot_make_a_climate()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // nodir.csv lacks a direction column; short.csv has directions but only 48 rows, two days
        // of hours.
        File.WriteAllText(Path.Combine(dir, "nodir.csv"), "time,speed\n2024-03-01T00:00,3\n");
        File.WriteAllText(Path.Combine(dir, "short.csv"), "month,hour,speed,direction\n"
            + string.Concat(Enumerable.Range(0, 48).Select(h => $"3,{h % 24},4,180\n")));

        var noDirection = Assert.Throws<FormatException>(() => WindAnalysisService.ImportFile(Path.Combine(dir, "nodir.csv")));
        Assert.Equal("Missing column: wind_direction (degrees).", noDirection.Message);
        var tooShort = Assert.Throws<FormatException>(() => WindAnalysisService.ImportFile(Path.Combine(dir, "short.csv")));
        Assert.StartsWith("Only 48 usable hours", tooShort.Message);
    }

    [Fact]
    public void Epw_is_chosen_by_extension_in_any_case_reads_its_location_and_skips_missing_values()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sfax.EPW");
        var epw = new StringBuilder("LOCATION,Sfax,-,TUN,src,607500,34.72,10.68,1.0,21.0\n");
        // The LOCATION line plus seven more lines make the eight header lines an EPW file has
        // before its hourly data.
        for (int i = 1; i < 8; i++) epw.Append("HEADER ").Append(i).Append('\n');
        // 31 days of hours; the last day carries the EPW missing flag in its speed.
        for (var t = new DateTime(1999, 3, 1); t < new DateTime(1999, 4, 1); t = t.AddHours(1))
        {
            var fields = Enumerable.Repeat("0", 35).ToArray();
            (fields[0], fields[1], fields[2], fields[3]) = ("1999", "3", t.Day.ToString(CultureInfo.InvariantCulture), (t.Hour + 1).ToString(CultureInfo.InvariantCulture));
            (fields[20], fields[21]) = ("270", t.Day == 31 ? "999" : "5");
            epw.Append(string.Join(",", fields)).Append('\n');
        }
        File.WriteAllText(path, epw.ToString());

        var climate = WindAnalysisService.ImportFile(path);

        Assert.Equal("epw", climate.Source);
        Assert.Equal(34.72, climate.Latitude);
        Assert.Equal(10.68, climate.Longitude);
        Assert.Equal(720, climate.Hours);
        Assert.Equal(12, climate.DominantSector);
        Assert.Equal(1, climate.Years);
        // An EPW file yields a typical-year label rather than a year span.
        Assert.Equal("typical year (EPW)", climate.Period);
    }

    /// <summary>Offline: the program's host fetcher (the cloud's shared ERA5 archive) answers, so no
    /// request leaves the machine.</summary>
    [Fact]
    public async Task Online_fetch_takes_the_archive_answer_from_the_host_fetcher()
    {
        var hours = March().ToList();
        var json = JsonSerializer.Serialize(new
        {
            latitude = 34.75, longitude = 10.75, source = "era5",
            hourly = new
            {
                time = hours.Select(h => h.T.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)),
                wind_speed_10m = hours.Select(h => h.Speed),
                wind_direction_10m = hours.Select(h => h.Dir),
                wind_gusts_10m = hours.Select(h => h.Gust),
            },
        });
        var asked = (0.0, 0.0);
        var before = ClimateDownloader.Era5Json;
        ClimateDownloader.Era5Json = (lat, lon) => { asked = (lat, lon); return Task.FromResult(json); };
        try
        {
            var climate = await WindAnalysisService.FetchOnlineAsync(34.7412, 10.7598);
            // The caller's exact coordinates reach the fetcher, while the name below uses the grid
            // cell from the JSON answer.
            Assert.Equal((34.7412, 10.7598), asked);
            Assert.Equal("Copernicus ERA5 hourly (Climate Data Store), grid cell 34.75, 10.75", climate.Name);
            Assert.Equal("era5", climate.Source);
            Assert.Equal(12, climate.DominantSector);
            Assert.Equal(1.5, climate.GustFactor, 9);
        }
        finally { ClimateDownloader.Era5Json = before; }
    }
}
