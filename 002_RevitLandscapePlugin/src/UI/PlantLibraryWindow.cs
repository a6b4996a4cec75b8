/*
 * Edits one species at a time out of an in-memory PlantLibrary. The left list is rebuilt from the
 * library whenever the search text changes. Picking an entry first commits the five editor
 * sections into the species being left, then loads the newly picked species into all of them. When
 * a commit throws, the list selection is put back and the reason is shown. The _switching flag
 * keeps list changes made by the code from acting as user picks. Save commits the shown species,
 * then hands every species in the library to the editor service. Research, AI and table imports
 * add species to the same library object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// The plant library editor: the species of the library on the left, and on the right the
    /// editor pages of the selected one (tolerance, salinity, wind, pollination, production,
    /// care, impacts). Switching species keeps the edits in the library in memory; Save writes
    /// them to the library file through <see cref="PlantLibraryEditorService.SaveFieldEdits"/>.
    /// New species come from the library service, your own AI or a table.
    /// </summary>
    public sealed class PlantLibraryWindow : CzDialogWindow
    {
        /// <summary>
        /// The library every edit, addition and import changes in place; Save writes it through
        /// PlantLibraryEditorService.
        /// </summary>
        private readonly PlantLibrary _library;
        private readonly TextBox _search = new() { Margin = new Thickness(0, 0, 0, 6) };
        private readonly ListBox _species = new() { Height = 560 };
        private readonly TextBlock _title = CzText.Section(string.Empty);
        private readonly TabControl _pages = new() { Height = 520 };
        private readonly TextBlock _status = CzText.Hint(string.Empty);
        private readonly ToleranceEditorSection _tolerance = new();
        private readonly SalinityEditorSection _salinity = new();
        private readonly WindPollinationEditorSection _windPollination = new();
        private readonly ProductionEditorSection _production = new();
        private readonly ImpactsCareEditorSection _impactsCare = new();
        /// <summary>
        /// The species whose values the editor sections hold and commit into; null until the first
        /// pick.
        /// </summary>
        private PlantSpeciesData _current;
        /// <summary>
        /// True while this code changes the list's items or selection, so that SpeciesChosen
        /// ignores the SelectionChanged events raised then.
        /// </summary>
        private bool _switching;

        public PlantLibraryWindow(PlantLibrary library)
            : base("Plant library", "Every species and variety, and what it needs. Pick one to edit it; Save writes the library file.", CzDialogSize.Large)
        {
            _library = library;
            ResizeMode = ResizeMode.CanResize;
            SizeToContent = SizeToContent.Manual;
            Width = 1200;
            // Capped at 860 or at the work area less 40; a 768-high work area gives 728.
            Height = Math.Min(860, SystemParameters.WorkArea.Height - 40);

            // A delegate rather than a copy, so the wind and pollination section reads the
            // library's species at the time it uses them, including species added later.
            _windPollination.Library = () => _library.Species.Values;
            _pages.Items.Add(Page("Tolerance", _tolerance.Build()));
            _pages.Items.Add(Page("Salinity", _salinity.Build()));
            _pages.Items.Add(Page("Wind", _windPollination.BuildWind()));
            _pages.Items.Add(Page("Pollination", _windPollination.BuildPollination()));
            // Unknown ids give null here instead of reaching Get.
            _pages.Items.Add(Page("Production", _production.Build(id => _library.Contains(id) ? _library.Get(id) : null)));
            _pages.Items.Add(Page("Care", _impactsCare.BuildCare()));
            _pages.Items.Add(Page("Impacts", _impactsCare.BuildImpacts()));
            LibraryTips.Apply(_pages);

            var left = new DockPanel { Width = 300, Margin = new Thickness(0, 0, 16, 0) };
            var find = CzText.Label("Find a species");
            DockPanel.SetDock(find, Dock.Top);
            left.Children.Add(find);
            DockPanel.SetDock(_search, Dock.Top);
            left.Children.Add(_search);
            left.Children.Add(_species);
            // Each change refilters the list and passes the shown id, so that species stays
            // selected while it still matches.
            _search.TextChanged += (_, _) => FillList(_current?.Id);
            _species.SelectionChanged += (_, _) => SpeciesChosen();

            var right = new StackPanel();
            _title.Margin = new Thickness(0, 0, 0, 8);
            right.Children.Add(_title);
            right.Children.Add(_pages);
            var body = new DockPanel();
            DockPanel.SetDock(left, Dock.Left);
            body.Children.Add(left);
            body.Children.Add(right);
            AddBodySection(body);
            _status.TextWrapping = TextWrapping.Wrap;
            AddBodySection(_status);

            var research = CzButtons.Subtle("Research a species...");
            // Opened modeless; any species it produces comes back through Added.
            research.Click += (_, _) => new ResearchSpeciesWindow(Added) { Owner = this }.Show();
            var ai = CzButtons.Subtle("With your own AI...");
            ai.Click += (_, _) =>
            {
                // The prompt needs an example species, so with an empty library and nothing shown
                // only a message appears.
                if (_library.Species.Count == 0 && _current == null) { _status.Text = "The AI prompt needs one species as its example."; return; }
                new AiSpeciesWindow(_library, _current, Added) { Owner = this }.Show();
            };
            var table = CzButtons.Subtle("From a table...");
            table.Click += (_, _) => ImportTable();
            var tools = new StackPanel { Orientation = Orientation.Horizontal };
            tools.Children.Add(research);
            tools.Children.Add(ai);
            tools.Children.Add(table);
            SetFooterLeft(tools);

            var save = CzButtons.Primary("Save");
            save.Click += (_, _) => Save();
            var close = CzButtons.Secondary("Close");
            close.IsCancel = true;
            close.Click += (_, _) => Close();
            SetFooterButtons(close, save);

            FillList(null);
        }

        /// <summary>Selects the species with that id (the plant finder's "show in the library").</summary>
        public void ShowSpecies(string speciesId)
        {
            // Clearing the search refills the full list, so any species in the library can be
            // found by id.
            _search.Text = string.Empty;
            // Ids are matched case-insensitively; when none matches, the current selection is left
            // as it is.
            var hit = _species.Items.OfType<ListBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, speciesId, StringComparison.OrdinalIgnoreCase));
            if (hit != null) _species.SelectedItem = hit;
        }

        /// <summary>Shows the species whose name or variety contains <paramref name="name"/> on the
        /// page with that header, for the self-test's capture.</summary>
        public void SelfTestShow(string name, string page)
        {
            _search.Text = string.Empty;
            var hit = _species.Items.OfType<ListBoxItem>().FirstOrDefault(i =>
                i.Content is string text && text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) _species.SelectedItem = hit;
            // Headers are compared with Equals against the page name, so the name must match a
            // header exactly.
            var tab = _pages.Items.OfType<TabItem>().FirstOrDefault(t => Equals(t.Header, page));
            if (tab != null) _pages.SelectedItem = tab;
        }

        /// <summary>
        /// Each page scrolls inside the fixed 520-high tab control when its section is taller.
        /// </summary>
        private static TabItem Page(string header, UIElement content) => new TabItem
        {
            Header = header,
            Style = CzResultsSheet.SheetTabStyle(),
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4, 10, 8, 8) },
        };

        /// <summary>
        /// Common name "Apple", variety "Gala" and scientific name "Malus domestica" give "Apple
        /// 'Gala' - Malus domestica"; a species without a common name shows its id.
        /// </summary>
        private static string Name(PlantSpeciesData s) =>
            (s.CommonName ?? s.Id) + (string.IsNullOrEmpty(s.Variety) ? string.Empty : " '" + s.Variety + "'")
            + (string.IsNullOrEmpty(s.ScientificName) ? string.Empty : " - " + s.ScientificName);

        /// <summary>The species matching the search, by name; the given id stays selected.</summary>
        private void FillList(string keepId)
        {
            var q = _search.Text.Trim();
            _switching = true;
            _species.Items.Clear();
            foreach (var s in _library.Species.Values.OrderBy(s => s.CommonName ?? s.Id, StringComparer.CurrentCultureIgnoreCase))
            {
                var text = Name(s);
                // A species stays in the list when the query occurs in its shown name
                // (culture-aware, any case) or in its id; "malus" finds apples through the
                // scientific name.
                if (q.Length > 0 && text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0
                    && s.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var item = new ListBoxItem { Content = text, Tag = s.Id };
                _species.Items.Add(item);
                if (s.Id == keepId) _species.SelectedItem = item;
            }
            _switching = false;
            // Only the first fill selects the top entry, and with _switching already off it loads
            // that species. When a filter hides the shown species, the list shows no selection but
            // the pages keep that species.
            if (_species.SelectedItem == null && _current == null && _species.Items.Count > 0) _species.SelectedIndex = 0;
        }

        private void SpeciesChosen()
        {
            // Does nothing during a rebuild, on an empty selection, or when the shown species is
            // reselected, such as after a filter brings it back.
            if (_switching || _species.SelectedItem is not ListBoxItem { Tag: string id } || id == _current?.Id) return;
            // The page edits go into the species being left, so nothing typed is lost on a switch.
            if (!CommitCurrent())
            {
                // The selection goes back to the species still shown. If the filter has hidden it,
                // FirstOrDefault gives null and the list shows no selection.
                _switching = true;
                _species.SelectedItem = _species.Items.OfType<ListBoxItem>().FirstOrDefault(i => Equals(i.Tag, _current.Id));
                _switching = false;
                return;
            }
            // Loads all five sections from the newly chosen species, so none of them shows
            // leftover values.
            _current = _library.Get(id);
            _title.Text = Name(_current);
            _tolerance.Load(_current);
            _salinity.Load(_current);
            _windPollination.Load(_current);
            _production.Load(_current);
            _impactsCare.Load(_current);
        }

        /// <summary>Writes the pages into the shown species; false (with the reason shown) when a
        /// page holds something that cannot be read.</summary>
        private bool CommitCurrent()
        {
            // With nothing shown there is nothing to commit, so a first pick always goes through.
            if (_current == null) return true;
            try
            {
                // The sections commit in this order. When one throws, those before it have already
                // written into the species.
                _tolerance.Commit(_current);
                _salinity.Commit(_current);
                _windPollination.Commit(_current);
                _production.Commit(_current);
                _impactsCare.Commit(_current);
                return true;
            }
            catch (Exception ex)
            {
                _status.Text = "Check " + Name(_current) + ": " + ex.Message;
                return false;
            }
        }

        private void Save()
        {
            // An unreadable field stops the save before anything is written; the status already
            // holds the reason.
            if (!CommitCurrent()) return;
            try
            {
                // Writes every species in the library, not only the one shown, and returns the
                // path it wrote.
                var path = PlantLibraryEditorService.SaveFieldEdits(_library.Species.Values);
                _status.Text = "Saved: " + path
                    + (string.IsNullOrEmpty(_windPollination.LastMutualNote) ? string.Empty : "\n" + _windPollination.LastMutualNote);
            }
            catch (Exception ex)
            {
                _status.Text = "Saving failed: " + ex.Message;
            }
        }

        /// <summary>A species brought in by research or the AI joins the library and is shown.</summary>
        private void Added(PlantSpeciesData species)
        {
            // A species whose id is already in the library replaces the earlier one.
            _library.AddOrReplace(species);
            // Clears the filter so the new species is certain to appear in the refilled list.
            _search.Text = string.Empty;
            FillList(species.Id);
            // FillList selects it quietly, so it is made the species shown and edited here.
            SpeciesChosen();
            _status.Text = "Added " + Name(species) + ". Save writes it to the library file.";
        }

        private void ImportTable()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import species from a table",
                Filter = "Tables (*.csv;*.xlsx)|*.csv;*.xlsx|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // The import is given an example species: the shown one, else the first in the
                // library, else a blank one.
                var example = _current ?? _library.Species.Values.FirstOrDefault() ?? new PlantSpeciesData();
                var window = new SpeciesTableImportWindow(this, _library, example, dialog.FileName);
                // The import window is modeless, so the list is refreshed when it closes, and only
                // when it added species.
                window.Closed += (_, _) =>
                {
                    if (window.Added.Count == 0) return;
                    FillList(_current?.Id);
                    _status.Text = window.Added.Count + " species added from the table. Save writes them to the library file.";
                };
                window.Show();
            }
            catch (Exception ex)
            {
                // Shows errors from creating the import window for the chosen file; errors after
                // it opens are not caught here.
                _status.Text = "The table could not be read: " + ex.Message;
            }
        }
    }
}
