using System.Net.Http;
using System.Text.Json;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

/// <summary>
/// The last try of the place search: the name of a town or village alone, looked up in the
/// Open-Meteo place names (the weather card's source). "Sfax, Tunisia" looks up "Sfax".
/// (0, 0) means not found, offline included.
/// </summary>
public sealed class PlaceNameLookup
{
    private static readonly HttpClient Http = NominatimGeocoder.CreateClient();

    public async Task<(double Lat, double Lon)> TryGeocodeAsync(string text)
    {
        var name = (text ?? string.Empty).Split(',')[0].Trim();
        if (name.Length < 2) return (0, 0);
        try
        {
            var json = await Http.GetStringAsync("https://geocoding-api.open-meteo.com/v1/search?count=1&format=json&language="
                + (LocalizationService.CurrentLanguageCode ?? "en") + "&name=" + Uri.EscapeDataString(name));
            using var doc = JsonDocument.Parse(json);
            // A name with no match comes back without "results".
            if (doc.RootElement.TryGetProperty("results", out var results))
                foreach (var place in results.EnumerateArray())
                    return (place.GetProperty("latitude").GetDouble(), place.GetProperty("longitude").GetDouble());
        }
        catch (Exception) { }
        return (0, 0);
    }
}
