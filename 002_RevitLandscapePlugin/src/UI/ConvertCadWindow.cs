/*
 * Previews, layer by layer, what a set of CAD items read from a drawing will turn into, and lets
 * the designer adjust the species per layer, the fallback age and circle-based age estimation.
 * Every change to the age box, the circle checkbox or a species chooser runs Rebuild. Rebuild
 * copies the inputs into the shared CadOptions, replans with CadPlanner.Build and redraws all rows
 * from the new Plan. Convert saves the per-layer species choices for next time and closes with
 * true, after which the caller reads Plan and Options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Cad;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// The "CAD to plan" dialog: shows, per CAD layer and before anything is placed, what that layer
    /// will become, so a designer can fix an unrecognised species and the default age, see the
    /// warnings a drawing produced, and then press Convert.
    ///
    /// The dialog is model-free: it works on plain items read beforehand and nothing here touches
    /// the project.
    /// </summary>
    public sealed class ConvertCadWindow : CzDialogWindow
    {
        readonly string _source;
        readonly List<CadItem> _items;
        readonly PlantLibrary _library;
        readonly List<ExistingPlantRef> _existing;
        readonly List<PlantSpeciesData> _species;

        readonly TextBlock _summary;
        readonly TextBox _ageBox;
        readonly CheckBox _circleAge;
        readonly Button _convert;
        readonly TextBlock _error;

        /// <summary>
        /// Set while Rebuild runs, so control events raised while the rows are rebuilt do not start
        /// a nested rebuild.
        /// </summary>
        bool _building;

        public CadPlan Plan { get; private set; }

        /// <summary>The options used for the shown Plan - the preference layer mappings included.</summary>
        public CadOptions Options => _options;
        /// <summary>
        /// Shared state: Rebuild and each species chooser write into it, and CadPlanner.Build reads
        /// it.
        /// </summary>
        readonly CadOptions _options = new CadOptions();
        readonly StackPanel _rows = new StackPanel();

        public ConvertCadWindow(string source, List<CadItem> items, PlantLibrary library,
            List<ExistingPlantRef> existing, string readNote)
            : base("Convert from CAD", source + ": what each layer will become. Nothing changes until you press Convert.",
                CzDialogSize.Large)
        {
            _source = source;
            _items = items;
            _library = library;
            _existing = existing;
            // Sorted once by common name, ignoring case; this order fixes the chooser indexes used
            // in FillRows.
            _species = library.Species.Values.OrderBy(s => s.CommonName, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Defaults: the layer mapping chosen last time.
            foreach (var kv in UiSettingsService.GetCadLayerSpecies())
                if (library.Contains(kv.Value)) _options.SpeciesByLayer[kv.Key] = kv.Value;

            var form = CzFormGrid.Create();
            _ageBox = CzFormGrid.AddNumericRow(form, "Age when the drawing does not say", "y",
                _options.DefaultAgeYears.ToString("0.#", CultureInfo.InvariantCulture));
            // Rebuilds on every keystroke; text that does not parse keeps the last valid age (see
            // Rebuild).
            _ageBox.TextChanged += (s, e) => Rebuild();
            AddBodySection(form);

            _circleAge = new CheckBox
            {
                Content = "Estimate a plant's age from the diameter of its circle (the crown)",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 12),
            };
            _circleAge.Checked += (s, e) => Rebuild();
            _circleAge.Unchecked += (s, e) => Rebuild();
            AddBodySection(_circleAge);

            AddBodySection(_rows);

            _summary = CzText.Body(string.Empty, muted: true);
            AddBodySection(_summary);
            if (!string.IsNullOrWhiteSpace(readNote))
                AddBodySection(CzText.Hint(readNote));

            _error = CzText.Hint(string.Empty, muted: true);
            AddBodySection(_error);

            var rules = CzButtons.Subtle("Layer rules...");
            rules.Click += (s, e) => ConvertCadIntroDialog.ShowRules(this);
            SetFooterLeft(rules);

            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            _convert = CzButtons.Primary("Convert");
            _convert.IsDefault = true;
            _convert.Click += (s, e) =>
            {
                // Plan is null only before the first Rebuild, and the button is already disabled
                // when nothing would be created, so this is a second check.
                if (Plan == null || Plan.Plants.Count + Plan.Fields.Count + Plan.Zones.Count == 0)
                {
                    _error.Text = "Nothing to convert yet - name the layers by the rule, or pick a species for the layers that were not recognised.";
                    return;
                }
                // Layer choices are saved only here, so overrides made before pressing Cancel are
                // not remembered.
                UiSettingsService.SetCadLayerSpecies(_options.SpeciesByLayer);
                DialogResult = true;
            };
            SetFooterButtons(cancel, _convert);

            Rebuild();
        }

        void Rebuild()
        {
            // Returns early while a rebuild is already running, or if an event fires before the
            // constructor has assigned the controls.
            if (_building || _ageBox == null || _circleAge == null) return;
            _building = true;
            try
            {
                double age;
                // Parsing uses the invariant culture and NumberStyles.Float, which allows no
                // thousands separator. So "12.5" sets 12.5, while "12,5", "abc" or "-3" fail and
                // leave the previous DefaultAgeYears in place.
                if (double.TryParse(_ageBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out age) && age >= 0)
                    _options.DefaultAgeYears = age;
                _options.AgeFromCircleDiameter = _circleAge.IsChecked == true;
                _error.Text = string.Empty;

                Plan = CadPlanner.Build(_items, _library, _options, _existing);
                FillRows();
            }
            finally
            {
                // Reset in finally so that one failing plan does not block every later rebuild.
                _building = false;
            }
        }

        void FillRows()
        {
            // Rows, including their combo boxes, are rebuilt from scratch each time, so their
            // selections come from the latest Plan.
            _rows.Children.Clear();
            if (Plan.Layers.Count == 0)
            {
                _rows.Children.Add(CzText.Hint("No blocks, circles, points or closed outlines were found in this drawing."));
            }

            foreach (var layer in Plan.Layers)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var name = CzText.Body(layer.Layer, muted: false);
                name.FontWeight = FontWeights.SemiBold;
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                name.ToolTip = layer.Layer;
                Grid.SetColumn(name, 0);
                row.Children.Add(name);

                var right = new StackPanel();
                Grid.SetColumn(right, 1);
                row.Children.Add(right);

                if (layer.Info.Kind == CadLayerKind.Plant || layer.Info.Kind == CadLayerKind.Field)
                {
                    // A species chooser per layer: needed for the unrecognised ones, and a way to
                    // override a guess.
                    var combo = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
                    combo.Items.Add(new ComboBoxItem { Content = "(pick a species)", Tag = null });
                    foreach (var s in _species)
                    {
                        combo.Items.Add(new ComboBoxItem
                        {
                            Content = s.CommonName + (string.IsNullOrWhiteSpace(s.ScientificName) ? string.Empty : "  (" + s.ScientificName + ")"),
                            Tag = s,
                        });
                    }
                    // Index 0 is the placeholder, so species are offset by one: the third species
                    // in the sorted list is combo index 3. A species missing from the list gives
                    // -1 + 1 = 0, which selects the placeholder.
                    int selected = layer.Species == null ? 0 : _species.FindIndex(s => s.Id == layer.Species.Id) + 1;
                    combo.SelectedIndex = Math.Max(0, selected);
                    // The handler stores the override under this layer's name.
                    string layerName = layer.Layer;
                    combo.SelectionChanged += (s, e) =>
                    {
                        // Ignores selection changes raised while the rows are being built.
                        if (_building) return;
                        var chosen = (combo.SelectedItem as ComboBoxItem)?.Tag as PlantSpeciesData;
                        // Choosing the placeholder removes the override instead of storing a null
                        // id.
                        if (chosen != null) _options.SpeciesByLayer[layerName] = chosen.Id;
                        else _options.SpeciesByLayer.Remove(layerName);
                        Rebuild();
                    };
                    right.Children.Add(combo);
                }

                // Kind names become lowercase labels, so Plant gives "plant layer"; unknown layers
                // read "ignored" and show only an item count.
                string kindText = layer.Info.Kind == CadLayerKind.Unknown ? "ignored" : layer.Info.Kind.ToString().ToLowerInvariant() + " layer";
                string counts = layer.Info.Kind == CadLayerKind.Unknown
                    ? $"{layer.Items} item(s) not converted"
                    : $"{layer.ToCreate} to create"
                      + (layer.AlreadyThere > 0 ? $", {layer.AlreadyThere} already in the model" : string.Empty)
                      + (layer.Ignored > 0 && layer.Info.Kind != CadLayerKind.Unknown ? $", {layer.Ignored} skipped" : string.Empty);

                var line = CzText.Hint($"{kindText}: {counts}. {layer.Note}");
                // Layers that still need a species use the danger brush so they stand out.
                line.SetResourceReference(TextBlock.ForegroundProperty, layer.NeedsSpecies ? "CZ.Brush.Danger600" : "CZ.Brush.InkMuted");
                right.Children.Add(line);

                _rows.Children.Add(row);
            }

            int plants = Plan.Plants.Count, fields = Plan.Fields.Count, zones = Plan.Zones.Count;
            _summary.Text = plants + fields + zones == 0
                ? "Nothing will be created yet."
                : $"Will create: {plants} plant(s), {fields} field(s), {zones} zone outline(s).";

            // At most five warnings are listed, placed after the layer rows.
            foreach (var w in Plan.Warnings.Take(5))
                _rows.Children.Add(CzText.Hint(w, muted: true));

            // Convert is enabled only when the plan would create at least one plant, field or
            // zone.
            _convert.IsEnabled = plants + fields + zones > 0;
        }
    }
}
