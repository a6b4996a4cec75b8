using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RevitLandscapePlugin.Services;

/// <summary>Persistent UI preferences, stored per user (%AppData%\RevitLandscapePlugin).</summary>
public static class UiSettingsService
{
    /// <summary>Last tree placed: species and growth age, so the next one is preset.</summary>
    public static (string? speciesId, double? age) GetLastPlanting()
    {
        var s = Read();
        return (s.LastPlantSpeciesId, s.LastPlantAge);
    }

    public static void SetLastPlanting(string? speciesId, double age)
    {
        var s = Read();
        s.LastPlantSpeciesId = speciesId;
        s.LastPlantAge = age;
        Write(s);
    }

    /// <summary>
    /// Held in memory only. It is not written to the settings file and resets when the process
    /// restarts.
    /// </summary>
    public static string? LastPlantZoneId { get; set; }

    /// <summary>Which base-map underlay mode the 3D view uses; 1 by default.</summary>
    public static int GetBaseMapUnderlayMode() => Read().BaseMapUnderlayMode ?? 1;

    public static void SetBaseMapUnderlayMode(int mode)
    {
        var s = Read();
        s.BaseMapUnderlayMode = mode;
        Write(s);
    }

    /// <summary>The chosen base-map source and its per-provider keys.</summary>
    public static BaseMapPrefs GetBaseMap()
    {
        var s = Read();
        return new BaseMapPrefs
        {
            Provider = s.BaseMapProvider,
            Keys = new Dictionary<string, string>(s.BaseMapKeys ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            CustomUrl = s.BaseMapCustomUrl,
            WidthM = s.BaseMapWidthM > 0 ? s.BaseMapWidthM : 500,
            HeightM = s.BaseMapHeightM > 0 ? s.BaseMapHeightM : 400,
        };
    }

    public static void SetBaseMap(BaseMapPrefs prefs)
    {
        var s = Read();
        s.BaseMapProvider = prefs.Provider;
        s.BaseMapKeys = prefs.Keys;
        s.BaseMapCustomUrl = prefs.CustomUrl;
        s.BaseMapWidthM = prefs.WidthM;
        s.BaseMapHeightM = prefs.HeightM;
        Write(s);
    }

    public sealed class BaseMapPrefs
    {
        public string? Provider { get; set; }
        public Dictionary<string, string> Keys { get; set; } = new();
        public string? CustomUrl { get; set; }
        public double WidthM { get; set; } = 500;
        public double HeightM { get; set; } = 400;
    }

    /// <summary>Set when the most recent Read on this thread could not read an existing file.</summary>
    [ThreadStatic] private static bool _lastReadFailed;

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RevitLandscapePlugin", "ui-settings.json");

    private sealed class UiSettings
    {
        public string Language { get; set; } = "en";
        public string AppTheme { get; set; } = "system";
        public string? UnitSystem { get; set; }
        public string? AreaUnit { get; set; }
        /// <summary>Whether the CAD layer intro is suppressed from the dialog.</summary>
        public bool HideCadIntro { get; set; }
        public bool ShowEveryTool { get; set; }
        public string? LibraryServiceUrl { get; set; }
        public string? LibraryServiceKey { get; set; }
        /// <summary>CAD layer name → species id.</summary>
        public Dictionary<string, string> CadLayerSpecies { get; set; } = new();
        /// <summary>Per-currency product prices keyed "cur|productId".</summary>
        public Dictionary<string, double> ProductPrices { get; set; } = new();
        /// <summary>The chosen base-map source and its API keys.</summary>
        public string? BaseMapProvider { get; set; }
        /// <summary>
        /// Can be null after reading a JSON null, because Read does not normalise it. GetBaseMap
        /// covers that case.
        /// </summary>
        public Dictionary<string, string>? BaseMapKeys { get; set; } = new();
        public string? BaseMapCustomUrl { get; set; }
        public double BaseMapWidthM { get; set; }
        public double BaseMapHeightM { get; set; }
        public int? BaseMapUnderlayMode { get; set; }
        public string? LastPlantSpeciesId { get; set; }
        public double? LastPlantAge { get; set; }
    }

    public static (string url, string? key) GetLibraryService()
    {
        var s = Read();
        // A blank URL falls back to the local default. The key is passed through as stored.
        return (string.IsNullOrWhiteSpace(s.LibraryServiceUrl) ? "http://localhost:3100" : s.LibraryServiceUrl!, s.LibraryServiceKey);
    }

    public static void SetLibraryService(string url, string? key)
    {
        var s = Read(); s.LibraryServiceUrl = url; s.LibraryServiceKey = key; Write(s);
    }

    public static void SetHideCadIntro(bool hide)
    {
        var s = Read(); s.HideCadIntro = hide; Write(s);
    }

    /// <summary> Price for one library product in one currency, or null when that value was
    /// never entered. </summary>
    public static double? GetProductPrice(string currency, string productId)
    {
        // The currency is trimmed and upper-cased, but productId is used as given. For example, "
        // usd" and "p1" give "USD|p1".
        var key = (currency ?? string.Empty).Trim().ToUpperInvariant() + "|" + productId;
        return Read().ProductPrices.TryGetValue(key, out var v) ? v : (double?)null;
    }

    public static void SetProductPrices(string currency, IEnumerable<KeyValuePair<string, double>> prices)
    {
        var s = Read();
        foreach (var p in prices)
            s.ProductPrices[(currency ?? string.Empty).Trim().ToUpperInvariant() + "|" + p.Key] = p.Value;
        Write(s);
    }

    public static Dictionary<string, string> GetCadLayerSpecies() =>
        new(Read().CadLayerSpecies, StringComparer.OrdinalIgnoreCase);

    public static void SetCadLayerSpecies(IDictionary<string, string> choices)
    {
        var s = Read();
        // Merges into the stored map. Layers not in choices keep their earlier species.
        foreach (var kv in choices) s.CadLayerSpecies[kv.Key] = kv.Value;
        Write(s);
    }

    public static (string system, string area) GetUnits()
    {
        var s = Read();
        return (s.UnitSystem ?? "metric", s.AreaUnit ?? "ha");
    }

    public static void SetUnits(string system, string area)
    {
        var s = Read();
        s.UnitSystem = system;
        s.AreaUnit = area;
        Write(s);
    }

    /// <summary>Code of the chosen interface language ("ru", "es", …), "en" by default.</summary>
    public static string GetLanguage()
    {
        var value = Read().Language;
        return string.IsNullOrWhiteSpace(value) ? "en" : value!;
    }

    public static void SetLanguage(string code)
    {
        var s = Read();
        s.Language = code;
        Write(s);
    }

    /// <summary>User-chosen theme mode: "system", "light", "dark".</summary>
    public static string GetAppTheme()
    {
        // Any stored value other than "light" or "dark", or null, reads back as "system".
        var v = (Read().AppTheme ?? "system").ToLowerInvariant();
        return v is "light" or "dark" ? v : "system";
    }

    public static void SetAppTheme(string theme)
    {
        var s = Read();
        s.AppTheme = theme;
        Write(s);
    }

    public static bool GetHideCadIntro() => Read().HideCadIntro;

    public static bool GetShowEveryTool() => Read().ShowEveryTool;

    public static void SetShowEveryTool(bool on)
    {
        var s = Read();
        s.ShowEveryTool = on;
        Write(s);
    }

    /// <summary>
    /// Every getter re-reads the file, and every setter reads, changes and rewrites the whole file,
    /// so fields a caller does not touch are kept.
    /// </summary>
    private static UiSettings Read()
    {
        _lastReadFailed = false;
        try
        {
            if (File.Exists(SettingsPath))
            {
                var loaded = JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(SettingsPath));
                if (loaded != null)
                {
                    // The JSON may set these to null. Restoring empty maps lets callers index them
                    // without checks.
                    loaded.CadLayerSpecies ??= new Dictionary<string, string>();
                    loaded.ProductPrices ??= new Dictionary<string, double>();
                    return loaded;
                }
            }
        }
        catch (Exception e)
        {
            // Fall back to defaults. A file that parses badly is replaced on the next save; one
            // that could not be read (locked) is kept.
            _lastReadFailed = e is not JsonException;
        }
        return new UiSettings();
    }

    private static void Write(UiSettings settings)
    {
        // Defaults from a failed read must not overwrite the stored file.
        if (_lastReadFailed) return;
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            // Creates the folder on first save.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Persisting preferences is best effort.
        }
    }
}
