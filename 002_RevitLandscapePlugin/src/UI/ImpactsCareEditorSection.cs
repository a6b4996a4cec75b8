/*
 * Builds two WPF form panels for the optional care and impact data of a PlantSpeciesData record,
 * copies the record's values into them and parses the edited text back. BuildCare and BuildImpacts
 * create the controls held in the fields, so both must run before Load or Commit, which would
 * otherwise hit null controls. Lists are edited as text: "key:value" pairs separated by
 * semicolons, and months as comma-separated numbers. Load formats each value into that text, and
 * Commit parses it back, dropping entries it cannot read. A group whose parsed result reports
 * IsEmpty is stored as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// The form for two optional groups per record. CARE holds the age-stepped ledger inputs:
/// pruning and planting hours by size, drip emitters by age, mortality and machine hours.
/// IMPACTS holds the allergy rating, the biomass equation and the deposition and yield data.
/// A group that is left empty is stored as null.
/// </summary>
public sealed class ImpactsCareEditorSection
{
    // Care (age-stepped ledger inputs)
    private TextBox _pruning = null!, _passes = null!, _planting = null!, _emitters = null!;
    private TextBox _mort1 = null!, _mortLater = null!, _machine = null!;
    // Impacts
    private TextBox _allergy = null!, _allergySource = null!;
    private ComboBox _allomType = null!;
    private TextBox _allomA = null!, _allomB = null!;
    // Effects in living systems
    private TextBox _storage = null!, _leafDrop = null!, _litter = null!, _fruitDrop = null!, _fruitKg = null!;
    private ComboBox _messy = null!;
    private ComboBox _flammability = null!;
    private TextBox _yield = null!;

    /// <summary>
    /// Each call creates new controls and overwrites the fields, so only the grid from the latest
    /// call is read by Load and Commit.
    /// </summary>
    public FrameworkElement BuildCare()
    {
        var grid = CzFormGrid.Create();
        _pruning = CzFormGrid.AddTextRow(grid, "Pruning crew-hours by size", "", "max height m : hours; e.g. 3:0.3; 6:0.8; 99:2");
        _passes = CzFormGrid.AddNumericRow(grid, "Hand-pollination passes per tree");
        _planting = CzFormGrid.AddTextRow(grid, "Planting hours by size", "", "max height m : hours; e.g. 1:0.2; 3:0.6");
        _emitters = CzFormGrid.AddTextRow(grid, "Drip emitters by age", "", "age : count; e.g. 0:2; 5:4");
        _mort1 = CzFormGrid.AddNumericRow(grid, "Deaths in year 1", "%");
        _mortLater = CzFormGrid.AddNumericRow(grid, "Deaths per later year", "%");
        // Machine hours are entered here, per operation, as hours per tree per year.
        _machine = CzFormGrid.AddTextRow(grid, "Machine hours per tree per year", "", "operation : hours; e.g. spraying:0.05; mowing:0.02");
        return grid;
    }

    /// <summary>
    /// Returns a StackPanel with the equation hint above the grid, not the grid alone.
    /// </summary>
    public FrameworkElement BuildImpacts()
    {
        var grid = CzFormGrid.Create();
        _allergy = CzFormGrid.AddNumericRow(grid, "Allergy rating (own 1-10 scale)");
        _allergySource = CzFormGrid.AddTextRow(grid, "Allergy rating source", "", "required with a rating; OPALS values only if licensed");
        // The leading empty item stands for "not set"; Commit turns it into null.
        _allomType = Combo("", "power", "log", "palm_height");
        CzFormGrid.AddControlRow(grid, "Biomass equation", _allomType);
        _allomA = CzFormGrid.AddNumericRow(grid, "a");
        _allomB = CzFormGrid.AddNumericRow(grid, "b");
        _storage = CzFormGrid.AddNumericRow(grid, "Rain held per leaf area", "mm");
        _leafDrop = CzFormGrid.AddTextRow(grid, "Leaf drop months", "", "e.g. 10,11");
        _litter = CzFormGrid.AddNumericRow(grid, "Leaf litter per crown area", "kg/m²/yr");
        _fruitDrop = CzFormGrid.AddTextRow(grid, "Fruit / flower drop months", "", "e.g. 8,9");
        _fruitKg = CzFormGrid.AddNumericRow(grid, "Fruit drop per crown area", "kg/m²/yr");
        _messy = Combo("", "yes", "no");
        CzFormGrid.AddControlRow(grid, "Messy fruit", _messy);
        _flammability = Combo("", "low", "medium", "high");
        CzFormGrid.AddControlRow(grid, "Flammability class", _flammability);
        _yield = CzFormGrid.AddTextRow(grid, "Potential yield by age", "", "age : kg per tree; e.g. 5:0; 10:8; 20:25");
        var panel = new StackPanel();
        panel.Children.Add(CzText.Hint(
            "Biomass: power = a·DBH^b, log = exp(a + b·ln DBH) (DBH in cm, kg dry), palm_height = a + b·height. Empty = generic equation (Jenkins et al. 2003) and the result says so."));
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Selecting index 0 starts each combo on its first item, which every caller here passes as the
    /// empty "not set" entry.
    /// </summary>
    private static ComboBox Combo(params string[] items)
    {
        var c = new ComboBox();
        foreach (var i in items) c.Items.Add(i);
        c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// Formats with at most three decimals, so 1.23456 shows as "1.235" and a Load then Commit
    /// stores the rounded value.
    /// </summary>
    private static string Num(double? v) => v is null ? string.Empty : v.Value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Empty or unreadable text gives null. NumberStyles.Float allows no group separators, so "0,5"
    /// is rejected rather than read as 0.5.
    /// </summary>
    private static double? Num(TextBox b) =>
        double.TryParse(b.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static string Months(List<int>? m) => m is null ? string.Empty : string.Join(",", m);

    /// <summary>
    /// Tokens split on commas, spaces or semicolons; unreadable tokens become 0 and are dropped
    /// with anything outside 1–12. For example, "11, 10;10 13" gives [10, 11]. An empty result is
    /// stored as null.
    /// </summary>
    private static List<int>? Months(TextBox b)
    {
        var m = (b.Text ?? string.Empty).Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t, out var v) ? v : 0).Where(m => m >= 1 && m <= 12).Distinct().OrderBy(m => m).ToList();
        return m.Count == 0 ? null : m;
    }

    /// <summary>
    /// Splits on ';' and then ':', keeping only entries with exactly one colon, a number after it
    /// and a non-blank key. For example, "3:0.3; 6:x; :2; 99:2" yields ("3", 0.3) and ("99", 2).
    /// Keys stay strings because machine operations use names.
    /// </summary>
    private static List<(string K, double V)> Pairs(TextBox b) =>
        (b.Text ?? string.Empty).Split(';')
        .Select(p => p.Split(':')).Where(p => p.Length == 2 && double.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        .Select(p => (p[0].Trim(), double.Parse(p[1].Trim(), CultureInfo.InvariantCulture))).Where(p => p.Item1.Length > 0).ToList();

    /// <summary>
    /// NaN marks a non-numeric key so the size and age lists can filter it out.
    /// </summary>
    private static double Key(string k) => double.TryParse(k, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing group is replaced by an empty default object, so every control is cleared rather
    /// than left showing the previous record. Pairs are joined with "; " in the same shape that
    /// Pairs parses.
    /// </summary>
    public void Load(PlantSpeciesData s)
    {
        var c = s.Care ?? new CareData();
        _pruning.Text = string.Join("; ", (c.PruningHoursBySize ?? new()).Select(x => F(x.MaxHeightM) + ":" + F(x.Hours)));
        _passes.Text = c.HandPollinationPasses?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _planting.Text = string.Join("; ", (c.PlantingHoursBySize ?? new()).Select(x => F(x.MaxHeightM) + ":" + F(x.Hours)));
        _emitters.Text = string.Join("; ", (c.EmittersByAge ?? new()).Select(x => F(x.AgeYears) + ":" + F(x.Count)));
        _mort1.Text = Num(c.MortalityYear1Percent);
        _mortLater.Text = Num(c.MortalityLaterPercent);
        _machine.Text = string.Join("; ", (c.MachineHoursPerTree ?? new()).Select(kv => kv.Key + ":" + F(kv.Value)));
        var i = s.Impacts ?? new ImpactData();
        _allergy.Text = Num(i.AllergyRating);
        _allergySource.Text = i.AllergyRatingSource ?? string.Empty;
        _allomType.SelectedItem = i.AllometryType ?? string.Empty;
        _allomA.Text = Num(i.AllometryA);
        _allomB.Text = Num(i.AllometryB);
        _storage.Text = Num(i.InterceptionStorageMm);
        _leafDrop.Text = Months(i.LeafDropMonths);
        _litter.Text = Num(i.LitterKgPerM2Year);
        _fruitDrop.Text = Months(i.FruitDropMonths);
        _fruitKg.Text = Num(i.FruitDropKgPerM2Year);
        // Maps the nullable flag onto the three combo items: true to "yes", false to "no", null to
        // the empty item.
        _messy.SelectedItem = i.MessyFruit is true ? "yes" : (i.MessyFruit is false ? "no" : string.Empty);
        _flammability.SelectedItem = i.FlammabilityClass ?? string.Empty;
        _yield.Text = string.Join("; ", (i.YieldCurve ?? new()).Select(x => F(x.AgeYears) + ":" + F(x.Value)));
    }

    /// <summary>
    /// Existing Care and Impacts objects are updated in place, so any of their properties that this
    /// form does not set keep their values.
    /// </summary>
    public void Commit(PlantSpeciesData s)
    {
        // Keeps numeric keys only and sorts them ascending by height; "6:0.8; 3:0.3; big:1"
        // becomes 3→0.3, 6→0.8. Repeated heights are both kept. An empty list becomes null.
        static List<SizeClassHours>? Classes(TextBox b) =>
            Pairs(b).Where(p => !double.IsNaN(Key(p.K))).Select(p => new SizeClassHours { MaxHeightM = Key(p.K), Hours = p.V })
            .OrderBy(x => x.MaxHeightM).ToList() is { Count: > 0 } l ? l : null;

        // Operation names must be unique. ToDictionary throws on a repeated name, so "mowing:0.02;
        // mowing:0.03" fails the whole commit before anything is written.
        var mach = Pairs(_machine).ToDictionary(p => p.K, p => p.V);
        var c = s.Care ?? new CareData();
        c.PruningHoursBySize = Classes(_pruning);
        // Only whole numbers are accepted; "2.5" or blank stores null.
        c.HandPollinationPasses = int.TryParse(_passes.Text, out var passes) ? passes : (int?)null;
        c.PlantingHoursBySize = Classes(_planting);
        // Emitter entries get the same filtering, sorting and empty-to-null handling as the size
        // classes, keyed by age.
        c.EmittersByAge = Pairs(_emitters).Where(p => !double.IsNaN(Key(p.K))).Select(p => new AgeCount { AgeYears = Key(p.K), Count = p.V })
            .OrderBy(x => x.AgeYears).ToList() is { Count: > 0 } em ? em : null;
        c.MortalityYear1Percent = Num(_mort1);
        c.MortalityLaterPercent = Num(_mortLater);
        c.MachineHoursPerTree = mach.Count == 0 ? null : mach;
        // Unlike the other values, the mortality percentages are not range-checked here.
        s.Care = c.IsEmpty ? null : c;

        var i = s.Impacts ?? new ImpactData();
        // A parsed rating is clamped into 1–10, so 0 becomes 1 and 12 becomes 10. Unreadable text
        // stores null.
        i.AllergyRating = Num(_allergy) is double r ? Math.Max(1, Math.Min(10, r)) : null;
        i.AllergyRatingSource = string.IsNullOrWhiteSpace(_allergySource.Text) ? null : _allergySource.Text.Trim();
        // The empty combo item maps to null; any other choice is stored as its text.
        i.AllometryType = string.IsNullOrEmpty(_allomType.SelectedItem as string) ? null : (string)_allomType.SelectedItem;
        i.AllometryA = Num(_allomA);
        i.AllometryB = Num(_allomB);
        i.InterceptionStorageMm = Num(_storage);
        i.LeafDropMonths = Months(_leafDrop);
        i.LitterKgPerM2Year = Num(_litter);
        i.FruitDropMonths = Months(_fruitDrop);
        i.FruitDropKgPerM2Year = Num(_fruitKg);
        i.MessyFruit = _messy.SelectedItem as string == "yes" ? true : (_messy.SelectedItem as string == "no" ? false : (bool?)null);
        i.FlammabilityClass = string.IsNullOrEmpty(_flammability.SelectedItem as string) ? null : (string)_flammability.SelectedItem;
        // Yield points are sorted by age, so "20:25; 5:0" is stored as age 5 then age 20.
        i.YieldCurve = Pairs(_yield).Where(p => !double.IsNaN(Key(p.K))).Select(p => new AgeValue { AgeYears = Key(p.K), Value = p.V })
            .OrderBy(x => x.AgeYears).ToList() is { Count: > 0 } y ? y : null;
        // Whether the group is dropped depends only on ImpactData.IsEmpty, after every field above
        // has been assigned.
        s.Impacts = i.IsEmpty ? null : i;
    }
}
