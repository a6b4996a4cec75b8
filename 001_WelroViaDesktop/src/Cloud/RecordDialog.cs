/*
 * Lets a user add a history entry to a tree or a parcel, and lists a parcel's entries.
 * RecordDialog fills a form from the Fields table for the chosen kind. On Save it leaves Type,
 * Date and Data for the caller to read. ParcelHistoryWindow opens that dialog in parcel mode,
 * saves the result through CloudClient and reloads its list. Load fetches the parcel's records,
 * adds per-year harvest totals, then writes one row per record. Label and Summary turn each record
 * back into readable text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud
{
    /// <summary>Adds an entry to the history of a tree or a parcel. Kind and date on top, the usual
    /// fields of the chosen kind below, then a free note.</summary>
    public sealed class RecordDialog : CzDialogWindow
    {
        /// <summary>
        /// Kinds offered for a single tree, as (stored type, shown label). Every type here must
        /// also be a key of Fields, because Build and Save index Fields with it directly.
        /// </summary>
        public static readonly (string type, string label)[] Types =
        {
            ("harvest", "Harvest"),
            ("treatment", "Treatment (pesticide, fungicide)"),
            ("issue", "Issue (pest, disease, damage)"),
            ("fertilization", "Fertiliser"), ("irrigation", "Irrigation"), ("pruning", "Pruning"),
            ("grafting", "Grafting"), ("observation", "Observation (bloom, fruit set...)"),
            ("planting", "Planting / replanting"), ("note", "Note"),
        };

        /// <summary>What can be recorded on a whole parcel: the individual trees have their own
        /// history, everything done to all of it (or laid out in it) lives on the parcel.</summary>
        public static readonly (string type, string label)[] ParcelTypes =
        {
            ("sowing", "Sowing / planting"), ("soil_work", "Soil work (ploughing, harrowing...)"),
            ("irrigation", "Irrigation"), ("fertilization", "Fertiliser"),
            ("treatment", "Treatment (pesticide, herbicide, fungicide)"), ("harvest", "Harvest"),
            ("soil_test", "Soil or water test"), ("issue", "Issue (pest, disease, damage)"),
            ("observation", "Observation (emergence, bloom...)"), ("note", "Note"),
        };

        /// <summary>
        /// Fields shown for each kind, in display order, which is also the order Summary joins them
        /// in. A non-null unit makes the row numeric, allows the value to be stored as a double,
        /// and puts the unit after it in Summary. A null unit means free text. "note" has no
        /// fields, so only the shared note box is left.
        /// </summary>
        private static readonly Dictionary<string, (string key, string label, string? unit)[]> Fields =
            new Dictionary<string, (string, string, string?)[]>
            {
                ["sowing"] = new[] { ("crop", "Crop / variety", null as string), ("seed_kg", "Seed", "kg"),
                    ("area_m2", "Area sown", "m²") },
                ["soil_work"] = new[] { ("kind", "Work (ploughing, harrowing, levelling...)", null as string),
                    ("depth_cm", "Depth", "cm") },
                ["soil_test"] = new[] { ("ece", "Soil salinity ECe", "dS/m"), ("ph", "pH", null as string),
                    ("water_ec", "Water salinity EC", "dS/m"), ("lab", "Laboratory", null as string) },
                ["harvest"] = new[] { ("kg", "Quantity", "kg"), ("quality", "Quality / grade", null as string) },
                ["treatment"] = new[] { ("product", "Product", null as string),
                    ("active_ingredient", "Active ingredient", null as string), ("dose", "Dose", null as string),
                    ("target", "Against", null as string), ("pre_harvest_days", "Days before harvest allowed", "days") },
                ["issue"] = new[] { ("problem", "Problem", null as string),
                    ("severity", "Severity (low, medium, high)", null as string) },
                ["fertilization"] = new[] { ("product", "Product", null as string), ("dose", "Dose", null as string) },
                ["irrigation"] = new[] { ("liters", "Water", "L"), ("hours", "Duration", "h") },
                ["pruning"] = new[] { ("kind", "Kind (formation, maintenance, rejuvenation)", null as string) },
                ["grafting"] = new[] { ("scion", "Variety grafted", null as string),
                    ("method", "Method (cleft, crown, bud...)", null as string),
                    ("success", "Took? (yes / no / to check)", null as string) },
                ["observation"] = new[] { ("stage", "Stage (bud, bloom, fruit set, ripening...)", null as string) },
                ["planting"] = new[] { ("origin", "Nursery / origin", null as string) },
                ["note"] = Array.Empty<(string, string, string?)>(),
            };

        public string Type { get; private set; }
        public string Date { get; private set; }
        public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Looks the type up in the tree kinds first, then the parcel kinds. The label is cut at
        /// the first " (" or " /", so "Treatment (pesticide, fungicide)" gives "Treatment" and
        /// "Sowing / planting" gives "Sowing". A type found in neither list is returned unchanged.
        /// </summary>
        public static string Label(string type) =>
            (Types.FirstOrDefault(t => t.type == type).label
             ?? ParcelTypes.FirstOrDefault(t => t.type == type).label)?.Split(new[] { " (", " /" }, StringSplitOptions.None)[0]
            ?? type;

        /// <summary>What an entry of the history says in one line, for the rows of the histories.</summary>
        public static string Summary(CloudRecord r)
        {
            // A record whose type has no field list shows only its note, or nothing.
            if (!Fields.TryGetValue(r.Type ?? string.Empty, out var def))
            {
                return r.Text("note") ?? string.Empty;
            }
            // Keeps only the fields with a value and adds the unit where there is one. A harvest
            // with kg "120" and quality "A" gives the parts "120 kg" and "A".
            var parts = def.Select(f => new { f, v = r.Text(f.key) })
                .Where(x => !string.IsNullOrEmpty(x.v)).Select(x => x.v + (x.f.unit != null ? " " + x.f.unit : string.Empty))
                .ToList();
            // The free note always comes last, after the typed fields, so the example above with a
            // note becomes "120 kg · A · late picking".
            if (!string.IsNullOrEmpty(r.Text("note"))) { parts.Add(r.Text("note")); }
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// With parcel set, the kind list comes from ParcelTypes instead of Types; the two lists
        /// differ in most kinds.
        /// </summary>
        public RecordDialog(string plantLabel, bool parcel = false)
            : base("Add to the history", plantLabel, CzDialogSize.Medium)
        {
            var kind = new ComboBox { Height = 32 };
            foreach (var (type, label) in parcel ? ParcelTypes : Types)
            {
                kind.Items.Add(new ComboBoxItem { Content = label, Tag = type });
            }
            // Build reads the selected item's Tag, so an item must be selected before Build first
            // runs.
            kind.SelectedIndex = 0;
            var date = new DatePicker { SelectedDate = DateTime.Today, Height = 32 };

            var form = CzFormGrid.Create();
            CzFormGrid.AddControlRow(form, "What", kind);
            CzFormGrid.AddControlRow(form, "Date", date);
            AddBodySection(form);

            var fields = new ContentControl();
            AddBodySection(fields);
            // Maps field key to input box for the kind shown now; Save reads only these boxes.
            var boxes = new Dictionary<string, TextBox>();
            void Build()
            {
                // Clearing drops the boxes of the previous kind. Without it, values typed before
                // switching kind would be saved under the new kind.
                boxes.Clear();
                var f = CzFormGrid.Create();
                var def = Fields[(string)((ComboBoxItem)kind.SelectedItem).Tag];
                foreach (var (key, label, unit) in def)
                {
                    boxes[key] = unit != null ? CzFormGrid.AddNumericRow(f, label, unit) : CzFormGrid.AddTextRow(f, label);
                }
                fields.Content = f;
            }
            // Each change of kind rebuilds the whole field section; text typed in the old fields
            // is discarded.
            kind.SelectionChanged += (s, e) => Build();
            // Called once at construction so the fields of the default first kind are visible
            // before any change.
            Build();

            var note = new TextBox { Height = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var noteForm = CzFormGrid.Create();
            CzFormGrid.AddControlRow(noteForm, "Note", note);
            AddBodySection(noteForm);

            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            var save = CzButtons.Primary("Save");
            save.IsDefault = true;
            save.Click += (s, e) =>
            {
                // Type and Date are set only here, so after a cancelled dialog they stay unset and
                // Data stays empty.
                Type = (string)((ComboBoxItem)kind.SelectedItem).Tag;
                // A cleared date picker falls back to today. The invariant yyyy-MM-dd format keeps
                // stored dates sortable and lets the history read the year from the first four
                // characters.
                Date = (date.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var kv in boxes)
                {
                    var text = kv.Value.Text.Trim();
                    // Blank fields are left out of Data entirely rather than stored as empty
                    // strings.
                    if (text.Length == 0) { continue; }
                    // The comma becomes a dot, so "2,5" parses as 2.5. The value is stored as a
                    // number only when the field has a unit; a Product typed as "12" stays the
                    // string "12".
                    Data[kv.Key] = double.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out var n)
                                   && Fields[Type].First(f => f.key == kv.Key).unit != null
                        ? (object)n : text;
                }
                // The note goes under the "note" key, the same key Summary reads back.
                if (!string.IsNullOrWhiteSpace(note.Text)) { Data["note"] = note.Text.Trim(); }
                // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
                DialogResult = true;
            };
            SetFooterButtons(cancel, save);
        }
    }

    /// <summary>The history of a parcel: the work done on it as a whole (sowing, soil work, irrigation,
    /// fertiliser, treatments, harvests), kept apart from what each plant in it went through, and a
    /// line for the harvest of each year that has one.</summary>
    public sealed class ParcelHistoryWindow : CzDialogWindow
    {
        /// <summary>
        /// Identify the parcel for loading and saving; the name is also the subtitle of the record
        /// dialog.
        /// </summary>
        private readonly string _siteId, _parcelId, _name;
        private readonly bool _canWrite;
        private readonly StackPanel _list = new StackPanel();

        public ParcelHistoryWindow(string siteId, string parcelId, string name, bool canEdit)
            : base("History of " + name, "Work done on the parcel as a whole: sowing, soil work, irrigation, "
                   + "fertiliser, treatments, harvests and tests. The plants keep their own history.", CzDialogSize.Large)
        {
            _siteId = siteId; _parcelId = parcelId; _name = name; _canWrite = canEdit;
            AddBodySection(_list);

            var close = CzButtons.Secondary("Close");
            close.IsCancel = true;
            close.Click += (s, e) => Close();
            // Without edit rights only Close is offered, and the empty-list hint leaves out the +
            // Record wording.
            if (canEdit)
            {
                var add = CzButtons.Primary("+ Record");
                add.Click += async (s, e) =>
                {
                    // Parcel mode, so only parcel kinds can be recorded here.
                    var dlg = new RecordDialog(_name, parcel: true) { Owner = this };
                    if (dlg.ShowDialog() != true) { return; }
                    try
                    {
                        // The parcel id goes in the last argument. After a successful save the
                        // whole list is fetched again rather than patched locally. A save error
                        // shows as a toast and leaves the list as it was.
                        await CloudClient.Current.SaveRecordAsync(_siteId, null, dlg.Type, dlg.Date, dlg.Data, _parcelId);
                        await Load();
                    }
                    catch (CloudException ex) { CzToast.Show("History: " + ex.Message, CzToastKind.Error); }
                };
                SetFooterButtons(close, add);
            }
            else { SetFooterButtons(close); }
            // The first fetch waits until the window is loaded, so the loading text has a panel to
            // appear in.
            Loaded += async (s, e) => await Load();
        }

        private async System.Threading.Tasks.Task Load()
        {
            // Load runs again after each save, so the panel is emptied first to avoid duplicate
            // rows.
            _list.Children.Clear();
            _list.Children.Add(WelroVia.Desktop.Shell.ShellUi.Text("Loading the history...", 13, brushKey: "CZ.Brush.InkMuted"));
            List<CloudRecord> recs;
            try { recs = await CloudClient.Current.ParcelRecordsAsync(_siteId, _parcelId); }
            catch (CloudException ex)
            {
                // On a fetch error the loading text is replaced by the error message and nothing
                // else is shown.
                _list.Children.Clear();
                _list.Children.Add(WelroVia.Desktop.Shell.ShellUi.Text(ex.Message, 13, brushKey: "CZ.Brush.InkMuted", wrap: true));
                return;
            }
            _list.Children.Clear();

            // Year is the first four characters of Date. A kg value that does not parse counts as
            // 0, and years whose total is 0 are dropped. Entries dated 2023-06-01 with 80 kg and
            // 2023-09-10 with 40 kg give "2023: 120 kg".
            var harvestByYear = recs.Where(r => r.Type == "harvest" && r.Date?.Length >= 4)
                .GroupBy(r => r.Date.Substring(0, 4)).Select(g => (year: g.Key,
                    kg: g.Sum(r => double.TryParse(r.Text("kg"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var k) ? k : 0)))
                .Where(x => x.kg > 0).OrderBy(x => x.year).ToList();
            if (harvestByYear.Count > 0)
            {
                _list.Children.Add(WelroVia.Desktop.Shell.ShellUi.Text("Harvest by year", 12, FontWeights.SemiBold, "CZ.Brush.InkMuted"));
                _list.Children.Add(WelroVia.Desktop.Shell.ShellUi.Text(
                    string.Join("   ", harvestByYear.Select(h => $"{h.year}: {h.kg:#,##0} kg")), 14, FontWeights.SemiBold,
                    "CZ.Brush.Ink", wrap: true));
                _list.Children.Add(WelroVia.Desktop.Shell.ShellUi.Rule());
            }

            // The harvest block needs at least one record, so an empty history shows only this
            // hint.
            if (recs.Count == 0)
            {
                _list.Children.Add(WelroVia.Desktop.Shell.ShellUi.Text(
                    _canWrite ? "Nothing recorded yet: + Record adds the first entry." : "Nothing recorded yet.",
                    13, brushKey: "CZ.Brush.InkMuted", wrap: true));
            }
            // Rows keep the order the records were returned in; no sorting happens here.
            foreach (var r in recs)
            {
                var row = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) };
                row.Inlines.Add(new System.Windows.Documents.Run(r.Date + "   ")
                {
                    Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted")
                });
                row.Inlines.Add(new System.Windows.Documents.Run(RecordDialog.Label(r.Type)) { FontWeight = FontWeights.SemiBold });
                var body = RecordDialog.Summary(r);
                // An empty summary adds no separator, so the row ends at the label.
                if (body.Length > 0) { row.Inlines.Add(new System.Windows.Documents.Run(" · " + body)); }
                // The author is muted and added last, only when one is recorded.
                if (!string.IsNullOrEmpty(r.Author))
                {
                    row.Inlines.Add(new System.Windows.Documents.Run(" · " + r.Author)
                    {
                        Foreground = (System.Windows.Media.Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted")
                    });
                }
                _list.Children.Add(row);
            }
        }
    }
}
