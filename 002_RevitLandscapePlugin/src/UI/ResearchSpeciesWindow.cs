/*
 * Drives a dialog that looks up a plant name on a remote library service, starts and polls a
 * research job when needed, shows the entry's fields with their sources, and imports the ticked
 * fields as a species. Find sets the shared state (_entryId, _pendingCandidate, the choice list)
 * that Research reads to build its request. Both of them end in ShowEntry, which stores the entry
 * JSON and fills the field grid. Import then reads that stored JSON and the grid's ticks, and
 * records a version pin that CheckUpdates later compares with the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Research a species from the WelroVia library service: find it (in any
    /// language), watch its fields fill in with sources shown next to each one (opens the
    /// source on click), untick the ones you do not want, and add the entry to your library.
    /// </summary>
    public sealed class ResearchSpeciesWindow : Controls.CzAnalysisResultsWindow
    {
        /// <summary>
        /// Receives the imported species; may be null, in which case Import still pins the entry
        /// but hands the species to no one.
        /// </summary>
        private readonly Action<PlantSpeciesData> _onImport;
        private readonly TextBox _name, _cultivar, _region, _url, _key;
        private readonly ListBox _choices;
        private readonly TextBlock _progress, _header;
        private readonly DataGrid _fields;
        private readonly Button _researchButton, _importButton;
        /// <summary>
        /// Replaced when the settings are saved, so calls after a save use a client created after
        /// the new URL and key were stored.
        /// </summary>
        private LibraryServiceClient _client;
        /// <summary>
        /// Set by Find or Research and reused by ShowEntry, Import and the next Research when a
        /// response carries no entry id.
        /// </summary>
        private string _entryId;
        /// <summary>
        /// The client-format entry text from the last ShowEntry; Import parses it, so importing
        /// depends on an entry having been shown first.
        /// </summary>
        private string _entryJson;
        /// <summary>
        /// Candidate from a "research" answer of Find; cleared on every Find so a stale candidate
        /// is never sent.
        /// </summary>
        private JsonObject _pendingCandidate;

        public ResearchSpeciesWindow(Action<PlantSpeciesData> onImport)
            : base("Research a species (WelroVia library)", 220, 100, CzDialogSize.Large)
        {
            _onImport = onImport;
            // The stored key may be null, so it is shown as an empty box.
            var (savedUrl, savedKey) = UiSettingsService.GetLibraryService();

            var conn = CzFormGrid.Create();
            _url = CzFormGrid.AddTextRow(conn, "Library service", savedUrl, null);
            _key = CzFormGrid.AddTextRow(conn, "Your key", savedKey ?? string.Empty, null);
            var save = CzButtons.Subtle("Save");
            save.Click += (s, e) =>
            {
                UiSettingsService.SetLibraryService(_url.Text.Trim(), _key.Text.Trim());
                _client = new LibraryServiceClient();
                StatusLabel.Text = "Saved.";
            };
            var connPanel = new StackPanel();
            connPanel.Children.Add(conn);
            connPanel.Children.Add(save);
            AddSection(CzGroup.Create("Connection", connPanel), 12);

            var find = CzFormGrid.Create();
            _name = CzFormGrid.AddTextRow(find, "Plant name (any language)", string.Empty, "e.g. olivier, زيتون, Olea europaea");
            _cultivar = CzFormGrid.AddTextRow(find, "Cultivar (optional)", string.Empty, null);
            _region = CzFormGrid.AddTextRow(find, "Region / country (optional)", string.Empty, null);
            AddSection(find, 4);

            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var findButton = CzButtons.Secondary("Find");
            findButton.Click += async (s, e) => await Find();
            _researchButton = CzButtons.Primary("Research it");
            _researchButton.IsEnabled = false;
            _researchButton.Click += async (s, e) => await Research();
            var check = CzButtons.Subtle("Check the project's library versions");
            check.Click += async (s, e) => await CheckUpdates();
            foreach (var b in new[] { findButton, _researchButton, check })
            {
                b.Margin = new Thickness(0, 0, 8, 0);
                bar.Children.Add(b);
            }
            AddSection(bar, 12);

            _choices = new ListBox { MaxHeight = 140, Visibility = Visibility.Collapsed };
            // In the "choices" case, Research becomes available only once the user picks a match.
            _choices.SelectionChanged += (s, e) => _researchButton.IsEnabled = _choices.SelectedItem != null;
            AddSection(_choices, 12);

            _progress = CzText.Body(string.Empty, muted: true);
            AddSection(_progress, 6);
            _header = CzText.Section(string.Empty);
            AddSection(_header, 4);
            _fields = CzResultsTable.Create();
            _fields.AutoGenerateColumns = false;
            _fields.IsReadOnly = false;
            _fields.MaxHeight = 360;
            // PropertyChanged pushes each tick into the row at once rather than when the cell edit
            // is committed, so Import sees the ticks even if the user never leaves the cell.
            _fields.Columns.Add(new DataGridCheckBoxColumn { Header = "Add", Binding = new System.Windows.Data.Binding("Include") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
            foreach (var (header, prop) in new[] { ("Field", "Label"), ("Value", "Value"), ("Status", "Status") })
            {
                _fields.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(prop), IsReadOnly = true });
            }
            // Text colour is bound per row to FieldRow.ConfidenceBrush, so each cell is coloured
            // by its own confidence value.
            _fields.Columns.Add(new DataGridTextColumn
            {
                Header = "Confidence",
                Binding = new System.Windows.Data.Binding("Confidence"),
                IsReadOnly = true,
                ElementStyle = new Style(typeof(TextBlock))
                {
                    Setters =
                    {
                        new Setter(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("ConfidenceBrush")),
                        new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold),
                    },
                },
            });

            // The source cell is built in code as a link-styled TextBlock whose tooltip is the
            // cited passage; a click passes the displayed URL text to OpenUrl.
            var sourceFactory = new FrameworkElementFactory(typeof(TextBlock));
            sourceFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Source"));
            sourceFactory.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Cited"));
            sourceFactory.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.RoyalBlue);
            sourceFactory.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
            sourceFactory.SetValue(CursorProperty, System.Windows.Input.Cursors.Hand);
            sourceFactory.AddHandler(UIElement.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((s, e) => OpenUrl(((TextBlock)s).Text)));
            _fields.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Source",
                CellTemplate = new DataTemplate { VisualTree = sourceFactory },
            });
            AddSection(_fields, 12);

            _importButton = CzButtons.Primary("Add to my library");
            _importButton.IsEnabled = false;
            _importButton.Click += async (s, e) => await Import();
            var close = CzButtons.Secondary("Close");
            close.Click += (s, e) => Close();
            AddButtonRow(_importButton, close);

            _client = new LibraryServiceClient();
            // Research requests queued while offline are sent once the window is loaded.
            Loaded += async (s, e) => await FlushQueue();
        }

        private static void OpenUrl(string url)
        {
            // Only text starting with "http" (case-insensitive) reaches the shell, so empty or
            // non-web source values do nothing when clicked.
            if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            // Failures to launch a browser are ignored, so a click on a bad link only does
            // nothing.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private async Task FlushQueue()
        {
            // Skips the network call when nothing is queued or no key is set; errors below are
            // ignored so opening the window never fails on them.
            if (LibraryServiceClient.Queued().Count == 0 || !_client.HasKey) return;
            try
            {
                int sent = await _client.FlushQueue();
                if (sent > 0) StatusLabel.Text = $"{sent} research request(s) made offline were sent.";
            }
            catch (Exception) { }
        }

        private async Task Find()
        {
            // Clears the results of the previous lookup first, so a failed or empty lookup leaves
            // no old choices or candidate selectable.
            _choices.Items.Clear();
            _choices.Visibility = Visibility.Collapsed;
            _researchButton.IsEnabled = false;
            _pendingCandidate = null;
            if (string.IsNullOrWhiteSpace(_name.Text)) { StatusLabel.Text = "Type a plant name."; return; }
            StatusLabel.Text = "Looking in the library...";
            try
            {
                JsonNode result = await _client.Resolve(_name.Text.Trim(), _cultivar.Text.Trim(), _region.Text.Trim());
                string status = (string)result["status"];
                switch (status)
                {
                    case "verified":
                    // Only a draft can be researched further; a verified entry is shown with the
                    // button left disabled.
                    case "draft": _entryId = (string)result["entry_id"]; await ShowEntry(_entryId); _researchButton.Content = "Research missing fields";
                        _researchButton.IsEnabled = status == "draft";
                        StatusLabel.Text = status == "verified"
                            ? "A verified entry exists - no research needed."
                            : "An AI draft exists. You can use it now, or research the missing fields.";
                        break;
                    case "choices":
                        foreach (JsonNode c in (JsonArray)result["choices"])
                            _choices.Items.Add(new ListBoxItem { Content = $"{c["scientific_name"]} - {c["family"]} ({c["via"]})", Tag = c.DeepClone() });
                        _choices.Visibility = Visibility.Visible;
                        _researchButton.Content = "Research it";
                        StatusLabel.Text = "Several plants match - pick one, then Research it.";
                        break;
                    case "research":
                        // The same detached copy is kept here, so Research can send it after Find
                        // has finished.
                        _pendingCandidate = result["candidate"]?.DeepClone()?.AsObject();
                        _researchButton.Content = "Research it";
                        _researchButton.IsEnabled = true;
                        StatusLabel.Text = $"Not in the library yet: {result["candidate"]?["scientific_name"]}"
                            + (string.IsNullOrEmpty(_cultivar.Text) ? string.Empty : $" '{_cultivar.Text}'")
                            + ". Research it? (uses one research request of your plan)";
                        break;
                    default:
                        StatusLabel.Text = "No plant of that name was found - check the spelling or try the scientific name.";
                        break;
                }
            }
            catch (HttpRequestException)
            {
                // Only the typed name, cultivar and region are queued; FlushQueue sends them the
                // next time the window loads.
                LibraryServiceClient.Enqueue(_name.Text.Trim(), _cultivar.Text.Trim(), _region.Text.Trim());
                StatusLabel.Text = "Offline: the request was queued and will be sent the next time this window opens.";
            }
            catch (Exception ex) { StatusLabel.Text = "The library service: " + ex.Message; }
        }

        private async Task Research()
        {
            if (!_client.HasKey) { StatusLabel.Text = "Enter your key (Connection) first."; return; }
            var chosen = (_choices.SelectedItem as ListBoxItem)?.Tag as JsonNode;
            // Precedence: a selected choice, then the pending candidate, then the raw typed
            // fields. For example, with no selection and no candidate, "olivier" with an empty
            // cultivar and region goes out as name, cultivar and region plus captcha_confirmed.
            object request = chosen != null ? (object)new { candidate = chosen }
                : _pendingCandidate != null ? (object)new { candidate = _pendingCandidate }
                : new { name = _name.Text.Trim(), cultivar = _cultivar.Text.Trim(), region = _region.Text.Trim(), captcha_confirmed = true };
            _researchButton.IsEnabled = false;
            try
            {
                JsonNode r = await _client.Research(request);
                string status = (string)r["status"];
                // Keeps the previous entry id when the response has none, so ShowEntry can still
                // refresh what was shown.
                _entryId = (string)r["entry_id"] ?? _entryId;
                // With no job id there is nothing to wait for, and the current entry is simply
                // shown again.
                if (r["job_id"] == null)
                {
                    await ShowEntry(_entryId);
                    StatusLabel.Text = $"Nothing to research: {status}.";
                    return;
                }
                long job = (long)r["job_id"];
                StatusLabel.Text = status == "joined"
                    ? "Someone already asked for this plant - following that research."
                    : "Research started (sources are read and cited; this takes a few minutes).";
                // Polls the job every 3 seconds; only "done", "partial" or "failed" end the loop,
                // so any other status keeps it polling.
                while (true)
                {
                    var j = await _client.Job(job);
                    // Each progress group becomes one "name: value" line; a job without groups
                    // clears the text.
                    _progress.Text = string.Join("\n", j["groups"]?.AsObject().Select(kv => $"{kv.Key}: {kv.Value}") ?? Enumerable.Empty<string>());
                    string s = (string)j["status"];
                    if (s == "done" || s == "partial" || s == "failed")
                    {
                        StatusLabel.Text = s == "failed"
                            ? "The research failed: " + j["error"]
                            : $"Research {s}. Review the fields, untick what you do not want, then Add to my library.";
                        break;
                    }
                    await Task.Delay(3000);
                }
                await ShowEntry(_entryId);
            }
            catch (HttpRequestException)
            {
                // The typed fields are queued even when a choice or candidate was selected, so the
                // queued request carries only the name, cultivar and region.
                LibraryServiceClient.Enqueue(_name.Text.Trim(), _cultivar.Text.Trim(), _region.Text.Trim());
                StatusLabel.Text = "Offline: the request was queued.";
            }
            catch (Exception ex) { StatusLabel.Text = "Research: " + ex.Message; }
        }

        private async Task ShowEntry(string entryId)
        {
            // With no entry id there is nothing to show, and the grid keeps its current rows.
            if (string.IsNullOrEmpty(entryId)) return;
            // The client-format text is kept for Import, and the same text, parsed, supplies the
            // header, values, quality and sources below.
            _entryJson = await _client.EntryForClient(entryId);
            JsonNode entry = await _client.Entry(entryId);
            var e = JsonNode.Parse(_entryJson).AsObject();
            _header.Text = $"{e["scientific_name"]} - {e["_library"]?["label"]} (version {e["_library"]?["version"]})";
            var rows = new List<FieldRow>();
            JsonObject fields = entry["fields"]?.AsObject();
            JsonObject quality = e["_data_quality"]?.AsObject();
            JsonObject sources = e["_sources"]?.AsObject();
            // One row per key of _data_quality; an entry without that object gives an empty grid
            // and leaves import disabled.
            foreach (var kv in quality ?? new JsonObject())
            {
                string path = kv.Key;
                JsonNode src = sources?[path];
                var row = new FieldRow
                {
                    Path = path,
                    Label = path,
                    Value = Get(e, path),
                    Status = kv.Value?.GetValue<string>().Split('|')[0].Trim(),
                    Confidence = src?["confidence"]?.GetValue<string>(),
                    Source = src?["url"]?.GetValue<string>(),
                    Cited = src?["cited_text"]?.GetValue<string>(),
                };
                rows.Add(row);
            }
            _fields.ItemsSource = rows;
            // Import is possible only when at least one field row exists.
            _importButton.IsEnabled = rows.Count > 0;
        }

        /// <summary>
        /// Walks a dotted path through nested objects. For example, "size.height" reads
        /// root["size"]["height"]. A missing segment or a non-object along the way gives an empty
        /// string.
        /// </summary>
        private static string Get(JsonObject root, string path)
        {
            JsonNode node = root;
            foreach (string part in path.Split('.'))
                node = (node as JsonObject)?[part];
            if (node == null) return string.Empty;
            // Scalars print as their plain value (strings without quotes), while objects and
            // arrays print as compact JSON.
            return node is JsonValue ? node.ToString() : node.ToJsonString();
        }

        /// <summary>
        /// One grid row for one field; Path is the dotted key, used both to read the value and to
        /// exclude the field on import.
        /// </summary>
        public sealed class FieldRow
        {
            /// <summary>
            /// Starts ticked, so every field is imported unless the user unticks it.
            /// </summary>
            public bool Include { get; set; } = true;
            public string Path { get; set; }
            public string Label { get; set; }
            public string Value { get; set; }
            public string Status { get; set; }
            public string Confidence { get; set; }
            public string Source { get; set; }
            public string Cited { get; set; }
            /// <summary>
            /// Any confidence other than high, medium or low, including null, is shown in gray.
            /// </summary>
            public System.Windows.Media.Brush ConfidenceBrush => Confidence switch
            {
                "high" => System.Windows.Media.Brushes.SeaGreen,
                "medium" => System.Windows.Media.Brushes.DarkOrange,
                "low" => System.Windows.Media.Brushes.Firebrick,
                _ => System.Windows.Media.Brushes.Gray,
            };
        }

        private async Task Import()
        {
            var rows = (_fields.ItemsSource as IEnumerable<FieldRow>)?.ToList() ?? new List<FieldRow>();
            // Unticked rows become the list of dotted paths left out of the import.
            var excluded = rows.Where(r => !r.Include).Select(r => r.Path).ToList();
            try
            {
                // Double underscores in the entry id are collapsed. For example, "olea__europaea"
                // gives "olea_europaea", and a null id gives "researched".
                string slug = (_entryId ?? "researched").Replace("__", "_");
                var (species, info) = LibraryImport.FromServiceJson(_entryJson, excluded, slug);
                _onImport?.Invoke(species);
                // Pin the entry version this project uses; CheckUpdates compares against it.
                if (WelroViaHost.Current?.LibraryPins != null)
                {
                    // Stored as "entryId@version"; CheckUpdates splits on '@' to read this back,
                    // so the format must stay in step with it.
                    WelroViaHost.Current.LibraryPins[species.Id] = $"{info.EntryId}@{info.Version}";
                }
                // The field count is the grid rows minus the unticked ones. For example, 12 rows
                // with 2 unticked report 10 fields.
                StatusLabel.Text = $"Added {species.CommonName} to your library ({rows.Count - excluded.Count} field(s), {info.Label}). This project pins version {info.Version}.";
            }
            catch (Exception ex) { StatusLabel.Text = "Import failed: " + ex.Message; }
            // The method has no other await; this keeps it an async Task for the click handler.
            await Task.CompletedTask;
        }

        /// <summary>Checks this project's pinned entry versions against the shared library and lists changes.</summary>
        private async Task CheckUpdates()
        {
            // With no host or no pin table, an empty set is used and the method stops at the next
            // check.
            var pins = WelroViaHost.Current?.LibraryPins ?? new Dictionary<string, string>();
            if (pins.Count == 0) { StatusLabel.Text = "This project has no library entry pinned yet."; return; }
            try
            {
                // Each pin is split on '@' into entry id and integer version. A pin without '@' or
                // with a non-numeric version throws, which is reported as "Could not check".
                var keysTyped = pins.Select(p => new { PublisherKey = "revit-project", EntryId = p.Value.Split('@')[0], Version = int.Parse(p.Value.Split('@')[1]) }).ToList();
                var keys = pins.Select(p => p.Value.Split('@')[0]).ToList();
                // The request carries both the typed pins and the plain list of entry ids.
                JsonNode sync = await _client.Sync(new { pins = keysTyped, entry_ids = keys });
                // A response without "new_versions" counts as no updates.
                JsonArray news = sync["new_versions"]?.AsArray() ?? new JsonArray();
                _progress.Text = news.Count == 0
                    ? "Every pinned entry is up to date."
                    : string.Join("\n", news.Select(n => $"{n["entry_id"]}: version {n["latest_version"]} available ({n["status"]}) - pinned {n["pinned_version"]}; changes: "
                        + string.Join("; ", (n["changes"]?.AsArray() ?? new JsonArray()).Select(c => $"{c["label"]} {c["from"]} -> {c["to"]}"))));
                // Updating means importing again, which overwrites the pin with the newer version.
                StatusLabel.Text = news.Count == 0 ? string.Empty : "To update, Find the plant again and Add it to the library (the project then pins the new version).";
            }
            catch (Exception ex) { StatusLabel.Text = "Could not check: " + ex.Message; }
        }
    }
}
