namespace RevitLandscapePlugin.Core.Climate
{
    using System;
    using System.Globalization;
    using System.Net.Http;
    using System.Threading.Tasks;

    // Downloads daily weather for a site coordinate from the Open-Meteo archive (or NASA POWER)
    // and turns it into a monthly climate dataset. No key required.
    public static class ClimateDownloader
    {
        // When set, supplies the archive response body instead of calling the service.
        public static Func<double, double, Task<string>> Era5Json { get; set; }

        // Shared across calls: a per-call HttpClient exhausts sockets when refreshing several
        // sites in a row, and a fresh TLS 1.2 policy on older Windows images keeps HTTPS working.
        private static readonly HttpClient Http = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            // OR-ing adds TLS 1.2 without disabling protocols already enabled. A runtime that
            // refuses the setting is left as it is.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
            catch (Exception) { /* framework manages TLS itself */ }
            // When this timeout runs out, GetStringAsync throws TaskCanceledException, which the
            // fetch methods translate.
            var h = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("WelroVia/1.0 (landscape analysis)");
            return h;
        }

        // Single year of daily weather, parsed for that year.
        public static async Task<YearWeather> FetchYearAsync(double latitude, double longitude, int year)
        {
            // Unlike the other fetches, network errors propagate here unwrapped.
            return YearWeather.Parse(await Http.GetStringAsync(YearWeather.Url(latitude, longitude, year)).ConfigureAwait(false), year, DateTime.Today);
        }

        // The last ten complete years, aggregated to mean monthly values.
        public static async Task<ClimateDataset> FetchAsync(double latitude, double longitude)
        {
            // Local time decides the year. A run in year Y requests 1 January of Y−10 through 31
            // December of Y−1, so the current, incomplete year is left out.
            DateTime today = DateTime.Now;
            int lastYear = today.Year - 1;
            int firstYear = lastYear - 9;
            // Invariant culture keeps a dot as the decimal separator in the coordinates whatever
            // the machine locale; they are rounded to 4 decimals.
            string url = string.Format(CultureInfo.InvariantCulture,
                "https://archive-api.open-meteo.com/v1/archive?latitude={0:0.####}&longitude={1:0.####}"
                + "&start_date={2}-01-01&end_date={3}-12-31&daily={4}&timezone=auto",
                latitude, longitude, firstYear, lastYear,
                "et0_fao_evapotranspiration,precipitation_sum,temperature_2m_max,temperature_2m_min,"
                + "relative_humidity_2m_max,relative_humidity_2m_min,shortwave_radiation_sum");
            // When the hook is set and returns a body, no request is made. If it returns null, the
            // code falls through to the real download.
            string json = Era5Json == null ? null : await Era5Json(latitude, longitude).ConfigureAwait(false);
            // Transport failures and timeouts become InvalidOperationException with a user-facing
            // message, and the cause is kept as the inner exception.
            try { if (json == null) json = await Http.GetStringAsync(url).ConfigureAwait(false); }
            catch (HttpRequestException e)
            { throw new InvalidOperationException("The climate service could not be reached ("
                + e.Message + "). Check the internet connection, or import a CSV instead.", e); }
            catch (TaskCanceledException)
            { throw new InvalidOperationException("The climate service did not answer in time. "
                + "Try again, or import a CSV instead."); }
            ClimateDataset ds = OpenMeteoAggregator.Aggregate(json, latitude);
            // Any validation problem aborts the download, so an incomplete dataset is never
            // returned.
            var missing = ds.Validate();
            if (missing.Count > 0)
                throw new InvalidOperationException("The downloaded data is incomplete: "
                                                    + string.Join(" ", missing));
            return ds;
        }

        // NASA POWER — a secondary, independent source. No key required.
        public static async Task<ClimateDataset> FetchNasaPowerAsync(double latitude, double longitude)
        {
            string json;
            try { json = await Http.GetStringAsync(NasaPower.Url(latitude, longitude)).ConfigureAwait(false); }
            catch (HttpRequestException e)
            { throw new InvalidOperationException("NASA POWER could not be reached ("
                + e.Message + "). Check the internet connection, or import a CSV instead.", e); }
            catch (TaskCanceledException)
            { throw new InvalidOperationException("NASA POWER did not answer in time. "
                + "Try again, or import a CSV instead."); }
            // Parsed data goes through the same Validate gate as the archive download.
            ClimateDataset ds = NasaPower.Parse(json);
            var missing = ds.Validate();
            if (missing.Count > 0)
                throw new InvalidOperationException("The downloaded data is incomplete: "
                                                    + string.Join(" ", missing));
            return ds;
        }
    }
}
