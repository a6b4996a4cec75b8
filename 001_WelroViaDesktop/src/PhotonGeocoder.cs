using System.Net.Http;
using System.Text.Json;

namespace WelroVia.Desktop;

/// <summary>
/// Finds a place with Photon (OpenStreetMap data, forgiving of typing slips). (0, 0) means not
/// found, offline included.
/// </summary>
public sealed class PhotonGeocoder
{
    private static readonly HttpClient Http = NominatimGeocoder.CreateClient();

    public async Task<(double Lat, double Lon)> TryGeocodeAsync(string text)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0) return (0, 0);
        try
        {
            var json = await Http.GetStringAsync("https://photon.komoot.io/api/?limit=1&q=" + Uri.EscapeDataString(text));
            using var doc = JsonDocument.Parse(json);
            // GeoJSON: the point is [longitude, latitude].
            foreach (var feature in doc.RootElement.GetProperty("features").EnumerateArray())
            {
                var point = feature.GetProperty("geometry").GetProperty("coordinates");
                return (point[1].GetDouble(), point[0].GetDouble());
            }
        }
        catch (Exception) { }
        return (0, 0);
    }
}
