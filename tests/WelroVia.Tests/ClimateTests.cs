/*
 * Covers how monthly climate normals enter the program and how they are then used. CSV files come
 * in through ClimateService.ImportCsv and ClimateCsv.Parse, downloads through ClimateDownloader
 * with its Era5Json hook swapped for canned JSON, and NASA POWER normals through NasaPower.Parse.
 * The scene's climate is read through ClimateService. Csv builds a header plus twelve month rows
 * from a function of the month number, so each expected value follows from that month. Tests that
 * replace the static Era5Json hook restore it in finally, and the Scene collection keeps these
 * tests from running alongside the other scene-reading tests.
 */
using System.Globalization;
using System.Text;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

[Collection("Scene")]
public class ClimateTests
{
    /// <summary>
    /// Month numbers 1 to 12 feed the row function, and each row ends with a newline.
    /// </summary>
    private static string Csv(string header, Func<int, string> row)
        => header + "\n" + string.Join("\n", Enumerable.Range(1, 12).Select(row)) + "\n";

    [Fact]
    public void A_csv_of_monthly_normals_is_imported_with_its_metadata_and_values()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("welrovia-climate-").FullName, "station.csv");
        // Lines starting with # carry the name, position and period, and the rows give month m an
        // ET0 of m × 0.5, rainfall 10m, a Tmin of m and a Tmax of m + 10.
        File.WriteAllText(path, "# name: Sfax airport\n# latitude: 34.72\n# longitude: 10.69\n# period: 1991-2020\n"
            + Csv("month,et0_mm_per_day,rainfall_mm,tmin_c,tmax_c", m => FormattableString.Invariant($"{m},{m * 0.5},{10 * m},{m},{m + 10}")));

        var data = ClimateService.ImportCsv(path);

        // An imported file is marked as chosen by the user.
        Assert.Equal(("Sfax airport", ClimateSourceKind.Csv, "1991-2020", true), (data.Name, data.Kind, data.Period, data.UserSelected));
        Assert.Equal((34.72, 10.69), (data.Latitude, data.Longitude));
        Assert.Equal(12, data.Monthly.Count);
        // For July, m = 7 gives 3.5, 70, 7 and 17.
        Assert.Equal((3.5, 70.0, 7.0, 17.0), (data.MonthData(7).Et0MmPerDay, data.MonthData(7).RainfallMm, data.MonthData(7).TminC, data.MonthData(7).TmaxC));
        Assert.Equal(780, data.AnnualRainfallMm);                                            // 10 x (1 + ... + 12)
        // Annual ET0 is each month's daily value times its day count in a 365-day year, summed.
        Assert.Equal(0.5 * (1 * 31 + 2 * 28 + 3 * 31 + 4 * 30 + 5 * 31 + 6 * 30 + 7 * 31 + 8 * 31 + 9 * 30 + 10 * 31 + 11 * 30 + 12 * 31), data.AnnualEt0Mm, 9);
    }

    /// <summary>
    /// No case can give twelve whole months: empty text, a missing rainfall, a word where a number
    /// belongs, and a single month row.
    /// </summary>
    [Theory]
    [InlineData("", "no header and no month rows")]
    [InlineData("month,et0_mm_per_day,rainfall_mm\n1,2.0,", "Month 1: ET0 and rainfall are required.")]
    [InlineData("month,et0_mm_per_day,rainfall_mm\n1,two,30", "'two' in column et0_mm_per_day is not a number.")]
    [InlineData("month,et0_mm_per_day,rainfall_mm\n1,2.0,30", "exactly one row for each month 1-12")]
    public void A_csv_that_cannot_be_a_whole_year_is_refused(string text, string message)
        => Assert.Contains(message, Assert.Throws<FormatException>(() => ClimateCsv.Parse(text, "file")).Message);

    [Fact]
    public void A_semicolon_csv_with_decimal_commas_and_no_header_names_reads_by_template_position()
    {
        // Header names the parser does not know fall back to the order month, ET0, rainfall. With
        // semicolons as separators, commas act as decimal marks, so month 3 reads 3,5 and 6,25.
        // The second argument becomes the dataset's name.
        var data = ClimateCsv.Parse(Csv("Mes;ETo;Lluvia", m => $"{m};{m},5;{m * 2},25"), "Estación");

        Assert.Equal("Estación", data.Name);
        Assert.Equal((3.5, 6.25), (data.MonthData(3).Et0MmPerDay, data.MonthData(3).RainfallMm));
    }

    /// <summary>The download, fed through the program's own archive hook (ClimateDownloader.Era5Json,
    /// which the start points at the cloud) instead of the internet.</summary>
    [Fact]
    public async Task A_downloaded_archive_of_daily_weather_becomes_monthly_means()
    {
        // 730 days from 1 January 2021 cover exactly the two non-leap years 2021 and 2022.
        var days = Enumerable.Range(0, 730).Select(d => new DateTime(2021, 1, 1).AddDays(d)).ToList();   // 2021 and 2022
        // Writes one value per day as a JSON array, using invariant formatting.
        string Series(Func<DateTime, double> f) => "[" + string.Join(",", days.Select(d => f(d).ToString(CultureInfo.InvariantCulture))) + "]";
        var json = new StringBuilder("{\"latitude\":34.75,\"longitude\":10.75,\"elevation\":20,\"daily\":{")
            .Append("\"time\":[").Append(string.Join(",", days.Select(d => $"\"{d:yyyy-MM-dd}\""))).Append("],")
            .Append("\"et0_fao_evapotranspiration\":").Append(Series(d => d.Month * 0.5)).Append(',')
            .Append("\"precipitation_sum\":").Append(Series(d => 2)).Append(',')
            .Append("\"temperature_2m_max\":").Append(Series(d => d.Year == 2021 ? 20 : 24)).Append(',')
            .Append("\"temperature_2m_min\":").Append(Series(d => 8)).Append("}}").ToString();
        var before = ClimateDownloader.Era5Json;
        // The hook returns the canned reply whatever its two arguments are, so no request leaves
        // the machine.
        ClimateDownloader.Era5Json = (_, _) => Task.FromResult(json);
        try
        {
            var data = await ClimateDownloader.FetchAsync(34.74, 10.76);

            // The period comes from the years in the daily series, and the elevation comes from
            // the reply, not the request.
            Assert.Equal((ClimateSourceKind.OpenMeteoHistorical, "2021-2022", 20.0), (data.Kind, data.Period, data.ElevationM));
            // Every June day carries 6 × 0.5 = 3.0 mm, so the monthly mean is 3.0.
            Assert.Equal(3.0, data.MonthData(6).Et0MmPerDay);
            Assert.Equal(56.0, data.MonthData(2).RainfallMm);              // 2 mm a day, 28 days, in both years
            // The January minimum is 8 in both years and the mean maximum is (20 + 24) / 2 = 22,
            // while the swing is the larger 2022 one, 24 − 8 = 16.
            Assert.Equal((8.0, 22.0, 16.0), (data.MonthData(1).TminC, data.MonthData(1).TmaxC, data.MonthData(1).MaxSwingC));
        }
        finally { ClimateDownloader.Era5Json = before; }
    }

    [Fact]
    public async Task A_refused_or_incomplete_download_is_never_used()
    {
        var before = ClimateDownloader.Era5Json;
        try
        {
            // A reply carrying an error flag becomes an exception that quotes its reason.
            ClimateDownloader.Era5Json = (_, _) => Task.FromResult("{\"error\":true,\"reason\":\"Latitude must be in range of -90 to 90\"}");
            Assert.Contains("refused the request: Latitude must be", (await Assert.ThrowsAsync<InvalidOperationException>(() => ClimateDownloader.FetchAsync(95, 10))).Message);

            // A reply without the temperature series is refused with an exception instead of being
            // used.
            ClimateDownloader.Era5Json = (_, _) => Task.FromResult("{\"daily\":{\"time\":[\"2022-01-01\"],\"et0_fao_evapotranspiration\":[1],\"precipitation_sum\":[0]}}");
            Assert.Contains("The downloaded data is incomplete", (await Assert.ThrowsAsync<InvalidOperationException>(() => ClimateDownloader.FetchAsync(34, 10))).Message);
        }
        finally { ClimateDownloader.Era5Json = before; }
    }

    [Fact]
    public void Nasa_power_normals_give_temperatures_from_mean_and_range_and_rain_per_month()
    {
        // Writes a JSON object of the twelve month keys, all with one value except March, which
        // can take its own.
        string Months(string value, string? march = null) => "{" + string.Join(",", new[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" }
            .Select(m => $"\"{m}\":{(m == "MAR" && march != null ? march : value)}")) + "}";
        // The coordinates follow GeoJSON order of longitude, latitude, then elevation, so 10.76 is
        // the longitude and 12 the elevation.
        var json = "{\"geometry\":{\"coordinates\":[10.76,34.74,12]},\"header\":{\"range\":\"2001-2020\"},\"properties\":{\"parameter\":{"
            + "\"T2M\":" + Months("20", "-999") + ",\"T2M_RANGE\":" + Months("10") + ",\"PRECTOTCORR\":" + Months("2.5")
            + ",\"ALLSKY_SFC_SW_DWN\":" + Months("5.5") + "}},\"parameters\":{\"ALLSKY_SFC_SW_DWN\":{\"units\":\"kW-hr/m^2/day\"}}}";

        var data = NasaPower.Parse(json);

        Assert.Equal((34.74, 10.76, 12.0, "2001-2020"), (data.Latitude!.Value, data.Longitude!.Value, data.ElevationM!.Value, data.Period));
        Assert.Equal((15.0, 25.0), (data.MonthData(1).TminC!.Value, data.MonthData(1).TmaxC!.Value));   // 20 -/+ 10 / 2
        Assert.Equal(77.5, data.MonthData(3).RainfallMm);                                                // 2.5 mm a day x 31
        // March's mean is NASA's fill value: no temperatures, so no ET0 either.
        Assert.Equal((null, 0.0), (data.MonthData(3).TminC, data.MonthData(3).Et0MmPerDay));
        // July, with full temperatures and radiation, gets a positive ET0.
        Assert.True(data.MonthData(7).Et0MmPerDay > 0);
    }

    /// <summary>The typed months of the Climate window (OpenClimate stores them in the project's
    /// climate) win over the dataset for their month; the others keep the dataset's.</summary>
    [Fact]
    public void Typed_monthly_temperatures_replace_the_dataset_for_their_month_only()
    {
        // The callback gives every dataset month a Tmin of 5 and a Tmax of 15, then types only
        // January, as −2 and 12, into the project's climate.
        _ = new Sample(p =>
        {
            foreach (var m in p.ClimateDataset.Monthly) (m.TminC, m.TmaxC) = (5, 15);
            p.Climate = new ProjectClimate { MonthlyTemperatures = new() { new MonthlyTemperature { Month = 1, TminC = -2, TmaxC = 12 } } };
        });

        Assert.Equal(5, ClimateService.MeanTempC(1));          // (-2 + 12) / 2
        Assert.Equal(10, ClimateService.MeanTempC(2));         // (5 + 15) / 2 from the dataset
        var effective = ClimateService.EffectiveClimate();
        // The effective arrays are zero-based: index 0 is January, whose swing is 12 − (−2) = 14,
        // and index 1 is February, which still has the dataset's 15.
        Assert.Equal((-2.0, 14.0), (effective.MonthlyTminC[0]!.Value, effective.MonthlySwingC[0]!.Value));
        Assert.Equal(15.0, effective.MonthlyTmaxC[1]);
    }

    /// <summary>The sample normals (the Sample project holds the same Sfax-like figures as
    /// UseSampleClimate) feed every water analysis through the weekly schedule; a year that is not
    /// whole stops them with the missing-climate message.</summary>
    [Fact]
    public void Sample_normals_feed_the_weekly_schedule_and_a_partial_year_is_refused()
    {
        _ = new Sample();

        var schedule = ClimateService.RequireSchedule();
        Assert.Equal(6.9 * 7, schedule.GetWeeklyEt0Mm(28), 9);         // week 28 holds day 193, in July
        // January's 45 mm spread over 31 / 7 weeks gives about 10.16 mm for week 1.
        Assert.Equal(45 / (31 / 7.0), schedule.GetWeeklyRainfallMm(1), 9);
        // Assessing the climate flags the sample data as the built-in demonstration set.
        Assert.Contains("built-in demonstration dataset", string.Join(" ", ClimateService.Assess().Warnings));

        // Removing December leaves eleven months, so RequireSchedule throws
        // ClimateMissingException.
        SceneState.Current.ClimateDataset.Monthly.RemoveAt(11);
        Assert.Throws<ClimateMissingException>(() => ClimateService.RequireSchedule());
    }
}
