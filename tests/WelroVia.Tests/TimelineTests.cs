using System.Text.RegularExpressions;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>
/// The Timeline window (MainWindow.OpenTimeline): its past-lifespan panel (LifespanService) and
/// its HTML report (TimelineAnalysisService), written and read back.
/// </summary>
[Collection("Scene")]
public class TimelineTests
{
    [Fact]
    public void Timeline_flags_the_apples_past_their_30_year_lifespan()
    {
        new Sample();
        // In 27 years the 3-year apples are exactly 30: not yet past their lifespan.
        Assert.Empty(LifespanService.FindPastLifespan(27));
        var past = LifespanService.FindPastLifespan(28);
        Assert.Equal(Enumerable.Range(17, 30), past.Select(e => e.Instance.Id).OrderBy(id => id));
        Assert.All(past, e => Assert.Equal(31, e.AgeYears));

        var html = File.ReadAllText(TimelineAnalysisService.ExportHtmlReport(
            28, 7, SceneState.Current!.Instances.ToList(), past));
        Assert.Contains("<strong>46</strong> tracked plant(s)", html);
        Assert.Contains("<strong>30</strong> past expected lifespan", html);
        Assert.Matches(new Regex(@"<tr class=""past-lifespan"">\s*<td>Apple #17</td>\s*<td>Apple &#39;Gala&#39;</td>\s*<td>31</td>\s*<td class=""status-bad"">"), html);
        Assert.Matches(new Regex(@"<tr>\s*<td>Olive #1</td>\s*<td>[^<]+</td>\s*<td>68</td>\s*<td class=""status-ok"">OK</td>"), html);
        Assert.Contains("Preview month: July", html);
    }
}
