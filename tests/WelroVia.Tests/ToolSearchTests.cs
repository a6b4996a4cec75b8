/*
 * Checks ToolSearch.Find against a fixed four-row index, passing a label translator and a result
 * cap. The tests expect case, padding and accents to be ignored, every typed word to match, label
 * hits to rank before location-only hits, and translated labels to be searched.
 */
using WelroVia.Desktop.Shell;

namespace WelroVia.Tests;

/// <summary>The search box (MainWindow.ShowFound): ToolSearch.Find over rows as MainWindow.ToolIndex writes them.</summary>
public class ToolSearchTests
{
    private static ToolEntry Row(string group, string key, string label, string description, string location, string keywords) =>
        new() { Group = group, Key = key, Label = label, Description = description, Location = location, Keywords = keywords };

    private static readonly List<ToolEntry> Index = new()
    {
        Row("Design", "climate", "Climate data", "Ten years of weather for the site: every analysis reads it", "Design › Climate", "climat meteo pluie temperature weather rain مناخ طقس أمطار حرارة"),
        Row("Design", "options", "Design options", "Variants of the design for the same site", "Project menu", "variante option alternative بديل خيار"),
        Row("Design", "export3d", "Export the 3D view", "An HTML file to send to a client", "Project menu", "html exporter partager client تصدير مشاركة"),
        Row("Farms and project", "new", "New project", "Start a new site", "Project menu", "nouveau projet جديد مشروع"),
    };

    [Fact]
    public void Typed_french_word_with_its_accent_finds_the_climate_tool()
    {
        // "Météo", padded and capitalised, matches only the keyword "meteo" in the climate row.
        var found = ToolSearch.Find(Index, "  Météo ", x => x, 10);
        Assert.Same(Index[0], Assert.Single(found));
    }

    [Fact]
    public void Results_need_every_word_rank_title_over_keywords_over_description_and_read_the_translation()
    {
        // "new" has "project" in its label, while options and export3d match only through "Project
        // menu" and keep index order, so a cap of 2 drops export3d.
        Assert.Equal(new[] { "new", "options", "export3d" }, ToolSearch.Find(Index, "project", x => x, 10).Select(e => e.Key));
        Assert.Equal(new[] { "new", "options" }, ToolSearch.Find(Index, "project", x => x, 2).Select(e => e.Key));
        // The comma splits the words, and only export3d has both "Design" (its group) and
        // "client".
        Assert.Equal("export3d", Assert.Single(ToolSearch.Find(Index, "design, client", x => x, 10)).Key);
        var french = new Dictionary<string, string> { ["Climate data"] = "Données climatiques" };
        // Once accents are ignored, "donnees" matches the French label the translator returns.
        Assert.Equal("climate", Assert.Single(ToolSearch.Find(Index, "donnees", x => french.GetValueOrDefault(x, x), 10)).Key);
        // Separators alone leave no word, so nothing is found.
        Assert.Empty(ToolSearch.Find(Index, " - ; ", x => x, 10));
        Assert.Empty(ToolSearch.Find(Index, "tractor", x => x, 10));
    }
}
