using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Site
{
    /// <summary>
    /// One selectable aerial/satellite base-map source. Built-in entries carry an XYZ tile
    /// URL template with {z}/{x}/{y} placeholders; "custom" lets the user enter their own
    /// template. Sources that need an API key say so (NeedsKey) and the view prompts for one.
    /// </summary>
    public sealed class BaseMapProvider
    {
        /// <summary>
        /// ById matches this key ignoring case.
        /// </summary>
        public string Id { get; set; }                 // stable key: "esri", "maptiler", ...
        public string Name { get; set; }
        public string UrlTemplate { get; set; }        // contains {z},{x},{y} and optionally {key}
        /// <summary>
        /// No built-in entry overrides this default.
        /// </summary>
        public int TileSize { get; set; } = 256;
        public int MaxZoom { get; set; } = 19;
        public bool NeedsKey { get; set; }             // true => view prompts for an API key
        public string Attribution { get; set; }
        public string Note { get; set; }               // terms / licensing blurb shown in UI

        /// <summary>Tile URL for one XYZ tile, with the API key substituted in.</summary>
        public string TileUrl(int z, int x, int y, string key)
        {
            // Placeholders are replaced by name, with ordinal, case-sensitive matching. Their
            // order in the template is free (the Esri entry puts {y} before {x}), but "{Z}" would
            // be left as is. The key is URL-escaped, and a null key becomes empty. An empty
            // template yields an empty URL.
            return UrlTemplate
                .Replace("{z}", z.ToString())
                .Replace("{x}", x.ToString())
                .Replace("{y}", y.ToString())
                .Replace("{key}", System.Uri.EscapeDataString(key ?? string.Empty));
        }
    }

    /// <summary>The built-in aerial/satellite provider list offered in the Base map submenu.</summary>
    public static class BaseMapProviders
    {
        /// <summary>
        /// The custom entry's template stays empty until the user supplies one.
        /// </summary>
        public const string Custom = "custom";

        /// <summary>
        /// Order matters, because ById falls back to the first entry, which needs no key.
        /// </summary>
        public static readonly IReadOnlyList<BaseMapProvider> All = new[]
        {
            // Esri World Imagery — keyless public tile service.
            new BaseMapProvider
            {
                Id = "esri",
                Name = "Esri World Imagery",
                UrlTemplate = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}",
                MaxZoom = 19,
                Attribution = "Imagery: Esri, Maxar, Earthstar Geographics, GIS User Community",
                Note = "No key needed. Free for testing and non-commercial use; commercial work needs an ArcGIS licence."
            },
            // MapTiler — needs an API key.
            new BaseMapProvider
            {
                Id = "maptiler",
                Name = "MapTiler Satellite",
                UrlTemplate = "https://api.maptiler.com/maps/satellite/256/{z}/{x}/{y}.jpg?key={key}",
                MaxZoom = 20,
                NeedsKey = true,
                Attribution = "© MapTiler © OpenStreetMap contributors, satellite imagery providers",
                Note = "Needs a MapTiler API key (free and paid plans; commercial use on a paid plan)."
            },
            // Mapbox — needs an access token.
            new BaseMapProvider
            {
                Id = "mapbox",
                Name = "Mapbox Satellite",
                UrlTemplate = "https://api.mapbox.com/styles/v1/mapbox/satellite-v9/tiles/256/{z}/{x}/{y}?access_token={key}",
                MaxZoom = 20,
                NeedsKey = true,
                Attribution = "© Mapbox © Maxar",
                Note = "Needs a Mapbox access token (pay as you go, free tier)."
            },
            // Custom — any XYZ tile service the user enters.
            new BaseMapProvider
            {
                Id = Custom,
                Name = "Custom tile URL",
                UrlTemplate = string.Empty,   // supplied by the user
                MaxZoom = 19,
                Attribution = "Imagery: custom source",
                Note = "Any XYZ tile service you are licensed to use: {z} {x} {y} and optionally {key}."
            }
        };

        /// <summary>
        /// A null or unmatched id returns the first entry, never null.
        /// </summary>
        public static BaseMapProvider ById(string id)
        {
            return All.FirstOrDefault(p => string.Equals(p.Id, id, System.StringComparison.OrdinalIgnoreCase))
                   ?? All[0];
        }
    }
}
