/*
 * Runs a dialog that shows the site's climate data, lets the user download a fresh dataset or
 * import a CSV, and collects typed monthly temperatures and design extremes. Each action (choosing
 * a source card, downloading, importing, leaving the distance box) updates the shared state: the
 * selected source, the per-source cache of fetched data, and the Result properties. It then calls
 * Render, which rebuilds the overview, the source list and the monthly table from that state and
 * relabels the primary button. Save only validates the typed input and closes the dialog. The
 * caller then reads the Result properties and can pass a project climate through ApplyTyped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// The home of the climate data (Ministry request 16 May 2026): what the site's climate is and where the values come from
    /// - free download with the site coordinates (Open-Meteo / ERA5), CSV import with provenance - plus the project's typed
    /// monthly minimum and maximum temperatures, which replace the dataset's for those months.
    /// </summary>
    public sealed class ClimateDataWindow : CzDialogWindow
    {
        /// <summary>
        /// Keep stands for the dataset the dialog was opened with (_original). Nasa, OpenMeteo and
        /// File are sources that first have to be downloaded or imported into _fetched before they
        /// can be saved.
        /// </summary>
        private enum Source { Nasa, OpenMeteo, File, Keep }

        /// <summary>
        /// One editable row of the "Your temperatures" grid. The values stay as text so the grid
        /// accepts anything typed; Save parses each cell and reports the cells that are not
        /// numbers.
        /// </summary>
        public sealed class TypedMonth
        {
            public int Month { get; set; }
            public string Name { get; set; }
            public string Tmin { get; set; }
            public string Tmax { get; set; }
            public string Swing { get; set; }
        }

        /// <summary>
        /// The site coordinates. They are used both for the distance assessment and as the download
        /// location, where (0, 0) counts as "not set".
        /// </summary>
        private readonly double _siteLat;
        private readonly double _siteLon;
        /// <summary>
        /// The dataset passed in by the caller. The Keep card restores it and is shown only when it
        /// is not null.
        /// </summary>
        private readonly ClimateDataset _original;
        private readonly StackPanel _overview = new StackPanel();
        private readonly StackPanel _sources = new StackPanel();
        private readonly StackPanel _monthly = new StackPanel();
        private readonly TextBox _distanceLimit;
        private readonly TextBlock _status;
        private readonly Button _primary;
        private readonly Button _importButton;
        private readonly Button _templateButton;
        /// <summary>
        /// Caches each source's downloaded or imported result, keyed by source, so that going back
        /// to a card reuses the data without fetching it again. A new download of the same source
        /// overwrites its entry. A null Wind means no wind record came with it.
        /// </summary>
        private readonly Dictionary<Source, (ClimateDataset Dataset, WindClimate Wind)> _fetched = new Dictionary<Source, (ClimateDataset, WindClimate)>();
        /// <summary>
        /// The card that is currently selected. It can differ from the source of ResultDataset
        /// while the selected source has not been fetched yet.
        /// </summary>
        private Source _source;
        /// <summary>
        /// True while a download runs. It disables the footer buttons and makes Choose ignore
        /// clicks on cards.
        /// </summary>
        private bool _busy;
        private readonly TextBox _minTempBox;
        private readonly TextBox _maxTempBox;
        private readonly TextBox _rhMinBox;
        private readonly TextBox _rhMaxBox;
        private readonly DataGrid _typedTable;
        /// <summary>
        /// Always holds exactly twelve rows, January to December, and is bound directly to
        /// _typedTable.
        /// </summary>
        private readonly List<TypedMonth> _typed = new List<TypedMonth>();
        /// <summary>
        /// The project's saved typed values. They only seed the input boxes and grid; Save writes
        /// its results to the Result properties, not back into this object.
        /// </summary>
        private readonly ProjectClimate _typedClimate;
        private readonly WindClimate _currentWind;

        /// <summary>
        /// Shows the period as translated text. A period shaped exactly "X to Y" (two tokens
        /// without spaces, joined by " to ") is re-formatted through the translation format. Any
        /// other text is returned unchanged, and a blank period becomes "period not stated".
        /// </summary>
        private static string PeriodText(string period)
        {
            if (string.IsNullOrWhiteSpace(period)) return Services.Tr.T("period not stated");
            var m = System.Text.RegularExpressions.Regex.Match(period.Trim(), @"^(\S+) to (\S+)$");
            return m.Success ? Services.Tr.F("{0} to {1}", m.Groups[1].Value, m.Groups[2].Value) : period;
        }

        /// The dataset the project should use now (may be the original, a fetched one, or null).
        public ClimateDataset ResultDataset { get; private set; }

        /// The threshold beyond which the overview warns that the data is far from the site, in km.
        public double ResultMaxDistanceKm { get; private set; }

        /// The wind record to save with the climate (null = leave the wind record untouched).
        public WindClimate ResultWindClimate { get; private set; }

        /// The typed monthly minimum and maximum temperatures (empty when the box is blank).
        public List<MonthlyTemperature> ResultMonthlyTemperatures { get; private set; } = new List<MonthlyTemperature>();
        /// <summary>
        /// The four design extremes typed on the "Design extremes" tab. Each one is null when its
        /// box is blank, so the dataset's own value is used for it.
        /// </summary>
        public double? ResultMinTempC { get; private set; }
        public double? ResultMaxTempC { get; private set; }
        public double? ResultRhMin { get; private set; }
        public double? ResultRhMax { get; private set; }

        private static bool InApp
        {
            // True when the current host's Name is exactly "App". Only DownloadAsync uses it, to
            // pick which "location not set" message to show.
            get { return Services.WelroViaHost.Current?.Name == "App"; }
        }

        private static bool IsNasa(ClimateDataset d)
        {
            // Recognises a NASA POWER dataset by a case-sensitive prefix of its Name. A renamed
            // dataset is therefore no longer treated as NASA data when the dialog picks its
            // starting card.
            return d != null && d.Name != null && d.Name.StartsWith("NASA POWER", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the four tabs, the status line and the footer buttons, then renders once.
        /// currentWind is the project's existing wind record; it is shown in the overview until a
        /// download brings a new one.
        /// </summary>
        public ClimateDataWindow(double siteLatitude, double siteLongitude, ClimateDataset current, double maxDistanceKm, ProjectClimate typed, WindClimate currentWind = null)
            : base(
                  "Climate data",
                  $"{siteLatitude:0.0000}° N, {siteLongitude:0.0000}° E · Used by water, irrigation, salinity, nutrients, tolerance, light",
                  CzDialogSize.Large)
        {
            Width = 1080;
            _siteLat = siteLatitude;
            _siteLon = siteLongitude;
            // A null typed climate is replaced by an empty one, so the prefill code below can read
            // its properties without null checks.
            _typedClimate = typed ?? new ProjectClimate();
            _currentWind = currentWind;
            _original = current;
            ResultDataset = current;
            // A limit that is zero or negative falls back to 50 km. This value fills the distance
            // box and drives the "too far" warnings.
            ResultMaxDistanceKm = maxDistanceKm > 0 ? maxDistanceKm : 50.0;
            // Opens on Keep when the current dataset is NASA-named or marked user-selected.
            // Otherwise it opens on NASA, so the primary button offers "Download NASA POWER"
            // straight away.
            _source = (current != null && (IsNasa(current) || current.UserSelected)) ? Source.Keep : Source.Nasa;

            // All four tabs share the results-sheet tab style through this local helper.
            TabItem Tab(string header, UIElement content)
            {
                return new TabItem { Header = header, Content = content, Style = CzResultsSheet.SheetTabStyle() };
            }

            var tabs = new TabControl
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 14, 0, 0),
                Background = Brushes.Transparent
            };
            // A resource reference, not a fixed brush, so the border follows the active theme's
            // "CZ.Brush.Border".
            tabs.SetResourceReference(Control.BorderBrushProperty, "CZ.Brush.Border");

            // Overview: how good the climate data is for this project - the dataset's suitability and the sources to get better.
            var overviewGrid = new Grid();
            // Left column: the overview, which stretches. Then a 16-pixel gap. Right column: a
            // fixed 400-pixel source list.
            overviewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            overviewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            overviewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
            overviewGrid.Children.Add(_overview);
            Grid.SetColumn(_sources, 2);
            overviewGrid.Children.Add(_sources);
            tabs.Items.Add(Tab("Overview", overviewGrid));

            // Monthly table: the chosen dataset, and the distance limit that decides when it is flagged.
            var distanceGrid = CzFormGrid.Create();
            _distanceLimit = CzFormGrid.AddNumericRow(distanceGrid, "Warn when the data is farther than", "km", ResultMaxDistanceKm.ToString("0.#", CultureInfo.InvariantCulture));
            // Leaving the box re-reads the limit and re-renders, so the distance chips and
            // warnings follow the new threshold. Invalid text leaves the previous limit in place
            // (see ReadLimit).
            _distanceLimit.LostFocus += (s, e) => { ReadLimit(); Render(); };

            // Formats an optional value for an input box: blank for null, one decimal at most with
            // the invariant culture, so -3.25 shows as "-3.3".
            string F(double? v) => v.HasValue ? v.Value.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty;

            var monthlyPage = new StackPanel();
            monthlyPage.Children.Add(_monthly);
            distanceGrid.Margin = new Thickness(0, 12, 0, 0);
            monthlyPage.Children.Add(distanceGrid);
            tabs.Items.Add(Tab("Monthly table", monthlyPage));

            // Your temperatures: typed monthly minimum and maximum, replacing the dataset's for those months (Ministry request).
            var typedByMonth = _typedClimate.MonthlyTemperatures ?? new List<MonthlyTemperature>();
            // Creates one row per month and fills it from the saved typed values. A month with no
            // saved entry, or with a null field, gets an empty cell.
            for (int m = 1; m <= 12; m++)
            {
                var t = typedByMonth.FirstOrDefault(x => x.Month == m);
                _typed.Add(new TypedMonth
                {
                    Month = m,
                    Name = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m),
                    Tmin = t?.TminC.HasValue == true ? t.TminC.Value.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty,
                    Tmax = t?.TmaxC.HasValue == true ? t.TmaxC.Value.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty,
                    Swing = t?.MaxSwingC.HasValue == true ? t.MaxSwingC.Value.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty
                });
            }
            // Adding and deleting rows is turned off, so the grid always keeps the twelve month
            // rows that Save walks through.
            _typedTable = new DataGrid { ItemsSource = _typed, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MaxHeight = 380, Margin = new Thickness(0, 8, 0, 0) };
            // The month column is read-only. The three value columns bind two-way to the string
            // properties of TypedMonth.
            _typedTable.Columns.Add(new DataGridTextColumn { Header = "Month", Binding = new System.Windows.Data.Binding("Name"), IsReadOnly = true, Width = 70 });
            _typedTable.Columns.Add(new DataGridTextColumn { Header = "Mean daily min (°C)", Binding = new System.Windows.Data.Binding("Tmin"), Width = 140 });
            _typedTable.Columns.Add(new DataGridTextColumn { Header = "Mean daily max (°C)", Binding = new System.Windows.Data.Binding("Tmax"), Width = 140 });
            _typedTable.Columns.Add(new DataGridTextColumn { Header = "Largest daily swing (°C)", Binding = new System.Windows.Data.Binding("Swing"), Width = 170 });

            var typedPage = new StackPanel();
            typedPage.Children.Add(CzText.Hint("Optional. A month you fill here replaces the dataset for that month (thermal shock in the Tolerance analysis reads the largest day/night swing). Leave a month empty to use the dataset; without a swing, the mean daily swing (max - min) is used.", false));
            typedPage.Children.Add(_typedTable);
            tabs.Items.Add(Tab("Your temperatures", typedPage));

            // Design extremes - one grid (Polish CX12), headed by a hint that says what to type.
            var extremes = CzFormGrid.Create();
            // Each box is prefilled from the project's saved extreme, or left blank when none was
            // saved.
            _minTempBox = CzFormGrid.AddNumericRow(extremes, "Coldest (design minimum)", "°C", F(_typedClimate.DesignMinTempC));
            _maxTempBox = CzFormGrid.AddNumericRow(extremes, "Hottest (design maximum)", "°C", F(_typedClimate.DesignMaxTempC));
            _rhMinBox = CzFormGrid.AddNumericRow(extremes, "Humidity, low", "%", F(_typedClimate.HumidityMinPercent));
            _rhMaxBox = CzFormGrid.AddNumericRow(extremes, "Humidity, high", "%", F(_typedClimate.HumidityMaxPercent));
            var extremesPage = new StackPanel();
            extremesPage.Children.Add(CzText.Hint("Optional. Leave blank to use the values read from the climate data (Design temperatures and Humidity range in the Overview). Type a value only to replace it - for example a historic frost the downloaded years did not include.", false));
            extremes.Margin = new Thickness(0, 8, 0, 0);
            extremesPage.Children.Add(extremes);
            tabs.Items.Add(Tab("Design extremes", extremesPage));

            // The tabs come first and the status hint sits below them. Downloads, imports and
            // validation errors all report through _status.
            AddBodySection(tabs);

            _status = CzText.Hint(string.Empty);
            AddBodySection(_status);

            _importButton = CzButtons.Secondary("Import file...");
            // The import button always opens the file dialog, whichever card is selected.
            _importButton.Click += (s, e) => ImportCsv();
            _templateButton = CzButtons.Subtle("Save CSV template...");
            _templateButton.Click += (s, e) => SaveTemplate();
            var importButtons = new StackPanel { Orientation = Orientation.Horizontal };
            importButtons.Children.Add(_importButton);
            _templateButton.Margin = new Thickness(8, 0, 0, 0);
            importButtons.Children.Add(_templateButton);
            SetFooterLeft(importButtons);

            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            // IsDefault makes Enter press this button. What it does depends on PrimaryAction, and
            // its label is kept in step by UpdatePrimary.
            _primary = CzButtons.Primary("Save");
            _primary.IsDefault = true;
            // Async handler. Keep saves, File opens the import dialog, and Nasa or OpenMeteo
            // downloads the selected source. After a download or import the next press saves,
            // because the source is then cached in _fetched.
            _primary.Click += async (s, e) =>
            {
                var action = PrimaryAction();
                if (action == Source.Keep) Save();
                else if (action == Source.File) ImportCsv();
                else await DownloadAsync(_source);
            };
            SetFooterButtons(cancel, _primary);

            // The first render happens only after every control exists, because Render also
            // touches _primary and the import buttons.
            Render();
        }

        /// <summary>
        /// Returns Keep (which means "Save") when the selected source is Keep or has already been
        /// fetched. Otherwise it returns the source itself, meaning it must first be downloaded or
        /// imported. Example: choosing the ERA5 card before any download returns OpenMeteo; after
        /// the download succeeds it returns Keep.
        /// </summary>
        private Source PrimaryAction()
        {
            return _source == Source.Keep || _fetched.ContainsKey(_source) ? Source.Keep : _source;
        }

        private void UpdatePrimary()
        {
            var action = PrimaryAction();
            // The label follows PrimaryAction, so the button always says what a press will do.
            _primary.Content = action == Source.Keep ? "Save" : action == Source.File ? "Choose a file..." : action == Source.OpenMeteo ? "Download ERA5 (Copernicus)" : "Download NASA POWER";
            // While busy, the primary, import and template buttons are all disabled, so a second
            // download or an import cannot start during a download.
            _primary.IsEnabled = !_busy;
            _importButton.IsEnabled = _templateButton.IsEnabled = !_busy;
        }

        /// <summary>
        /// Validates every typed value and closes the dialog only when nothing is wrong. The Result
        /// properties are assigned before the check, so after a failed Save they still hold the
        /// values parsed on that attempt.
        /// </summary>
        private void Save()
        {
            ReadLimit();
            // Commits a cell that is still being edited, so the value the user is typing reaches
            // its TypedMonth row before the rows are read.
            _typedTable.CommitEdit(DataGridEditingUnit.Row, true);
            var problems = new List<string>();

            // Parses one extreme box. Blank returns null with no error. A comma decimal is
            // accepted ("-3,5" reads as -3.5). A number outside [lo, hi] or a non-number adds a
            // problem and returns null.
            double? Extreme(TextBox box, string what, double lo, double hi)
            {
                var text = box.Text.Trim().Replace(',', '.');
                if (text.Length == 0) return null;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= lo && v <= hi) return v;
                problems.Add($"{what}: '{box.Text}' is not a number between {lo} and {hi}.");
                return null;
            }

            // Rebuilt on every attempt, so months emptied since the last Save disappear from the
            // result.
            ResultMonthlyTemperatures = new List<MonthlyTemperature>();
            foreach (var row in _typed)
            {
                // Parses one cell of the current row. It has no range check, unlike the extremes,
                // and a bad cell adds a problem naming the row's month.
                double? Read(string text, string what)
                {
                    if (string.IsNullOrWhiteSpace(text)) return null;
                    if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
                    problems.Add($"{row.Name} {what}: '{text}' is not a number.");
                    return null;
                }

                var temp = new MonthlyTemperature { Month = row.Month, TminC = Read(row.Tmin, "min"), TmaxC = Read(row.Tmax, "max"), MaxSwingC = Read(row.Swing, "swing") };
                // Cross-checks run only when both values parsed. A row with max 12 and min 15 is
                // reported, while a row with only one of the two filled is accepted.
                if (temp.TminC.HasValue && temp.TmaxC.HasValue && temp.TmaxC < temp.TminC) problems.Add(row.Name + ": the max is below the min.");
                if (temp.MaxSwingC.HasValue && temp.MaxSwingC < 0) problems.Add(row.Name + ": the swing cannot be negative.");
                // Only months with at least one value are kept. A fully blank month leaves the
                // dataset in charge of that month.
                if (temp.TminC.HasValue || temp.TmaxC.HasValue || temp.MaxSwingC.HasValue) ResultMonthlyTemperatures.Add(temp);
            }

            // Allowed ranges: coldest from -60 to 40 °C, hottest from -10 to 65 °C, humidity 0 to
            // 100 %, all inclusive.
            ResultMinTempC = Extreme(_minTempBox, "Coldest", -60, 40);
            ResultMaxTempC = Extreme(_maxTempBox, "Hottest", -10, 65);
            ResultRhMin = Extreme(_rhMinBox, "Humidity low", 0, 100);
            ResultRhMax = Extreme(_rhMaxBox, "Humidity high", 0, 100);
            // The hottest must be strictly above the coldest, so equal values are rejected.
            // Humidity high may equal humidity low.
            if (ResultMinTempC.HasValue && ResultMaxTempC.HasValue && ResultMaxTempC <= ResultMinTempC) problems.Add("The hottest must be above the coldest.");
            if (ResultRhMin.HasValue && ResultRhMax.HasValue && ResultRhMax < ResultRhMin) problems.Add("Humidity high must be above humidity low.");

            if (problems.Count > 0)
            {
                // All problems are shown together on the status line and the dialog stays open, so
                // the user can fix them in one pass.
                _status.Text = string.Join(" ", problems);
                return;
            }

            // Setting DialogResult closes the modal dialog with true, and the caller then reads
            // the Result properties.
            DialogResult = true;
        }

        private void ReadLimit()
        {
            // Accepts a positive number with a dot or comma decimal. Empty, non-numeric, zero or
            // negative text keeps the previous limit without an error.
            if (double.TryParse(_distanceLimit.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0) ResultMaxDistanceKm = v;
        }

        private void Render()
        {
            // Each part clears and rebuilds its panel from the current state, so every action can
            // call Render without tracking what changed.
            RenderOverview();
            RenderSources();
            RenderMonthly();
            UpdatePrimary();
        }

        /// <summary>What is wrong with a dataset, for the warning chips - on the project's bars, not the tool's.</summary>
        private System.Collections.Generic.List<string> Weaknesses(ClimateDataset data, ClimateAssessment assessment)
        {
            // The strings double as keys: RenderOverview checks for "no temperatures" by exact
            // text, so that entry must not be reworded on its own.
            var weaknesses = new System.Collections.Generic.List<string>();
            if (!data.Monthly.Any(m => m.TminC.HasValue || m.TmaxC.HasValue)) weaknesses.Add("no temperatures");
            if (data.ClearnessByMonth() == null) weaknesses.Add("no sun data");
            // The distance warning is used only when the dataset has coordinates. A dataset
            // without them is flagged as having no stated distance instead.
            if (!data.HasCoordinates) weaknesses.Add("no stated distance to your site");
            else if (assessment.DistanceKm > ResultMaxDistanceKm) weaknesses.Add($"{assessment.DistanceKm:0.#} km from your site");
            return weaknesses;
        }

        private void RenderOverview()
        {
            _overview.Children.Clear();
            var data = ResultDataset;

            // A dataset with fewer than twelve monthly rows is treated like no data. The tile,
            // chart and wet-season code below index all twelve months.
            if (data == null || data.Monthly.Count < 12)
            {
                _overview.Children.Add(Spaced(CzInfoBar.Create(CzInfoBarKind.Warn, "No climate data chosen yet",
                    "Water, nutrient and light results, and the temperature and humidity factors of the tolerance check, need it. Download NASA POWER for your site: it is free and takes a few seconds.")));
                return;
            }

            // The assessment supplies the distance to the site and any warnings, judged against
            // the current limit.
            var assessment = ClimateAssessment.Assess(data, _siteLat, _siteLon, ResultMaxDistanceKm);
            var weaknesses = Weaknesses(data, assessment);
            var months = data.Monthly.OrderBy(m => m.Month).ToList();
            var rain = months.Select(m => m.RainfallMm).ToArray();
            // Converts mean daily ET₀ into a monthly total using 2001, a non-leap year, so
            // February counts 28 days. Example: 3.0 mm/day in February gives 84 mm.
            var et0 = months.Select(m => m.Et0MmPerDay * DateTime.DaysInMonth(2001, m.Month)).ToArray();
            double annualRain = rain.Sum();
            double annualEt0 = et0.Sum();

            // The verdict: the dataset is a material the project works with, and this is whether it fits.
            if (weaknesses.Count > 0)
            {
                // Rain and ET₀ are always listed as present. Temperatures are added only when the
                // weaknesses do not include "no temperatures".
                var missing = new System.Collections.Generic.List<string> { "rain", "ET₀" };
                if (!weaknesses.Contains("no temperatures")) missing.Add("temperatures");
                _overview.Children.Add(Spaced(CzInfoBar.Create(CzInfoBarKind.Warn,
                    $"You are using {data.Name}. Good for a first look, not for a design.",
                    $"It has {Services.Tr.T(Join(missing))} but {Services.Tr.T(Join(weaknesses))}.")));
            }
            else
            {
                // Without a computed distance the verdict says "at the site" rather than giving a
                // number.
                var around = assessment.DistanceKm.HasValue ? $"{assessment.DistanceKm.Value:0.#} km from the site" : "at the site";
                _overview.Children.Add(Spaced(CzInfoBar.Create(CzInfoBarKind.Ok,
                    data.Name + " fits the site",
                    Services.Tr.T(around) + " · " + PeriodText(data.Period) + " · " + Services.Tr.T("with temperatures and sun."))));
            }

            // The headline: totals the rest of the page is read against.
            var tiles = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -10, 12) };
            // The rain tile's accent names the wet season worked out by WetSeason from the same
            // monthly rain array.
            tiles.Children.Add(Tile(annualRain.ToString("#,##0", CultureInfo.InvariantCulture), "mm", "Rain a year", WetSeason(rain)));
            // ET₀ is compared with rain as a ratio. Example: 1,200 mm against 400 mm reads "3.0×
            // the rain". Zero annual rain shows "no rain" instead of dividing by zero.
            tiles.Children.Add(Tile(annualEt0.ToString("#,##0", CultureInfo.InvariantCulture), "mm", "ET₀ a year", annualRain > 0 ? $"{annualEt0 / annualRain:0.0}× the rain" : "no rain"));
            var tempMonths = months.Where(m => m.TminC.HasValue).ToList();
            var sunMonths = months.Where(m => m.TmaxC.HasValue).ToList();
            // The range tile needs at least one month with a minimum and one with a maximum.
            // Otherwise a warning tile with a dash is shown.
            if (tempMonths.Count > 0 && sunMonths.Count > 0)
            {
                // The coldest month is the lowest TminC and the hottest the highest TmaxC. Both
                // are rounded to whole degrees in the tile.
                var coldest = tempMonths.OrderBy(m => m.TminC).First();
                var hottest = sunMonths.OrderByDescending(m => m.TmaxC).First();
                tiles.Children.Add(Tile($"{coldest.TminC:0}–{hottest.TmaxC:0}", "°C", "Temperatures (daily means)", "coldest " + MonthName(coldest.Month) + ", hottest " + MonthName(hottest.Month)));
            }
            else
            {
                tiles.Children.Add(Tile("—", null, "Temperatures", "not in this dataset", true));
            }
            _overview.Children.Add(tiles);

            // The picture: water income against thirst, month by month.
            _overview.Children.Add(Spaced(WaterChart(rain, et0)));

            // The facts behind it, for whoever writes the project down: provenance and the values the analyses answer with.
            var facts = FactsGrid(150);
            AddFact(facts, "Dataset", data.Name);
            AddFact(facts, "Source", data.KindLabel() + (data.UserSelected ? " - user-selected" : string.Empty));
            // The distance row is a warning chip when the distance is unknown or beyond the limit,
            // and plain text otherwise.
            AddFactRow(facts, "Distance to site",
                !assessment.DistanceKm.HasValue ? WarnChip("unknown - no coordinates in the file")
                : assessment.DistanceKm.Value > ResultMaxDistanceKm ? WarnChip($"{assessment.DistanceKm.Value:0.#} km - farther than {ResultMaxDistanceKm:0.#} km")
                : CzText.Body($"{assessment.DistanceKm.Value:0.#} km"));
            AddFact(facts, "Period", string.IsNullOrWhiteSpace(data.Period) ? "not stated" : PeriodText(data.Period));
            AddFact(facts, "Sun (light)", data.ClearnessByMonth() != null ? "from this dataset" : "generic table - no radiation data");
            // A design range with only one bound shows "?" for the missing one, for example "? to
            // 41.5 °C".
            if (data.DesignMinTempC.HasValue || data.DesignMaxTempC.HasValue) AddFact(facts, "Design temperatures", (data.DesignMinTempC.HasValue ? data.DesignMinTempC.Value.ToString("0.#", CultureInfo.InvariantCulture) : "?") + " to " + (data.DesignMaxTempC.HasValue ? data.DesignMaxTempC.Value.ToString("0.#", CultureInfo.InvariantCulture) : "?") + " °C");
            if (data.DesignHumidityMinPercent.HasValue || data.DesignHumidityMaxPercent.HasValue) AddFact(facts, "Humidity range", (data.DesignHumidityMinPercent.HasValue ? data.DesignHumidityMinPercent.Value.ToString("0", CultureInfo.InvariantCulture) : "?") + " to " + (data.DesignHumidityMaxPercent.HasValue ? data.DesignHumidityMaxPercent.Value.ToString("0", CultureInfo.InvariantCulture) : "?") + " %");
            // Assessment warnings are listed only for datasets with coordinates, each as its own
            // unlabelled fact row.
            if (data.HasCoordinates)
            {
                foreach (var warning in assessment.Warnings) AddFact(facts, string.Empty, warning);
            }
            _overview.Children.Add(Spaced(facts));

            // The wind group goes last on the overview and only appears when a wind record is
            // available.
            AddWind();
        }

        // ---- Presentation ------------------------------------------------------------------------------------------------

        /// <summary>Read the way a client reads a list, not the way a function is called.</summary>
        private static string Join(IReadOnlyList<string> parts)
        {
            // Joins items as prose: ["a", "b", "c"] gives "a, b and c", and a single item is
            // returned as is. Every caller passes at least one item.
            return parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        private static string MonthName(int month)
        {
            return CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month);
        }

        /// <summary>When the rain falls: the months at or above the average, so the tile says more than a single number.</summary>
        private static string WetSeason(double[] rain)
        {
            // The season is judged against the mean monthly rain. A mean of zero or less means the
            // year has no rain at all.
            double average = rain.Average();
            if (average <= 0) return "no rain";
            // The wettest run of months, wrapping the year end (a wet winter usually straddles December).
            int start = -1, length = 0;
            // A run starts at a month at or above the average whose previous month (December for
            // January) is below it. Each run is counted forward with wrap-around, and the first
            // longest run wins ties. Example: rain 80, 70, 50, 30, 10, 0, 0, 5, 20, 60, 90, 100
            // averages about 42.9 mm, so the run Oct to Mar (6 months) gives "mostly Oct – Mar".
            for (int m = 0; m < 12; m++)
            {
                if (rain[m] >= average && rain[(m + 11) % 12] < average)
                {
                    int l = 0;
                    while (l < 12 && rain[(m + l) % 12] >= average) l++;
                    if (l > length)
                    {
                        length = l;
                        start = m;
                    }
                }
            }
            // When every month is at or above the average (equal rain all year), no month
            // qualifies as a start, so the length stays 0 and the rain is reported as spread over
            // the year.
            if (length == 0 || length >= 12) return "spread over the year";
            // The end month is (start + length - 1) modulo 12, plus one for the month number, so a
            // run that crosses the year end names the right closing month.
            return length == 1 ? "mostly in " + MonthName(start + 1) : "mostly " + MonthName(start + 1) + " – " + MonthName((start + length - 1) % 12 + 1);
        }

        /// <summary>
        /// One headline tile: a large value with an optional unit, a muted caption, and an accent
        /// line. The accent is green, or amber when warn is set.
        /// </summary>
        private static Border Tile(string value, string unit, string label, string accent, bool warn = false)
        {
            var panel = new StackPanel();
            var figure = new StackPanel { Orientation = Orientation.Horizontal };
            var number = new TextBlock { Text = value, FontSize = 26, FontWeight = System.Windows.FontWeights.SemiBold };
            number.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
            figure.Children.Add(number);
            if (!string.IsNullOrEmpty(unit))
            {
                var u = new TextBlock { Text = unit, FontSize = 14, Margin = new Thickness(4, 0, 0, 4), VerticalAlignment = VerticalAlignment.Bottom };
                u.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
                figure.Children.Add(u);
            }
            panel.Children.Add(figure);
            var caption = new TextBlock { Text = label, FontSize = 13, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            panel.Children.Add(caption);
            var sub = new TextBlock { Text = accent, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            sub.SetResourceReference(TextBlock.ForegroundProperty, warn ? "CZ.Brush.Warning700" : "CZ.Brush.Canopy700");
            panel.Children.Add(sub);
            var border = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 0, 10, 0), Child = panel };
            border.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
            border.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
            return border;
        }

        /// <summary>
        /// A small amber label for values that break the project's limits, left-aligned so it does
        /// not stretch across the value column.
        /// </summary>
        private static Border WarnChip(string text)
        {
            var label = new TextBlock { Text = text, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold };
            var chip = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 3), Child = label, HorizontalAlignment = HorizontalAlignment.Left };
            chip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
            chip.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Warning700");
            return chip;
        }

        private static TextBlock MutedText(string text, double size = 11)
        {
            var block = new TextBlock { Text = text, FontSize = size };
            block.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            return block;
        }

        /// <summary>Rain against evaporative demand by month: water income on one side, thirst on the other.</summary>
        private static FrameworkElement WaterChart(double[] rain, double[] et0)
        {
            // The scale starts at 1 or more so that an all-zero year does not divide by zero
            // below.
            double max = Math.Max(1d, Math.Max(rain.Max(), et0.Max()));
            // A round step that keeps about four lines on the grid.
            double step = new[] { 10d, 20d, 25d, 50d, 60d, 100d, 150d, 200d, 250d, 500d }.FirstOrDefault(s => max / s <= 4.5);
            // Above 2,250 mm no listed step fits and FirstOrDefault returns 0. The step is then a
            // quarter of the peak rounded up to hundreds: a peak of 3,000 gives 800 and an axis
            // top of 3,200.
            if (step <= 0) step = Math.Ceiling(max / 4 / 100) * 100;
            double axisMax = Math.Max(step, Math.Ceiling(max / step) * step);
            const double plotW = 552, plotH = 168;
            // The plot starts 40 pixels in and 10 down. Each month is centred in its twelfth of
            // the 552-pixel width, so January sits at x = 63. A value of 0 lands on the baseline
            // at y = 178.
            double X(int m) => 40 + plotW * (m + 0.5) / 12;
            double Y(double v) => 10 + plotH * (1 - v / axisMax);

            var canvas = new Canvas { Width = 600, Height = 200, FlowDirection = FlowDirection.LeftToRight };
            // Grid
            for (double v = 0; v <= axisMax + 1e-9; v += step)
            {
                var line = new System.Windows.Shapes.Line { X1 = 40, X2 = 592, Y1 = Y(v), Y2 = Y(v), StrokeThickness = 1 };
                line.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CZ.Brush.Border");
                canvas.Children.Add(line);
                var label = MutedText(v.ToString("0", CultureInfo.InvariantCulture), 11);
                label.Width = 32;
                label.TextAlignment = TextAlignment.Right;
                Canvas.SetLeft(label, 0);
                Canvas.SetTop(label, Y(v) - 8);
                canvas.Children.Add(label);
            }
            // The gap between ET0 and rain is the water the garden must be given - the whole argument of the page, drawn once.
            var gap = new System.Windows.Shapes.Polygon { StrokeThickness = 0 };
            gap.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CZ.Brush.Warning100");
            // The top edge follows ET₀ from left to right. The bottom edge comes back along the
            // lower of rain and ET₀, so months where rain exceeds ET₀ close the shaded area to
            // zero height.
            for (int m = 0; m < 12; m++) gap.Points.Add(new Point(X(m), Y(et0[m])));
            for (int m = 11; m >= 0; m--) gap.Points.Add(new Point(X(m), Y(Math.Min(rain[m], et0[m]))));
            // The shaded gap is added before the bars and the ET₀ line, so both are drawn over it.
            canvas.Children.Add(gap);

            for (int m = 0; m < 12; m++)
            {
                // Rain: the income, drawn from the baseline.
                var bar = new System.Windows.Shapes.Rectangle { Width = 22, Height = Math.Max(1, plotH * rain[m] / axisMax), RadiusX = 3, RadiusY = 3, ToolTip = $"{CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m + 1)}: rain {rain[m]:0} mm, ET₀ {et0[m]:0} mm" };
                bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CZ.Brush.Water600");
                Canvas.SetLeft(bar, X(m) - 11);
                Canvas.SetTop(bar, Y(rain[m]));
                canvas.Children.Add(bar);
                // Month labels, one letter a column: twelve letters read in one breath where twelve three-letter names would crowd.
                var letter = MutedText(MonthName(m + 1).Substring(0, 1), 11);
                letter.Width = 20;
                letter.TextAlignment = TextAlignment.Center;
                Canvas.SetLeft(letter, X(m) - 10);
                // The month letters sit just below the 178-pixel baseline, inside the 200-pixel
                // canvas.
                Canvas.SetTop(letter, 182);
                canvas.Children.Add(letter);
            }
            // ET0: the thirst, drawn over it.
            var line0 = new System.Windows.Shapes.Polyline { StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round };
            line0.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CZ.Brush.ClassOrange");
            for (int m = 0; m < 12; m++) line0.Points.Add(new Point(X(m), Y(et0[m])));
            canvas.Children.Add(line0);
            for (int m = 0; m < 12; m++)
            {
                var dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7 };
                dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CZ.Brush.ClassOrange");
                Canvas.SetLeft(dot, X(m) - 3.5);
                Canvas.SetTop(dot, Y(et0[m]) - 3.5);
                canvas.Children.Add(dot);
            }

            // The worst month, named - the month the supply must carry.
            int worst = Enumerable.Range(0, 12).OrderByDescending(m => et0[m] - rain[m]).First();
            if (et0[worst] - rain[worst] > 0)
            {
                var tag = new TextBlock { Text = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(worst + 1) + " gap: " + (et0[worst] - rain[worst]).ToString("0") + " mm", FontSize = 11.5 };
                tag.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
                var tagBorder = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(8, 1, 8, 2), Child = tag };
                tagBorder.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
                tagBorder.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
                // Measured up front so its width is known before layout. The label's left edge is
                // then held between the plot's left edge and 8 pixels short of the canvas's right
                // edge.
                tagBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(tagBorder, Math.Min(600 - tagBorder.DesiredSize.Width - 8, Math.Max(40, X(worst) + 8)));
                // Placed just under the month's ET₀ point, and never above the top of the canvas.
                Canvas.SetTop(tagBorder, Math.Max(0, Y(et0[worst]) + 4));
                canvas.Children.Add(tagBorder);
            }

            // Legend
            var legend = new WrapPanel { Margin = new Thickness(40, 6, 0, 0) };
            // Adds one legend entry: a thin bar for the line series, a small rounded square for
            // the filled ones.
            void Swatch(string brush, string text, bool line)
            {
                var mark = new System.Windows.Shapes.Rectangle { Width = line ? 16 : 10, Height = line ? 3 : 10, RadiusX = line ? 0 : 2, RadiusY = line ? 0 : 2, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                mark.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brush);
                var holder = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 0) };
                holder.Children.Add(mark);
                holder.Children.Add(MutedText(text, 12));
                legend.Children.Add(holder);
            }
            Swatch("CZ.Brush.Water600", "Rain, mm/month", false);
            Swatch("CZ.Brush.ClassOrange", "ET₀, mm/month (what the air takes)", true);
            Swatch("CZ.Brush.Warning100", "water you must add", false);

            // The figure stretches to the width of the tile column, keeping its own proportions.
            var content = new StackPanel { Children = { new Viewbox { Child = canvas, Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left }, legend } };
            var chart = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(12, 12, 12, 10), Child = content };
            chart.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
            chart.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
            return chart;
        }

        private void RenderSources()
        {
            _sources.Children.Clear();
            var heading = CzText.Caption("GET BETTER DATA FOR YOUR SITE");
            heading.FontWeight = System.Windows.FontWeights.SemiBold;
            heading.Margin = new Thickness(2, 0, 0, 8);
            _sources.Children.Add(heading);

            // Once a source is in _fetched, its card detail changes to the "press Save" prompt
            // instead of the source description.
            string Fetched(Source s) => _fetched.ContainsKey(s) ? "Downloaded - press Save to use it" : null;

            // Only the NASA card passes recommended = true.
            _sources.Children.Add(SourceCard(Source.Nasa, "image", "NASA POWER",
                Fetched(Source.Nasa) ?? "Satellite, at your site · 2001–2025 average · with temperatures and sun", true));
            _sources.Children.Add(SourceCard(Source.OpenMeteo, "globe", "ERA5 (Copernicus)",
                Fetched(Source.OpenMeteo) ?? "Weather model, site grid cell · ten years of daily history"));
            _sources.Children.Add(SourceCard(Source.File, "table", "Weather station file",
                _fetched.ContainsKey(Source.File) ? "Imported - press Save to use it" : "CSV from a weather service or your own logger"));
            if (_original != null)
            {
                // The Keep card describes the original dataset by its own weaknesses against the
                // current distance limit, or says it is the data the project uses now.
                var weaknesses = Weaknesses(_original, ClimateAssessment.Assess(_original, _siteLat, _siteLon, ResultMaxDistanceKm));
                _sources.Children.Add(SourceCard(Source.Keep, "library", "Keep " + _original.Name,
                    weaknesses.Count == 0 ? "the data the project uses now" : Join(weaknesses) + " · fine for a first look"));
            }
            var note = CzText.Hint("Downloading replaces the current data everywhere and marks the results that depend on it out of date. The wind by the hour is downloaded with it for the wind analyses.");
            note.Margin = new Thickness(2, 4, 0, 0);
            _sources.Children.Add(note);
        }

        private Border SourceCard(Source source, string icon, string title, string detail, bool recommended = false)
        {
            // The card is drawn as selected when it matches _source, and clicking it routes to
            // Choose.
            return CzSourceCard.Create(icon, title, detail, recommended, _source == source, () => Choose(source));
        }

        private void Choose(Source source)
        {
            // Clicks are ignored during a download, so the selection cannot change under a fetch
            // in progress.
            if (_busy) return;
            _source = source;
            // Keep restores the original dataset and clears the wind result, which leaves the
            // project's wind record untouched.
            if (source == Source.Keep)
            {
                ResultDataset = _original;
                ResultWindClimate = null;
            }
            else if (_fetched.TryGetValue(source, out var fetched))
            {
                ResultDataset = fetched.Dataset;
                ResultWindClimate = fetched.Wind;
            }
            Render();
        }

        private void RenderMonthly()
        {
            _monthly.Children.Clear();
            var data = ResultDataset;
            // Unlike the overview, the table is shown for a dataset with any number of monthly
            // rows.
            if (data == null)
            {
                _monthly.Children.Add(CzText.Hint("No climate data chosen yet."));
                return;
            }

            // Anonymous rows, one per dataset month in month order. The column bindings below look
            // up these property names, so renaming one blanks its column.
            var rows = data.Monthly.OrderBy(m => m.Month).Select(m => new
            {
                Month = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m.Month),
                Et0 = m.Et0MmPerDay.ToString("0.0", CultureInfo.InvariantCulture),
                Rain = m.RainfallMm.ToString("0", CultureInfo.InvariantCulture),
                Tmin = Fmt(m.TminC, "0.0"),
                Tmax = Fmt(m.TmaxC, "0.0"),
                Swing = m.MaxSwingC.HasValue ? Fmt(m.MaxSwingC, "0.0") : (m.MeanSwingC.HasValue ? "≈ " + Fmt(m.MeanSwingC, "0.0") : "-"),
                RhMin = Fmt(m.RhMinPercent, "0"),
                RhMax = Fmt(m.RhMaxPercent, "0"),
                Kt = Fmt(m.ClearnessIndex, "0.00")
            }).ToList();

            var grid = CzResultsTable.Create();
            grid.MaxHeight = 420;
            grid.ItemsSource = rows;
            grid.Columns.Add(new DataGridTextColumn { Header = "Month", Binding = new System.Windows.Data.Binding("Month") });
            grid.Columns.Add(CzResultsTable.TextColumn("ET0 (mm/day)", "Et0", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Rain (mm)", "Rain", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Tmin (°C)", "Tmin", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Tmax (°C)", "Tmax", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Max swing (°C)", "Swing", true));
            grid.Columns.Add(CzResultsTable.TextColumn("RH min (%)", "RhMin", true));
            grid.Columns.Add(CzResultsTable.TextColumn("RH max (%)", "RhMax", true));
            grid.Columns.Add(CzResultsTable.TextColumn("Kt", "Kt", true));
            _monthly.Children.Add(grid);

            var summary = CzText.Hint($"{data.Name} · {data.KindLabel()} · {PeriodText(data.Period)}. Year totals: ET0 {data.AnnualEt0Mm:0} mm, rainfall {data.AnnualRainfallMm:0} mm.");
            summary.Margin = new Thickness(0, 8, 0, 0);
            _monthly.Children.Add(summary);
        }

        /// <summary>
        /// Missing values show as "-" in the table, not as blanks.
        /// </summary>
        private static string Fmt(double? value, string format)
        {
            return value.HasValue ? value.Value.ToString(format, CultureInfo.InvariantCulture) : "-";
        }

        // Two columns every fact row uses: the label and the value, the label dimmer and the value in ink.
        private static Grid FactsGrid(double labelWidth)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private static void AddFact(Grid grid, string label, string value)
        {
            AddFactRow(grid, label, CzText.Body(value, true));
        }

        private static void AddFactRow(Grid grid, string label, UIElement value)
        {
            // Each fact is appended as a new auto-height row at the current row count, so facts
            // appear in the order they are added. The label stays in the default column 0.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock { Text = label, FontSize = 13, Margin = new Thickness(0, 3, 12, 3), TextWrapping = TextWrapping.Wrap };
            name.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            Grid.SetRow(name, row);
            grid.Children.Add(name);
            // Only the vertical spacing of the value is set here, replacing any margin it already
            // had.
            if (value is FrameworkElement element) element.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        /// <summary>
        /// Spacing between page elements, applied with a Margin rather than by wrapping each element in its own panel - in
        /// WPF a panel grows to fit its content and centres it, so wrapping a full-width box shrinks it and moves it sideways.
        /// </summary>
        private static FrameworkElement Spaced(FrameworkElement element)
        {
            // The whole Margin is replaced, so any margin set on the element earlier is lost.
            element.Margin = new Thickness(0, 0, 0, 12);
            return element;
        }

        // ---- Actions ------------------------------------------------------------------------------------------------

        private void SetBusy(bool busy, string message)
        {
            // A null message clears the status line. UpdatePrimary then enables or disables the
            // footer buttons to match.
            _busy = busy;
            _status.Text = message ?? string.Empty;
            UpdatePrimary();
        }

        /// Writes the typed monthly minimum and maximum into the project's climate.
        public ProjectClimate ApplyTyped(ProjectClimate climate)
        {
            // Fills and returns the given climate object, or a new one when it is null, using the
            // values from the last Save.
            climate = climate ?? new ProjectClimate();
            // An empty typed list is stored as null rather than as an empty list.
            climate.MonthlyTemperatures = ResultMonthlyTemperatures.Count > 0 ? ResultMonthlyTemperatures : null;
            // null = no value: the dataset's own range is used, never a silent guess (Ministry request 16 May 2026 #17).
            climate.DesignMinTempC = ResultMinTempC;
            climate.DesignMaxTempC = ResultMaxTempC;
            climate.HumidityMinPercent = ResultRhMin;
            climate.HumidityMaxPercent = ResultRhMax;
            return climate;
        }

        private void AddWind()
        {
            // A wind record fetched in this dialog takes precedence. Otherwise the project's
            // current record is shown, and with neither the group is left out.
            var wind = ResultWindClimate ?? _currentWind;
            if (wind == null) return;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The rose occupies the fixed 230-pixel left column and the facts take the remaining
            // width.
            var rose = WindClimateWindow.DrawRose(wind);
            grid.Children.Add(rose);

            var facts = FactsGrid(120);
            AddFact(facts, "Wind data", wind.IsSimple ? "typed rose (approximate)" : wind.Name);
            // Frequencies and the calm share are fractions shown as whole percentages: 0.23 reads
            // "23 %".
            AddFact(facts, "Dominant wind", $"from {WindClimate.SectorName(wind.DominantSector)}, {wind.SectorFrequency[wind.DominantSector] * 100:0} % of hours");
            AddFact(facts, "Calm", $"{wind.CalmFraction * 100:0} % of hours");
            AddFact(facts, "Design gust", $"{wind.DesignGust:0.#} m/s");
            // The extra note appears only when the project's existing record is shown, not one
            // downloaded here.
            if (ResultWindClimate == null) AddFact(facts, string.Empty, "The project's wind record. Download the climate again to refresh it.");
            Grid.SetColumn(facts, 1);
            grid.Children.Add(facts);

            _overview.Children.Add(Spaced(CzGroup.Create("Wind by direction", grid)));
        }

        private async Task DownloadAsync(Source source)
        {
            // Coordinates of exactly (0, 0), within 1e-9, count as an unset location, and the
            // download is refused with a message that depends on the host.
            if (Math.Abs(_siteLat) < 1e-9 && Math.Abs(_siteLon) < 1e-9)
            {
                _status.Text = InApp ? "The site origin is not set. Set it with Set site origin first." : "The project location is not set (0, 0). Set it with Setup > Project Location first.";
                return;
            }

            // NASA is fetched through its own downloader call. Any other source reaching this
            // point uses the general fetch.
            bool nasa = source == Source.Nasa;
            SetBusy(true, nasa
                ? "Downloading the NASA POWER climate of the site (about 25 years of monthly means)..."
                : "Downloading ten years of daily climate data for the project coordinates...");
            try
            {
                var data = nasa
                    ? await ClimateDownloader.FetchNasaPowerAsync(_siteLat, _siteLon)
                    : await ClimateDownloader.FetchAsync(_siteLat, _siteLon);
                // The project's own wind record comes with it: the climate page promised "downloaded here too", and the
                // wind analyses need it - without it the sectors and the wind exposure say the wind was never recorded.
                SetBusy(true, "Climate downloaded. Downloading ten years of hourly wind for the same site...");
                WindClimate wind = null;
                string windNote;
                // The wind download has its own try: if it fails, the climate is still kept and
                // the failure is reported in the status text.
                try
                {
                    wind = await Services.WindAnalysisService.FetchOnlineAsync(_siteLat, _siteLon);
                    windNote = " The wind record was downloaded too.";
                }
                catch (Exception wex)
                {
                    windNote = " The wind record could not be downloaded (" + wex.Message + "); set it later in Wind climate.";
                }
                // Cached and selected together, so the primary button now reads "Save" and the
                // card shows the downloaded prompt. The wind may be null when its download failed.
                _fetched[source] = (data, wind);
                _source = source;
                ResultDataset = data;
                ResultWindClimate = wind;
                SetBusy(false, (nasa ? "Downloaded: NASA POWER monthly means, ET₀ computed by FAO-56 Penman-Monteith." : "Downloaded and averaged by month.") + windNote + " Press Save to use it.");
            }
            catch (Exception ex)
            {
                SetBusy(false, "Download failed: " + ex.Message);
            }
            // Runs after both success and failure, so the overview, cards and buttons reflect the
            // outcome.
            Render();
        }

        private void ImportCsv()
        {
            var dialog = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*", Title = "Import monthly climate normals" };
            // A cancelled file dialog returns straight away, without changing the state or
            // rendering.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Parses the whole file, using the file name without its extension as the
                // dataset's fallback name. Parse or read errors fall into the catch below.
                var data = ClimateCsv.Parse(File.ReadAllText(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName));
                _fetched[Source.File] = (data, null);
                _source = Source.File;
                ResultDataset = data;
                // An imported file never carries wind, so the project's wind record is left as it
                // is.
                ResultWindClimate = null;
                _status.Text = "Imported. It is labelled user-selected; press Save to use it.";
            }
            catch (Exception ex)
            {
                _status.Text = "Import failed: " + ex.Message;
            }
            Render();
        }

        /// <summary>
        /// Writes an empty twelve-row CSV whose header lists the columns the importer reads,
        /// preceded by "#" metadata lines.
        /// </summary>
        private void SaveTemplate()
        {
            var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "climate-normals-template.csv", Title = "Save the CSV template" };
            if (dialog.ShowDialog(this) != true) return;

            string content =
                "# name: Station or dataset name\n" +
                "# latitude: 35.76\n" +
                "# longitude: 10.75\n" +
                "# elevation_m: 2\n" +
                "# period: 1991-2020\n" +
                "# country: Tunisia\n" +
                "month,et0_mm_per_day,rainfall_mm,tmin_c,tmax_c,max_swing_c,rh_min_pct,rh_max_pct,clearness_index\n" +
                "1,,,,,,,,\n2,,,,,,,,\n3,,,,,,,,\n4,,,,,,,,\n5,,,,,,,,\n6,,,,,,,,\n7,,,,,,,,\n8,,,,,,,,\n9,,,,,,,,\n10,,,,,,,,\n11,,,,,,,,\n12,,,,,,,,\n";
            try
            {
                File.WriteAllText(dialog.FileName, content);
                _status.Text = "Template saved: fill the twelve rows (ET0 and rainfall are required) and import it.";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _status.Text = "Template could not be saved: " + ex.Message;
            }
        }
    }
}
