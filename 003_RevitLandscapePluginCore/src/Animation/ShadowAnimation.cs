using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Light;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>Animates sun and shadow over a plan: the direct-sun hours so far and what is in shade
    /// at that moment, stepped through one day, through the year a month at a time, or across four
    /// days of the year side by side. Shadows come from the same transmittance the light analysis uses.</summary>
    public static class ShadowAnimation
    {
        /// <summary>
        /// One step of a day. SunHours and PlantSun are copies taken at this step, so later steps
        /// never change them.
        /// </summary>
        public sealed class DayState
        {
            public double Hour { get; set; }
            public bool SunUp { get; set; }
            public double[] SunHours { get; set; }
            public bool[] Shaded { get; set; }                    // per grid point: true = in shade right now
            public HashSet<int> RedPlants { get; set; } = new HashSet<int>();  // plants that can no longer reach their minimum today
            public Dictionary<int, double> PlantSun { get; set; } = new Dictionary<int, double>();  // direct-sun hours so far, per plant
        }

        // The state of one day at each step: the hour, whether the sun is up, the direct-sun hours
        // accumulated up to and including this step, the shade right now, and which plants can no
        // longer reach their minimum by the end of the day.
        public static List<DayState> Day(ShadowAnimationInput input, int month, int day,
            double stepMinutes, CancellationToken cancel = default)
        {
            LightSite site = input.Site;
            double step = stepMinutes / 60.0;
            // Day of year from the cumulative table, with February as 28 days: 20 March gives 59 +
            // 20 = 79. A month outside 1 to 12 throws.
            int dayOfYear = DaysBefore[month - 1] + day;

            int pointCount = input.Points.Count;
            // Minimum-sun candidates: each plant's crown point.
            var minPts = input.Plants.Select(p => (p.X, p.Y, Math.Max(0.3, p.Height * 0.9), p.Id)).ToList();

            // Solar states for each step, plus the clear-sun hours still to come from each step on
            // (lets us say at each step whether the day can still deliver a plant's minimum).
            var states = new List<(double Hour, double Mid, LightAnalyzer.SolarState State, bool Clear)>();
            // The tolerance keeps summed rounding from adding a step just below 24. Thirty-minute
            // steps give 48 steps, 0 to 23.5.
            for (double h = 0; h < 23.999999999; h += step)
            {
                // The sun is placed mid-step, so with 30-minute steps the 08:00 step uses 08:15.
                double mid = h + step / 2.0;
                LightAnalyzer.SolarState state = LightAnalyzer.SunPositionNoaa(dayOfYear, mid, site);
                // A step counts as clear only with the sun up and the clear-sky beam at or above
                // the site's bright threshold.
                bool clear = state.ElevationDegrees > 0
                    && LightAnalyzer.DniClearSky(state.ElevationDegrees) >= site.WmoBrightThresholdWPerM2;
                states.Add((h, mid, state, clear));
            }
            // The extra entry at states.Count stays 0, so the red test at the last step can read
            // remainAfter[k + 1] safely.
            double[] remainAfter = new double[states.Count + 1];  // remainAfter[k] = clear-sun hours from step k to the end of the day
            for (int k = states.Count - 1; k >= 0; k--)
                remainAfter[k] = remainAfter[k + 1] + (states[k].Clear ? step : 0);

            // Runs across every step and is cloned into each state.
            var sunHours = new double[pointCount];
            // One entry per plant Id; a repeated Id throws here.
            var plantSun = input.Plants.ToDictionary(p => p.Id, p => 0.0);
            var days = new List<DayState>();

            for (int k = 0; k < states.Count; k++)
            {
                cancel.ThrowIfCancellationRequested();
                var (hour, mid, state, clear) = states[k];
                var shade = new bool[pointCount];
                // With the sun down, every point stays unshaded and no hours accrue.
                if (state.ElevationDegrees > 0)
                {
                    var (dx, dy, dz) = LightAnalyzer.SunDirection(state.ElevationDegrees, state.AzimuthDegrees);
                    double dni = LightAnalyzer.DniClearSky(state.ElevationDegrees);
                    for (int i = 0; i < pointCount; i++)
                    {
                        var (px, py, pz, _) = input.Points[i];
                        double sl = LightAnalyzer.SlabTransmittance(px, py, pz, dx, dy, dz, input.Slabs);
                        double t = LightAnalyzer.Transmittance(px, py, pz, dx, dy, dz, input.Crowns, site,
                            month, input.Points[i].PointId, out _);
                        // Sun needs both crown transmittance at the threshold and the beam through
                        // slabs and crowns still bright.
                        bool sunnyNow = t >= site.SunTransmittanceThreshold && dni * sl * t >= site.WmoBrightThresholdWPerM2;
                        // Hours are weighted by slab transmittance: a 30-minute step through a
                        // slab passing 0.4 adds 0.2 h.
                        if (clear && sunnyNow) sunHours[i] += step * sl;
                        // Shade shows at any sun-up step, clear or not, and is judged on slab and
                        // crown transmittance combined.
                        shade[i] = t * sl < site.SunTransmittanceThreshold;
                    }
                    // Plant sun uses the crown points and the grid's test, but only on clear
                    // steps.
                    if (clear)
                        foreach (var (px, py, pz, id) in minPts)
                        {
                            double sl = LightAnalyzer.SlabTransmittance(px, py, pz, dx, dy, dz, input.Slabs);
                            double t = LightAnalyzer.Transmittance(px, py, pz, dx, dy, dz, input.Crowns, site,
                                month, id, out _);
                            if (t >= site.SunTransmittanceThreshold && dni * sl * t >= site.WmoBrightThresholdWPerM2)
                                plantSun[id] += step * sl;
                        }
                }
                // SunHours and PlantSun keep changing in later steps, so both are copied; the
                // shade array is new each step.
                var ds = new DayState { Hour = hour, SunUp = state.ElevationDegrees > 0,
                    SunHours = (double[])sunHours.Clone(), Shaded = shade,
                    PlantSun = new Dictionary<int, double>(plantSun) };
                // A plant is red once its hours so far plus every clear hour still to come fall
                // short. For example, 2 h plus 3.5 h left against a 6 h minimum is red. The 1e-9
                // absorbs rounding in the summed steps.
                foreach (var plant in input.Plants.Where(p => p.MinSunHours > 0))
                    if (plantSun[plant.Id] + remainAfter[k + 1] < plant.MinSunHours - 1e-9)
                        ds.RedPlants.Add(plant.Id);
                days.Add(ds);
            }

            return days;
        }

        // The sun over one day: the hours so far and shade now, at each step while the sun is up.
        public static List<AnimationFrame> DayFrames(ShadowAnimationInput input, DateTime date,
            double stepMinutes = 30, IProgress<AnimationProgress> progress = null, CancellationToken cancel = default)
        {
            // Night steps are dropped; if the sun never rises, the list is empty.
            List<DayState> daySteps = Day(input, date.Month, date.Day, stepMinutes, cancel)
                .Where(s => s.SunUp).ToList();

            var frames = new List<AnimationFrame>();
            for (int i = 0; i < daySteps.Count; i++)
            {
                var ds = daySteps[i];
                PlanScene scene = Scene(input, ds.SunHours, ds.Shaded, ds.RedPlants, "Direct-sun hours so far");
                // No clear hours remain after the last sun-up step, so its red set is the day's
                // final result.
                if (i == daySteps.Count - 1)
                {
                    int j = ds.RedPlants.Count;
                    scene.Note = j == 0
                        ? "End of the day: every sun-loving plant got its minimum sun."
                        : string.Format("End of the day: {0} plant(s) below their minimum sun hours (red).", j);
                }
                frames.Add(new AnimationFrame { Scene = scene, Time = ds.Hour,
                    Stamp = date.ToString("d MMM", CultureInfo.InvariantCulture) + " " + Clock(ds.Hour) });
                // Progress counts frames built, not day steps computed.
                if (progress != null) progress.Report(new AnimationProgress("Computing", i + 1, daySteps.Count));
            }
            return frames;
        }

        // The sun's year for this site: the direct-sun hours on the 21st of each month, over the same plan.
        public static List<AnimationFrame> YearFrames(ShadowAnimationInput input,
            IProgress<AnimationProgress> progress = null, CancellationToken cancel = default)
        {
            var frames = new List<AnimationFrame>();
            // Same crown point as in Day: 90% of height, never below 0.3. Height 2 gives 1.8, and
            // height 0.2 gives 0.3.
            var minPts = input.Plants.Select(p => (p.X, p.Y, Math.Max(0.3, p.Height * 0.9), p.Id)).ToList();
            for (int month = 1; month <= 12; month++)
            {
                cancel.ThrowIfCancellationRequested();
                var byMonth = LightAnalyzer.AnalyzePoints(input.Points, input.Crowns, input.Site,
                    new List<int> { month }, dayOfMonth: 21, slabs: input.Slabs);
                var mms = byMonth[month];
                // Indexed in Plants order, because minPts is built from Plants in order. With no
                // plants, the second analysis is skipped.
                var mmsMin = minPts.Count == 0 ? new LightMonthMetrics[0]
                    : LightAnalyzer.AnalyzePoints(minPts, input.Crowns, input.Site,
                        new List<int> { month }, dayOfMonth: 21, slabs: input.Slabs)[month];
                var red = new HashSet<int>();
                for (int i = 0; i < input.Plants.Count; i++)
                    if (input.Plants[i].MinSunHours > 0 && mmsMin[i].SunHours < input.Plants[i].MinSunHours - 1e-9)
                        red.Add(input.Plants[i].Id);
                // No shade layer, since each frame sums a whole day.
                var scene = Scene(input, mms.Select(m => m.SunHours).ToArray(), null, red,
                    "Direct-sun hours, the 21st");
                scene.Note = red.Count == 0 ? null : string.Format("{0} plant(s) below their minimum sun hours (red).", red.Count);
                frames.Add(new AnimationFrame { Scene = scene, Time = month,
                    Stamp = new DateTime(input.Year, month, 21).ToString("d MMM", CultureInfo.InvariantCulture) });
                if (progress != null) progress.Report(new AnimationProgress("Computing", month, 12));
            }
            return frames;
        }

        // Four days at once, for the compare plan: the March equinox, the June solstice, the
        // September equinox, the December solstice, over the hours when the sun is up on any of them.
        public static List<AnimationFrame> CompareFrames(ShadowAnimationInput input, double stepMinutes = 30,
            IProgress<AnimationProgress> progress = null, CancellationToken cancel = default)
        {
            var days = new[] { (Month: 3, Day: 20, Title: "March equinox"), (Month: 6, Day: 21, Title: "June solstice"),
                (Month: 9, Day: 22, Title: "September equinox"), (Month: 12, Day: 21, Title: "December solstice") };
            var series = new List<List<DayState>>();
            for (int d = 0; d < days.Length; d++)
            {
                series.Add(Day(input, days[d].Month, days[d].Day, stepMinutes, cancel));
                if (progress != null) progress.Report(new AnimationProgress("Computing", d + 1, days.Length));
            }
            // All four days use one step grid, so index k is the same hour in each series. First
            // and Last throw if the sun is down at every step on all four days.
            int first = Enumerable.Range(0, series[0].Count).First(k => series.Any(s => s[k].SunUp));
            int last = Enumerable.Range(0, series[0].Count).Last(k => series.Any(s => s[k].SunUp));

            var frames = new List<AnimationFrame>();
            for (int idx = first; idx <= last; idx++)
            {
                var panels = new List<(PlanScene Scene, string Title)>();
                for (int d = 0; d < days.Length; d++)
                {
                    DayState ds = series[d][idx];
                    // A panel with the sun down keeps its hours so far but drops the shade layer.
                    PlanScene scene = Scene(input, ds.SunHours, ds.SunUp ? ds.Shaded : null, ds.RedPlants, "Sun hours so far");
                    if (!ds.SunUp) scene.Note = "sun down";
                    panels.Add((scene, days[d].Title));
                }
                // Hour and stamp come from the first series, since every series shares the same
                // hours.
                frames.Add(new AnimationFrame { Panels = panels, Time = series[0][idx].Hour,
                    Stamp = Clock(series[0][idx].Hour) });
            }
            return frames;
        }

        // Hours to the nearest minute on a 24-hour clock ("08:30").
        public static string Clock(double hour)
        {
            // Rounded to whole minutes first: 8.4999 becomes 510 minutes, "08:30". The % 24 turns
            // 24.0 into "00:00".
            int minutes = (int)Math.Round(hour * 60.0);
            return (minutes / 60 % 24).ToString("00", CultureInfo.InvariantCulture) + ":"
                 + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // Sun hours as the grid, shade right now dimming the grid, the plants (red when below a
        // minimum) as crowns.
        public static PlanScene Scene(ShadowAnimationInput input, double[] sunHours, bool[] shaded,
            ISet<int> red, string legendTitle)
        {
            var scene = new PlanScene
            {
                MinX = input.OriginX, MinY = input.OriginY,
                MaxX = input.OriginX + input.Cols * input.Cell, MaxY = input.OriginY + input.Rows * input.Cell,
                Buildings = input.Buildings, SiteOutlines = input.SiteOutlines, LegendTitle = legendTitle
            };
            // Both arrays are read at row * Cols + col, so each needs Rows * Cols entries.
            var values = new double[input.Rows, input.Cols];
            // A null shaded array leaves Dim null and leaves out the "Shadow now" legend entry.
            var dim = shaded == null ? null : new bool[input.Rows, input.Cols];
            for (int row = 0; row < input.Rows; row++)
                for (int col = 0; col < input.Cols; col++)
                {
                    values[row, col] = sunHours[row * input.Cols + col];
                    if (dim != null) dim[row, col] = shaded[row * input.Cols + col];
                }
            scene.Grid = new GridLayer { OriginX = input.OriginX, OriginY = input.OriginY, Cell = input.Cell,
                Rows = input.Rows, Cols = input.Cols, Values = values, Scale = ColorScales.Sun,
                Min = 0, Max = input.MaxHours, Units = "h", Dim = dim };

            foreach (var plant in input.Plants)
            {
                // Crowns that are not red get no fill, only a dark outline.
                bool isRed = red != null && red.Contains(plant.Id);
                scene.Crowns.Add(new SceneCrown { X = plant.X, Y = plant.Y, Radius = plant.CrownRadius,
                    Fill = isRed ? Red : (Rgb?)null, FillAlpha = 0.75,
                    Outline = isRed ? Red : new Rgb(40, 40, 40), OutlineWidth = isRed ? 2.5 : 1.0 });
            }
            if (shaded != null) scene.Legend.Add(new SceneLegendItem(new Rgb(60, 60, 60), "Shadow now"));
            // Shown whenever any plant asks for a minimum, even if none is red.
            if (input.Plants.Any(p => p.MinSunHours > 0)) scene.Legend.Add(new SceneLegendItem(Red, "Below its minimum sun"));
            return scene;
        }

        private static readonly int[] DaysBefore = { 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334 };
        private static readonly Rgb Red = Rgb.Hex("#c5221f");
    }
}
