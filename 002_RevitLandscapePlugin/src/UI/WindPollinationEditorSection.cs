/*
 * Builds two Species Browser panels, one for a species' wind data and one for its pollination
 * data, and moves values between their controls and a PlantSpeciesData record. BuildWind and
 * BuildPollination create the controls and store them in the fields. They must run before Load or
 * Commit, which use those fields with null-forgiving access. Load fills the controls and the
 * variety checklist from the record and Library. Commit parses the controls back, stores an empty
 * section as null, and for a self-incompatible species with the mutual box ticked it also writes
 * data onto the chosen partner species through ApplyMutual.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Species Browser sections for the wind and pollination scientific fields.
/// The wind section covers tolerance class, rooting, porosity and wood data.
/// The pollination section covers the pollination need, plant sex and the
/// compatible variety list, and the pollen transfer parameters.
/// </summary>
public sealed class WindPollinationEditorSection
{
    /// <summary>
    /// The tolerance class choices are the strings "" to "5"; the empty entry means unset, and
    /// Commit turns it into null because int.TryParse fails on it.
    /// </summary>
    private ComboBox? _windClass;
    private ComboBox? _rooting;
    private TextBox? _porosityOn, _porosityOff, _leafOff, _density, _mor, _drag, _vogel, _creg;
    private TextBox? _windSources;

    private ComboBox? _need, _plantSex, _vector;
    private TextBox? _shedding, _receptive, _rMax, _ratioMin, _ratioMax, _kernelA, _kernelB, _grain, _release, _q;
    private TextBox? _pollenSources;
    private StackPanel? _plantSexRow, _varietiesPanel;
    private ListBox? _varieties;
    private TextBlock? _varietiesLabel;
    private CheckBox? _mutual;
    /// <summary>
    /// Id of the species last passed to Load; Commit reads the ticked varieties only when this
    /// matches the species being committed.
    /// </summary>
    private string? _currentId;

    /// <summary>The variety list's source: the whole library, so the list
    /// can pick varieties that are not in the current Plants table.</summary>
    public Func<IEnumerable<PlantSpeciesData>>? Library { get; set; }

    /// <summary>Set by Commit whenever it writes the pollinizer's side too, so the
    /// caller can report it.</summary>
    public string? LastMutualNote { get; private set; }

    /// <summary>(internal value, message key) — the closed pollination.need set.</summary>
    private static readonly (string Value, string Key)[] NeedOptions =
    {
        ("", "pollination.need.unset"),
        ("self-fertile", "pollination.need.selfFertile"),
        ("parthenocarpic", "pollination.need.parthenocarpic"),
        ("dioecious", "pollination.need.dioecious"),
        ("self-incompatible", "pollination.need.variety"),
    };

    /// <summary>
    /// Every control is created here and kept in a field, so calling this again replaces the
    /// controls that Load and Commit work with.
    /// </summary>
    public FrameworkElement BuildWind()
    {
        var grid = CzFormGrid.Create();

        // Combo selects index 0, so a new box starts on the empty "unset" entry.
        _windClass = Combo("", "1", "2", "3", "4", "5");
        CzFormGrid.AddControlRow(grid, LocalizationService.T("field.windClass"), _windClass);

        _rooting = Combo("", "tap", "heart", "plate");
        CzFormGrid.AddControlRow(grid, LocalizationService.T("field.rootingType"), _rooting);

        _porosityOn = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.porosityOn"), "%");
        _porosityOff = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.porosityOff"), "%");
        _leafOff = CzFormGrid.AddTextRow(grid, LocalizationService.T("field.leafOffMonths"), string.Empty, LocalizationService.T("field.months.hint"));
        _density = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.greenDensity"), "kg/m³");
        _mor = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.mor"), "MPa");
        _drag = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.dragCoefficient"));
        _vogel = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.vogel"));
        _creg = CzFormGrid.AddNumericRow(grid, LocalizationService.T("field.creg"), "N·m/kg");

        _windSources = SourcesBox();
        CzFormGrid.AddControlRow(grid, LocalizationService.T("field.sources"), _windSources);

        var panel = new StackPanel();
        panel.Children.Add(CzText.Hint(LocalizationService.T("wind.hint"), wrap: false));
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Each need item shows localized text as Content and carries the stored value in Tag;
    /// NeedValue reads the Tag, so the localized text never reaches the record.
    /// </summary>
    public FrameworkElement BuildPollination()
    {
        var grid = CzFormGrid.Create();

        _need = new ComboBox();
        foreach (var (value, key) in NeedOptions)
        {
            _need.Items.Add(new ComboBoxItem { Content = LocalizationService.T(key), Tag = value });
        }
        _need.SelectedIndex = 0;
        // The handler is attached after SelectedIndex is set to 0, so building the combo does not
        // run UpdateNeedRows before the rows exist.
        _need.SelectionChanged += (_, _) => UpdateNeedRows();
        CzFormGrid.AddControlRow(grid, LocalizationService.T("field.needsPollinizer"), _need);

        // Plant sex and the variety list belong together; they are shown only when
        // the situation needs them (see UpdateNeedRows).
        var plantSexGrid = CzFormGrid.Create();
        _plantSex = Combo("", "female", "male");
        // Switching between female and male shows or hides the variety list for dioecious species.
        _plantSex.SelectionChanged += (_, _) => UpdateNeedRows();
        CzFormGrid.AddControlRow(plantSexGrid, LocalizationService.T("field.plantSex"), _plantSex);
        // The grid is wrapped in a panel so UpdateNeedRows can show or hide the whole plant sex
        // row with one Visibility setting.
        _plantSexRow = new StackPanel { Children = { plantSexGrid } };

        _varietiesLabel = CzText.Body(string.Empty, bold: true);
        _varieties = new ListBox
        {
            MaxHeight = 150,
            MinHeight = 60,
            Margin = new Thickness(0, 4, 0, 4)
        };
        // The list keeps a height between 60 and 150 and scrolls vertically once its entries go
        // beyond that.
        ScrollViewer.SetVerticalScrollBarVisibility(_varieties, ScrollBarVisibility.Auto);
        // Ticked by default, so a self-incompatible species updates its partners on Commit unless
        // the user unticks this.
        _mutual = new CheckBox
        {
            Content = LocalizationService.T("pollination.mutual"),
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 6)
        };
        _varietiesPanel = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 8),
            Children = { _varietiesLabel, _varieties, _mutual }
        };

        var transferGrid = CzFormGrid.Create();
        _vector = Combo("", "wind", "insect", "both", "hand");
        CzFormGrid.AddControlRow(transferGrid, LocalizationService.T("field.vector"), _vector);
        _shedding = CzFormGrid.AddTextRow(transferGrid, LocalizationService.T("field.sheddingMonths"), string.Empty, LocalizationService.T("field.months.hint"));
        _receptive = CzFormGrid.AddTextRow(transferGrid, LocalizationService.T("field.receptiveMonths"), string.Empty, LocalizationService.T("field.months.hint"));
        _rMax = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.rMax"), "m");
        _ratioMin = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.ratioMin"));
        _ratioMax = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.ratioMax"));
        _kernelA = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.kernelA"));
        _kernelB = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.kernelB"));
        _grain = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.pollenDiameter"), "µm");
        _release = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.releaseHeight"), "0-1");
        _q = CzFormGrid.AddNumericRow(transferGrid, LocalizationService.T("field.pollenOutput"));

        _pollenSources = SourcesBox();
        CzFormGrid.AddControlRow(transferGrid, LocalizationService.T("field.sources"), _pollenSources);

        var panel = new StackPanel();
        panel.Children.Add(CzText.Hint(LocalizationService.T("pollination.hint"), wrap: false));
        panel.Children.Add(grid);
        panel.Children.Add(_plantSexRow);
        panel.Children.Add(_varietiesPanel);
        panel.Children.Add(transferGrid);
        // The need combo starts on the unset entry, so the plant sex row and the variety panel
        // start collapsed.
        UpdateNeedRows();
        return panel;
    }

    /// <summary>
    /// Empty when nothing is selected, when _need is not built yet, or when the unset entry is
    /// chosen.
    /// </summary>
    private string NeedValue => (_need?.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

    /// <summary>Show only the rows the selected situation needs, and label the
    /// variety list for it.</summary>
    private void UpdateNeedRows()
    {
        // Returns until BuildPollination has created the pollination controls.
        if (_need is null || _plantSexRow is null)
        {
            return;
        }
        var need = NeedValue;
        // True for a dioecious species unless its plant sex is male; an unset sex counts as
        // needing a partner, so female gives true, "" gives true and male gives false.
        var dioecious = need == "dioecious" && _plantSex?.SelectedItem as string != "male";

        _plantSexRow.Visibility = need == "dioecious" ? Visibility.Visible : Visibility.Collapsed;
        // The variety list shows for "self-incompatible", or for "dioecious" with a sex that is
        // not male; it is hidden for any other need.
        _varietiesPanel!.Visibility = need == "self-incompatible" || dioecious ? Visibility.Visible : Visibility.Collapsed;

        // Any need other than dioecious gets the variety label; this only matters while the panel
        // is shown.
        _varietiesLabel!.Text = LocalizationService.T(need == "dioecious"
            ? "pollination.varieties.dioecious"
            : "pollination.varieties.variety");
        // A dioecious species never shows the mutual box. Its checked state has no effect there
        // because ApplyMutual also checks that the need is self-incompatible.
        _mutual!.Visibility = need == "self-incompatible" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Fill the variety list with every other library species, ticking
    /// the ones already listed. Entries already in CompatiblePollinizers but not
    /// in the library still show — ticked and kept when the section is committed.</summary>
    private void FillVarieties(PlantSpeciesData s, IEnumerable<string>? listed)
    {
        // The list is rebuilt on every Load, so entries ticked for the previous species never
        // carry over.
        _varieties!.Items.Clear();
        // A set that ignores case. Each id is removed once it matches a library species, so
        // whatever remains afterwards is an id the library lacks.
        var ticked = new HashSet<string>(listed ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        // Leaves out null entries and the species itself, compared by id ignoring case, so a
        // species can never list itself.
        var others = (Library?.Invoke() ?? Enumerable.Empty<PlantSpeciesData>())
            .Where(x => x is not null && !string.Equals(x.Id, s.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var binomial = PollinationAnalyzer.Binomial(s);

        // Species with the same binomial as this one come first, then the rest, sorted by common
        // name, or by id when the name is missing.
        foreach (var o in others.OrderBy(x => PollinationAnalyzer.Binomial(x) == binomial ? 0 : 1)
                                .ThenBy(x => x.CommonName ?? x.Id))
        {
            _varieties!.Items.Add(new CheckBox
            {
                Content = (o.CommonName ?? o.Id) + "  (" + (o.ScientificName ?? o.Id) + ")",
                Tag = o.Id,
                IsChecked = ticked.Remove(o.Id)
            });
        }

        // Whatever is left was not in the library: still listed, still kept.
        foreach (var id in ticked)
        {
            // Ids the library lacks are inserted at the top, already ticked, so Commit's
            // TickedVarieties keeps them unless the user unticks them.
            _varieties!.Items.Insert(0, new CheckBox
            {
                Content = id + "  " + LocalizationService.T("pollination.notInLibrary"),
                Tag = id,
                IsChecked = true
            });
        }
    }

    /// <summary>
    /// Gathers the ids stored in Tag of every checked box, in list order, and skips boxes without
    /// an id.
    /// </summary>
    private List<string> TickedVarieties() => _varieties!.Items.OfType<CheckBox>()
        .Where(c => c.IsChecked == true)
        .Select(c => c.Tag as string)
        .Where(id => !string.IsNullOrEmpty(id))
        .ToList()!;

    /// <summary>Mutual self-incompatibility: if the pollinizer species does not
    /// itself state a system, record that it is self-incompatible as well and
    /// list this species as one it is interchangeable with. Written only where the
    /// partner does not state a diverging fact; recorded in LastMutualNote.</summary>
    private void ApplyMutual(PlantSpeciesData s, List<string> ids)
    {
        // Cleared on every call, so a note from an earlier commit is never reported again.
        LastMutualNote = null;
        if (NeedValue != "self-incompatible"
            || _mutual!.IsChecked != true
            || ids.Count == 0)
        {
            return;
        }
        // The lookup ignores case, so every library id must be unique under that rule; otherwise
        // ToDictionary throws.
        var byId = (Library?.Invoke() ?? Enumerable.Empty<PlantSpeciesData>())
            .ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var updated = new List<string>();

        foreach (var id in ids)
        {
            // An id with no library species cannot be updated, so it stays only in this species'
            // own list.
            if (!byId.TryGetValue(id, out var other))
            {
                continue;
            }
            // A partner without pollination data gets a new object, which is attached to it
            // further down.
            var op = other.Pollination ?? new PollinationData();
            var theirSex = (op.SexSystem ?? string.Empty).Trim().ToLowerInvariant();

            // A pollinizer that states a different fact is left alone: "mutual"
            // must not overwrite what the sources say.
            if (theirSex == "dioecious")
            {
                continue;
            }
            var adds = false;

            // Only an unset system is filled in; a stated one is never overwritten.
            if (theirSex.Length == 0)
            {
                op.SexSystem = "self-incompatible";
                adds = true;
            }
            // The vector is copied only when the partner has none and this species has one. At
            // this point s.Pollination already holds the values Commit just wrote.
            if (string.IsNullOrWhiteSpace(op.Vector) && s.Pollination?.Vector is not null)
            {
                op.Vector = s.Pollination.Vector;
                adds = true;
            }
            // Months are copied only when the partner has none and gives no FloweringPeriod text;
            // ToList gives the partner its own list rather than this species' list.
            if ((op.SheddingMonths is null || op.SheddingMonths.Count == 0)
                && s.Pollination?.SheddingMonths is not null
                && string.IsNullOrWhiteSpace(other.FloweringPeriod))
            {
                op.SheddingMonths = s.Pollination.SheddingMonths.ToList();
                adds = true;
            }
            if ((op.ReceptiveMonths is null || op.ReceptiveMonths.Count == 0)
                && s.Pollination?.ReceptiveMonths is not null
                && string.IsNullOrWhiteSpace(other.FloweringPeriod))
            {
                op.ReceptiveMonths = s.Pollination.ReceptiveMonths.ToList();
                adds = true;
            }
            // Uses theirSex as read before the system was filled in, so a partner that was unset
            // also gets the back-reference.
            if (theirSex == "self-incompatible" || theirSex.Length == 0)
            {
                var list = op.CompatiblePollinizers ?? new List<string>();
                // Adds this species only if the id is not already there, ignoring case, so running
                // Commit twice still leaves a single entry.
                if (!list.Any(x => string.Equals(x, s.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    list.Add(s.Id);
                    adds = true;
                }
                op.CompatiblePollinizers = list;
            }

            // Assigning back attaches a newly created PollinationData; for a partner that already
            // had one, this is the same object.
            other.Pollination = op;
            if (adds)
            {
                // Only partners that actually gained a value are named in the note, by common name
                // or else by id.
                updated.Add(other.CommonName ?? other.Id);
            }
        }

        if (updated.Count > 0)
        {
            LastMutualNote = LocalizationService.T("pollination.mutualDone", string.Join(", ", updated));
        }
    }

    /// <summary>
    /// A species with no wind or pollination data is read through new empty objects, so every
    /// control shows blank or unset.
    /// </summary>
    public void Load(PlantSpeciesData s)
    {
        var w = s.Wind ?? new WindData();
        _windClass!.SelectedItem = w.ToleranceClass?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _rooting!.SelectedItem = w.RootingType ?? string.Empty;
        _porosityOn!.Text = Num(w.PorosityLeafOnPercent);
        _porosityOff!.Text = Num(w.PorosityLeafOffPercent);
        _leafOff!.Text = w.LeafOffMonths is null ? string.Empty : string.Join(",", w.LeafOffMonths);
        _density!.Text = Num(w.GreenWoodDensity);
        _mor!.Text = Num(w.GreenWoodMorMpa);
        _drag!.Text = Num(w.DragCoefficient);
        _vogel!.Text = Num(w.VogelExponent);
        _creg!.Text = Num(w.OverturningCoefficient);
        _windSources!.Text = SourcesText(w.Sources);

        var p = s.Pollination ?? new PollinationData();
        _currentId = s.Id;
        // Trimmed and lowercased so it can match the item Tags. An unrecognised value falls back
        // to the unset item, so the next Commit stores null for it.
        var sexSystem = (p.SexSystem ?? string.Empty).Trim().ToLowerInvariant();
        _need!.SelectedItem = _need.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == sexSystem) ?? _need.Items[0];
        _plantSex!.SelectedItem = p.PlantSex ?? string.Empty;
        // The list is filled before visibility is updated, so it is complete whenever
        // UpdateNeedRows shows it.
        FillVarieties(s, p.CompatiblePollinizers);
        // Runs once both combos hold their loaded values; their own SelectionChanged calls may
        // have run while only one of them was set.
        UpdateNeedRows();
        _vector!.SelectedItem = p.Vector ?? string.Empty;
        _shedding!.Text = p.SheddingMonths is null ? string.Empty : string.Join(",", p.SheddingMonths);
        _receptive!.Text = p.ReceptiveMonths is null ? string.Empty : string.Join(",", p.ReceptiveMonths);
        _rMax!.Text = Num(p.MaxEffectiveDistanceM);
        _ratioMin!.Text = Num(p.RatioMin);
        _ratioMax!.Text = Num(p.RatioMax);
        _kernelA!.Text = Num(p.KernelA);
        _kernelB!.Text = Num(p.KernelB);
        _grain!.Text = Num(p.PollenDiameterUm);
        _release!.Text = Num(p.ReleaseHeightFraction);
        _q!.Text = Num(p.RelativePollenOutput);
        _pollenSources!.Text = SourcesText(p.Sources);
    }

    public void Commit(PlantSpeciesData s)
    {
        var w = s.Wind ?? new WindData();
        // An empty selection or a non-number fails TryParse and is stored as null.
        w.ToleranceClass = int.TryParse(_windClass!.SelectedItem as string, out var tc) ? tc : null;
        w.RootingType = NullIfEmpty(_rooting!.SelectedItem as string);
        w.PorosityLeafOnPercent = Parse(_porosityOn!.Text);
        w.PorosityLeafOffPercent = Parse(_porosityOff!.Text);
        w.LeafOffMonths = Months(_leafOff!.Text);
        w.GreenWoodDensity = Parse(_density!.Text);
        w.GreenWoodMorMpa = Parse(_mor!.Text);
        w.DragCoefficient = Parse(_drag!.Text);
        w.VogelExponent = Parse(_vogel!.Text);
        w.OverturningCoefficient = Parse(_creg!.Text);
        w.Sources = ParseSources(_windSources!.Text, w.Sources);
        // An empty wind section is stored as null rather than as an empty object.
        s.Wind = w.IsEmpty ? null : w;

        var p = s.Pollination ?? new PollinationData();
        p.SexSystem = NullIfEmpty(NeedValue);
        // Plant sex is stored only for dioecious species; any other need clears it.
        p.PlantSex = p.SexSystem == "dioecious" ? NullIfEmpty(_plantSex!.SelectedItem as string) : null;
        p.Vector = NullIfEmpty(_vector!.SelectedItem as string);
        p.SheddingMonths = Months(_shedding!.Text);
        p.ReceptiveMonths = Months(_receptive!.Text);
        // Uses the same rule as UpdateNeedRows. Example: dioecious with sex "" gives true, so the
        // ticked list is used; dioecious male gives false, so the list is cleared.
        var needsVariety = p.SexSystem == "self-incompatible"
                           || (p.SexSystem == "dioecious" && p.PlantSex != "male");

        // The list only covers the need it was built for; otherwise leave the
        // stored list alone.
        var ids = !needsVariety || !string.Equals(_currentId, s.Id, StringComparison.OrdinalIgnoreCase)
            ? (needsVariety ? p.CompatiblePollinizers ?? new List<string>() : new List<string>())
            : TickedVarieties();
        // An empty list is stored as null.
        p.CompatiblePollinizers = ids.Count > 0 ? ids : null;

        p.MaxEffectiveDistanceM = Parse(_rMax!.Text);
        p.RatioMin = Parse(_ratioMin!.Text);
        p.RatioMax = Parse(_ratioMax!.Text);
        p.KernelA = Parse(_kernelA!.Text);
        p.KernelB = Parse(_kernelB!.Text);
        p.PollenDiameterUm = Parse(_grain!.Text);
        p.ReleaseHeightFraction = Parse(_release!.Text);
        p.RelativePollenOutput = Parse(_q!.Text);
        p.Sources = ParseSources(_pollenSources!.Text, p.Sources);
        // Pollination is set before ApplyMutual runs, so partners receive the vector and months
        // just committed.
        s.Pollination = p.IsEmpty ? null : p;

        // Gets the same ids as the committed list. For a dioecious species ApplyMutual returns at
        // once because the need is not self-incompatible.
        ApplyMutual(s, ids);
    }

    /// <summary>
    /// Items are plain strings, so SelectedItem can be cast with "as string" and compared with
    /// stored values.
    /// </summary>
    private static ComboBox Combo(params string[] items)
    {
        var box = new ComboBox();
        foreach (var item in items)
        {
            box.Items.Add(item);
        }
        box.SelectedIndex = 0;
        return box;
    }

    private static TextBox SourcesBox()
    {
        return new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 48,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ToolTip = LocalizationService.T("field.sources.hint")
        };
    }

    /// <summary>
    /// Keeps up to four decimals with invariant formatting: 0.123456 gives "0.1235" and 12.0 gives
    /// "12". Null gives an empty string.
    /// </summary>
    private static string Num(double? v) => v?.ToString("0.####", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Invariant culture without thousands separators, so "1.5" parses to 1.5, "1,5" fails and
    /// gives null, and blank text also gives null.
    /// </summary>
    private static double? Parse(string? text)
    {
        return double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v
            : null;
    }

    /// <summary>
    /// Also trims, so a value padded with spaces is stored trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// An empty parse result is stored as null, not as an empty list.
    /// </summary>
    private static List<int>? Months(string? text)
    {
        var list = MonthText.Parse(text);
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Writes one "key: url" line per entry and appends " | reviewer" only when a reviewer is set.
    /// ParseSources reads this format back.
    /// </summary>
    private static string SourcesText(Dictionary<string, FieldSource>? sources)
    {
        return sources is null
            ? string.Empty
            : string.Join("\n", sources.Select(kv => kv.Key + ": " + kv.Value.Url + (string.IsNullOrEmpty(kv.Value.Reviewer) ? string.Empty : " | " + kv.Value.Reviewer)));
    }

    /// <summary>Rebuilds the evidence map from the two-column text a field lists
    /// (one "field: URL" line each, " | reviewer" optional), keeping what was
    /// already known of a line's source so rewriting the URL does not discard it.</summary>
    private static Dictionary<string, FieldSource>? ParseSources(string? text, Dictionary<string, FieldSource>? previous)
    {
        // Carriage returns are removed before splitting, so both Windows and Unix line endings
        // give the same lines.
        var list = new Dictionary<string, FieldSource>();
        foreach (var raw in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            var colon = raw.IndexOf(':');
            // A line without a colon, or one that starts with a colon, has no key and is skipped.
            if (colon <= 0)
            {
                continue;
            }
            // The key ends at the first colon, so later colons, such as a URL scheme's, stay in
            // the rest.
            var key = raw[..colon].Trim();
            var rest = raw[(colon + 1)..].Trim();
            // The last pipe splits off the reviewer: "height: u | A" gives key "height", URL "u"
            // and reviewer "A".
            var pipe = rest.LastIndexOf('|');
            var url = (pipe >= 0 ? rest[..pipe] : rest).Trim();
            var reviewer = pipe >= 0 ? rest[(pipe + 1)..].Trim() : null;
            // An existing entry for the same key is reused, so its other properties survive when
            // only the URL or reviewer changes.
            var src = previous is not null && previous.TryGetValue(key, out var old) ? old : new FieldSource();
            src.Url = url.Length > 0 ? url : null;
            src.Reviewer = string.IsNullOrEmpty(reviewer) ? null : reviewer;
            // When two lines share a key, the later line wins.
            list[key] = src;
        }
        // Text with no valid lines gives null instead of an empty map.
        return list.Count > 0 ? list : null;
    }
}
