/*
 * Edits livestock groups, tagged animals and the drinking-water salt through modal ManageForm
 * dialogs, and draws the climate and housing tabs into a StackPanel it is given. Each form field
 * call returns a getter. The getters are read only after ShowDialog returns true; their values are
 * then written onto the model objects in _data, new objects are appended, and Changed() is called.
 * The Delete buttons remove the object themselves, close the dialog with a false result and call
 * Changed(), so the save path is skipped. The climate tab keeps its chosen breed in _climateBreed
 * between renders.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class AnimalsWindow
{
    private void EditGroup(LivestockGroup? g)
    {
        bool add = g == null;
        // A new group starts on the "barbarine" breed so that the breed choice and the purpose
        // fallback below have a value to show.
        g ??= new LivestockGroup { BreedId = "barbarine" };
        var f = new ManageForm(this, add ? "Add a group" : g.Name ?? "Group",
            "One breed kept together. The counts are by class; with tags, the tagged animals are counted instead (young not yet tagged stay a count).", "Save");
        var name = f.Text("Name", g.Name);
        var breed = f.Choice("Species and breed", BreedOptions(), g.BreedId);
        var purpose = f.Choice("Kept for",
            LivestockPurposes.All.Select(p => (p, LivestockPurposes.Label(p))), g.Purpose ?? _lib.Breed(g.BreedId).Breed?.Purpose ?? "meat");
        var indiv = f.Check("Follow one by one", "Each animal has an ear tag (records per animal)", g.Individual);
        var youngMothers = f.Check("Young with their mothers",
            "On the map and in 3D the young stay next to their mothers (a tagged young follows the mother whose tag is recorded)", g.YoungWithMothers != false);
        var fem = f.Number("Adult females", g.Females, "ewes, does, cows, hens");
        var mal = f.Number("Adult males", g.Males, "rams, bucks, bulls, roosters");
        var young = f.Number("Young (not weaned)", g.Young, "lambs, kids, calves, chicks");
        var repl = f.Number("Young females kept", g.Replacements, "for breeding later");
        var housing = f.Several("Building, yard or pasture", HousingOptions(), g.HousingIds);
        var inM2 = f.Number("Engineer: m2 under roof per adult", g.InsideM2PerHead, "m2", false, "empty = the library's figure");
        var yardM2 = f.Number("Engineer: m2 of yard per adult", g.YardM2PerHead, "m2", false, "empty = the library's figure");
        var note = f.Notes("Note", g.Note);

        if (!add)
        {
            var del = CzButtons.Danger("Delete the group");
            var gone = g;
            del.Click += (_, _) =>
            {
                _data.Groups.Remove(gone);
                CzToast.Show(gone.Name + " deleted. Its tagged animals and records stay in the project; Ctrl+Z in the main window brings it back.", CzToastKind.Info);
                // Setting DialogResult to false closes the form, so ShowDialog returns false and
                // the method returns early. The removal and Changed() have already happened inside
                // this handler.
                f.DialogResult = false;
                Changed();
            };
            f.Row(string.Empty, del);
        }

        if (f.ShowDialog() != true)
        {
            return;
        }

        var spec = _lib.Breed(breed());
        g.BreedId = breed();
        g.SpeciesId = spec.Species?.Id;
        // A blank name is replaced by the breed name (or species name) followed by the count of
        // groups with that breed. One is added when creating, because g is not in the list yet.
        // For example, with two groups of the same breed, a new one gets the number 3; an edited
        // one counts itself.
        g.Name = name() ?? $"{spec.Breed?.Name ?? spec.Species?.Name} {_data.Groups.Count(x => x.BreedId == g.BreedId) + (add ? 1 : 0)}";
        g.Purpose = purpose();
        g.Individual = indiv();
        g.YoungWithMothers = youngMothers() ? null : false;
        // Counts are rounded and clamped at zero, and empty becomes 0. For example, 2.5 becomes 2
        // because Math.Round rounds to even, and -3 becomes 0.
        g.Females = (int)Math.Max(0, Math.Round(fem() ?? 0));
        g.Males = (int)Math.Max(0, Math.Round(mal() ?? 0));
        g.Young = (int)Math.Max(0, Math.Round(young() ?? 0));
        g.Replacements = (int)Math.Max(0, Math.Round(repl() ?? 0));
        g.HousingIds = housing();
        // An empty space figure stays null, which the form describes as falling back to the
        // library's figure.
        g.InsideM2PerHead = inM2();
        g.YardM2PerHead = yardM2();
        g.Note = note();
        if (add)
        {
            _data.Groups.Add(g);
        }

        Changed();
    }

    /// <summary>
    /// A non-null animal that is not yet in _data.Animals is still treated as an add. This lets a
    /// caller pass a pre-filled new animal.
    /// </summary>
    private void EditAnimal(LivestockAnimal? a, string? groupId)
    {
        // Every animal needs a GroupId, so the form cannot open without at least one group.
        if (_data.Groups.Count == 0)
        {
            CzToast.Show("Add a group first.", CzToastKind.Info);
            return;
        }

        bool add = a == null || !_data.Animals.Contains(a);
        // A new animal goes into the requested group, or into the first group when none is given.
        a ??= new LivestockAnimal { GroupId = groupId ?? _data.Groups[0].Id };
        var f = new ManageForm(this, add ? "Add an animal" : a.Tag ?? "Animal", "An animal followed by its ear tag.", "Save");
        var tag = f.Text("Ear tag", a.Tag);
        var name = f.Text("Name", a.Name);
        var group = f.Choice("Group", GroupOptions(), a.GroupId);
        var sex = f.Choice("Sex", [("f", "Female"), ("m", "Male")], a.Sex);
        var born = f.Date("Born", a.BirthDate, true);
        var dam = f.Text("Mother's tag", a.DamTag);
        var sire = f.Text("Father's tag", a.SireTag);
        var status = f.Choice("Status", [("active", "On the farm"), ("sold", "Sold"), ("dead", "Dead")], a.Status ?? "active");
        var note = f.Notes("Note", a.Note);
        // The tag is required and must be unique ignoring case, so "A12" and "a12" clash. The
        // animal being edited is excluded so it can keep its own tag.
        f.Validate(() => tag() == null
            ? "Ear tag: enter the tag."
            : _data.Animals.Any(x => x != a && string.Equals(x.Tag, tag(), StringComparison.OrdinalIgnoreCase))
                ? "Ear tag: another animal has this tag."
                : null);

        if (!add)
        {
            var del = CzButtons.Danger("Delete");
            var gone = a;
            del.Click += (_, _) =>
            {
                _data.Animals.Remove(gone);
                f.DialogResult = false;
                Changed();
            };
            f.Row(string.Empty, del);
        }

        if (f.ShowDialog() != true)
        {
            return;
        }

        a.Tag = tag();
        a.Name = name();
        a.GroupId = group();
        // The breed is copied from the chosen group at the moment of saving.
        a.BreedId = _data.Group(a.GroupId)?.BreedId;
        a.Sex = sex();
        a.BirthDate = born();
        a.DamTag = dam();
        a.SireTag = sire();
        a.Status = status();
        a.Note = note();
        if (add)
        {
            _data.Animals.Add(a);
        }

        // A distinguished animal makes its group individual.
        var owner = _data.Group(a.GroupId);
        // Saving an animal only switches its group from counted to individual. It never switches
        // the group back.
        if (owner is { Individual: false })
        {
            owner.Individual = true;
        }

        Changed();
    }

    // Climate tolerance.
    private void RenderClimate(StackPanel body)
    {
        // These are the distinct, non-null breeds of all groups, used both for the default and for
        // the "(on the farm)" marker.
        var onFarm = _data.Groups.Select(g => g.BreedId).Where(b => b != null).Distinct().ToList();
        // _climateBreed keeps the selection across renders; only the first render picks the first
        // breed on the farm, or "barbarine" when there is none.
        _climateBreed ??= onFarm.FirstOrDefault() ?? "barbarine";

        var combo = new ComboBox { Height = 30, MinWidth = 280 };
        foreach (var (id, name) in BreedOptions())
        {
            combo.Items.Add(new ComboBoxItem { Content = name + (onFarm.Contains(id) ? "  (on the farm)" : string.Empty), Tag = id });
        }

        // When no item's Tag matches the remembered breed, the combo is left with no selection.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == _climateBreed);
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                _climateBreed = (string?)item.Tag;
                // The climate tab is selected again so that it is drawn with the newly chosen
                // breed.
                SelectTab("climate");
            }
        };
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(combo, Dock.Right);
        top.Children.Add(combo);
        top.Children.Add(ShellUi.Text("Is this site's climate right for the breed? Heat stress days by month from the site's climate (an estimate from monthly means), cold at birth time, rain and mud, insect months, and the drinking water's salt.", 13, null, "CZ.Brush.InkMuted", true));
        body.Children.Add(top);

        var outlook = LivestockClimate.Assess(_state.Project, _climateBreed, _lib);
        if (!outlook.HasClimate)
        {
            body.Children.Add(Empty("No climate data yet: download the site's climate (Climate panel) first."));
        }
        else
        {
            // Six columns give two rows for twelve months.
            var grid = new UniformGrid(6);
            foreach (var m in outlook.Months)
            {
                var cell = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 6, 6), Background = new SolidColorBrush(LevelColor(m.Level)) };
                var inner = new StackPanel();
                inner.Children.Add(ShellUi.Text(LivestockClimate.MonthName(m.Month), 13, FontWeights.SemiBold, "CZ.Brush.Ink"));
                inner.Children.Add(ShellUi.Text(Level(m.Level), 12));
                // Hot days add up the moderate, severe and dangerous bands. Below 0.5 the rounded
                // count would read 0, so the heat index is shown instead.
                var days = m.DaysModerate + m.DaysSevere + m.DaysDanger;
                inner.Children.Add(ShellUi.Text(days >= 0.5 ? $"{Math.Round(days):0} hot days" : $"index {m.HeatIndex:0.#}", 11.5, null, "CZ.Brush.InkMuted"));
                cell.Child = inner;
                var tip = new StackPanel();
                // DefaultIfEmpty puts a single reassuring line in the tooltip when a month has no
                // reasons.
                foreach (var r in m.Reasons.DefaultIfEmpty("No stress expected."))
                {
                    tip.Children.Add(new TextBlock { Text = r });
                }

                cell.ToolTip = tip;
                grid.Children.Add(cell);
            }

            body.Children.Add(grid);
            body.Children.Add(ShellUi.Text("Hover a month for the reasons. Hot days = moderate, severe or dangerous heat stress. Confidence of the heat limits: " + (outlook.Confidence ?? "-") + ".", 12, null, "CZ.Brush.InkMuted", true));
        }

        // What it means: the headline, the water, the occasions, then the notes.
        var lines = new List<(string Text, int Level)> { (outlook.OverallText, outlook.Overall) };
        // A negative water level is raised to 0 so that it shows as a plain row.
        if (outlook.WaterText != null)
        {
            lines.Add((outlook.WaterText, Math.Max(0, outlook.WaterLevel)));
        }

        if (outlook.BestBirthMonths.Count > 0)
        {
            // The birth-months line is informational, at level 0.
            lines.Add(($"Best months for the births: {LivestockClimate.Months(outlook.BestBirthMonths)}; so mating in {LivestockClimate.Months(outlook.BestMatingMonths)}.", 0));
        }

        foreach (var n in outlook.Notes)
        {
            // Notes go in at level 1, which the row mapping below turns into the plain style.
            lines.Add((n, 1));
        }

        body.Children.Add(Heading("What it means", null));
        foreach (var (t, lvl) in lines)
        {
            // Levels are folded to three styles: 3 or more stays 3, 2 stays 2, and anything else
            // becomes 0. The water source is attached only to the row whose text equals WaterText.
            body.Children.Add(Row(t, t == outlook.WaterText ? outlook.WaterSource : null, null, null, lvl >= 3 ? 3 : lvl == 2 ? 2 : 0));
        }

        var waterButton = Small("Drinking water salt", EditWater);
        waterButton.Margin = new Thickness(0, 4, 0, 0);
        waterButton.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(waterButton);
        // The engineer box key includes the breed, so each breed has its own box.
        body.Children.Add(EngineerBox("climate:" + _climateBreed, lines.Select(l => l.Text)));
    }

    /// <summary>
    /// The colour goes from red to orange to amber to green as the level falls, with alpha 90, 80,
    /// 70 and 60. Zero and negative levels get green.
    /// </summary>
    private static Color LevelColor(int level) => level switch
    {
        >= 3 => Color.FromArgb(90, 229, 57, 53),
        2 => Color.FromArgb(80, 255, 112, 67),
        1 => Color.FromArgb(70, 255, 193, 7),
        _ => Color.FromArgb(60, 76, 175, 80)
    };

    private void EditWater()
    {
        var f = new ManageForm(this, "Drinking water",
            "The salt of the water the animals drink (total dissolved solids). Empty = taken from the zones' irrigation water tests.", "Save");
        // The hint converts conductivity: for example, 3 dS/m × 0.64 = 1.92 g/L.
        var tds = f.Number("Total dissolved solids", _data.DrinkingWaterTdsGL, "g/L", false, "EC in dS/m x 0.64 = g/L");
        if (f.ShowDialog() != true)
        {
            return;
        }

        // Leaving the field empty stores null, which the form text says means taking the value
        // from the zones' irrigation water tests.
        _data.DrinkingWaterTdsGL = tds();
        Changed();
    }

    private void RenderHousing(StackPanel body)
    {
        body.Children.Add(Toolbar("What each group needs under a roof, in the yard or run, and on pasture, against what is drawn on the map (tool A: building, open shed, yard, poultry house, run, pasture). A building shared by groups is split by what each needs.",
            [Small("Drinking water salt", EditWater)]));
        if (_data.Groups.Count == 0)
        {
            body.Children.Add(Empty("Add a group first (Groups and animals)."));
            return;
        }

        // The checks are run for today's date, one result per group.
        foreach (var check in LivestockHousingCheck.Check(_state.Project, DateTime.Today, _lib))
        {
            var needs = check.Needs;
            body.Children.Add(Heading(check.Group.Name ?? BreedLabel(check.Group.BreedId), $"{BreedLabel(check.Group.BreedId)} · {HeadsText(check.Group, check.Species)} · {needs.LivestockUnits:0.##} livestock units"));
            // Poultry space is called a run; other species have a yard. The pasture area is added
            // only when it is above zero.
            body.Children.Add(Row($"Needs {needs.InsideM2:0} m2 under a roof and {needs.YardM2:0} m2 of {(check.Species?.IsPoultry == true ? "run" : "yard")}; has {check.RoofedM2:0} m2 and {check.YardM2:0} m2" + (check.PastureHa > 0 ? $", plus {check.PastureHa:0.##} ha of pasture." : "."),
                $"Feeders {needs.FeederM:0.#} m · water {needs.WaterCoolL:0} L a day (cool months) to {needs.WaterHotL:0} L (hot months)" + (check.Group.InsideM2PerHead.HasValue || check.Group.YardM2PerHead.HasValue ? " · engineer's space figures" : string.Empty)));
            // A finding is shown when it has a positive severity, or when its text contains "OK".
            // The most severe come first, and severity-0 rows get an OK chip.
            foreach (var f in check.Findings.Where(x => x.Severity > 0 || x.Text.Contains("OK")).OrderByDescending(x => x.Severity))
            {
                body.Children.Add(Row(f.Text, null, f.Severity == 0 ? [ShellUi.Chip("OK", "ok", null)] : null, null, f.Severity));
            }
            if (check.Recommendations.Count > 0)
            {
                body.Children.Add(ShellUi.Text("Recommended", 13, FontWeights.SemiBold, "CZ.Brush.Ink"));
                foreach (var r in check.Recommendations)
                {
                    var line = new DockPanel { Margin = new Thickness(6, 2, 0, 2) };
                    var bullet = ShellUi.Text("•", 13, null, "CZ.Brush.Canopy700");
                    bullet.Margin = new Thickness(0, 0, 6, 0);
                    DockPanel.SetDock(bullet, Dock.Left);
                    line.Children.Add(bullet);
                    line.Children.Add(ShellUi.Text(r, 13, null, "CZ.Brush.Ink", true));
                    body.Children.Add(line);
                }
            }

            // The engineer box for a group collects its recommendations together with the findings
            // of severity 2 and above.
            body.Children.Add(EngineerBox("group:" + check.Group.Id, check.Recommendations.Concat(check.Findings.Where(x => x.Severity >= 2).Select(x => x.Text))));
        }

        // Housing not used by any group.
        var loose = _data.Housings.Where(h => !_data.Groups.Any(g => g.HousingIds.Contains(h.Id))).ToList();
        // A housing counts as loose when its Id is in no group's HousingIds.
        if (loose.Count > 0)
        {
            body.Children.Add(Heading("Not used by a group", null));
            foreach (var h in loose)
            {
                body.Children.Add(Row(h.Name, $"{HousingKinds.Label(h.Kind)} · {LivestockHousingCheck.AreaM2(h):0} m2", null));
            }
        }
    }
}
