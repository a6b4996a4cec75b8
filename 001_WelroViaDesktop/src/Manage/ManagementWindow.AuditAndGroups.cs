/*
 * Builds several pages of the farm management window and the navigation above them. The season
 * report is rendered to HTML, turned into an A4 PDF, and then either uploaded to the project's
 * cloud farm site or saved beside a chosen path. The audit page edits the audit list and the pay
 * and spraying settings in `_data.Settings`, exports one year of an audit as CSV, and lists and
 * edits observations with photos. Each edit changes `_data` in place and then calls `Changed()`.
 * Group tabs and a pill row drive `SelectTab`, and `ShowGroups` raises `_groupsBusy` so its own
 * tab selection does not trigger a page jump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// The management window's season report, audits, observations, group tabs
/// and satellite page.
/// </summary>
public sealed partial class ManagementWindow : CzDialogWindow
{
    // ------------------------------------------------------- report ----

    /// <summary>Build the season report as a PDF and upload it to the farm's cloud site.</summary>
    internal async Task SendSeasonReport(int year)
    {
        // Uploading needs both a cloud site id on the project and a signed-in client; if either is
        // missing, only a warning toast is shown.
        var cloudLink = _state.Project.Cloud;
        var cloud = CloudClient.Current;
        if (cloudLink?.SiteId == null || !cloud.SignedIn)
        {
            CzToast.Show("Sign in and save the project to the cloud first (project menu): the report goes to that farm site.",
                CzToastKind.Warning);
            return;
        }
        // Each send gets its own new folder under the temp path, so two sends never share files;
        // the finally block removes it.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelroVia-reports", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        var language = UiSettingsService.GetLanguage();
        var htmlPath = System.IO.Path.Combine(dir, "season.html");
        var pdfPath = System.IO.Path.Combine(dir, "season.pdf");
        // The HTML is written without a byte order mark; the flag passed is true only for the
        // language code "ar".
        System.IO.File.WriteAllText(htmlPath,
            SeasonReport.Html(Season(year), _data, _site, Translator(), language == "ar", language), new System.Text.UTF8Encoding(false));
        try
        {
            // `ExportAsync` reports failure as a returned message rather than by throwing, so a
            // non-null result stops before the upload.
            var error = await ReportPdfExporter.ExportAsync(htmlPath, pdfPath, RevitLandscapePlugin.Core.Reporting.ReportPaper.A4);
            if (error != null)
            {
                CzToast.Show("PDF not made: " + error, CzToastKind.Error);
                return;
            }
            // The report title joins the project name, " - season " and the year, for example
            // "North - season 2024", and it is tagged as the "season" kind.
            await cloud.UploadReportAsync(cloudLink.SiteId, pdfPath, _state.Project.Name + " - season " + year, "season");
            CzToast.Show("Season report sent to " + cloudLink.FarmName + ": open it on the phone under Reports.",
                CzToastKind.Done);
        }
        catch (CloudException ex)
        {
            // Only `CloudException` is caught here; any other exception still passes through the
            // finally block, so the temp folder is removed either way.
            CzToast.Show("The report was not sent: " + ex.Message, CzToastKind.Error);
        }
        finally
        {
            // An `IOException` while deleting is swallowed, which leaves the folder behind instead
            // of turning a finished send into an error.
            try { System.IO.Directory.Delete(dir, true); } catch (System.IO.IOException) { }
        }
    }

    /// <summary>Ask where to save the season report as a PDF, with its HTML page beside it.</summary>
    private async Task SaveSeasonReport(int year)
    {
        // The suggested file name follows the upload title, for example "North - season 2024.pdf",
        // and the dialog starts in the project file's folder when there is one.
        var dialog = new SaveFileDialog { FileName = _state.Project.Name + " - season " + year + ".pdf", Filter = "PDF|*.pdf", AddExtension = true };
        if (!string.IsNullOrEmpty(_state.Path)) dialog.InitialDirectory = System.IO.Path.GetDirectoryName(_state.Path);
        if (dialog.ShowDialog(this) != true) return;

        var language = UiSettingsService.GetLanguage();
        var html = SeasonReport.Html(Season(year), _data, _site, Translator(), language == "ar", language);
        // The HTML is kept next to the PDF with the same name and a .html extension. It is the
        // exporter's input, and both error toasts point the user to it.
        var htmlPath = System.IO.Path.ChangeExtension(dialog.FileName, ".html");
        System.IO.File.WriteAllText(htmlPath, html, new System.Text.UTF8Encoding(false));
        try
        {
            var error = await ReportPdfExporter.ExportAsync(htmlPath, dialog.FileName, RevitLandscapePlugin.Core.Reporting.ReportPaper.A4);
            if (error != null)
            {
                CzToast.Show("PDF not made (" + error + "); the HTML page is beside it.", CzToastKind.Error);
                return;
            }
            CzToast.Show("Season report saved: " + System.IO.Path.GetFileName(dialog.FileName), CzToastKind.Done);
            // On success the PDF is opened with the program Windows associates with .pdf.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any exception is reported the same way as a returned export error, because the HTML
            // page has already been written by then.
            CzToast.Show("PDF not made (" + ex.Message + "); the HTML page is beside it.", CzToastKind.Error);
        }
    }

    // ------------------------------------------------------- audit ----

    /// <summary>The inspections a farm opts into, and where one is exported.</summary>
    private void RenderAudit(StackPanel body)
    {
        // `s` is the live settings object; every handler below writes straight into it and then
        // calls `Changed()`.
        var s = _data.Settings;
        body.Children.Add(ShellUi.Section("Audits the farm works to", null));
        var audits = new WrapPanel { Margin = new Thickness(0, 4, 0, 10) };
        foreach (var key in AuditStandards.All)
        {
            var box = new CheckBox { Content = AuditStandards.Label(key), IsChecked = s.Audits.Contains(key), Margin = new Thickness(0, 4, 18, 4) };
            // A check adds the standard only if it is absent, so the list never gets a duplicate;
            // an uncheck removes it.
            box.Click += (_, _) =>
            {
                if (box.IsChecked == true && !s.Audits.Contains(key)) s.Audits.Add(key);
                if (box.IsChecked != true) s.Audits.Remove(key);
                Changed();
            };
            audits.Children.Add(box);
        }
        body.Children.Add(audits);
        body.Children.Add(ShellUi.Text("Organic audits also check every input against the organic list. Exports cover one year.", 13, color: "CZ.Brush.InkMuted", wrap: true));
        // The exports always cover the calendar year in which the page was drawn, from 1 January
        // to 31 December.
        int year = DateTime.Today.Year;
        var exports = new WrapPanel { Margin = new Thickness(0, 8, 0, 14) };
        foreach (var key in AuditStandards.All)
        {
            // A C# foreach gives each pass its own `key`, so each button exports its own standard.
            var export = Small("Export: " + AuditStandards.Label(key), () => ExportAudit(key, year));
            export.Margin = new Thickness(0, 0, 8, 8);
            exports.Children.Add(export);
        }
        body.Children.Add(exports);

        body.Children.Add(ShellUi.Section("Notes and observations", null, Small("Add", () => EditObservation(null, false))));
        // The hint appears only when there are no observations; the loop below then adds nothing.
        if (_data.Observations.Count == 0)
            body.Children.Add(Empty("Phenology, trap counts, disease spots, notes - with photos. An open issue shows on Today."));
        // At most 40 observations are listed, ordered descending by `Date`.
        foreach (var ob in _data.Observations.OrderByDescending(o => o.Date).Take(40))
        {
            // Empty parts are dropped before joining, so an observation with only a date and two
            // photos shows "date · 2 photo(s)".
            var details = string.Join(" · ", new[]
            {
                ob.Date,
                ob.ZoneId != null ? _site.ZoneName(ob.ZoneId) : null,
                ob.Value != null ? N(ob.Value, "0.##") : null,
                ob.Photos.Count > 0 ? ob.Photos.Count + " photo(s)" : null,
            }.Where(x => !string.IsNullOrEmpty(x)));
            // Open observations get a "warn" chip and closed ones a "neutral" chip; underscores in
            // the kind label become spaces.
            var trailing = new List<UIElement> { ShellUi.Chip(CategoryLabel(ob.Kind).Replace('_', ' '), ob.Open ? "warn" : "neutral") };
            body.Children.Add(Row(ob.Text ?? "(no text)", details, trailing, () => EditObservation(ob, false)));
        }

        body.Children.Add(ShellUi.Section("Pay and spraying settings", null));
        var grid = CzFormGrid.Create();
        // One number row, saved when the box loses focus; text that does not read as a number
        // leaves the setting as it was. A comma reads as the decimal point.
        void Money(string label, string unit, double value, Action<double> set)
        {
            // The box starts from the invariant form of the value, so 12.5 shows as "12.5" and
            // 12.0 as "12".
            var box = CzFormGrid.AddNumericRow(grid, label, unit, value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            box.LostFocus += (_, _) =>
            {
                // "12,5" parses as 12.5. Text such as "abc" returns early, which leaves the
                // setting unchanged and skips `Changed()`.
                if (!double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)) return;
                set(v);
                Changed();
            };
        }
        var currency = CzFormGrid.AddTextRow(grid, "Currency", s.Currency);
        // The currency is stored trimmed. The unit labels of the rows below read `s.Currency` and
        // `s.PieceUnit` once, when the page is drawn.
        currency.LostFocus += (_, _) => { s.Currency = currency.Text.Trim(); Changed(); };
        Money("Daily wage", s.Currency, s.DailyWage, v => s.DailyWage = v);
        Money("Piece rate", s.Currency + " per " + s.PieceUnit, s.PieceRate, v => s.PieceRate = v);
        var unit = new ComboBox { Height = 32, MinWidth = 160 };
        unit.Items.Add(new ComboBoxItem { Content = "per kg", Tag = "kg" });
        unit.Items.Add(new ComboBoxItem { Content = "per crate", Tag = "crate" });
        // Any stored unit other than "crate" selects "per kg".
        unit.SelectedIndex = s.PieceUnit == "crate" ? 1 : 0;
        // The stored value comes from the item's `Tag` ("kg" or "crate"), not from its display
        // text.
        unit.SelectionChanged += (_, _) => { s.PieceUnit = (string)((ComboBoxItem)unit.SelectedItem).Tag; Changed(); };
        CzFormGrid.AddControlRow(grid, "Piece work paid", unit);
        Money("Crate", "kg", s.CrateKg, v => s.CrateKg = v);
        Money("Minimum day, piece work", s.Currency, s.MinimumDailyWage, v => s.MinimumDailyWage = v);
        Money("No spraying above", "m/s", s.SprayMaxWindMs, v => s.SprayMaxWindMs = v);
        Money("or above", "°C", s.SprayMaxTempC, v => s.SprayMaxTempC = v);
        // The setting is a whole number of days, so 14.6 is saved as 15.
        Money("Expiry warning", "days ahead", s.ExpiryWarningDays, v => s.ExpiryWarningDays = (int)Math.Round(v));
        body.Children.Add(grid);
    }

    private void ExportAudit(string standard, int year)
    {
        // The CSV is built from the management data, the site, the harvest records and the year's
        // date range.
        var csv = ManagementEngine.AuditCsv(_data, _site, standard, _production.Harvests,
            new DateTime(year, 1, 1), new DateTime(year, 12, 31));
        // The suggested file name is the standard key, a dash and the year, for example
        // "<key>-2024.csv".
        SaveCsv(csv, standard + "-" + year + ".csv");
    }

    private void SaveCsv(string csv, string fileName)
    {
        var dialog = new SaveFileDialog { FileName = fileName, Filter = "CSV (Excel)|*.csv", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        // Unlike the report HTML, the CSV is written with a UTF-8 byte order mark.
        try { System.IO.File.WriteAllText(dialog.FileName, csv, new System.Text.UTF8Encoding(true)); }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { CzToast.Show("CSV not saved (" + ex.Message + ").", CzToastKind.Warning); return; }
        CzToast.Show("Saved " + System.IO.Path.GetFileName(dialog.FileName), CzToastKind.Done);
    }

    private static string Csv(string? s)
    {
        if (s == null) return "";
        // Text containing a comma or a double quote is wrapped in quotes, with inner quotes
        // doubled: a"b becomes "a""b". Null becomes an empty string.
        return s.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>One observation: kind, zone, count/stage, photos, follow-up.</summary>
    private void EditObservation(Observation? o, bool issue)
    {
        // A null observation means a new one is being created. It starts with today's date, and
        // `issue` picks both the kind ("issue" or "note") and whether it starts open.
        var creating = o == null;
        o ??= new Observation { Date = ManagementDates.Of(DateTime.Today), Kind = issue ? "issue" : "note", Open = issue };
        var form = new ManageForm(this, creating ? (issue ? "Note an issue" : "Add an observation") : "Observation",
            "What was seen, where; photos are copied beside the project file.", "Save");
        var date = form.Date("Date", o.Date);
        var kind = form.Choice("Kind", ObservationKinds.All.Select(k => (k, Label: CategoryLabel(k).Replace('_', ' '))), o.Kind);
        var zone = form.Choice("Zone", ZoneOptions(), o.ZoneId, true);
        var text = form.Notes("What", o.Text);
        var count = form.Number("Count or stage", o.Value, "trap catches, BBCH...");
        var open = form.Check("Follow-up", "Still to deal with (shows on Today)", o.Open);
        // The form works on a copy of the photo list, so cancelling leaves `o.Photos` as it was.
        var photos = new List<string>(o.Photos);
        var photoText = ShellUi.Text(photos.Count == 0 ? "No photo" : photos.Count + " photo(s)", 13, color: "CZ.Brush.InkMuted");
        var addPhotos = Small("Add photos", () =>
        {
            var added = CopyPhotos();
            photos.AddRange(added);
            photoText.Text = photos.Count + " photo(s)";
        });
        var photoRow = new StackPanel { Orientation = Orientation.Horizontal };
        photoRow.Children.Add(addPhotos);
        photoText.Margin = new Thickness(10, 0, 0, 0);
        photoText.VerticalAlignment = VerticalAlignment.Center;
        photoRow.Children.Add(photoText);
        form.Row("Photos", photoRow);
        if (!creating)
        {
            var remove = CzButtons.Danger("Delete");
            // Delete removes the observation at once and closes the form with false, so the
            // write-back below never runs for it.
            remove.Click += (_, _) => { _data.Observations.Remove(o); form.DialogResult = false; Changed(); };
            form.Row("", remove);
        }
        // Nothing is written back unless Save confirms the dialog; each field is then read from
        // its form getter.
        if (form.ShowDialog() != true) return;
        o.Date = date(); o.Kind = kind(); o.ZoneId = zone(); o.Text = text();
        o.Value = count(); o.Open = open(); o.Photos = photos;
        // Only a new observation is added to the list; an existing one was changed in place above.
        if (creating) _data.Observations.Add(o);
        Changed();
    }

    /// <summary>Pick image files, copy them beside the file and return the relative paths.</summary>
    private List<string> CopyPhotos() => CopyPhotos(this, _state);

    /// <summary>Same, callable from a child form that owns the picker.</summary>
    internal static List<string> CopyPhotos(Window owner, AppState state)
    {
        var added = new List<string>();
        // Photo paths are stored relative to the project file, so an unsaved project gets a
        // warning and an empty list.
        if (string.IsNullOrEmpty(state.Path))
        {
            CzToast.Show("Save the project first: photos are kept beside the project file.", CzToastKind.Warning);
            return added;
        }
        var dialog = new OpenFileDialog { Multiselect = true, Filter = "Photos|*.jpg;*.jpeg;*.png;*.heic;*.webp" };
        if (dialog.ShowDialog(owner) != true) return added;
        // Photos go in a folder named after the project file plus " photos", next to it; a project
        // file "North" uses "North photos".
        var base_ = System.IO.Path.GetFileNameWithoutExtension(state.Path) + " photos";
        var folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(state.Path) ?? ".", base_);
        System.IO.Directory.CreateDirectory(folder);
        foreach (var file in dialog.FileNames)
        {
            // Each copy gets a timestamp prefix down to the second. Two picked files with the same
            // name in the same second get one target name, and the later copy overwrites the
            // first.
            var name = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + System.IO.Path.GetFileName(file);
            System.IO.File.Copy(file, System.IO.Path.Combine(folder, name), true);
            // The returned path is relative, made of the folder name and the file name, so it
            // still resolves if the project folder moves.
            added.Add(System.IO.Path.Combine(base_, name));
        }
        return added;
    }

    // ------------------------------------------------------- groups ----

    internal string CurrentGroup =>
        Groups.FirstOrDefault(g => g.Pages.Contains(Current)).Key ?? "today";

    /// <summary>
    /// A page shows when `FarmUses` allows its "page." key for this project, taking the
    /// show-every-tool setting into account.
    /// </summary>
    private bool PageShown(string page) =>
        FarmUses.Shows(_state.Project, "page." + page, UiSettingsService.GetShowEveryTool());

    private IEnumerable<string> PagesOf((string Key, string Label, string[] Pages) g) =>
        g.Pages.Where(PageShown);

    /// <summary>
    /// The group tabs, with a pill row of the group's pages under them and
    /// the pages below.
    /// </summary>
    private UIElement BuildGroups()
    {
        // The DockPanel docks the tabs and pills at the top; `_tabs`, added last, fills the rest
        // of the space.
        var host = new DockPanel();

        var stack = new StackPanel();
        foreach (var g in Groups)
        {
            // Each tab's `Tag` holds the group key, which the selection handler and `ShowGroups`
            // use to find the group again.
            _groupTabs.Items.Add(new TabItem { Header = g.Label, Tag = g.Key });
        }

        // The group tabs wrap onto more rows instead of scrolling.
        var template = new FrameworkElementFactory(typeof(WrapPanel));
        // The TabControl's template is just a WrapPanel hosting the headers, so it has no content
        // area; the pages show in `_tabs`.
        template.SetValue(Panel.IsItemsHostProperty, true);
        _groupTabs.Template = new ControlTemplate(typeof(TabControl)) { VisualTree = template };
        _groupTabs.ItemContainerStyle = CzResultsSheet.SheetTabStyle();
        _groupTabs.Background = Brushes.Transparent;
        _groupTabs.BorderThickness = new Thickness(0);
        _groupTabs.SelectionChanged += (_, e) =>
        {
            // The handler ignores selection events bubbling up from inner controls, events raised
            // while `ShowGroups` is busy, and a missing selection.
            if (!ReferenceEquals(e.Source, _groupTabs) || _groupsBusy || !(_groupTabs.SelectedItem is TabItem picked)) return;

            // Jump to the page last seen in the group, or its first shown page.
            var group = Groups.First(x => x.Key == (string)picked.Tag);
            // The last page seen in the group is reused only while it is still shown; otherwise
            // the first shown page is used. A group with none does nothing.
            var entry = _lastPage.TryGetValue(group.Key, out var last) && PageShown(last) ? last : PagesOf(group).FirstOrDefault();
            if (entry != null) SelectTab(entry);
        };
        stack.Children.Add(_groupTabs);
        stack.Children.Add(_pills);
        DockPanel.SetDock(stack, Dock.Top);
        host.Children.Add(stack);
        host.Children.Add(_tabs);
        return host;
    }

    private void ShowGroups()
    {
        var key = Current;
        if (key == null) return;
        var group = Groups.FirstOrDefault(x => x.Pages.Contains(key));
        // A page that belongs to no group yields the default tuple with a null key, so the tabs
        // and pills stay as they were.
        if (group.Key == null) return;
        _lastPage[group.Key] = key;

        // Selecting the group tab here must not jump to another page.
        _groupsBusy = true;
        try
        {
            foreach (TabItem tab in _groupTabs.Items)
            {
                var g = Groups.First(x => x.Key == (string)tab.Tag);
                // A group tab is collapsed when none of its pages is shown.
                tab.Visibility = PagesOf(g).Any() ? Visibility.Visible : Visibility.Collapsed;
                if ((string)tab.Tag == group.Key) _groupTabs.SelectedItem = tab;
            }
        }
        finally
        {
            _groupsBusy = false;
        }

        _pills.Children.Clear();
        // The current page stays in the row even if the settings hide it. With fewer than two
        // pages the row stays empty, since it was cleared above.
        var visible = group.Pages.Where(x => PageShown(x) || x == key).ToList();
        if (visible.Count < 2) return;
        foreach (var page in visible)
        {
            // Each pill takes its label from the page's tab header and selects that page when
            // clicked.
            _pills.Children.Add(Pill((string)_pages[page].Item1.Header, page == key, () => SelectTab(page)));
        }
    }

    /// <summary>
    /// One pill: a flat rounded button, filled when it is the page on show.
    /// </summary>
    private static Button Pill(string text, bool on, Action click)
    {
        var template = new ControlTemplate(typeof(Button));
        var surface = new FrameworkElementFactory(typeof(Border));
        surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
        surface.SetValue(Border.PaddingProperty, new Thickness(14, 6, 14, 6));
        surface.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // The Border binds its background and border brush to the button's own properties, so the
        // resource references set below show through the template.
        surface.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        surface.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        surface.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = surface;
        var pill = new Button { Content = text, Template = template, Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand, FontSize = 13 };
        // Resource references follow theme changes; the page on show is filled with
        // "CZ.Brush.Canopy700" and has white, semi-bold text.
        pill.SetResourceReference(Control.BackgroundProperty, on ? "CZ.Brush.Canopy700" : "CZ.Brush.Surface");
        pill.SetResourceReference(Control.BorderBrushProperty, on ? "CZ.Brush.Canopy700" : "CZ.Brush.Border");
        if (on) pill.Foreground = Brushes.White;
        else pill.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Ink");
        if (on) pill.FontWeight = FontWeights.SemiBold;
        pill.Click += (_, _) => click();
        return pill;
    }

    // ------------------------------------------------------- health ----

    /// <summary>
    /// The satellite page: zone indices from satellite images, once the
    /// project is on the cloud.
    /// </summary>
    private void RenderHealth(StackPanel body)
    {
        var link = _state.Project.Cloud;
        body.Children.Add(Toolbar("Greenness, leaf vigour and canopy moisture of each zone, month by month, from free satellite images. Good for comparing zones and years, not single trees: each pixel mixes canopy, soil and weeds. Clouds are left out.",
            Small("Get new images", () => RefreshHealth(), true),
            Small("Check again", Render)));
        // The satellite view needs the cloud site id and a signed-in client; otherwise only an
        // explanation is shown.
        if (link?.SiteId == null || !CloudClient.Current.SignedIn)
        {
            body.Children.Add(Empty("Save the project to the cloud, draw the zones and sync with the phones: the satellite view needs their outlines."));
            return;
        }
        var host = new StackPanel();
        body.Children.Add(host);
        // The "Loading..." placeholder goes into `host` first; `host` and the site id are then
        // handed to `FillHealth`.
        host.Children.Add(Empty("Loading..."));
        FillHealth(host, link.SiteId);
    }
}
