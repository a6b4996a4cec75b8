using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RevitLandscapePlugin.Core.Site;

namespace WelroVia.Desktop.Cloud
{
    /// <summary>
    /// Where WelroVia gets its map tiles from. The server's last answer is
    /// kept on disk and used until the next one; until there is a first
    /// answer the public endpoints are used.
    /// </summary>
    public static class MapTiles
    {
        public sealed class Sources
        {
            [JsonPropertyName("licensed")]
            public bool Licensed { get; set; }
            [JsonPropertyName("imagery")]
            public string Imagery { get; set; } = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}?blankTile=false";
            [JsonPropertyName("imageryMaxZoom")]
            public int ImageryMaxZoom { get; set; } = 19;
            [JsonPropertyName("imageryAttribution")]
            public string ImageryAttribution { get; set; } = "Imagery © Esri, Maxar, Earthstar Geographics";
            [JsonPropertyName("streets")]
            public string Streets { get; set; } = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";
            [JsonPropertyName("streetsTileSize")]
            public int StreetsTileSize { get; set; } = 256;
            [JsonPropertyName("streetsMaxZoom")]
            public int StreetsMaxZoom { get; set; } = 19;
            [JsonPropertyName("streetsAttribution")]
            public string StreetsAttribution { get; set; } = "© OpenStreetMap contributors";
        }

        private static Sources? _current;

        private static string FilePath =>
            Path.Combine(AppState.DataFolder, "map-tiles.json");

        /// <summary>The last answer the server gave, which is what the
        /// map uses until the next one.</summary>
        public static Sources Current
        {
            get
            {
                if (_current != null) return _current;
                try
                {
                    if (File.Exists(FilePath))
                        _current = JsonSerializer.Deserialize<Sources>(File.ReadAllText(FilePath));
                }
                catch { }
                return _current ?? (_current = new Sources());
            }
        }

        public static async Task RefreshAsync()
        {
            try
            {
                using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(6) };
                var json = await http.GetStringAsync(
                    CloudClient.Current.Server.TrimEnd('/') + "/v1/maps/config");
                var s = JsonSerializer.Deserialize<Sources>(json);
                if (s == null || string.IsNullOrEmpty(s.Imagery)) return;
                _current = s;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }

        /// <summary>The imagery the server allowed, as a map provider the
        /// boundary picker and the site map already know how to use.</summary>
        public static BaseMapProvider Imagery()
        {
            var fallback = BaseMapProviders.ById("esri");
            return new BaseMapProvider
            {
                Id = fallback.Id,
                Name = fallback.Name,
                TileSize = 256,
                MaxZoom = Current.ImageryMaxZoom,
                // The map provider takes the tile URL without the
                // ?blankTile=false query.
                UrlTemplate = Current.Imagery.Replace("?blankTile=false", ""),
                Attribution = Current.ImageryAttribution,
                Note = fallback.Note
            };
        }

        /// <summary>The current tile sources as JSON, for the map page.</summary>
        public static string Json() => JsonSerializer.Serialize(Current);
    }
}
