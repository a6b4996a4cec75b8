using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

/// <summary>
/// Finds a place with OpenStreetMap Nominatim. Typed coordinates ("34.7406, 10.7603") are read
/// as they stand, without the network. (0, 0) means not found, offline included.
/// </summary>
public sealed class NominatimGeocoder
{
    private static readonly HttpClient Http = CreateClient();

    internal static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // The public services refuse requests that carry no identifying user agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("WelroVia/0.1 (landscape design app)");
        return client;
    }

    public async Task<(double Lat, double Lon)> TryGeocodeAsync(string text)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0) return (0, 0);
        // Two numbers split by a comma, a semicolon or a space: latitude then longitude.
        var parts = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
            return (lat, lon);
        try
        {
            var json = await Http.GetStringAsync("https://nominatim.openstreetmap.org/search?format=json&limit=1&accept-language="
                + (LocalizationService.CurrentLanguageCode ?? "en") + "&q=" + Uri.EscapeDataString(text));
            using var doc = JsonDocument.Parse(json);
            // The coordinates arrive as JSON strings.
            foreach (var place in doc.RootElement.EnumerateArray())
                return (double.Parse(place.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture),
                        double.Parse(place.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture));
        }
        catch (Exception) { }
        return (0, 0);
    }
}
