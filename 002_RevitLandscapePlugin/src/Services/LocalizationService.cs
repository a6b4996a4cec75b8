/*
 * Translates UI text by key from per-language JSON dictionaries in Resources/Localization beside
 * the assembly. The static constructor picks the language stored in UI settings and loads it, and
 * SetLanguage changes and persists it. T looks up the current table, then the English table, then
 * returns the key itself. The language list and the English table are each read once and cached.
 * Unreadable or missing files fall back quietly instead of throwing.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Services;

public sealed class LanguageInfo
{
    [JsonPropertyName("code")] public string Code { get; set; }
    [JsonPropertyName("nativeName")] public string NativeName { get; set; }
    [JsonPropertyName("rtl")] public bool Rtl { get; set; }
}

public static class LocalizationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static Dictionary<string, string>? _current;
    private static Dictionary<string, string>? _englishFallback;
    private static List<LanguageInfo>? _languages;

    public static string CurrentLanguageCode { get; private set; }
    public static bool CurrentIsRtl { get; private set; }

    public static IReadOnlyList<LanguageInfo> AvailableLanguages => _languages ??= LoadLanguageList();

    static LocalizationService()
    {
        CurrentLanguageCode = UiSettingsService.GetLanguage();
        // Runs on first use of any member, so T and Has already have tables ready.
        LoadCurrent();
    }

    public static void SetLanguage(string code)
    {
        CurrentLanguageCode = code;
        UiSettingsService.SetLanguage(code);
        LoadCurrent();
    }

    /// <summary>
    /// Empty values count as missing, so a blank entry in the current language falls through to
    /// English and then to the key.
    /// </summary>
    public static string T(string key)
    {
        if (_current != null && _current.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) return v;
        if (_englishFallback != null && _englishFallback.TryGetValue(key, out var ev) && !string.IsNullOrEmpty(ev)) return ev;
        return key;
    }

    public static bool Has(string key)
        => (_current != null && _current.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v)) ||
           (_englishFallback != null && _englishFallback.TryGetValue(key, out var ev) && !string.IsNullOrEmpty(ev));

    /// <summary>Reverse lookup — which key carries this exact text, searched in the current language
    /// and then in English. Keys of the form tip.* are skipped.</summary>
    public static string? KeyOf(string text)
    {
        // Tables are searched in enumeration order, so if several keys carry the same text, the
        // first one met is returned.
        if (string.IsNullOrEmpty(text)) return null;
        foreach (var table in new[] { _current, _englishFallback })
        {
            if (table == null) continue;
            foreach (var kv in table)
                if (string.Equals(kv.Value, text, StringComparison.Ordinal)
                    && !kv.Key.StartsWith("tip.", StringComparison.Ordinal))
                    return kv.Key;
        }
        return null;
    }

    /// <summary>
    /// If the key has no translation, the key string itself becomes the format pattern.
    /// </summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);

    private static void LoadCurrent()
    {
        // English is loaded only on the first call and reused on later language switches. It
        // becomes an empty table if the file cannot be read.
        _englishFallback ??= LoadLanguageFile("en") ?? new Dictionary<string, string>();
        // A missing or unparseable language file makes the current table the English one.
        _current = CurrentLanguageCode == "en" ? _englishFallback : (LoadLanguageFile(CurrentLanguageCode) ?? _englishFallback);
        // A code absent from the language list reads as left-to-right.
        CurrentIsRtl = AvailableLanguages.FirstOrDefault(l => l.Code == CurrentLanguageCode)?.Rtl ?? false;
    }

    private static string GetLocalizationDirectory()
    {
        var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        return Path.Combine(asmDir, "Resources", "Localization");
    }

    private static List<LanguageInfo> LoadLanguageList()
    {
        var fallback = new List<LanguageInfo> { new() { Code = "en", NativeName = "English", Rtl = false } };
        try
        {
            var path = Path.Combine(GetLocalizationDirectory(), "languages.json");
            if (!File.Exists(path)) return fallback;
            var list = JsonSerializer.Deserialize<List<LanguageInfo>>(File.ReadAllText(path), JsonOptions);
            // An empty list is treated like a missing file, so at least English is always offered.
            return list is { Count: > 0 } ? list : fallback;
        }
        catch { return fallback; }
    }

    private static Dictionary<string, string>? LoadLanguageFile(string code)
    {
        try
        {
            var path = Path.Combine(GetLocalizationDirectory(), code + ".json");
            if (!File.Exists(path)) return null;
            // Returns null for a missing file or a JSON error, which LoadCurrent turns into the
            // English fallback.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }
        catch { return null; }
    }
}
