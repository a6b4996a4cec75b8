/*
 * Checks the budget flow. BudgetService.Gather reads quantities, years, area and tree count from
 * the shared sample scene, BudgetEngine prices them, and BudgetExport writes an xlsx workbook.
 * Sheet reads the workbook back so the tests can compare cell text and formulas. A second test
 * edits a zone in SceneState.Current directly and sees Gather pick up the new area on its next
 * call. A third saves and reloads price lists in the user's application data folder, including a
 * file that is not valid JSON.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Tests;

/// <summary>J24: the budget window gathers the quantities (BudgetService.Gather), prices them with the
/// Core BudgetEngine and exports the plan with BudgetExport.WriteXlsx.</summary>
[Collection("Scene")]
public class BudgetTests
{
    [Fact]
    public void Budget_of_the_orchard_prices_its_plants_and_exports_a_workbook_with_formulas()
    {
        var s = new Sample();
        // The third element of the gathered tuple is not used here.
        var (q, years, _, areaHa, trees) = BudgetService.Gather(null);
        var prices = new PriceList { Currency = "TND" };
        // Every plant group gets price 10 under its own key, so each plant line total is its
        // quantity × 10.
        foreach (var g in q.Plants) prices.Set(g.PriceKey, 10);
        prices.Set("stake", 2.5);
        var plan = BudgetEngine.Build(q, years, prices, BudgetService.Data.Settings, null);
        var path = Path.Combine(s.Folder, "budget.xlsx");
        BudgetExport.WriteXlsx(path, plan, prices, BudgetEngine.Income(plan, prices, areaHa, trees), BudgetEngine.Monthly(plan, 0));

        // Two 40 m square zones; 16 olives and 30 apples.
        Assert.Equal(0.32, areaHa, 9);
        Assert.Equal(46, trees);
        Assert.Equal(15, years.Count);
        var est = Sheet(path, "Establishment");
        var olives = est.Single(r => r.Value[1].Text == "Olive 'Chemlali' (0.6 m)" && r.Value[0].Text == "Plants");
        Assert.Equal(("16", (string?)null), (olives.Value[2].Text, olives.Value[2].Formula));
        // Column F holds the line total as a formula of the quantity in C times the unit price in
        // E on the same row: 16 × 10 = 160.
        Assert.Equal(("160", $"C{olives.Key}*E{olives.Key}"), (olives.Value[5].Text, olives.Value[5].Formula));
        // 5 % year-one mortality, rounded up: 1 olive and 2 apples to replace.
        Assert.Equal("1", est.Single(r => r.Value[0].Text == "Replacement stock" && r.Value[1].Text.StartsWith("Olive")).Value[2].Text);
        Assert.Equal("2", est.Single(r => r.Value[0].Text == "Replacement stock" && r.Value[1].Text.StartsWith("Apple")).Value[2].Text);
        // One stake per tree gives 46 stakes for the 16 olives and 30 apples.
        Assert.Equal("46", est.Single(r => r.Value[1].Text == "Stakes").Value[2].Text);
        // (160 + 300 + 10 + 20 + 46 x 2.5) plus 10 % contingency.
        var total = Sheet(path, "Summary").Single(r => r.Value[0].Text == "Establishment total (TND)").Value[1];
        // The lines add up to 160 + 300 + 10 + 20 + 115 = 605, and 605 × 1.1 = 665.5.
        Assert.Equal("665.5", total.Text);
        // The summary total is a formula that points back at the Establishment sheet's total
        // column, not a typed number.
        Assert.StartsWith("Establishment!F", total.Formula);
        var stake = Sheet(path, "Prices").Single(r => r.Value[0].Text == "stake").Value;
        // Columns D and E of the Prices sheet hold the stake's price and its status.
        Assert.Equal(("2.5", "filled"), (stake[3].Text, stake[4].Text));
    }

    [Fact]
    public void Moving_a_zone_corner_recalculates_the_budget_area()
    {
        new Sample();
        Assert.Equal(0.32, BudgetService.Gather(null).AreaHectares, 9);
        // The new block's corner (40, 20) moves to (60, 20): the same four corners, 400 m² more.
        SceneState.Current.Zones.Single(z => z.Id == "new").Boundary[2] = new PointXY(60, 20);
        // 3200 m² plus 400 m² is 3600 m², which is 0.36 ha.
        Assert.Equal(0.36, BudgetService.Gather(null).AreaHectares, 9);
    }

    [Fact]
    public void Price_lists_fall_back_to_an_empty_list_and_match_keys_in_any_case()
    {
        // Price lists are files named currency_region.json under the user's application data, and
        // a random region keeps this test's file apart from any real list.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folder = Path.Combine(appData, "WelroVia", "PriceLists");
        var region = "test-" + Guid.NewGuid().ToString("N");
        try
        {
            BudgetService.SavePrices(new PriceList { Currency = "EUR", Region = region, Prices = { ["Stake"] = 1.2 } });
            // The key is saved as Stake and read back as STAKE, so lookups ignore case.
            Assert.Equal(1.2, BudgetService.LoadPrices("EUR", region).Get("STAKE"));

            // Overwrites the saved list with text that is not JSON.
            File.WriteAllText(Path.Combine(folder, "EUR_" + region + ".json"), "{ not json");
            // An unreadable file yields an empty list that still carries the requested currency
            // and region, instead of an exception.
            var broken = BudgetService.LoadPrices("EUR", region);
            Assert.Empty(broken.Prices);
            Assert.Equal(("EUR", region), (broken.Currency, broken.Region));
        }
        finally { File.Delete(Path.Combine(folder, "EUR_" + region + ".json")); }
    }

    /// <summary>A worksheet read back: row number → the cells of its columns A.. (text and formula).</summary>
    private static Dictionary<int, List<(string Text, string? Formula)>> Sheet(string path, string name)
    {
        using var zip = ZipFile.OpenRead(path);
        XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Sheet order in workbook.xml gives the named sheet's position, and the worksheet parts
        // are opened as sheetN.xml with N one-based in that order.
        var sheets = XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open()).Descendants(m + "sheet").Select(e => (string)e.Attribute("name")!).ToList();
        var xml = XDocument.Load(zip.GetEntry($"xl/worksheets/sheet{sheets.IndexOf(name) + 1}.xml")!.Open());
        // Rows are keyed by their r attribute, the one-based row number that formulas such as C12
        // refer to.
        return xml.Descendants(m + "row").ToDictionary(r => (int)r.Attribute("r")!, r =>
        {
            var cells = new List<(string, string?)>();
            foreach (var c in r.Elements(m + "c"))
            {
                // Column letters convert from base 26 to a zero-based index: A is 0, Z is 25, and
                // AB is 1 × 26 + 2 − 1 = 27.
                var col = ((string)c.Attribute("r")!).TakeWhile(char.IsLetter).Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
                while (cells.Count < col) cells.Add((string.Empty, null));
                // Text comes from the stored value or an inline string, and the formula is null
                // when the cell has none.
                cells.Add((c.Element(m + "v")?.Value ?? c.Element(m + "is")?.Value ?? string.Empty, c.Element(m + "f")?.Value));
            }
            while (cells.Count < 10) cells.Add((string.Empty, null));
            return cells;
        });
    }
}
