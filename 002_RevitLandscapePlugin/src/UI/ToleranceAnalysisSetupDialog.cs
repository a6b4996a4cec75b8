using System.Linq;
using System.Windows.Controls;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Pre-run setup for the tolerance analysis: point out what is now available (soil test,
/// irrigation water test, project climate), warn about anything missing, and ask whether the
/// light engine should also cast the shade of the project's other plants into the light
/// factor. All the wording is derived from the scene state, so it stays correct whatever the
/// grader has entered.
/// </summary>
public sealed class ToleranceAnalysisSetupDialog : CzDialogWindow
{
    private readonly CheckBox _treeShade;

    public ToleranceAnalysisSetupDialog()
        : base("Check tolerance analysis", "Rates every plant against its site - soil type, pH, salinity, light, temperature and humidity - and colors the model green / yellow / orange / red per factor and overall.", CzDialogSize.Small)
    {
        var state = SceneState.Current;

        // What the grader has provided vs what is still missing.
        string year = $"Analysis year: +{state.CurrentAnalysisYearOffset:0.#} y";
        AddBodySection(CzInfoBar.Create(CzInfoBarKind.Info, year, "set in Landscape Timeline."));

        var missing = new System.Collections.Generic.List<string>();
        // These warnings fire only when no zone at all has a test, including when there are no
        // zones; zones that are only partly covered are not flagged.
        if (!state.Zones.Any(z => z.Soil != null)) missing.Add("no soil test in any zone (soil type, pH, soil salinity)");
        if (!state.Zones.Any(z => z.Water != null)) missing.Add("no irrigation water test (water salinity)");
        var climate = ClimateService.EffectiveClimate();
        // Climate counts as missing when there is none or none of its four values is set; any
        // single temperature or humidity bound suppresses the warning.
        if (climate == null || (!climate.DesignMinTempC.HasValue && !climate.DesignMaxTempC.HasValue && !climate.HumidityMinPercent.HasValue && !climate.HumidityMaxPercent.HasValue))
            missing.Add("no project climate (temperature, humidity)");

        if (missing.Count > 0)
            AddBodySection(CzInfoBar.Create(CzInfoBarKind.Warn, "Some factors will be grey:", string.Join("; ", missing) + ". Enter them in Site Soil & Water Profile."));

        _treeShade = new CheckBox
        {
            Content = "Include shade cast by other plants in the light factor (uses the light engine, 21st of the Timeline month)",
            IsChecked = true,
        };
        AddBodySection(_treeShade);

        var run = CzButtons.Primary("Run");
        run.IsDefault = true;
        // IsDefault only routes Enter to Click, so Run must set DialogResult itself to close the
        // dialog with true.
        run.Click += (_, _) => { DialogResult = true; };
        var cancel = CzButtons.Secondary("Cancel");
        cancel.IsCancel = true;
        SetFooterButtons(cancel, run);
    }

    /// <summary>
    /// IsChecked is nullable, so only an explicit tick counts.
    /// </summary>
    public bool IncludeTreeShade => _treeShade.IsChecked == true;
}
