/*
 * Lets the herd's event records and the engineer's notes be edited from dialogs, with every change
 * ending in a call to Changed(). EditEvent builds a form whose fields depend on the record type.
 * On Save it withdraws the record's old effect through LivestockSync.Apply with -1, writes the new
 * values, rebuilds the record's treatment stock movement and applies the record again with +1.
 * Notes are keyed by target strings that Targets produces. EngineerBox, NoteRow and RenderEngineer
 * list the notes, and EditNote edits one, optionally turning it into a work task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.UI.Controls;
using static WelroVia.Desktop.Shell.ShellUi;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// Animals: describe the herd as groups, build the breeding and feeding plans, record the events the
/// workers make on their phones, and run the herd forward so a computer shows the herd, the work, the
/// cost and a forecast.
/// </summary>
public sealed partial class AnimalsWindow : CzDialogWindow
{
    private static readonly string[] StageOrder =
        { "lactation", "late_pregnancy", "flushing", "maintenance", "male", "replacement", "young", "female" };

    private static readonly string[] ScenarioColors =
        { "#2e7d32", "#c5221f", "#1565c0", "#ef6c00", "#6a1b9a", "#00838f" };

    private static readonly string[] RecordMenu =
    {
        "mating", "insemination", "pregnancy_check", "birth", "weaning", "weight", "health", "vaccination",
        "treatment", "death", "sale", "purchase", "milk", "eggs", "eggs_set", "hatch", "dry_off", "abortion", "note",
    };

    /// <summary>
    /// Pairs of the key stored under "problem" in a health record and the label shown in its choice
    /// list.
    /// </summary>
    private static readonly (string, string)[] HealthProblems =
    {
        ("not_eating", "Not eating, weak"),
        ("diarrhoea", "Diarrhoea"),
        ("breathing", "Cough or hard breathing"),
        ("lame", "Lame, foot problem"),
        ("injury", "Injury or wound"),
        ("udder", "Udder or mastitis"),
        ("eye", "Eye problem"),
        ("skin", "Skin, wool or parasites"),
        ("birth", "Birth problem"),
        ("other", "Other"),
    };

    // ----- Editing the history --------------------------------------------------------------

    /// <summary>Opens a record, new or existing, for editing.</summary>
    private void EditEvent(LivestockEvent ev, string type)
    {
        // A new record takes the first group's id as its default, so with no group there is
        // nothing to attach it to.
        if (_data.Groups.Count == 0) { CzToast.Show("Add a group first.", CzToastKind.Info, null, null); return; }
        // A record passed in but not yet in Events counts as new, like a null one: nothing is
        // withdrawn from the herd for it, and it is added to the list on Save.
        var fresh = ev == null || !_data.Events.Contains(ev);
        ev ??= new LivestockEvent { Type = type, Date = ManagementDates.Of(DateTime.Today),
            GroupId = _data.Groups[0].Id };
        var isNew = fresh;

        // The subtitle tells where an existing record came from: a phone or this app, and by whom
        // when an author is set.
        var f = new ManageForm(this, LivestockEventTypes.Label(type),
            isNew ? "Recorded from the Windows app (the workers record the same on their phones)."
                : ev.Author == null ? (ev.Source == "phone" ? "Recorded on a phone." : "Recorded here.")
                : ev.Source == "phone" ? $"Recorded on a phone by {ev.Author}." : $"Recorded here by {ev.Author}.",
            "Save");
        var date = f.Date("Date", ev.Date);
        var group = f.Choice("Group", GroupOptions(), ev.GroupId);
        var fields = new List<(string, Func<string?>)>();

        // Numbers are kept as invariant text, as the record's other values are.
        void AddNumber(string key, string label, string? unit)
        {
            // The form works with a number, but the record keeps text; an empty field reads as
            // null, which removes the key on Save.
            var read = f.Number(label, ev.Number(key), unit);
            fields.Add((key, () => read()?.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        void AddText(string key, string label, string? hint) => fields.Add((key, f.Text(label, ev.Text(key), hint)));
        void AddChoice(string key, string label, IEnumerable<(string, string)> options) => fields.Add((key, f.Choice(label, options, ev.Text(key))));

        Func<string?> animal = () => null;
        // These types are about a group or a product, not one animal, so no tag field is shown;
        // animal then stays null and Save clears AnimalId.
        if (type is not ("weaning" or "milk" or "eggs" or "eggs_set" or "hatch" or "purchase"))
            animal = f.Text("Animal's tag", ev.AnimalId == null ? null
                : _data.Animal(ev.AnimalId)?.Tag ?? ev.AnimalId, "empty = the group");

        // Any class other than female, male or young is labelled as young females kept.
        var classes = AnimalClasses.All.Select(c => (c,
            c == "female" ? "Adult females"
            : c == "male" ? "Adult males"
            : c == "young" ? "Young"
            : "Young females kept")).ToArray();

        switch (type)
        {
            case "mating":
                AddText("male_tag", "Male's tag", null); break;
            case "insemination":
                AddText("male_tag", "Bull or semen", null); break;
            case "pregnancy_check":
                AddChoice("result", "Result", new[] { ("pregnant", "Pregnant"), ("empty", "Empty (not pregnant)") });
                AddNumber("count", "How many (group)", "head"); break;
            case "birth":
                AddNumber("alive", "Born alive", "young");
                AddNumber("dead", "Born dead", "young");
                AddNumber("males", "Of which males", null); break;
            case "weaning":
                AddNumber("count", "Young weaned", "head");
                AddNumber("kg", "Average weight", "kg"); break;
            case "weight":
                AddNumber("kg", "Weight (average for a group)", "kg");
                AddNumber("count", "How many weighed", "head"); break;
            case "health":
                AddChoice("problem", "What is wrong", HealthProblems);
                AddText("body_part", "Where on the body", null);
                AddNumber("count", "How many animals", "head"); break;
            case "vaccination":
            case "treatment":
                AddText("product", "Product (as the vet prescribed)", null);
                AddNumber("count", "How many animals", "head");
                AddNumber("withdrawal_days", "Waiting time before selling milk or meat", "days");
                // A course of a prescription: the stock is used here, today, not worked out later.
                var med = (_state.Project.Management?.Inventory ?? new()).Where(i => i.Category == "vet_medicine").ToList();
                if (med.Count > 0)
                {
                    var stock = f.Choice("Taken from the stock",
                        med.Select(i => (i.Id, i.Name + " (" + i.Unit + ")")), ev.Text("stock_item"), true);
                    fields.Add(("stock_item", stock));
                    AddNumber("stock_quantity", "Quantity used", "in the item's unit");
                }
                break;
            case "death":
                AddChoice("class", "Which", classes);
                AddNumber("count", "How many", "head");
                AddText("cause", "Cause, if known", null); break;
            case "sale":
                AddChoice("class", "Which", classes);
                AddNumber("count", "How many", "head");
                AddNumber("kg", "Total weight", "kg");
                AddNumber("price", "Total price", _state.Project.Management?.Settings.Currency ?? "TND"); break;
            case "purchase":
                AddChoice("class", "Which", classes);
                AddNumber("count", "How many", "head");
                AddText("new_tag", "Ear tag (one animal)", null);
                AddNumber("price", "Total price", _state.Project.Management?.Settings.Currency ?? "TND"); break;
            case "milk":
                AddNumber("litres", "Milk", "L"); break;
            case "eggs":
                AddNumber("count", "Eggs collected", "eggs"); break;
            case "eggs_set":
                AddNumber("count", "Eggs set", "eggs"); break;
            case "hatch":
                AddNumber("alive", "Chicks hatched", "chicks"); break;
        }

        var note = f.Notes("Note", ev.Text("text"));
        fields.Add(("text", note));

        // The photos are edited on a copy, so cancelling the dialog leaves the record's list as it
        // was.
        var photos = new List<string>(ev.Photos);
        // The count shown adds the photos held in the cloud to the local ones.
        var photoText = Text(PhotoCount(photos.Count + ev.CloudPhotos), 13, color: "CZ.Brush.InkMuted");
        photoText.Margin = new Thickness(10, 0, 0, 0);
        photoText.VerticalAlignment = VerticalAlignment.Center;
        var photoRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The photos are copied beside the project file; the record takes them on Save.
        void AddPhotos()
        {
            photos.AddRange(ManagementWindow.CopyPhotos(this, _state));
            photoText.Text = PhotoCount(photos.Count + ev.CloudPhotos);
        }
        photoRow.Children.Add(Small("Add photos", AddPhotos));
        var shown = ev;
        // Photos can only be viewed on a saved record that has at least one, local or in the
        // cloud.
        if (!fresh && photos.Count + ev.CloudPhotos > 0)
        {
            var seePhotos = Small("See the photos", () => ShowPhotos(shown));
            seePhotos.Margin = new Thickness(8, 0, 0, 0);
            photoRow.Children.Add(seePhotos);
        }

        photoRow.Children.Add(photoText);
        f.Row("Photos", photoRow);

        if (!fresh)
        {
            // Notes about a record are found by the target key "event:" followed by the record's
            // id, the same key Targets yields.
            var questions = _data.Notes.Count(n => n.Target == "event:" + ev.Id);
            var advise = Small(questions == 0 ? "Answer (engineer)" : $"Answer (engineer) · {questions}",
                () => { EditNote(null, "event:" + ev.Id, new List<string>()); });
            advise.HorizontalAlignment = HorizontalAlignment.Left;
            f.Row("Engineer", advise);
        }

        if (type == "health") f.Row("", Text("For the engineer or the vet: the app does not diagnose. A sick animal goes apart from the group until the vet has seen it.", 12.5, null, "CZ.Brush.Warning700", true));

        if (!fresh)
        {
            var del = CzButtons.Danger("Delete");
            var gone = ev;
            // Deleting withdraws the record's effect, removes it and its treatment stock
            // movements, then closes with a false result so the save steps below never run.
            del.Click += (_, _) =>
            {
                LivestockSync.Apply(_data, gone, -1);
                _data.Events.Remove(gone);
                _state.Project.Management?.Movements.RemoveAll(m => m.Reason == "treatment" && m.RefId == gone.Id);
                f.DialogResult = false;
                Changed();
            };
            f.Row("", del);
        }

        if (!f.ShowDialog().GetValueOrDefault()) return;

        // The old values are withdrawn before they are overwritten; the Apply with +1 at the end
        // adds the new ones, so an edit is not counted twice.
        if (!fresh) LivestockSync.Apply(_data, ev, -1);

        ev.Date = date();
        ev.GroupId = group();
        var animalTag = animal();
        // A tag that matches an animal is stored as that animal's id; text that matches none is
        // stored as typed.
        ev.AnimalId = animalTag == null ? null : _data.Animal(animalTag)?.Id ?? animalTag;
        foreach (var (key, read) in fields)
        {
            var value = read();
            // A field read as null deletes its key, so clearing a field removes the value rather
            // than keeping the old one.
            if (value == null) ev.Data.Remove(key); else ev.Data[key] = value;
        }
        ev.Photos = photos;

        // Only a new record gets an author; editing keeps the name that first recorded it.
        if (fresh)
        {
            ev.Author = Author();
            _data.Events.Add(ev);
        }

        // Editing a treatment record must not change what was taken from the stock: the old
        // consumption is withdrawn and, if there is one now, the new one is put back.
        var mgmt = _state.Project.Management;
        if (mgmt != null)
        {
            // Every treatment movement for this record is removed first, then one is added again
            // only when an item that still exists and a quantity above zero are given. For
            // example, 2 units used becomes a movement of -2 dated with the record.
            mgmt.Movements.RemoveAll(m => m.Reason == "treatment" && m.RefId == ev.Id);
            var stock = ev.Text("stock_item");
            if (stock != null && ev.Number("stock_quantity") is { } used && used > 0
                && mgmt.Item(stock) != null)
                mgmt.Movements.Add(new StockMovement
                {
                    ItemId = stock, Date = ev.Date, Quantity = -used, Reason = "treatment",
                    RefId = ev.Id, Note = "animals: " + (_data.Group(ev.GroupId)?.Name ?? ""),
                });
        }

        // Applied last, after every field is written, so the herd sees the saved values.
        LivestockSync.Apply(_data, ev, +1);
        Changed();
    }

    // The author of a record: the last name typed in, or else the computer login.
    private static string Author() => _author ??= Environment.UserName;

    // ----- Engineer's and vet's recommendations ---------------------------------------------

    /// <summary>
    /// Everything a note or a question can be about, in office words: the herd, a group, a group's
    /// climate, its breeding plan or its feeding, a building, or one recorded event.
    /// </summary>
    private IEnumerable<(string Key, string Label)> Targets()
    {
        // Each key is a prefix and an id: farm, group:, climate:, breeding:, housing:, feeding:,
        // simulation and event:.
        yield return ("farm", "The whole farm");
        foreach (var g in _data.Groups) yield return ("group:" + g.Id, "Group: " + (g.Name ?? BreedLabel(g.BreedId)));
        // One climate target per distinct breed in use, plus the breed chosen in the climate view
        // when no group has it.
        foreach (var b in _data.Groups.Select(g => g.BreedId).Where(x => x != null).Distinct())
            yield return ("climate:" + b, "Climate: " + BreedLabel(b));
        if (_climateBreed is { } chosenClimate && !_data.Groups.Any(g => g.BreedId == chosenClimate))
            yield return ("climate:" + chosenClimate, "Climate: " + BreedLabel(chosenClimate));
        foreach (var g in _data.Groups) yield return ("breeding:" + g.Id, "Breeding: " + (g.Name ?? BreedLabel(g.BreedId)));
        foreach (var h in _data.Housings) yield return ("housing:" + h.Id, "Building: " + h.Name);
        foreach (var g in _data.Groups) yield return ("feeding:" + g.Id, "Feeding: " + (g.Name ?? BreedLabel(g.BreedId)));
        yield return ("simulation", "Herd simulation");
        // Records are offered only when they are health records or already have a note, which
        // keeps the list short.
        foreach (var ev in _data.Events.Where(e => e.Type == "health" || _data.Notes.Any(n => n.Target == "event:" + e.Id)))
            yield return ("event:" + ev.Id, "Record: " + EventSummary(ev));
    }

    /// <summary>
    /// An unknown key gives the default tuple, whose label is null, so the key itself is shown;
    /// each call enumerates Targets again.
    /// </summary>
    private string TargetLabel(string key) => Targets().FirstOrDefault(t => t.Key == key).Label ?? key;

    /// <summary>
    /// One subject's recommendations, newest first, with a button to add another.
    /// </summary>
    private UIElement EngineerBox(string target, IEnumerable<string>? suggestions)
    {
        var box = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 6, 0, 14) };
        box.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Canopy700");
        var inner = new StackPanel();
        var head = new DockPanel();
        // Blank and repeated suggestions are dropped before they are offered in the note form.
        var offered = suggestions == null ? new List<string>() : suggestions.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var add = Small("Add a recommendation", () => EditNote(null, target, offered));
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        head.Children.Add(Text("Engineer's recommendations", 13, FontWeights.SemiBold, "CZ.Brush.Canopy700"));
        inner.Children.Add(head);

        // Notes on this exact target only, newest first.
        var even = _data.Notes.Where(n => n.Target == target).OrderByDescending(n => n.Date).ToList();
        if (even.Count == 0) inner.Children.Add(Text("None yet. They are signed and dated, shown on the phones and in the report.", 12.5, null, "CZ.Brush.InkMuted", true));
        foreach (var n in even) inner.Children.Add(NoteRow(n, offered));

        box.Child = inner;
        return box;
    }

    private UIElement NoteRow(LivestockNote n, List<string> suggestions)
    {
        // A rejected note shows a warning chip and an accepted one an ok chip; any other status is
        // neutral.
        var chips = new List<UIElement> { ShellUi.Chip(NoteStatuses.Label(n.Status), n.Status == "rejected" ? "warn" : n.Status == "accepted" ? "ok" : "neutral") };
        if (n.TaskId != null) chips.Add(ShellUi.Chip("task", "water"));
        // The suggestion part is left out when the note has none.
        var info = string.Join(" · ", new[] { n.Suggestion == null ? null : "On: " + n.Suggestion, n.Author + " · " + n.Date }.Where(x => x != null));
        return Row(n.Text ?? "(no text)", info, chips, () => EditNote(n, n.Target, suggestions));
    }

    private void EditNote(LivestockNote? n, string target, List<string> suggestions)
    {
        var fresh = n == null;
        n ??= new LivestockNote { Target = target, Date = ManagementDates.Of(DateTime.Today), Author = Author() };

        var f = new ManageForm(this, fresh ? "Engineer's recommendation" : "Recommendation", "Signed and dated; the workers see it on their phones, and it goes into the report.", "Save");
        // A note whose target is no longer listed, for example a deleted group, keeps it as an
        // extra option labelled with the raw key.
        var about = f.Choice("About", Targets().Concat(Targets().Any(t => t.Key == n.Target) ? Array.Empty<(string, string)>() : new[] { (n.Target, n.Target) }), n.Target);
        var status = f.Choice("Kind", NoteStatuses.All.Select(s => (s,
            s == "advice" ? "My own recommendation"
            : s == "accepted" ? "I agree with the app"
            : s == "changed" ? "I change the app's suggestion"
            : "I do not follow the app's suggestion")), n.Status);
        // The note's own suggestion is added when the list lacks it. Labels over 90 characters are
        // cut to 88 plus "...", but the full text is what is stored.
        var suggested = f.Choice("App's suggestion", (suggestions ?? new()).Concat(n.Suggestion is { } own && !(suggestions ?? new()).Contains(own) ? new[] { own } : Array.Empty<string>()).Select(s => (s, s.Length > 90 ? s.Substring(0, 88) + "..." : s)).ToList(), n.Suggestion, true);
        var text = f.Notes("Recommendation", n.Text);
        var author = f.Text("Engineer", n.Author);
        var date = f.Date("Date", n.Date);

        Func<bool> makeTask = () => false;
        Func<string?> taskDue = () => (string?)null;
        // The task option is shown only while the note has no task, so one note makes at most one
        // task.
        if (n.TaskId == null)
        {
            makeTask = f.Check("Task", "Make it a task for the workers");
            taskDue = f.Date("Task due", ManagementDates.Of(DateTime.Today.AddDays(7)), true);
        }

        // Saving is refused until the text is written, which is what lets text() be read below as
        // not null.
        f.Validate(() => text() == null ? "Recommendation: write it." : null);

        if (!fresh)
        {
            var del = CzButtons.Danger("Delete");
            var gone = n!;
            // Deleting closes with a false result so the save steps are skipped; a task made from
            // the note is not removed.
            del.Click += (_, _) => { _data.Notes.Remove(gone); f.DialogResult = false; Changed(); };
            f.Row("", del);
        }

        if (!f.ShowDialog().GetValueOrDefault()) return;

        n.Target = about()!;
        n.Status = status()!;
        n.Suggestion = suggested();
        n.Text = text()!;
        // An emptied engineer field falls back to the remembered name, and the name saved becomes
        // the default for the next note or record.
        n.Author = author() ?? Author();
        _author = n.Author;
        n.Date = date()!;

        if (makeTask())
        {
            // The management data is created if the project has none yet, so the task always has a
            // list to go into.
            var mgmt = _state.Project.Management ??= new ManagementData();
            var task = new WorkTask
            {
                Title = n.Text.Length > 80 ? n.Text.Substring(0, 78) + "..." : n.Text,
                Category = "animals", Due = taskDue() ?? ManagementDates.Of(DateTime.Today.AddDays(7)),
                Source = "engineer:livestock",
                Note = TargetLabel(n.Target) + " · " + n.Author + ": " + n.Text,
            };
            mgmt.Tasks.Add(task);
            n.TaskId = task.Id;
        }

        // Only a new note is added; an edited one is already in the list.
        if (fresh) _data.Notes.Add(n);
        Changed();
    }

    /// <summary>
    /// Everything the engineer and the vet have recorded, whatever it is about, so that one page shows
    /// what has been asked and what has been answered without searching through the tabs.
    /// </summary>
    private void RenderEngineer(StackPanel body)
    {
        body.Children.Add(Toolbar(
            "Every recommendation of the engineer or the vet, signed and dated, by subject. Each tab also has its own box under its results.",
            Small("Add a recommendation", () => EditNote(null, "farm", new List<string>()), primary: true)));
        if (_data.Notes.Count == 0) { body.Children.Add(Empty("No recommendation yet.")); return; }
        // The whole-farm notes come first, then the other subjects in the order of their labels.
        foreach (var about in _data.Notes.GroupBy(n => n.Target).OrderBy(g => g.Key == "farm" ? 0 : 1).ThenBy(g => TargetLabel(g.Key)))
        {
            body.Children.Add(Heading(TargetLabel(about.Key)));
            // No suggestions are passed here, so a note opened from this page offers only its own
            // suggestion.
            foreach (var n in about.OrderByDescending(x => x.Date)) body.Children.Add(NoteRow(n, new List<string>()));
        }
    }
}
