using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using System.Text.Json;

namespace WelroVia.Tests;

/// <summary>
/// Settings (MainWindow.ThemeMenu): language (Tr.SetLanguage → LocalizationService), units
/// (UiSettingsService → Core Units, as App and SetUnits apply them), the theme mode kept by
/// UiSettingsService, and the farm's uses (Core FarmUses). The user's settings file is put back after.
/// </summary>
[Collection("Scene")]
public class SettingsTests
{
    private static void KeepingSettings(Action test)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevitLandscapePlugin", "ui-settings.json");
        var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        var (system, area) = (Units.System, Units.Area);
        var language = LocalizationService.CurrentLanguageCode;
        try { test(); }
        finally
        {
            LocalizationService.SetLanguage(language);
            (Units.System, Units.Area) = (system, area);
            if (before != null) File.WriteAllBytes(file, before); else File.Delete(file);
        }
    }

    [Fact]
    public void Chosen_units_language_and_theme_are_kept_and_applied() => KeepingSettings(() =>
    {
        UiSettingsService.SetUnits("imperial", "acre");
        (Units.System, Units.Area) = UiSettingsService.GetUnits();
        Assert.Equal("4.41 lb", Units.Text(2, "kg"));
        Assert.Equal("2.47 acre", Units.Text(1, "ha"));
        Assert.Equal("68 °F", Units.Text(20, "°C"));
        Assert.Equal(2, Units.ToMetric(Units.Show(2, "m³"), "m³")!.Value, 9);

        LocalizationService.SetLanguage("ar");
        Assert.Equal("ar", UiSettingsService.GetLanguage());
        Assert.True(LocalizationService.CurrentIsRtl);
        Assert.Equal("الصدمة الحرارية", LocalizationService.T("tol.shock.title"));
        LocalizationService.SetLanguage("fr");
        Assert.False(LocalizationService.CurrentIsRtl);
        Assert.Equal("Choc thermique", LocalizationService.T("tol.shock.title"));
        // the plant library finds a field's tip from its shown label; the tip falls back to English
        Assert.StartsWith("The largest", LocalizationService.T("tip." + LocalizationService.KeyOf(LocalizationService.T("tol.shock.maxSwing"))));
        Assert.StartsWith("How sure", LocalizationService.T("tip." + LocalizationService.KeyOf(LocalizationService.T("tol.header.confidence"))));
        LocalizationService.SetLanguage("es");
        Assert.Equal("Choque térmico", LocalizationService.T("tol.shock.title"));
        // the main window's first step and its map colouring line are in each of Tr's tables
        foreach (var code in new[] { "fr", "ar", "es" })
        {
            var ui = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Localization", "ui." + code + ".json")))!;
            foreach (var english in new[] { "Search the site (or paste coordinates), then click its origin on the map.", "Plants coloured by {0} ({1} · {2})." })
                Assert.NotEqual(english, ui[english]);
        }

        UiSettingsService.SetAppTheme("Dark");
        Assert.Equal("dark", UiSettingsService.GetAppTheme());
        UiSettingsService.SetAppTheme("blue");
        Assert.Equal("system", UiSettingsService.GetAppTheme());
    });

    [Fact]
    public void Tools_for_uses_the_farm_does_not_have_are_hidden_unless_they_hold_data()
    {
        var p = new WelroViaProject();
        Assert.True(FarmUses.Shows(p, "tool.animal", false));            // a farm that never chose sees everything
        p.Uses = new FarmUses { HasCrops = true };
        Assert.False(FarmUses.Shows(p, "tool.animal", false));
        Assert.True(FarmUses.Shows(p, "tool.animal", true));             // show every tool
        Assert.True(FarmUses.Shows(p, "tool.crop", false));
        Assert.True(FarmUses.Shows(p, "tool.tree", false));              // trees are always shown
        p.Livestock = new LivestockData { Groups = { new LivestockGroup() } };
        Assert.True(FarmUses.Shows(p, "check.animals", false));          // a use with data stays shown

        var guessed = FarmUses.Guess(p);
        Assert.Equal(new[] { "animals" }, FarmUses.All.Where(guessed.Get));
        // the farm's choice is saved with the project
        Assert.True(WelroViaProject.FromJson(p.ToJson()).Uses!.HasCrops);
    }
}
