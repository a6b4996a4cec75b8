/*
 * Lists every species in the default animal library, with one row for the species' figures and one
 * row per breed. Chips on each row mark entries the user changed or added, breeds used by the
 * current project, and how sure each figure is. Clicking a row opens a ManageForm built by
 * EditSpecies or EditBreed, which edits a copy and, on OK, writes it into a freshly loaded
 * AnimalUserLibrary. Save then stores that library, calls the changed callback and rebuilds the
 * list with Render. Import merges a JSON file through the same Save path, and Export writes the
 * saved user library to a file.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

/// <summary>The animal library: species and breeds with their figures and where they come from, with your own entries kept on this computer and always used.</summary>
public sealed class AnimalLibraryWindow : CzDialogWindow
{
    /// <summary>
    /// Container that Render empties and refills; the constructor puts it in a ScrollViewer capped
    /// at 600 px high.
    /// </summary>
    private readonly StackPanel _body = new() { Margin = new Thickness(4, 8, 4, 4) };
    /// <summary>
    /// Breed ids used by the project's groups. They drive the "in this project" chip, the warning
    /// on the delete box, and the refusal to delete.
    /// </summary>
    private readonly HashSet<string> _usedBreeds;
    private readonly System.Action? _changed;

    /// <param name="usedBreeds">Breeds used by the current project's groups: they cannot be deleted before the group is changed, and the windows say so.</param>
    /// <param name="changed">Called after anything is saved, so the windows behind can recalculate.</param>
    public AnimalLibraryWindow(Window owner, IEnumerable<string>? usedBreeds = null, System.Action? changed = null)
        : base("Animal library",
            "Species and breeds with their figures and sources. Your changes and your own breeds are kept on this computer and used in every project.",
            CzDialogSize.Large)
    {
        Owner = owner;
        // A null sequence becomes an empty set, so every Contains check is simply false.
        _usedBreeds = new HashSet<string>(usedBreeds ?? System.Linq.Enumerable.Empty<string>());
        _changed = changed;
        AnimalsWindow.UseLanguage();

        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 600 };
        AddBodySection(scroll);

        var import = CzButtons.Secondary("Import");
        import.ToolTip = "Adds the breeds and figures of an animal library file (from a colleague or another computer)";
        import.Click += (_, _) => Import();
        var export = CzButtons.Secondary("Export");
        export.ToolTip = "Saves your breeds and changed figures to a file, to share them or keep a copy";
        export.Click += (_, _) => Export();
        var close = CzButtons.Primary("Close");
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        SetFooterButtons(import, export, close);
        // The list is first built when the window loads. After that it is rebuilt only by a
        // successful Save.
        Loaded += (_, _) => Render();
    }

    /// <summary>
    /// Default also lists the user's own breeds, which is why Render and EditBreed check Bundled
    /// separately to tell library breeds from the user's.
    /// </summary>
    private static AnimalLibrary Lib => AnimalLibrary.Default;

    private void Render()
    {
        // Clearing first keeps repeated renders from stacking duplicate rows.
        _body.Children.Clear();
        // The user library is loaded fresh each time, so the "changed" chips match what is on
        // disk.
        AnimalUserLibrary mine = AnimalUserLibrary.Load();
        foreach (AnimalSpecies sp in Lib.Species)
        {
            AnimalSpecies species = sp;
            var head = new DockPanel { Margin = new Thickness(0, 16, 0, 6) };
            // The lambdas capture the local species, so each button and row edits its own species.
            var add = ManagementWindow.Small("Add a breed", () => EditBreed(species, null, true));
            DockPanel.SetDock(add, Dock.Right);
            head.Children.Add(add);
            head.Children.Add(ShellUi.Text(sp.Name, 16, System.Windows.FontWeights.SemiBold, "CZ.Brush.Ink"));
            _body.Children.Add(head);
            var schip = new List<UIElement>();
            // A species counts as changed when the user library holds an entry with the same id.
            if (mine.Species.Any(s => s.Id == sp.Id)) schip.Add(ShellUi.Chip("changed", "water"));
            // Uses the reproduction figures' confidence, or the space figures' confidence when
            // that is null. If both are null, the chip reads "Your figure".
            schip.Add(ShellUi.Chip(Confidence(sp.Reproduction.Confidence ?? sp.Space.Confidence), "neutral"));
            _body.Children.Add(ManagementWindow.Row("Figures of the species", SpeciesSummary(sp), schip, () => EditSpecies(species)));
            foreach (AnimalBreed breed in sp.Breeds)
            {
                // A breed the bundled library does not know is the user's own. It gets "yours" and
                // never "changed".
                bool fromLibrary = AnimalLibrary.Bundled.Breed(breed.Id).Breed != null;
                var chips = new List<UIElement>();
                if (!fromLibrary) chips.Add(ShellUi.Chip("yours", "ok"));
                else if (mine.Breeds.Any(x => x.Breed?.Id == breed.Id)) chips.Add(ShellUi.Chip("changed", "water"));
                if (_usedBreeds.Contains(breed.Id)) chips.Add(ShellUi.Chip("in this project", "neutral"));
                chips.Add(ShellUi.Chip(Confidence(breed.Confidence), "neutral"));
                _body.Children.Add(ManagementWindow.Row(breed.Name, BreedSummary(sp, breed), chips, () => EditBreed(species, breed, false)));
            }
        }
        // Distinct lists a source cited by several entries only once.
        _body.Children.Add(ShellUi.Text("Sources: " + string.Join(" · ", Lib.Sources.Values.Distinct()), 11.5, null, "CZ.Brush.InkMuted"));
    }

    /// <summary>
    /// Any other code, null included, reads "Your figure". New breeds and copies get that label
    /// because EditBreed sets their Confidence to null.
    /// </summary>
    private static string Confidence(string? c) => c switch { "H" => "Sure", "M" => "Fairly sure", "L" => "Estimate", _ => "Your figure" };
    /// <summary>
    /// At most two decimals in the user's culture: 3.456 becomes "3.46" and 2.0 becomes "2".
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    private static string SpeciesSummary(AnimalSpecies sp)
    {
        var r = sp.Reproduction;
        var bits = new List<string>();
        // Poultry shows incubation and laying; other species show gestation, weaning and litter
        // size.
        bits.Add(sp.IsPoultry
            ? $"incubation {r.IncubationDays} d, laying from {r.LayingStartWeeks} weeks"
            : $"gestation {r.GestationDays} d, weaning {r.WeaningDays} d, {N(r.YoungPerBirth)} young per birth");
        // Only the adult female space figures are summarised.
        bits.Add($"under roof {N(AnimalNutrition.Get(sp.Space.Inside, "female"))} m2, yard {N(AnimalNutrition.Get(sp.Space.Yard, "female"))} m2 per adult female");
        bits.Add($"water {N(sp.Water.Cool)}-{N(sp.Water.Hot)} L a day");
        // An empty threshold list shows "heat index from 0", because FirstOrDefault returns 0.
        bits.Add("heat index from " + N(sp.Heat.Thresholds.FirstOrDefault()));
        // AdultMortality is a fraction, so the percent format turns 0.05 into "5%".
        bits.Add($"adult deaths {sp.Herd.AdultMortality:0.#%} a year");
        return string.Join(" · ", bits);
    }

    private static string BreedSummary(AnimalSpecies sp, AnimalBreed b)
    {
        // Starts with the purpose label, then adds only the figures the breed sets itself, so
        // empty ones fall back to the species.
        var bits = new List<string> { LivestockPurposes.Label(b.Purpose) };
        if (b.AdultKg.Count > 0)
            bits.Add(string.Join(" / ", b.AdultKg.Select(kv => RevitLandscapePlugin.Services.Tr.T(sp.ClassName(kv.Key)) + " " + N(kv.Value) + " kg")));
        if (b.YoungPerBirth is { } yp) bits.Add(N(yp) + " young per birth");
        // A zero heat shift is left out of the summary.
        if (b.HeatShift != 0) bits.Add("bears " + N(b.HeatShift) + " more heat");
        if (b.MilkLDay is { } milk) bits.Add("milk " + N(milk) + " L a day");
        if (b.EggsPerYear is { } eggs) bits.Add(N(eggs) + " eggs a year");
        // Sale figures appear only when SaleKg is positive; the live price is added even when it
        // is zero.
        if (b.SaleKg > 0) bits.Add($"sold at {N(b.SaleKg)} kg, {N(b.PriceKgLive)} TND/kg live");
        if (!string.IsNullOrEmpty(b.Note)) bits.Add(b.Note!);
        return string.Join(" · ", bits);
    }

    /// <summary>
    /// Returns its argument; the double? parameter gives the conditionals on the weight fields a
    /// nullable type to resolve to.
    /// </summary>
    private static double? Opt(double? v) => v;

    private void EditBreed(AnimalSpecies sp, AnimalBreed? breed, bool isNew)
    {
        // The form edits a copy, so a cancelled dialog leaves the shown breed untouched. A new
        // breed starts as "eggs" for poultry and "meat" otherwise.
        AnimalBreed b = breed != null
            ? AnimalUserLibrary.Copy(breed)
            : new AnimalBreed { Purpose = sp.IsPoultry ? "eggs" : "meat", Confidence = null };
        // fromLibrary decides the choice offered: a library breed can be reverted, and only the
        // user's own breed can be deleted.
        bool fromLibrary = breed != null && AnimalLibrary.Bundled.Breed(breed.Id).Breed != null;
        AnimalUserLibrary mine = AnimalUserLibrary.Load();
        // True when the user library has an entry with this id, whether it is an override or the
        // user's own breed.
        bool yours = breed != null && mine.Breeds.Any(x => x.Breed?.Id == breed.Id);
        var f = new ManageForm(this, isNew ? sp.Name + ": new breed" : b.Name,
            isNew ? "Your own breed: fill in what you know; empty figures take the species' figures."
            : fromLibrary ? "A breed of the library: your changes are kept on this computer, and you can go back to the library's figures."
            : "Your own breed.");
        var name = f.Text("Name", b.Name);
        var purpose = f.Choice("Kept for", LivestockPurposes.All.Select(p => (p, LivestockPurposes.Label(p))), b.Purpose);
        // A weight class the breed lacks shows as an empty field.
        var female = f.Number("Adult female weight", Opt(b.AdultKg.TryGetValue("female", out double fk) ? fk : null), "kg");
        var male = f.Number("Adult male weight", Opt(b.AdultKg.TryGetValue("male", out double mk) ? mk : null), "kg");
        var heat = f.Number("Bears more heat than the species", b.HeatShift, "°", note: "added to the heat index limits: about 2 for a hardy local breed, 0 for an imported one");
        // Birth figures: poultry has clutches and lays instead.
        var young = sp.IsPoultry ? null : f.Number("Young per birth", b.YoungPerBirth, note: "empty: the species' figure (" + N(sp.Reproduction.YoungPerBirth) + ")");
        var milk = sp.IsPoultry ? null : f.Number("Milk a day over the lactation", b.MilkLDay, "L", note: "meat breeds: what the young suckle");
        var lactation = sp.IsPoultry ? null : f.Number("Lactation", b.LactationDays, "days");
        var weaning = sp.IsPoultry ? null : f.Number("Weaning", b.WeaningDays, "days", note: "empty: the species' figure (" + sp.Reproduction.WeaningDays + " days)");
        var eggs = sp.IsPoultry ? f.Number("Eggs a year", b.EggsPerYear) : null;
        var layingStart = sp.IsPoultry ? f.Number("Laying from", b.LayingStartWeeks, "weeks") : null;
        var feed = sp.IsPoultry ? f.Number("Feed a day (adult hen)", b.FeedGDay, "g") : null;
        var eggPrice = sp.IsPoultry ? f.Number("Price of an egg", b.EggPrice, "TND") : null;
        var sale = f.Number("Young sold at", b.SaleKg, "kg live");
        var fatten = f.Number("Kept after weaning before the sale", b.FatteningMonths, "months");
        var price = f.Number("Price live", b.PriceKgLive, "TND/kg");
        var space = f.Number("Space compared with the species", b.SpaceScale, "×", note: "1.2 = 20 % more room (a big breed); empty = 1");
        var water = f.Number("Water compared with the species", b.WaterScale, "×", note: "empty = 1");
        var note = f.Notes("Note", b.Note);
        // OK is refused while the name is blank or whitespace.
        f.Validate(() => string.IsNullOrWhiteSpace(name()) ? "Give the breed a name." : null);
        System.Func<bool>? delete = null, revert = null;
        // The label warns when the breed is in use; the actual refusal comes after the dialog
        // closes.
        if (!isNew && !fromLibrary)
            delete = f.Check(string.Empty, _usedBreeds.Contains(b.Id)
                ? "Delete this breed (a group of this project uses it: choose another breed for it first)" : "Delete this breed");
        // Reverting is offered only when a library breed has an override to remove.
        if (!isNew && fromLibrary && yours)
            revert = f.Check(string.Empty, "Back to the library's figures");

        // A library breed or your own one can be copied as a new breed instead of changed.
        bool copy = false;
        if (!isNew)
        {
            var duplicate = new Button { Content = "Copy as a new breed", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 3, 10, 3) };
            // Sets the flag and closes the dialog as accepted, so the normal save path runs with
            // copy set.
            duplicate.Click += (_, _) => { copy = true; f.DialogResult = true; };
            f.Row(string.Empty, duplicate);
        }
        // Cancelling returns before anything is written.
        if (f.ShowDialog() != true) return;

        // Delete is handled before revert and before any field is copied into b. A ticked delete
        // box therefore discards the other edits.
        if (delete != null && delete())
        {
            // The box can be ticked even for a breed in use, so the use is checked again here and
            // nothing is saved.
            if (_usedBreeds.Contains(b.Id)) { CzAsk.Tell(this, "Breed in use", "A group of this project uses this breed: choose another breed for the group first."); return; }
            mine.RemoveBreed(b.Id);
            Save(mine);
            return;
        }
        // Reverting removes the user's entry for this id and leaves the library's own figures.
        if (revert != null && revert())
        {
            mine.RemoveBreed(b.Id);
            Save(mine);
            return;
        }

        // Validation already required a non-blank name; Trim strips surrounding spaces.
        b.Name = name()?.Trim();
        b.Purpose = purpose() ?? b.Purpose;
        // An empty, zero or negative weight removes that class, so the species' weight applies.
        SetKg(b, "female", female());
        SetKg(b, "male", male());
        // An empty heat shift is stored as 0, meaning no change from the species.
        b.HeatShift = heat() ?? 0;
        // Only the current kind's fields are written. Values of the other kind copied from the
        // original breed stay as they were.
        if (sp.IsPoultry)
        {
            b.EggsPerYear = eggs!();
            b.LayingStartWeeks = ToInt(layingStart!());
            b.FeedGDay = feed!();
            b.EggPrice = eggPrice!();
        }
        else
        {
            b.YoungPerBirth = young!();
            b.MilkLDay = milk!();
            b.LactationDays = ToInt(lactation!());
            b.WeaningDays = ToInt(weaning!());
        }
        b.SaleKg = sale() ?? 0;
        // Months are rounded to whole numbers, and an empty field becomes 0.
        b.FatteningMonths = ToInt(fatten()) ?? 0;
        b.PriceKgLive = price() ?? 0;
        // The scales may stay null, which the form's note describes as a factor of 1.
        b.SpaceScale = space();
        b.WaterScale = water();
        b.Note = note();
        // A new breed or a copy is yours: it gets its own id, the species' figures do the rest.
        if (isNew || copy)
        {
            // "Merino" becomes "Merino (copy)"; a null name would become "Breed (copy)".
            if (copy) b.Name = (b.Name ?? "Breed") + " (copy)";
            // A fresh id keeps the copy from overwriting the breed it came from.
            b.Id = NewBreedId(sp.Id, b.Name);
            // A null confidence makes the copy read "Your figure", since its figures are no longer
            // the library's.
            b.Confidence = null;
        }
        else if (fromLibrary) b.Confidence = breed!.Confidence;
        // The breed is stored under its species id, replacing any entry with the same breed id.
        mine.SetBreed(sp.Id, b);
        Save(mine);
        if (copy)
        {
            // Open the copy's figures, to change what differs.
            (AnimalSpecies Species, AnimalBreed? Breed) found = Lib.Breed(b.Id);
            if (found.Breed != null) EditBreed(found.Species, found.Breed, false);
        }
    }

    /// <summary>Sets a breed's adult weight, or removes it so the species' weight is used.</summary>
    private static void SetKg(AnimalBreed b, string cls, double? kg)
    {
        // The pattern `> 0` is false for null, zero and negative values, and each of those removes
        // the class.
        if (kg is > 0) b.AdultKg[cls] = kg.Value;
        else b.AdultKg.Remove(cls);
    }

    /// <summary>
    /// Math.Round rounds halves to even by default: 2.5 gives 2 and 3.5 gives 4. Null stays null.
    /// </summary>
    private static int? ToInt(double? v) => v.HasValue ? (int)System.Math.Round(v.Value) : null;

    private static string NewBreedId(string speciesId, string? name)
    {
        // Lowercases the name and turns every character that is not an ASCII letter or digit into
        // '_'. "Merino (copy)" becomes "merino__copy_".
        string slug = new(System.Linq.Enumerable.ToArray((name ?? "breed").ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '_')));
        // Trimming the ends turns "merino__copy_" into "merino__copy"; the inner underscores stay.
        slug = slug.Trim('_');
        // A name made only of symbols or non-ASCII letters leaves nothing, so "breed" is used.
        if (slug.Length == 0) slug = "breed";
        string id = "my_" + speciesId + "_" + slug;
        int n = 2;
        while (Lib.Breed(id).Breed != null) id = $"my_{speciesId}_{slug}_{n++}";
        return id;
    }

    private void EditSpecies(AnimalSpecies species)
    {
        // As with breeds, the form edits a copy so a cancelled dialog changes nothing.
        AnimalSpecies sp = AnimalUserLibrary.Copy(species);
        AnimalUserLibrary mine = AnimalUserLibrary.Load();
        // The revert box is offered only when the user library already overrides this species.
        bool yours = mine.Species.Any(x => x.Id == sp.Id);
        var r = sp.Reproduction;
        var f = new ManageForm(this, sp.Name + ": figures", "Used by the climate and housing checks, the breeding calendar, the feeding plan and the herd simulation. Sources: "
                                                            + string.Join(", ", new[] { sp.Space.Source, sp.Water.Source, sp.Heat.Source, r.Source, sp.Herd.Source }.Where(s => s != null).Distinct().Select(Lib.SourceText)) + ".");
        // What it needs: space per adult.
        var inF = f.Number("Under roof per adult female", AnimalNutrition.Get(sp.Space.Inside, "female"), "m2");
        var inM = f.Number("Under roof per adult male", AnimalNutrition.Get(sp.Space.Inside, "male"), "m2");
        var yardF = f.Number("Yard per adult female", AnimalNutrition.Get(sp.Space.Yard, "female"), "m2");
        var yardM = f.Number("Yard per adult male", AnimalNutrition.Get(sp.Space.Yard, "male"), "m2");
        // Water.
        var waterCold = f.Number("Water a day, cool weather", sp.Water.Cool, "L");
        var waterHot = f.Number("Water a day, hot weather", sp.Water.Hot, "L");
        var tds = f.Number("Drinking water: most salt", sp.WaterTds.Max, "g/L");
        // Heat.
        var heat = f.Text("Heat index limits (care, stress, danger, emergency)", string.Join("; ", sp.Heat.Thresholds.Select(N)));
        var coldBirth = f.Number("Births: coldest night without shelter", sp.ColdBirthTminC, "°C");
        // Reproduction.
        var pregnancy = sp.IsPoultry ? null : f.Number("Gestation", r.GestationDays, "days");
        var wean = sp.IsPoultry ? null : f.Number("Weaning", r.WeaningDays, "days");
        var litter = sp.IsPoultry ? null : f.Number("Young per birth", r.YoungPerBirth);
        var first = sp.IsPoultry ? null : f.Number("First mating at", r.FirstMatingMonths, "months");
        var males = sp.IsPoultry ? null : f.Number("Males per 100 females", r.MalesPer100Females);
        var incubation = sp.IsPoultry ? f.Number("Incubation", r.IncubationDays, "days") : null;
        var layStart = sp.IsPoultry ? f.Number("Laying from", r.LayingStartWeeks, "weeks") : null;
        var layWeeks = sp.IsPoultry ? f.Number("Laying for", r.LayingWeeks, "weeks") : null;
        // The herd: what a year of this costs, and what a year turns out.
        var herd = sp.Herd;
        // Rates are stored as fractions and edited as percents: 0.85 shows as 85.
        var fertility = f.Number("Females giving birth (or laying) a year", herd.Fertility * 100, "%");
        var deaths = f.Number("Adult deaths a year", herd.AdultMortality * 100, "%");
        var youngDeaths = f.Number("Young deaths before weaning", herd.YoungMortality * 100, "%");
        var culling = f.Number("Adults replaced a year", herd.Culling * 100, "%");
        var hours = f.Number("Work per adult a year", herd.LabourH, "h");
        var vet = f.Number("Vet and medicine per adult a year", herd.VetTnd, "TND");
        var other = f.Number("Other costs per adult a year", herd.OtherTnd, "TND");
        var milkPrice = sp.IsPoultry ? null : f.Number("Milk price", herd.MilkPriceL, "TND/L");
        var cullPrice = f.Number("Culled adult price", herd.CullPriceKg, "TND/kg live");
        // The heat index limits must rise; validated before closing.
        f.Validate(() =>
        {
            double[]? t = ParseList(heat());
            // Needs exactly four values, each above the one before. Zip pairs neighbours, so 68;
            // 72; 80; 90 gives (68,72), (72,80), (80,90) and passes, while 68; 72; 72; 90 fails.
            if (t is { Length: 4 } && t.Zip(t.Skip(1), (a, b) => b > a).All(ok => ok)) return null;
            return "Heat index limits: four rising numbers, for example 68; 72; 80; 90.";
        });
        System.Func<bool>? revert = yours ? f.Check(string.Empty, "Back to the library's figures") : null;
        if (f.ShowDialog() != true) return;
        if (revert != null && revert())
        {
            mine.RemoveSpecies(sp.Id);
            Save(mine);
            return;
        }

        // Empty space fields become 0. Most other fields below keep their old value when left
        // empty.
        sp.Space.Inside["female"] = inF() ?? 0; sp.Space.Inside["male"] = inM() ?? 0;
        sp.Space.Yard["female"] = yardF() ?? 0; sp.Space.Yard["male"] = yardM() ?? 0;
        sp.Water.Cool = waterCold() ?? sp.Water.Cool;
        sp.Water.Hot = waterHot() ?? sp.Water.Hot;
        sp.WaterTds.Max = tds() ?? sp.WaterTds.Max;
        // Validation has already required four rising numbers, so the fallback to the old limits
        // only covers a null parse.
        sp.Heat.Thresholds = ParseList(heat()) ?? sp.Heat.Thresholds;
        sp.ColdBirthTminC = coldBirth() ?? sp.ColdBirthTminC;
        if (sp.IsPoultry)
        {
            r.IncubationDays = ToInt(incubation!()) ?? r.IncubationDays;
            r.LayingStartWeeks = ToInt(layStart!()) ?? r.LayingStartWeeks;
            r.LayingWeeks = ToInt(layWeeks!()) ?? r.LayingWeeks;
        }
        else
        {
            r.GestationDays = ToInt(pregnancy!()) ?? r.GestationDays;
            r.WeaningDays = ToInt(wean!()) ?? r.WeaningDays;
            r.YoungPerBirth = litter!() ?? r.YoungPerBirth;
            r.FirstMatingMonths = ToInt(first!()) ?? r.FirstMatingMonths;
            r.MalesPer100Females = males!() ?? r.MalesPer100Females;
            // Milk price is edited and written only for species that are not poultry.
            herd.MilkPriceL = milkPrice!() ?? herd.MilkPriceL;
        }

        // The percent is divided back to a fraction, so 85 becomes 0.85; an empty field keeps the
        // current rate.
        herd.Fertility = (fertility() ?? herd.Fertility * 100) / 100;
        herd.AdultMortality = (deaths() ?? herd.AdultMortality * 100) / 100;
        herd.YoungMortality = (youngDeaths() ?? herd.YoungMortality * 100) / 100;
        herd.Culling = (culling() ?? herd.Culling * 100) / 100;
        herd.LabourH = hours() ?? herd.LabourH;
        herd.VetTnd = vet() ?? herd.VetTnd;
        herd.OtherTnd = other() ?? herd.OtherTnd;
        herd.CullPriceKg = cullPrice() ?? herd.CullPriceKg;
        // The whole edited copy is stored as the user's version of this species.
        mine.SetSpecies(sp);
        Save(mine);
    }

    /// <summary>Heat index limits: "68; 72; 80; 90" and similar, decimal comma tolerated.</summary>
    private static double[]? ParseList(string? text)
    {
        // Blank text gives null; validation then fails, and any other caller keeps the old limits.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var values = new List<double>();
        // Separators are semicolons, spaces and tabs, so a comma inside a number is left for the
        // parser.
        foreach (string part in text.Split(new[] { ';', ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Tries the user's culture first, then the invariant one. Any part that neither
            // culture accepts makes the whole list null.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)
                && !double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return null;
            values.Add(v);
        }
        return values.ToArray();
    }

    private void Save(AnimalUserLibrary mine)
    {
        // On failure the error is shown and the method returns. The callback is not called and the
        // list keeps its previous state.
        try { mine.Save(); }
        catch (System.Exception e) { CzAsk.Error(this, "Not saved", "The animal library could not be saved: " + e.Message, e); return; }
        // The callback runs before Render, so the windows behind are told about the saved change
        // first.
        _changed?.Invoke();
        Render();
    }

    /// <summary>Saves your additions and changed figures to a .json file, to share them or keep them.</summary>
    private void Export()
    {
        // Suggests a default file name and adds .json if the user leaves off the extension.
        var dialog = new SaveFileDialog { FileName = "animal-library.json", Filter = "Animal library|*.json", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        // Reloads from disk, so the export holds what was last saved.
        try { System.IO.File.WriteAllText(dialog.FileName, AnimalUserLibrary.Load().ToJson()); }
        catch (System.Exception e) { CzAsk.Error(this, "Not saved", e.Message, e); }
    }

    /// <summary>Adds the breeds and species figures of a library file to yours.</summary>
    private void Import()
    {
        var dialog = new OpenFileDialog { Filter = "Animal library|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        AnimalUserLibrary imported;
        // A read or parse error is reported and nothing is merged.
        try { imported = AnimalUserLibrary.FromJson(System.IO.File.ReadAllText(dialog.FileName)); }
        catch (System.Exception e) { CzAsk.Error(this, "Not read", "This file is not an animal library: " + e.Message, e); return; }
        AnimalUserLibrary mine = AnimalUserLibrary.Load();
        // The imported entries are merged into the freshly loaded library, and Save then stores it
        // and refreshes the list.
        mine.Merge(imported);
        Save(mine);
    }
}
