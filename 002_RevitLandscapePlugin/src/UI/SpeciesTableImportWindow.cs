/*
 * Two dialog windows live here. The first maps the columns of a CSV or XLSX table to species
 * fields, runs the import and adds each resulting species to the plant library. It then reports
 * which rows were skipped and which values were refused. The second collects the settings of a
 * greenhouse or shade structure, for placing a new one or editing an existing one. It validates
 * every field together when the primary button is pressed and exposes the accepted values as
 * properties for the caller to read once the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    // Opens a spreadsheet of plants the user already has and adds the species to the library.
    public sealed class SpeciesTableImportWindow : CzDialogWindow
    {
        // What landed, so the caller can report it and notice a new species.
        public List<PlantSpeciesData> Added { get; } = new List<PlantSpeciesData>();

        // Every control that guesses which column holds which submission field.
        private readonly List<(int Column, ComboBox Pick)> _picks = new List<(int, ComboBox)>();
        /// <summary>
        /// Shows the outcome of the import, or the message asking for a name column to be mapped.
        /// </summary>
        private readonly TextBlock _result;

        /// <summary>Reads the table at <paramref name="path"/> (CSV or XLSX); its first row holds
        /// the headers.</summary>
        public SpeciesTableImportWindow(Window owner, PlantLibrary library, PlantSpeciesData example, string path)
            : this(path, Core.Management.SensorImport.ReadTable(path), example, library)
        {
            // The table is read before the window is built, so a file that cannot be read fails
            // here and no window appears.
            Owner = owner;
        }

        /// <summary>
        /// Treats the table's first row as the header row (index 0). An empty table gives no
        /// headers and so no column pickers.
        /// </summary>
        private SpeciesTableImportWindow(string path, List<string[]> table, PlantSpeciesData example, PlantLibrary library)
            : this(path, table.Count > 0 ? table[0] : new string[0], table, 0, new List<string>(), example, library)
        {
        }

        /// <summary>
        /// The header index tells which row of rows holds the headers; the rows after it are the
        /// data shown in the count and preview.
        /// </summary>
        public SpeciesTableImportWindow(string path, string[] headers, List<string[]> rows, int header,
                                        List<string> warnings, PlantSpeciesData example, PlantLibrary library)
            : base("Import species from a table",
                   "Each row becomes a plant, name checked against the internet (GBIF: the generated botanical guide and icon). " +
                   "Already-known names are skipped. Values the AI cannot defend stay empty for a botanist to fill.",
                   CzDialogSize.Large)
        {
            // The footer holds Help, Import and Close, in that order; Import is wired further
            // down, once the pickers and result text exist.
            var top = CzButtons.Primary("Import");
            var bottom = CzButtons.Secondary("Close");
            bottom.Click += delegate { Close(); };
            SetFooterButtons(CzButtons.Secondary("Help"), top, bottom);

            // Map your columns to the submission fields. A header that names a field (ph,
            // watering, spacing_x_cm...) is taken as its own column automatically.
            var catalogue = new Grid();
            CzFormGrid.AddSection(catalogue, "Map your columns to the submission fields");
            catalogue.Children.Add(CzText.Hint("Only the name and the common name are required. Leave a column on (do not import) when it has nothing useful.", true));
            // The field list must be set before the pickers are created, because each picker is
            // filled from it and preselected by guessing from the header text.
            CzPick.Fields = SpeciesTableImport.Fields(example);
            for (int i = 0; i < headers.Length; i++)
            {
                int column = i;                              // captured per field
                var pick = CzPick.Field(CzPick.GuessField(headers[i]));
                _picks.Add((column, pick));
                CzFormGrid.AddControlRow(catalogue, Tr.F("column {0}", i + 1) + ": "
                    + (headers[i].Length > 0 ? headers[i] : Tr.T("(no name)")), pick);
            }
            AddBodySection(catalogue);

            // The count, the preview and the notice read the rows below the header; the import
            // reads them all, so it names the file's rows.
            var data = rows.Skip(header + 1).ToList();
            // Every data row counts as a value, but only rows with a non-blank first cell count as
            // species; for example, 10 data rows with 2 blank first cells read "10 values - 8 of
            // them are species".
            AddBodySection(CzText.Hint(Path.GetFileName(path) + " - " + Tr.F("{0} values", data.Count)
                + " - " + Tr.F("{0} of them are species", data.Count(r => r.Length > 0 && (r[0] ?? string.Empty).Trim().Length > 0)) + ".", true));

            var preview = new Grid();
            CzFormGrid.AddSection(preview, "Preview");
            // Lists at most the first 6 data rows by their first cell and marks the names the
            // library already contains.
            int show = Math.Min(data.Count, 6);
            for (int i = 0; i < show; i++)
            {
                string first = data[i].Length > 0 ? data[i][0] : string.Empty;
                preview.Children.Add(CzText.Hint((i + 1) + ". " + (first.Length > 0 ? first : Tr.T("(no name)"))
                    + (!string.IsNullOrWhiteSpace(first) && library.Contains(first) ? "   - " + Tr.T("already in the library") : string.Empty), true));
            }
            // The warning appears only when more than 30 rows have a non-blank first cell; blank
            // rows do not count toward that limit.
            if (data.Count(r => r.Length > 0 && !string.IsNullOrWhiteSpace(r[0])) > 30)
                preview.Children.Add(CzText.Hint(Tr.T("Large file - it will be split across several internet searches."), true));
            AddBodySection(preview);

            _result = CzText.Hint(string.Empty, true);
            _result.TextWrapping = TextWrapping.Wrap;
            AddBodySection(_result);

            top.Click += delegate
            {
                // Keeps only pickers whose selected item carries a string tag, keyed by column
                // index. Several columns may still point at the same field.
                var assignment = _picks.Where(p => p.Pick.SelectedItem is ComboBoxItem ci && ci.Tag is string)
                                       .ToDictionary(p => p.Column, p => (string)((ComboBoxItem)p.Pick.SelectedItem).Tag);
                // Needs at least one column mapped to the scientific or the common name; otherwise
                // nothing is imported and only this message is shown.
                if (!assignment.Values.Any(v => v == "scientific_name" || v == "common_name"))
                {
                    _result.Text = Tr.T("Match at least the scientific name or the common name.");
                    return;
                }

                // Each returned row either has a Species or, when Species is null, a Problem
                // explaining why it was skipped; refused fields are recorded per row in both
                // cases.
                List<SpeciesTableRow> outcome = SpeciesTableImport.Run(rows, header, assignment,
                                                                       example, Path.GetFileName(path));
                foreach (var row in outcome.Where(x => x.Species != null))
                {
                    // The id is built from the scientific name, falling back to the common name,
                    // plus the variety. The predicate lets NewId test candidates against ids
                    // already in the library.
                    row.Species.Id = AiSpeciesAnswer.NewId(row.Species.ScientificName ?? row.Species.CommonName,
                                                           row.Species.Variety,
                                                           id => library.Contains(id));
                    // Species are added as soon as they come back, so the library and Added list
                    // already hold them before the summary is written.
                    library.AddOrReplace(row.Species);
                    Added.Add(row.Species);
                }

                // One line per refused field, giving the row, the field path and the reason text
                // from AiSpeciesWindow.
                List<string> refused = outcome.SelectMany(x => x.Fields.Where(f => f.Refused)
                    .Select(f => Tr.F("row {0}", x.Row) + ": " + f.Path + " - " + AiSpeciesWindow.Reason(f))).ToList();
                // Skipped rows come first in the detail list, refused values after them.
                List<string> skipped = outcome.Where(x => x.Species == null)
                    .Select(x => Tr.F("row {0}", x.Row) + ": " + Tr.T(x.Problem)).ToList();

                // At most 12 detail lines follow the totals. With 3 skipped rows and 15 refused
                // values, all 3 skips and the first 9 refusals are shown, then "...".
                _result.Text = Tr.F("{0} species added, {1} rows skipped, {2} values refused.",
                    Added.Count, skipped.Count, refused.Count)
                    + (skipped.Count + refused.Count > 0
                        ? "\n" + string.Join("\n", skipped.Concat(refused).Take(12)) + (skipped.Count + refused.Count > 12 ? "\n..." : string.Empty)
                        : string.Empty);
                // Import works once per window; a second click would run the whole table again and
                // add every species a second time under new ids.
                top.IsEnabled = false;
            };
        }
    }

    /// <summary>
    /// Shows greenhouse fields or shade fields depending on the kind. The output properties are
    /// filled only by a successful TryAccept, and the ones for the other kind keep their defaults.
    /// </summary>
    public sealed class StructureSetupDialog : CzDialogWindow
    {
        private readonly StructureKind _kind;
        private readonly bool _isEdit;
        private readonly TextBlock _statusText;

        private readonly TextBox _nameBox;
        private readonly TextBox _heightBox;

        /// <summary>
        /// Created only for a greenhouse; they stay null for a shade structure, and TryAccept reads
        /// them only in the greenhouse branch.
        /// </summary>
        private TextBox _tMinBox;
        private TextBox _tMaxBox;
        private TextBox _rhMinBox;
        private TextBox _rhMaxBox;
        private TextBox _glazingBox;
        private TextBox _internalShadingBox;
        private TextBox _et0Box;
        private TextBox _airBox;
        private ComboBox _pollinationCombo;

        // Shade structure.
        private ComboBox _shadingCombo;
        /// <summary>
        /// Created only for a shade structure, together with the shading combo above.
        /// </summary>
        private ComboBox _typeCombo;
        private CheckBox _coveredCheck;

        /// <summary>
        /// Exists only when placing a new structure whose footprint has not been drawn yet;
        /// PolygonOutline reads false when it is absent.
        /// </summary>
        private ComboBox _outlineCombo;

        public string StructureName { get; private set; }
        public double HeightMeters { get; private set; }
        public double TempMinC { get; private set; }
        public double TempMaxC { get; private set; }
        public double HumidityMinPercent { get; private set; }
        public double HumidityMaxPercent { get; private set; }
        public double GlazingTransmittance { get; private set; }
        public double InternalShadingPercent { get; private set; }
        public double InsideEt0Percent { get; private set; }
        public double InsideAirSpeedMs { get; private set; }
        public string PollinationMode { get; private set; }
        public double ShadingPercent { get; private set; }
        public string ShadeType { get; private set; }
        public bool CoveredFromRain { get; private set; }

        // False = rectangle (two clicks), true = polygon (click each corner in turn).
        public bool PolygonOutline => _outlineCombo != null && _outlineCombo.SelectedIndex == 1;

        /// <summary>
        /// Set by the Delete button, which closes with a true result without validating anything,
        /// so a caller must check Deleted before reading the other values.
        /// </summary>
        public bool Deleted { get; private set; }

        /// <summary>
        /// A stored type not in this list is shown and saved as the first entry.
        /// </summary>
        private static readonly string[] ShadeTypes = { "Shade net", "Shade house", "Pergola", "Other" };

        /// <summary>
        /// Existing greenhouse or shade data prefills the form; missing values fall back to the
        /// defaults written below. The name is taken from the greenhouse, then the shade, then
        /// defaultName.
        /// </summary>
        public StructureSetupDialog(StructureKind kind, string defaultName, bool isEdit = false,
                                    GreenhouseDef greenhouse = null, ShadeStructureDef shade = null,
                                    bool footprintDrawn = false, bool allowDelete = false)
            : base((isEdit ? "Edit " : "Place ") + (kind == StructureKind.Greenhouse ? "greenhouse" : "shade structure"),
                   kind == StructureKind.Greenhouse
                       ? "An enclosure whose temperature and humidity replace the project climate for every plant inside it, and whose glazing reduces the light they get."
                       : "A net, shade house or pergola that shades the plants under it by a set percentage (vertical projection - a plant is shaded if it stands inside the footprint).",
                   CzDialogSize.Small)
        {
            _kind = kind;
            _isEdit = isEdit;

            var form = CzFormGrid.Create();
            _nameBox = CzFormGrid.AddTextRow(form, "Name", greenhouse?.Name ?? shade?.Name ?? defaultName);
            _heightBox = CzFormGrid.AddNumericRow(form, "Height", "m", Fmt(greenhouse?.HeightMeters ?? shade?.HeightMeters ?? 3.0));

            if (kind == StructureKind.Greenhouse)
            {
                _tMinBox = CzFormGrid.AddNumericRow(form, "Temperature, minimum setpoint", "°C", Fmt(greenhouse?.TempMinSetpointC ?? 15));
                _tMaxBox = CzFormGrid.AddNumericRow(form, "Temperature, maximum setpoint", "°C", Fmt(greenhouse?.TempMaxSetpointC ?? 30));
                _rhMinBox = CzFormGrid.AddNumericRow(form, "Humidity, minimum setpoint", "%", Fmt(greenhouse?.HumidityMinPercent ?? 60));
                _rhMaxBox = CzFormGrid.AddNumericRow(form, "Humidity, maximum setpoint", "%", Fmt(greenhouse?.HumidityMaxPercent ?? 80));
                _glazingBox = CzFormGrid.AddNumericRow(form, "Glazing transmittance", "0-1", Fmt(greenhouse?.GlazingTransmittance ?? 0.80));
                _internalShadingBox = CzFormGrid.AddNumericRow(form, "Internal shading screen", "%", Fmt(greenhouse?.InternalShadingPercent ?? 0));
                _et0Box = CzFormGrid.AddNumericRow(form, "Evaporation inside (ET0 vs outside)", "%", Fmt(greenhouse?.InsideEt0Percent ?? 70),
                    "Glazing, still and humid air: about 60-80 % of the outside ET0");
                _airBox = CzFormGrid.AddNumericRow(form, "Air speed inside", "m/s", Fmt(greenhouse?.InsideAirSpeedMs ?? 0.5));
                _pollinationCombo = new ComboBox { ItemsSource = GreenhousePollination.All.Select(GreenhousePollination.Label).ToList() };
                // IndexOf gives -1 for a mode not in the list; Math.Max turns that into the first
                // entry.
                _pollinationCombo.SelectedIndex = Math.Max(0, Array.IndexOf(GreenhousePollination.All,
                    greenhouse?.PollinationMode ?? "none"));
                CzFormGrid.AddControlRow(form, "Pollination inside", _pollinationCombo);
            }
            else
            {
                // Editable, so the presets are suggestions only; any typed text is checked later
                // through the combo's Text.
                _shadingCombo = new ComboBox { IsEditable = true };
                foreach (string s in new[] { "30", "40", "50", "70", "90" }) _shadingCombo.Items.Add(s);
                _shadingCombo.Text = Fmt(shade?.ShadingPercent ?? 50);
                CzFormGrid.AddControlRow(form, "Shading %", _shadingCombo);

                _typeCombo = new ComboBox();
                foreach (string t in ShadeTypes) _typeCombo.Items.Add(t);
                _typeCombo.SelectedItem = shade != null && Array.IndexOf(ShadeTypes, shade.Type) >= 0
                    ? shade.Type : ShadeTypes[0];
                CzFormGrid.AddControlRow(form, "Type", _typeCombo);

                _coveredCheck = new CheckBox { IsChecked = shade?.CoveredFromRain ?? false, VerticalAlignment = VerticalAlignment.Center };
                CzFormGrid.AddControlRow(form, "Covered from rain", _coveredCheck);
            }

            // The footprint shape is asked for only when a new structure still has to be drawn;
            // when editing, or with a drawn footprint, there is nothing left to click.
            if (!isEdit && !footprintDrawn)
            {
                // Rectangle or polygon footprint.
                _outlineCombo = new ComboBox();
                _outlineCombo.Items.Add("Rectangle (two clicks)");
                _outlineCombo.Items.Add("Polygon (click each corner)");
                _outlineCombo.SelectedIndex = 0;
                CzFormGrid.AddControlRow(form, "Footprint", _outlineCombo);
            }

            AddBodySection(form);

            _statusText = CzText.Hint(string.Empty, true);
            _statusText.Visibility = Visibility.Collapsed;
            AddBodySection(_statusText);

            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            // "Next" signals that the footprint is drawn after this dialog; otherwise the values
            // are final and the button says "Save".
            var ok = CzButtons.Primary(isEdit || footprintDrawn ? "Save" : "Next");
            ok.IsDefault = true;
            // The default button runs validation instead of closing directly, so Enter also
            // validates.
            ok.Click += (s, e) => TryAccept();
            SetFooterButtons(cancel, ok);

            if (allowDelete)
            {
                var remove = CzButtons.Subtle("Delete");
                remove.Click += (s, e) => { Deleted = true; DialogResult = true; };
                SetFooterLeft(remove);
            }
        }

        /// <summary>
        /// Checks fields top to bottom and stops at the first failure, showing its message and
        /// leaving the dialog open. Properties are assigned only after every check for the chosen
        /// kind has passed.
        /// </summary>
        private void TryAccept()
        {
            if (string.IsNullOrWhiteSpace(_nameBox.Text)) { Fail("Give it a name."); return; }
            if (!TryNumber(_heightBox.Text, out double height) || height <= 0) { Fail("Height must be a positive number."); return; }

            if (_kind == StructureKind.Greenhouse)
            {
                // The minimum must be strictly below the maximum: 20 and 20 are rejected, while
                // equal humidity setpoints such as 70 and 70 are accepted below.
                if (!TryNumber(_tMinBox.Text, out double tMin) || !TryNumber(_tMaxBox.Text, out double tMax) || tMin >= tMax)
                { Fail("Temperature setpoints must be numbers with the minimum below the maximum."); return; }
                if (!TryNumber(_rhMinBox.Text, out double minP) || !TryNumber(_rhMaxBox.Text, out double maxP) || minP < 0 || maxP > 100 || minP > maxP)
                { Fail("Humidity setpoints must be between 0 and 100 %, minimum not above maximum."); return; }
                if (!TryNumber(_glazingBox.Text, out double glazing) || glazing < 0 || glazing > 1)
                { Fail("Glazing transmittance must be between 0 and 1."); return; }
                if (!TryNumber(_internalShadingBox.Text, out double internalShading) || internalShading < 0 || internalShading > 100)
                { Fail("Internal shading must be between 0 and 100 %."); return; }
                // ET0 is a percentage of the outside value and is allowed from 10 to 120, so an
                // inside value slightly above the outside one is accepted.
                if (!TryNumber(_et0Box.Text, out double insideEt0) || insideEt0 < 10 || insideEt0 > 120)
                { Fail("Evaporation inside must be between 10 and 120 % of the outside ET0."); return; }
                if (!TryNumber(_airBox.Text, out double airSpeed) || airSpeed < 0 || airSpeed > 10)
                { Fail("Air speed inside must be between 0 and 10 m/s."); return; }
                InsideEt0Percent = insideEt0;
                InsideAirSpeedMs = airSpeed;
                // Guards against a combo with no selection (index -1) by taking the first mode.
                PollinationMode = GreenhousePollination.All[Math.Max(0, _pollinationCombo.SelectedIndex)];
                TempMinC = tMin; TempMaxC = tMax; HumidityMinPercent = minP; HumidityMaxPercent = maxP;
                GlazingTransmittance = glazing; InternalShadingPercent = internalShading;
            }
            else
            {
                if (!TryNumber(_shadingCombo.Text, out double shading) || shading < 0 || shading > 100)
                { Fail("Shading must be a number between 0 and 100 %."); return; }
                ShadingPercent = shading;
                // A null or non-string selection falls back to the first shade type.
                ShadeType = _typeCombo.SelectedItem as string ?? ShadeTypes[0];
                CoveredFromRain = _coveredCheck.IsChecked == true;
            }

            StructureName = _nameBox.Text.Trim();
            HeightMeters = height;
            // Setting DialogResult closes the dialog and returns true to the caller.
            DialogResult = true;
        }

        /// <summary>
        /// Reveals the status line, which stays collapsed until the first failure.
        /// </summary>
        private void Fail(string text) { _statusText.Text = text; _statusText.Visibility = Visibility.Visible; }

        /// <summary>
        /// Parses with the invariant culture and Float styles, so the decimal separator must be a
        /// point: "0.8" parses, "0,8" fails and shows that field's message.
        /// </summary>
        private static bool TryNumber(string text, out double value)
            => double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Writes at most two decimals in the same invariant format TryNumber reads back: 3.0 shows
        /// as "3", 0.80 as "0.8", 1.234 as "1.23".
        /// </summary>
        private static string Fmt(double value)
            => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
