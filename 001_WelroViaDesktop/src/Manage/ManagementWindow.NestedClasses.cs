/*
 * Small state-holder classes nested in the management window. Their fields carry the window, the
 * year, the form and the field getters that their methods need when they run later as predicates,
 * selectors, callbacks or click handlers. One group builds a yearly review: ReviewRun gathers the
 * weather, ReviewWork computes the zone needs on a worker thread, and ReviewScope and tw look up
 * zones, names and tolerances for that work. The other groups draw the EC chart, read and check
 * treatment and processing-batch forms, and open editors for chains, batches and observations.
 */
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow : CzDialogWindow
{
    private sealed partial class tw
    {
        /// <summary>
        /// Returns an empty string when the scene finds no zone for the instance, so callers always
        /// get a usable dictionary key.
        /// </summary>
        internal string ZoneOf(PlantInstanceDefinition? i)
        {
            return scene!.GetZoneForInstance(i)?.Id ?? string.Empty;
        }

        /// <summary>
        /// Gets or creates the needs bucket for the instance's zone. Ids missing from zoneById map
        /// to the empty-string zone, so all such instances share one bucket.
        /// </summary>
        internal ZoneNeeds NeedsFor(int id)
        {
            string text = zoneById!.TryGetValue(id, out var value) ? value : string.Empty;
            if (!result!.TryGetValue(text, out var value2))
            {
                result![text] = (value2 = new ZoneNeeds());
            }

            return value2;
        }

        /// <summary>
        /// Adds an info note at most once per subject. The check matches any existing note whose
        /// Args contain the same text, so a repeated failure for the same subject adds nothing.
        /// </summary>
        internal void NoteFailure(string what, Exception ex)
        {
            if (!notes!.Any((ReviewMessage n) => n.Args.Contains(what)))
            {
                notes!.Add(new ReviewMessage
                {
                    Severity = "info",
                    Template = "{0} was not worked out: {1}",
                    Args = { what, ex.Message }
                });
            }
        }
    }

    private sealed class ReviewScope
    {
        public SceneState? scene;

        public Dictionary<int, string>? zoneById;

        public FarmUses? uses;

        public ManagementWindow? owner;

        public YearReview? lastReview;

        public WelroViaProject? p;

        public Func<double[], double[]>? toLatLon;

        internal string ZoneOf(PlantInstanceDefinition? i)
        {
            return scene!.GetZoneForInstance(i)?.Id ?? string.Empty;
        }

        internal string ZoneIdOf(int id)
        {
            return zoneById!.TryGetValue(id, out var value) ? value : string.Empty;
        }

        /// <summary>
        /// A use counts if it is flagged in the farm uses or the project already holds data for it.
        /// </summary>
        internal bool IsUsed(string? u)
        {
            return uses!.Get(u) || FarmUses.HasData(owner!._state.Project, u);
        }

        internal SpeciesTolerance ToleranceOf(string? id)
        {
            // Passes null as the second argument, so the result depends only on the library entry
            // for the species id.
            return ToleranceBootstrap.Effective(owner!._state.Library.Get(id), null);
        }

        /// <summary>
        /// A strict comparison, so a review of the same year as lastReview is not earlier.
        /// </summary>
        internal bool IsEarlier(YearReview r)
        {
            return r.Year < lastReview!.Year;
        }

        internal string? NameOf(string? id)
        {
            // Falls back to the raw id when the library entry has no scientific name.
            return owner!._state.Library.Get(id).ScientificName ?? id;
        }

        /// <summary>
        /// Reads b[0] and b[1] as site coordinates and returns them in latitude, longitude order.
        /// </summary>
        internal double[] ToLatLon(double[] b)
        {
            var (latitude, longitude) = SiteGeo.ToLatLon(p!.Site, b[0], b[1]);
            return new double[2] { latitude, longitude };
        }
    }

    private sealed class ZoneMatch
    {
        public AdviceZone? z;

        internal bool Matches(ProjectZone x)
        {
            // Zones match on Id alone.
            return x.Id == z!.Id;
        }
    }

    private sealed class ReviewRun
    {
        public int year;

        public ManagementWindow? owner;

        public Func<PlanYearZone, bool>? rowOfYear;

        public Predicate<YearReview>? reviewOfYear;

        /// <summary>
        /// Runs on the calling context, hops to a worker thread only for the build, and then
        /// updates window state after the await.
        /// </summary>
        internal async Task Run()
        {
            ReviewWork work = new ReviewWork
            {
                run = this
            };
            // The year offset from today, e.g. reviewing 2022 when today is in 2025 gives -3.
            work.offset = year - DateTime.Today.Year;
            work.notes = new List<ReviewMessage>();
            work.weather = await owner!.WeatherOf(year);
            // Build fills work.notes on the worker thread, and the notes are copied into the
            // review only after it returns, so every message raised during the build ends up in
            // the review.
            YearReview review = await Task.Run(work.Build);
            review.Notes.AddRange(work.notes);
            // Weather is attached only when the project has a climate dataset. Otherwise null is
            // passed.
            YearReviews.SetWeather(review, (owner!._state.Project.ClimateDataset == null) ? null : work.weather, owner!._state.Project.ClimateDataset);
            // Removes any earlier review of the same year before adding the new one, so each year
            // keeps one review. The predicate is created on first use and reused afterwards.
            owner!._data.Reviews.RemoveAll(reviewOfYear ??= IsReviewOfYear);
            owner!._data.Reviews.Add(review);
            owner!._reviewYear = year;
            owner!.Changed();
            CzToast.Show(Tx("Review ready."));
        }

        internal bool IsRowOfYear(PlanYearZone r)
        {
            return r.Year == year;
        }

        internal bool IsReviewOfYear(YearReview r)
        {
            return r.Year == year;
        }
    }

    private sealed class ReviewWork
    {
        public int offset;

        public List<ReviewMessage>? notes;

        public YearWeather? weather;

        public ReviewRun? run;

        internal YearReview Build()
        {
            // The plan counts as missing when there is no baseline or the baseline has no row for
            // this year.
            bool planMissing = run!.owner!._data.Baseline == null || !run.owner._data.Baseline.Rows.Any(run.rowOfYear ??= run.IsRowOfYear);
            // Advice needs, computed without measurements and with the site limits, are worked out
            // only when the plan is missing. Otherwise advice stays null.
            Dictionary<string, ZoneNeeds>? advice = (planMissing ? run.owner.Needs(measured: false, offset, notes, null, ManagementWindow.PrepareSiteLimits(run.owner._state, notes)) : null);
            // Measured needs are always computed, using the fetched weather.
            Dictionary<string, ZoneNeeds> measured = run.owner.Needs(measured: true, offset, notes, weather, null);
            return YearReviews.Build(run.owner._state.Project, run.owner._state.Species, run.year, DateTime.Today, measured, advice, ManagementWindow.AppVersion);
        }
    }

    private sealed class EcChart
    {
        public double highest;

        public DateTime t0;

        public DateTime t1;

        public double vmax;

        public Canvas? c;

        public Brush? ink;

        public WrapPanel? legend;

        internal double X(DateTime d)
        {
            // Maps a date onto a 584-unit-wide plot that starts at x=44. For a 365-day range, day
            // 73 gives 44 + 0.2 * 584 = 160.8. The Max(1, …) keeps the divisor non-zero when t0
            // equals t1.
            return 44.0 + (d - t0).TotalDays / Math.Max(1.0, (t1 - t0).TotalDays) * 584.0;
        }

        internal double Y(double v)
        {
            // Maps a value onto a 134-unit-high plot with its top at y=10, inverted so that larger
            // values sit higher. v = vmax gives 10, v = 0 gives 144, and half of vmax gives 77.
            return 10.0 + (1.0 - v / vmax) * 134.0;
        }

        internal void Plot(List<FarmMeasurement> list, Color color)
        {
            // Measurements whose date does not parse are dropped, so they appear neither in the
            // line nor as dots.
            List<(FarmMeasurement M, DateTime? D)> points = (from m in list
                select (M: m, D: ManagementWindow.ParseDate(m.Date)))
                .Where(q => q.D.HasValue).ToList();
            Polyline polyline = new Polyline
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1.8
            };
            foreach (var (measure, date) in points)
            {
                // Uses the "ec_ds_m" value of each point as its height.
                polyline.Points.Add(new Point(X(date!.Value), Y(measure.Value("ec_ds_m")!.Value)));
            }

            // The line is added before the dots so the dots are drawn on top of it.
            c!.Children.Add(polyline);
            foreach (var (measure, date) in points)
            {
                // Points with the text "Zone settings" get a hollow white marker. All other points
                // are filled in the series colour.
                bool flag = measure.Text == "Zone settings";
                Ellipse element = new Ellipse
                {
                    Width = 9.0,
                    Height = 9.0,
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = 2.0,
                    Fill = (flag ? Brushes.White : new SolidColorBrush(color)),
                    ToolTip = measure.Date + " · " + ManagementWindow.N(measure.Value("ec_ds_m")!.Value) + " dS/m" + ((!string.IsNullOrEmpty(measure.Text)) ? (" · " + measure.Text) : string.Empty)
                };
                // Shifts by 4.5, half of the 9-unit marker, so the marker is centred on the data
                // point.
                Canvas.SetLeft(element, X(date!.Value) - 4.5);
                Canvas.SetTop(element, Y(measure.Value("ec_ds_m")!.Value) - 4.5);
                c!.Children.Add(element);
            }
        }

        internal void AddLegend(Color col, string text, bool dashed = false)
        {
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 0.0, 16.0, 0.0)
            };
            // A dashed entry gets a flat 3-high bar as a line swatch. Otherwise the swatch is a
            // 10-high rounded pill.
            stackPanel.Children.Add(new Border
            {
                Width = 14.0,
                Height = (dashed ? 3 : 10),
                CornerRadius = new CornerRadius(dashed ? 0 : 5),
                Background = new SolidColorBrush(col),
                Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = ManagementWindow.Tx(text),
                FontSize = 11.5,
                Foreground = ink
            });
            legend!.Children.Add(stackPanel);
        }
    }

    private sealed class TickFilter
    {
        public int n;

        public EcChart? chart;

        internal bool IsShown(double x)
        {
            // Keeps tick values of at least highest/n, plus 100 in every case. With highest = 40
            // and n = 4 the threshold is 10, so 5 is hidden and 10 is shown.
            return x >= chart!.highest / (double)n || x == 100.0;
        }
    }

    private sealed class SensorYear
    {
        public int year;

        public ManagementWindow? owner;

        public Func<long, bool>? yearFilter;

        public Func<long, bool>? sampleYearFilter;

        internal bool HasYear(SensorSeries s)
        {
            return SensorUse.Year(s, year).HasValue;
        }

        internal string Label(SensorSeries s)
        {
            // Series without a zone are labelled "Whole farm". A depth is appended without
            // decimals, e.g. " · 30 cm".
            return (s.ZoneId == null ? Tx("Whole farm") : owner!._site.ZoneName(s.ZoneId)) + (s.DepthCm.HasValue ? $" · {s.DepthCm:0} cm" : string.Empty);
        }

        internal bool InYear(long t)
        {
            // Converts the stored tick value with SensorSeries.Time and compares only its calendar
            // year.
            return SensorSeries.Time(t).Year == year;
        }

        internal bool SampleInYear(long t)
        {
            return SensorSeries.Time(t).Year == year;
        }
    }

    private sealed class MonthMatch
    {
        public DateTime d;

        internal bool SameMonth(MonthlyClimate m)
        {
            // Compares the month only, so the same month of any year matches.
            return m.Month == d.Month;
        }
    }

    private sealed class TreatmentForm
    {
        public Treatment? t;

        public Func<string>? date;

        public Func<string>? time;

        public Func<string>? target;

        public Func<List<string>>? zones;

        public Func<double?>? area;

        public Func<string>? who;

        public Func<string>? equipment;

        public Func<double?>? water;

        public Func<double?>? wind;

        public Func<double?>? temp;

        public Func<string>? note;

        public List<(Func<string?>, Func<double?>, Func<double?>, Func<string>)>? lines;

        public ManageForm? f;

        public ManagementWindow? owner;

        internal Treatment Read()
        {
            // Builds a new Treatment from the current field values. Id and PlantIds are copied
            // from the edited treatment because the form has no fields for them.
            return new Treatment
            {
                Id = t!.Id,
                Date = date!(),
                Time = time!(),
                Target = target!(),
                ZoneIds = zones!(),
                PlantIds = t.PlantIds,
                AreaHa = area!(),
                OperatorId = who!(),
                Equipment = equipment!(),
                WaterLitres = water!(),
                WindMs = wind!(),
                TempC = temp!(),
                Note = note!(),
                Products = lines!.Where(l => l.Item1() != null).Select(l => new TreatmentProduct
                {
                    ItemId = l.Item1(),
                    DosePerHa = l.Item2(),
                    Quantity = l.Item3() ?? 0.0,
                    LotNo = l.Item4()
                })
                    .ToList()
            };
        }

        internal void ShowWarnings()
        {
            // Read is passed as a delegate, so the form values are read when SafeCheck calls it.
            f!.ShowWarnings(owner!.SafeCheck(Read));
        }

        internal string? CheckText()
        {
            List<ManagementWarning> source = owner!.SafeCheck(Read);
            f!.ShowWarnings(source);
            // Returns null after showing the warnings in the form.
            return null;
        }

        internal void Delete(object s, RoutedEventArgs e)
        {
            // Deletes by id. Setting DialogResult then closes the dialog with a false result
            // before the window is marked changed.
            ManagementEngine.DeleteTreatment(owner!._data, t!.Id);
            f!.DialogResult = false;
            owner!.Changed();
        }
    }

    private sealed class ProcessingView
    {
        public ManagementWindow? owner;

        public List<ProcessingChain>? chains;

        internal void AddChain()
        {
            // Passes null, so the chain editor opens without an existing chain.
            owner!.EditChain(null);
        }

        internal void AddBatch()
        {
            // Passes null for the batch together with the current chain list.
            owner!.EditBatch(null, chains);
        }
    }

    private sealed class ChainItem
    {
        public ProcessingChain? chain;

        public ProcessingView? parent;

        internal void Edit()
        {
            parent!.owner!.EditChain(chain);
        }
    }

    private sealed class MainOutput
    {
        public ProcessingOutput? main;

        public ProcessingView? parent;

        internal double OutputOf(ProcessingBatch b)
        {
            double value;
            // Batches with no value for the main output count as 0.
            return b.Outputs.TryGetValue(main!.Id, out value) ? value : 0.0;
        }
    }

    private sealed class BatchItem
    {
        public ProcessingBatch? b;

        public MainOutput? parent;

        internal bool HasMeasure(ProcessingMeasure m)
        {
            // Describe indexes Measures directly, so this check must pass before Describe is
            // called for a measure.
            return b!.Measures.ContainsKey(m.Key);
        }

        internal string Describe(ProcessingMeasure m)
        {
            return m.Name + " " + ManagementWindow.N(b!.Measures[m.Key]) + " " + m.Unit;
        }
    }

    private sealed class BatchEdit
    {
        public ProcessingBatch? batch;

        public BatchItem? parent;

        internal void Edit()
        {
            // Walks up three parents to the ProcessingView to reach its owner and chain list.
            parent!.parent!.parent!.owner!.EditBatch(batch, parent!.parent!.parent!.chains);
        }
    }

    private sealed class BatchForm
    {
        public List<ProcessingChain>? chains;

        public ManageForm? f;

        public ProcessingBatch? b;

        public ProcessingChain? chain;

        public Func<double?>? input;

        public List<(ProcessingOutput, Func<double?>)>? outputs;

        public Func<double?>? litres;

        public ManagementWindow? owner;

        internal bool NotListed(ProcessingChain c)
        {
            // True when no chain in the list has the same Id as c.
            return chains!.All((ProcessingChain x) => x.Id != c.Id);
        }

        internal (ProcessingOutput, Func<double?>) OutputField(ProcessingOutput o)
        {
            double? current = b!.Outputs.TryGetValue(o.Id, out double value) ? value : null;
            // When Ratio has at least three entries, a hint is built from its first and third
            // values as percentages. Ratio [0.2, 0.25, 0.3] gives "usually 20-30 % of the input".
            return (o, f!.Number(o.Name, current, o.Unit, false, (o.Ratio != null && o.Ratio!.Length >= 3) ? ("usually " + ManagementWindow.N((double?)(o.Ratio![0] * 100.0), "0.#") + "-" + ManagementWindow.N((double?)(o.Ratio![2] * 100.0), "0.#") + " % of the input") : null));
        }

        internal (ProcessingMeasure, Func<double?>) MeasureField(ProcessingMeasure m)
        {
            // Prefills the field with the batch's stored value for the measure, or leaves it
            // empty.
            double? current = b!.Measures.TryGetValue(m.Key, out double value) ? value : null;
            return (m, f!.Number(m.Name, current, m.Unit));
        }

        internal ProcessingBatch Read()
        {
            ProcessingBatch processingBatch = new ProcessingBatch
            {
                Id = b!.Id,
                ChainId = chain!.Id,
                InputQuantity = input!().GetValueOrDefault()
            };
            foreach (var (processingOutput, field) in outputs!)
            {
                double? amount = field();
                // Outputs left blank are not stored at all, not even as 0.
                if (amount.HasValue)
                {
                    processingBatch.Outputs[processingOutput.Id] = amount.Value;
                }
            }

            double? litreCount = litres?.Invoke();
            if (litreCount.HasValue)
            {
                double value = litreCount.GetValueOrDefault();
                // Litres are converted into the main output only when the main output field was
                // left blank, so a typed amount wins. 200 litres with LitreKg 0.92 gives 184.
                if (chain!.Main != null && !processingBatch.Outputs.ContainsKey(chain.Main.Id))
                {
                    processingBatch.Outputs[chain.Main.Id] = value * chain!.Main.LitreKg!.Value;
                }
            }

            return processingBatch;
        }

        internal void ShowWarnings()
        {
            // Checks a freshly read batch against the chosen chain, so the warnings reflect the
            // fields as they are now.
            f!.ShowWarnings(ProcessingEngine.Check(chain!, Read()));
        }
    }

    private sealed class BatchDelete
    {
        public ProcessingBatch? batch;

        public BatchForm? form;

        internal void Delete(object s, RoutedEventArgs e)
        {
            // Removes the batch by reference from the window's batch list, then closes the dialog
            // with a false result.
            form!.owner!._data.Batches.Remove(batch!);
            form!.f!.DialogResult = false;
            form!.owner!.Changed();
        }
    }

    private sealed partial class wk
    {
        public ManagementSettings? s;

        public ManagementWindow? owner;

        public int year;

        public Grid? grid;

        public TextBox? currency;

        public ComboBox? unit;

        internal void AddObservation()
        {
            // Opens the observation editor with no existing observation and with issue set to
            // false.
            owner!.EditObservation(null, issue: false);
        }
    }
}
