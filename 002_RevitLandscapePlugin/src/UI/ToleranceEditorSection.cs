/*
 * Builds a WPF panel for editing a plant species' tolerance data and moves values between that
 * panel and the species' own Tolerance block. Build must run first, because it creates every
 * control that Load and Commit read and write. Load then fills the controls from a species and
 * remembers it, and Commit writes the controls back only into that same species object. Numeric
 * factors are handled through Row records: each pairs six threshold boxes, a confidence combo and
 * a source box with getter and setter delegates for one band, so Load and Commit can loop over
 * them the same way. Soil-type, drainage and compaction ratings use 0–3 combos keyed by class ID,
 * and after each Load or Commit a note names the factors whose effective values still come from
 * the bootstrap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Roots;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// The tolerance editor. The threshold fields show the species' own override values;
    /// factors that still fall back to the bootstrap are named in the note below the panel.
    /// Clearing every field of a band drops it, so the bootstrap applies to that factor again.
    ///
    /// The section only ever reads and writes the species' own <c>Tolerance</c> block; deriving
    /// anything stays outside.
    /// </summary>
    public sealed class ToleranceEditorSection
    {
        /// <summary>
        /// Both lists start with an empty entry that stands for "not set". Load selects it when the
        /// stored value is null, and Commit never writes the empty entry into the data.
        /// </summary>
        private static readonly string[] Confidences = { "", "high", "medium", "low", "estimated" };
        private static readonly string[] LightLabels = { "", "full_sun", "partial_sun", "partial_shade", "shade" };

        /// <summary>
        /// Holds one Row per numeric factor, in the order AddNumericRow is called. Load and Commit
        /// iterate this list, and each call to Build appends eight more rows to it.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private TextBox _mhThreshold, _mhSlope;
        /// <summary>
        /// Rating combos are keyed by canonical class ID, and those keys are exactly what Commit
        /// writes into the species' rating tables.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _soilTypeCombos = new Dictionary<string, ComboBox>();
        private readonly Dictionary<string, ComboBox> _drainageCombos = new Dictionary<string, ComboBox>();
        private readonly Dictionary<string, ComboBox> _compactionCombos = new Dictionary<string, ComboBox>();
        private ComboBox _lightLabelCombo;
        private TextBlock _derivedNote;
        /// <summary>
        /// Holds the species passed to the last Load. Commit ignores any other instance, so the
        /// controls are only written into the species they were filled from.
        /// </summary>
        private PlantSpeciesData _current;
        private TextBox _shockSwing;
        private TextBox _shockSource;
        private ComboBox _shockClass;
        private ComboBox _shockConfidence;
        private CheckBox _shockYoung;
        private CheckBox _shockFlowering;
        private CheckBox _shockFruitSet;

        public UIElement Build()
        {
            var root = new StackPanel();

            // Column 0 holds the factor label and columns 1–6 the thresholds, lethal min through
            // lethal max, in GetThreshold's index order. Column 7 holds confidence, and column 8
            // holds the source, which takes the remaining width.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            for (int i = 0; i < 6; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });        // confidence
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 }); // source

            var headers = new[] { "tol.header.lethalMin", "tol.header.tolMin", "tol.header.optMin",
                "tol.header.optMax", "tol.header.tolMax", "tol.header.lethalMax" };
            // Row 0 is the header row. AddNumericRow takes the next free row index, so the data
            // rows follow it in call order.
            AddRowDefinition(grid);
            for (int i = 0; i < headers.Length; i++)
                AddCell(grid, 0, 1 + i, CzText.Hint(LocalizationService.T(headers[i]), false));
            AddCell(grid, 0, 7, CzText.Hint(LocalizationService.T("tol.header.confidence"), false));
            AddCell(grid, 0, 8, CzText.Hint(LocalizationService.T("tol.header.source"), false));

            // The key string identifies the row in Commit, where only "soil_salinity" picks up the
            // Maas-Hoffman fields. The two lambdas let Load and Commit read and replace the band
            // without knowing which property it is.
            AddNumericRow(grid, "soil_depth", "tol.factor.soil_depth", t => t.SoilDepth, (t, b) => t.SoilDepth = b);
            AddNumericRow(grid, "soil_ph", "tol.factor.soil_ph", t => t.SoilPh, (t, b) => t.SoilPh = b);
            AddNumericRow(grid, "soil_salinity", "tol.factor.soil_salinity", t => t.SoilSalinity, (t, b) => t.SoilSalinity = b);
            AddNumericRow(grid, "water_salinity", "tol.factor.water_salinity", t => t.WaterSalinity, (t, b) => t.WaterSalinity = b);
            AddNumericRow(grid, "light", "tol.factor.light", t => t.Light, (t, b) => t.Light = b);
            AddNumericRow(grid, "temp_min", "tol.factor.temp_min", t => t.TempMin, (t, b) => t.TempMin = b);
            AddNumericRow(grid, "temp_max", "tol.factor.temp_max", t => t.TempMax, (t, b) => t.TempMax = b);
            AddNumericRow(grid, "humidity", "tol.factor.humidity", t => t.Humidity, (t, b) => t.Humidity = b);

            root.Children.Add(grid);

            // Thermal shock: one °C swing field plus a sensitive-stage set.
            root.Children.Add(CzText.Label(LocalizationService.T("tol.shock.title")));
            root.Children.Add(CzText.Hint(LocalizationService.T("tol.shock.hint"), false));

            var shockGrid = CzFormGrid.Create();
            _shockSwing = CzFormGrid.AddNumericRow(shockGrid, LocalizationService.T("tol.shock.maxSwing"), "°C");
            // Items carry the raw class ID in Tag and a localized label as Content. Load matches
            // on Tag and Commit reads Tag back, so the translated text is never stored.
            _shockClass = new ComboBox();
            foreach (var c in new[] { "", "high", "medium", "low" })
                _shockClass.Items.Add(new ComboBoxItem { Content = c.Length == 0 ? string.Empty : LocalizationService.T("tol.shock.class." + c), Tag = c });
            _shockClass.SelectedIndex = 0;
            CzFormGrid.AddControlRow(shockGrid, LocalizationService.T("tol.shock.class"), _shockClass);

            var stages = new WrapPanel();
            _shockYoung = new CheckBox { Content = LocalizationService.T("tol.shock.young"), Margin = new Thickness(0, 0, 14, 0) };
            _shockFlowering = new CheckBox { Content = LocalizationService.T("tol.shock.flowering"), Margin = new Thickness(0, 0, 14, 0) };
            _shockFruitSet = new CheckBox { Content = LocalizationService.T("tol.shock.fruitSet") };
            stages.Children.Add(_shockYoung);
            stages.Children.Add(_shockFlowering);
            stages.Children.Add(_shockFruitSet);
            CzFormGrid.AddControlRow(shockGrid, LocalizationService.T("tol.shock.stages"), stages);

            _shockConfidence = new ComboBox();
            foreach (var c in Confidences) _shockConfidence.Items.Add(c);
            _shockConfidence.SelectedIndex = 0;
            CzFormGrid.AddControlRow(shockGrid, LocalizationService.T("tol.header.confidence"), _shockConfidence);
            _shockSource = CzFormGrid.AddTextRow(shockGrid, LocalizationService.T("tol.header.source"));

            root.Children.Add(shockGrid);

            // Maas-Hoffman soil-salinity relation (dS/m based).
            var mh = CzFormGrid.Create();
            // These two boxes are not part of any row. Commit folds them into the soil-salinity
            // band, and Load shows values in them only when that band is flagged as a Maas-Hoffman
            // model.
            _mhThreshold = CzFormGrid.AddNumericRow(mh, LocalizationService.T("tol.mh.threshold"),
                "dS/m", hint: LocalizationService.T("tol.mh.hint"));
            _mhSlope = CzFormGrid.AddNumericRow(mh, LocalizationService.T("tol.mh.slope"), "%/(dS/m)");
            root.Children.Add(mh);

            // Soil-type ratings, one column per soil class.
            var soilGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            AddRowDefinition(soilGrid);
            AddRowDefinition(soilGrid);
            // Each soil class gets a star-width column with its name above a 0–3 combo. The blank
            // first item means no rating, and Commit leaves such classes out of the table.
            for (int i = 0; i < SoilClasses.All.Count; i++)
            {
                soilGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 70 });
                var id = SoilClasses.All[i];
                AddCell(soilGrid, 0, i, CzText.Hint(Tr.T(SoilClasses.DisplayName(id)), false));
                var combo = new ComboBox { Margin = new Thickness(0, 0, 4, 0) };
                foreach (var value in new[] { "", "0", "1", "2", "3" }) combo.Items.Add(value);
                _soilTypeCombos[id] = combo;
                AddCell(soilGrid, 1, i, combo);
            }
            root.Children.Add(CzText.Label(LocalizationService.T("tol.soilType")));
            root.Children.Add(soilGrid);

            root.Children.Add(CzText.Label(LocalizationService.T("tol.drainage")));
            root.Children.Add(BuildRatingGrid(SoilDrainage.All, SoilDrainage.DisplayName, _drainageCombos));

            root.Children.Add(CzText.Label(LocalizationService.T("tol.compaction")));
            root.Children.Add(BuildRatingGrid(SoilCompaction.All,
                SoilCompaction.DisplayName, _compactionCombos));

            var lightLabelGrid = CzFormGrid.Create();
            _lightLabelCombo = new ComboBox();
            foreach (var label in LightLabels) _lightLabelCombo.Items.Add(label);
            CzFormGrid.AddControlRow(lightLabelGrid, LocalizationService.T("tol.lightLabel"), _lightLabelCombo);
            root.Children.Add(lightLabelGrid);

            // Starts empty; UpdateDerivedNote fills it after each Load and each Commit.
            _derivedNote = CzText.Hint(string.Empty, false);
            _derivedNote.TextWrapping = TextWrapping.Wrap;
            root.Children.Add(_derivedNote);

            return root;
        }

        public void Load(PlantSpeciesData species)
        {
            // Remembered so that Commit can check it receives the same instance. A null species is
            // accepted, and every control is then cleared to its empty state.
            _current = species;
            var t = species?.Tolerance;
            var shock = t?.ThermalShock;
            // Fmt prints in the invariant culture with up to four decimals, for example 12.5 as
            // "12.5", and turns null into an empty box.
            _shockSwing.Text = Fmt(shock?.MaxSwingC);
            // Falls back to the first, blank item when no item's Tag matches the stored class.
            _shockClass.SelectedItem = _shockClass.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == (shock?.ToleranceClass ?? string.Empty))
                ?? _shockClass.Items[0];
            _shockYoung.IsChecked = shock?.IsSensitive("young") == true;
            _shockFlowering.IsChecked = shock?.IsSensitive("flowering") == true;
            _shockFruitSet.IsChecked = shock?.IsSensitive("fruit_set") == true;
            _shockConfidence.SelectedItem = shock?.Confidence ?? string.Empty;
            _shockSource.Text = shock?.Source ?? string.Empty;

            foreach (var row in _rows)
            {
                // A missing Tolerance block or a missing band leaves all eight cells of the row
                // blank.
                var band = t == null ? null : row.Get(t);
                row.Thresholds[0].Text = Fmt(band?.LethalMin);
                row.Thresholds[1].Text = Fmt(band?.TolMin);
                row.Thresholds[2].Text = Fmt(band?.OptMin);
                row.Thresholds[3].Text = Fmt(band?.OptMax);
                row.Thresholds[4].Text = Fmt(band?.TolMax);
                row.Thresholds[5].Text = Fmt(band?.LethalMax);
                row.Confidence.SelectedItem = band?.Confidence ?? string.Empty;
                row.Source.Text = band?.Source ?? string.Empty;
            }

            // Threshold and slope are shown only when the soil-salinity band reports itself as
            // Maas-Hoffman. Otherwise both boxes stay blank, even if the band holds those values.
            _mhThreshold.Text = Fmt(t?.SoilSalinity?.IsMaasHoffman == true ? t.SoilSalinity.Threshold : (double?)null);
            _mhSlope.Text = Fmt(t?.SoilSalinity?.IsMaasHoffman == true ? t.SoilSalinity.Slope : (double?)null);

            // Stored keys may differ from the combo IDs, so each one is normalized before
            // comparing. If several keys normalize to the same class, the last one enumerated
            // wins, and classes absent from the table show blank.
            foreach (var pair in _soilTypeCombos)
            {
                string selected = string.Empty;
                if (t?.SoilType != null)
                {
                    foreach (var kv in t.SoilType)
                        if (SoilClasses.Normalize(kv.Key) == pair.Key) selected = kv.Value.ToString(CultureInfo.InvariantCulture);
                }
                pair.Value.SelectedItem = selected;
            }
            LoadRatings(_drainageCombos, t?.Drainage, SoilDrainage.Normalize);
            LoadRatings(_compactionCombos, t?.Compaction, SoilCompaction.Normalize);
            _lightLabelCombo.SelectedItem = t?.LightLabel ?? string.Empty;

            UpdateDerivedNote(species);
        }

        /// <summary>
        /// Write the editor contents back into <c>species.Tolerance</c>: a band with every
        /// threshold blank and no relation model is dropped rather than stored as an empty
        /// object, and an empty section clears the block entirely.
        /// </summary>
        public void Commit(PlantSpeciesData species)
        {
            // Writing is refused for null and for any object other than the one last loaded, so
            // the controls' contents never land in a different species.
            if (species == null || !ReferenceEquals(species, _current)) return;

            // Works on the existing block when there is one, so existing band objects are updated
            // in place rather than rebuilt.
            var tol = species.Tolerance ?? new SpeciesTolerance();
            foreach (var row in _rows)
            {
                var existing = row.Get(tol);
                var thresholds = new double?[6];
                for (int i = 0; i < 6; i++)
                    thresholds[i] = ParseOrKeep(row.Thresholds[i].Text, GetThreshold(existing, i));
                bool mh = row.Key == "soil_salinity";
                // The Maas-Hoffman boxes apply only to the soil-salinity row; for every other row
                // both values are null and hasMh is false.
                double? mhThreshold = mh ? ParseOrKeep(_mhThreshold.Text, existing?.Threshold) : null;
                double? mhSlope = mh ? ParseOrKeep(_mhSlope.Text, existing?.Slope) : null;
                bool hasMh = mh && (mhThreshold != null || mhSlope != null);

                // When nothing is typed and there are no relation values, the band is removed so
                // the bootstrap applies again. Its confidence and source are dropped along with
                // it.
                if (thresholds.All(v => v == null) && !hasMh)
                {
                    row.Set(tol, null);
                    continue;
                }

                var band = existing ?? new NumericTolerance();
                // Each threshold is compared with the stored one, and only differing values are
                // written. For example, an existing TolMin of 5 with 6 typed sets TolMin to 6 and
                // marks the band modified, while leaving 5 keeps it unmodified.
                bool modified = existing == null;               // a brand-new band: never "untouched"
                for (int i = 0; i < 6; i++)
                    if (!Nullable.Equals(GetThreshold(band, i), thresholds[i]))
                    {
                        modified = true;
                        SetThreshold(band, i, thresholds[i]);
                    }
                if (mh)
                {
                    // For soil salinity, both relation fields are always written. Model becomes
                    // maas_hoffman when either value is present and is cleared otherwise.
                    if (!Nullable.Equals(band.Threshold, mhThreshold) || !Nullable.Equals(band.Slope, mhSlope))
                        modified = true;
                    band.Threshold = mhThreshold;
                    band.Slope = mhSlope;
                    band.Model = hasMh ? "maas_hoffman" : null;
                }

                // The meta fields follow the typed values; a derived band that gets a hand-typed
                // threshold becomes a judgement, so it is reclassified as manual in that case.
                var confidence = row.Confidence.SelectedItem as string;
                // An empty confidence selection or an empty source keeps whatever the band already
                // had. The editor can overwrite these fields but never clears them.
                if (!string.IsNullOrEmpty(confidence)) band.Confidence = confidence;
                var source = (row.Source.Text ?? string.Empty).Trim();
                if (source.Length > 0) band.Source = source;
                if (modified) // any actual change reclassifies a derived band as a manual one
                {
                    band.Derived = false;
                    // "manual" is filled in only when no source is set, so a typed source or an
                    // existing one is kept.
                    if (string.IsNullOrEmpty(band.Source)) band.Source = "manual";
                }
                row.Set(tol, band);
            }

            // Only combos with a parseable 0–3 selection enter the table; the blank item fails
            // int.TryParse and is skipped.
            var soilType = new Dictionary<string, int>();
            foreach (var pair in _soilTypeCombos)
                if (int.TryParse(pair.Value.SelectedItem as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int soilClass))
                    soilType[pair.Key] = soilClass;
            // An empty table is stored as null and its meta block goes with it. A new table gets
            // meta with source "manual", and existing meta is kept unchanged.
            tol.SoilType = soilType.Count > 0 ? soilType : null;
            if (tol.SoilType == null) tol.SoilTypeMeta = null;
            else if (tol.SoilTypeMeta == null) tol.SoilTypeMeta = new ToleranceMeta { Source = "manual" };
            // Drainage and compaction follow the same rule, with ReadRatings returning null for an
            // all-blank grid.
            tol.Drainage = ReadRatings(_drainageCombos);
            if (tol.Drainage == null) tol.DrainageMeta = null;
            else if (tol.DrainageMeta == null) tol.DrainageMeta = new ToleranceMeta { Source = "manual" };
            tol.Compaction = ReadRatings(_compactionCombos);
            if (tol.Compaction == null) tol.CompactionMeta = null;
            else if (tol.CompactionMeta == null) tol.CompactionMeta = new ToleranceMeta { Source = "manual" };
            string lightLabel = _lightLabelCombo.SelectedItem as string;
            tol.LightLabel = string.IsNullOrEmpty(lightLabel) ? null : lightLabel;

            // Thermal shock: an all-empty block is dropped rather than stored as `{}`.
            var stages = new List<string>();
            if (_shockYoung.IsChecked == true) stages.Add("young");
            if (_shockFlowering.IsChecked == true) stages.Add("flowering");
            if (_shockFruitSet.IsChecked == true) stages.Add("fruit_set");
            // Unlike ParseOrKeep, an unparsable swing value becomes null here rather than keeping
            // the stored swing.
            var shock = new ThermalShockTolerance
            {
                MaxSwingC = double.TryParse((_shockSwing.Text ?? string.Empty).Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double swing) ? swing : (double?)null,
                ToleranceClass = (_shockClass.SelectedItem as ComboBoxItem)?.Tag as string,
                SensitiveStages = stages.Count > 0 ? stages : null,
            };
            // The blank class item has an empty Tag, which is turned into null so that it does not
            // count toward a non-empty block.
            if (string.IsNullOrEmpty(shock.ToleranceClass)) shock.ToleranceClass = null;
            // IsEmpty is checked before confidence and source are assigned, so those two fields
            // alone never keep the block. A source typed without a swing, class or stage is
            // discarded.
            if (shock.IsEmpty)
                tol.ThermalShock = null;
            else
            {
                string shockConfidence = _shockConfidence.SelectedItem as string;
                shock.Confidence = string.IsNullOrEmpty(shockConfidence) ? null : shockConfidence;
                string shockSource = (_shockSource.Text ?? string.Empty).Trim();
                // A kept block with no typed source is labelled "manual".
                shock.Source = shockSource.Length > 0 ? shockSource : "manual";
                tol.ThermalShock = shock;
            }

            // After every factor is written, a block with nothing left in it is removed from the
            // species entirely.
            species.Tolerance = tol.IsEmpty ? null : tol;

            UpdateDerivedNote(species);
        }

        /// <summary>Which factors currently fall back to the bootstrap, named in the hint below the panel.</summary>
        private void UpdateDerivedNote(PlantSpeciesData species)
        {
            // Does nothing before Build has created the note or when there is no species.
            if (_derivedNote == null || species == null) return;
            // Compares the bootstrap's effective tolerance with the species' own overrides, and
            // lists a factor when an effective value exists but no override does. Only soil depth,
            // pH, soil salinity, humidity and light are checked here.
            var effective = ToleranceBootstrap.Effective(species);
            var override_ = species.Tolerance;
            var derived = new List<string>();
            if (effective.SoilDepth != null && override_?.SoilDepth == null) derived.Add(LocalizationService.T("tol.factor.soil_depth"));
            if (effective.SoilPh != null && override_?.SoilPh == null) derived.Add(LocalizationService.T("tol.factor.soil_ph"));
            if (effective.SoilSalinity != null && override_?.SoilSalinity == null) derived.Add(LocalizationService.T("tol.factor.soil_salinity"));
            if (effective.Humidity != null && override_?.Humidity == null) derived.Add(LocalizationService.T("tol.factor.humidity"));
            // Light counts as overridden by either a numeric Light band or a light label. It is
            // listed as derived only when the effective data carries a light label.
            if (!string.IsNullOrEmpty(effective.LightLabel)
                && override_?.Light == null && string.IsNullOrEmpty(override_?.LightLabel))
                derived.Add(LocalizationService.T("tol.factor.light"));

            _derivedNote.Text = derived.Count == 0
                ? LocalizationService.T("tol.derivedNone")
                : LocalizationService.T("tol.derivedNote", string.Join(", ", derived));
        }

        /// <summary>
        /// Uses the same layout as the inline soil-type grid: a header row of class names above a
        /// row of 0–3 combos. Each combo is registered in the given dictionary under its class ID.
        /// </summary>
        private Grid BuildRatingGrid(IReadOnlyList<string> classes, Func<string, string> display, Dictionary<string, ComboBox> combos)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            AddRowDefinition(grid);
            AddRowDefinition(grid);
            for (int i = 0; i < classes.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 70 });
                AddCell(grid, 0, i, CzText.Hint(display(classes[i]), false));
                var combo = new ComboBox { Margin = new Thickness(0, 0, 4, 0) };
                foreach (var value in new[] { "", "0", "1", "2", "3" }) combo.Items.Add(value);
                combos[classes[i]] = combo;
                AddCell(grid, 1, i, combo);
            }
            return grid;
        }

        /// <summary>
        /// For each combo, selects the stored value whose key normalizes to the combo's class ID.
        /// It selects the blank item when there is no match or the table is null.
        /// </summary>
        private static void LoadRatings(Dictionary<string, ComboBox> combos, Dictionary<string, int> table, Func<string, string> normalize)
        {
            foreach (var pair in combos)
            {
                string selected = string.Empty;
                if (table != null)
                    foreach (var kv in table)
                        if (normalize(kv.Key) == pair.Key) selected = kv.Value.ToString(CultureInfo.InvariantCulture);
                pair.Value.SelectedItem = selected;
            }
        }

        /// <summary>
        /// Collects integer selections keyed by class ID and returns null instead of an empty
        /// dictionary, so Commit can drop the table and its meta.
        /// </summary>
        private static Dictionary<string, int> ReadRatings(Dictionary<string, ComboBox> combos)
        {
            var result = new Dictionary<string, int>();
            foreach (var pair in combos)
                if (int.TryParse(pair.Value.SelectedItem as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                    result[pair.Key] = value;
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Holds one numeric factor's controls plus the delegates that reach its band. Thresholds
        /// is indexed 0–5 in GetThreshold and SetThreshold order.
        /// </summary>
        private sealed class Row
        {
            public string Key, LabelKey;
            public Func<SpeciesTolerance, NumericTolerance> Get;
            public Action<SpeciesTolerance, NumericTolerance> Set;
            public readonly TextBox[] Thresholds = new TextBox[6];
            public ComboBox Confidence;
            public TextBox Source;
        }

        /// <summary>
        /// Creates a row at the grid's next row index and places the label, six threshold boxes,
        /// confidence combo and source box in columns 0–8. It then registers the row in _rows for
        /// Load and Commit.
        /// </summary>
        private void AddNumericRow(Grid grid, string key, string labelKey,
            Func<SpeciesTolerance, NumericTolerance> get, Action<SpeciesTolerance, NumericTolerance> set)
        {
            int row = grid.RowDefinitions.Count;
            AddRowDefinition(grid);
            var r = new Row { Key = key, LabelKey = labelKey, Get = get, Set = set };

            var label = CzText.Label(LocalizationService.T(labelKey));
            label.VerticalAlignment = VerticalAlignment.Center;
            AddCell(grid, row, 0, label);

            for (int i = 0; i < 6; i++)
            {
                var box = new TextBox { Margin = new Thickness(0, 0, 4, 4) };
                box.SetResourceReference(FrameworkElement.StyleProperty, "CZ.TextBox.Numeric");
                r.Thresholds[i] = box;
                AddCell(grid, row, 1 + i, box);
            }

            r.Confidence = new ComboBox { Margin = new Thickness(0, 0, 4, 4) };
            foreach (var c in Confidences) r.Confidence.Items.Add(c);
            AddCell(grid, row, 7, r.Confidence);

            r.Source = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
            // The source box reuses the numeric style but sets its alignment back to the left for
            // free text.
            r.Source.SetResourceReference(FrameworkElement.StyleProperty, "CZ.TextBox.Numeric");
            r.Source.TextAlignment = TextAlignment.Left;
            AddCell(grid, row, 8, r.Source);

            _rows.Add(r);
        }

        private static void AddRowDefinition(Grid grid)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        private static void AddCell(Grid grid, int row, int column, UIElement element)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// The index order is lethal min, tol min, opt min, opt max, tol max, lethal max, and any
        /// index outside 0–4 maps to lethal max. A null band reads as every threshold null.
        /// </summary>
        private static double? GetThreshold(NumericTolerance t, int index)
        {
            if (t == null) return null;
            switch (index) { case 0: return t.LethalMin; case 1: return t.TolMin; case 2: return t.OptMin; case 3: return t.OptMax; case 4: return t.TolMax; default: return t.LethalMax; }
        }

        /// <summary>
        /// Mirrors GetThreshold's index order. The band must not be null; Commit only calls this on
        /// an existing or newly created band.
        /// </summary>
        private static void SetThreshold(NumericTolerance t, int index, double? value)
        {
            switch (index) { case 0: t.LethalMin = value; break; case 1: t.TolMin = value; break; case 2: t.OptMin = value; break; case 3: t.OptMax = value; break; case 4: t.TolMax = value; break; default: t.LethalMax = value; break; }
        }

        /// <summary>
        /// Formats in the invariant culture with at most four decimal places and no trailing zeros,
        /// so 3.0 shows as "3" and 0.123456 as "0.1235".
        /// </summary>
        private static string Fmt(double? value) =>
            !value.HasValue ? string.Empty : value.Value.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Blank or whitespace text means the value was cleared and returns null. Text that fails
        /// invariant-culture parsing, such as "1,5", returns the previous value instead of erasing
        /// it.
        /// </summary>
        private static double? ParseOrKeep(string text, double? previous)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : previous;
        }
    }
}
