/*
 * Builds one animation frame per observation step, drawing every plant as a coloured crown on a
 * plan scene. The view is fitted once over all plants and site outlines, and every frame copies
 * those bounds. The value range, the chart series and whether a chart appears are derived once
 * from all steps before the per-step loop. Within a step, each crown takes a precomputed colour
 * first, then a value mapped onto the scale, then the NoValue gray.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>One still per observation: the crown if any on the canvas + values coloured on the legend ramp.</summary>
    public static class PlantValueAnimation
    {
        /// <summary>Min null -> 0; Max null -> the largest observed value.</summary>
        public sealed class Setup
        {
            /// <summary>
            /// MaxRadius is the fallback crown radius for steps without their own radius, and also
            /// a floor for the fitting radius.
            /// </summary>
            public List<(int Id, double X, double Y, double MaxRadius)> Plants { get; set; } = new List<(int Id, double X, double Y, double MaxRadius)>();
            public List<List<PointXY>> SiteOutlines { get; set; } = new List<List<PointXY>>();
            public List<List<PointXY>> Buildings { get; set; } = new List<List<PointXY>>();
            public IReadOnlyList<Rgb> Scale { get; set; } = ColorScales.Heat;
            public double? Min { get; set; }
            public double? Max { get; set; }
            public Rgb NoValue { get; set; } = new Rgb(200, 200, 200);
            public string Units { get; set; }
            public string LegendTitle { get; set; }
            public List<SceneLegendItem> Legend { get; set; } = new List<SceneLegendItem>();
            public string ChartTitle { get; set; }
            public bool ChartBars { get; set; } = true;
            public Rgb ChartColor { get; set; } = new Rgb(30, 111, 217);
        }

        /// <summary>
        /// Returns an empty list when there are no steps; duplicate plant Ids make ToDictionary
        /// throw.
        /// </summary>
        public static List<AnimationFrame> Frames(Setup setup, IReadOnlyList<PlantValueStep> steps)
        {
            var frames = new List<AnimationFrame>();
            if (steps.Count == 0) return frames;

            // Fit over the plant's largest canopy across steps so it stays put.
            // Plants with no value at a time get the NoValue gray.
            var maxRadius = setup.Plants.ToDictionary(p => p.Id,
                p => Math.Max(p.MaxRadius, steps.Select(s => s.Radius.TryGetValue(p.Id, out double r) ? r : 0).DefaultIfEmpty(0).Max()));
            var template = new PlanScene();
            template.FitBounds(
                setup.Plants.Select(p => (p.X, p.Y, Math.Max(0.5, maxRadius[p.Id])))
                    .Concat(setup.SiteOutlines.SelectMany(o => o.Select(pt => (pt.X, pt.Y, 0.0)))),
                margin: 3);
            // value range: 0 floor unless Min is given, observed maximum unless Max is given
            double min = setup.Min ?? 0;
            // With no values at all, DefaultIfEmpty makes max 1; the 1e-9 floor keeps max
            // positive.
            double max = setup.Max ?? Math.Max(1e-9, steps.SelectMany(s => s.Values.Values).DefaultIfEmpty(1).Max());
            // Steps without a chart value plot as 0, so the series keeps one point per frame.
            var chart = steps.Select(s => s.ChartValue ?? 0).ToList();
            bool chartShown = setup.ChartTitle != null && steps.Any(s => s.ChartValue.HasValue);

            for (int t = 0; t < steps.Count; t++)
            {
                var step = steps[t];
                var scene = new PlanScene
                {
                    SiteOutlines = setup.SiteOutlines,
                    Buildings = setup.Buildings,
                    LegendTitle = setup.LegendTitle,
                    Note = step.Note
                };
                // Sharing the template bounds keeps the camera identical across frames.
                scene.CopyBounds(template);
                foreach (var (id, x, y, plantRadius) in setup.Plants)
                {
                    // A radius of zero or less in the step hides the plant for that frame only.
                    double r = step.Radius.TryGetValue(id, out double own) ? own : plantRadius;
                    if (r <= 0) continue;
                    Rgb fill;
                    // precomputed colours take precedence
                    if (step.Colors.TryGetValue(id, out Rgb precomputed)) fill = precomputed;
                    else
                    {
                        // no observation -> the NoValue gray
                        fill = !step.Values.TryGetValue(id, out double v) ? setup.NoValue
                            : ColorScales.Interpolate(setup.Scale, max > min ? (v - min) / (max - min) : 0);
                    }
                    scene.Crowns.Add(new SceneCrown
                    {
                        X = x,
                        Y = y,
                        Radius = Math.Max(0.4, r),
                        Fill = fill,
                        FillAlpha = 0.9
                    });
                }
                // one value band per scale colour, only when the step has values and no precomputed colours
                if (step.Values.Count > 0 && step.Colors.Count == 0)
                    // low at the bottom
                    for (int b = setup.Scale.Count - 1; b >= 0; b--)
                    {
                        // With 5 scale colours, min 0 and max 20, the bands read 20, 15, 10, 5 and
                        // 0. The label format gives 12.6 as "13" and 2.5 as "2.5".
                        var v = min + (max - min) * b / Math.Max(1, setup.Scale.Count - 1);
                        scene.Legend.Add(new SceneLegendItem(
                            setup.Scale[b],
                            v.ToString(v >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(setup.Units) ? string.Empty : " " + setup.Units)));
                    }
                // Fixed legend items from the setup follow the value bands in every frame.
                scene.Legend.AddRange(setup.Legend);
                // Every frame gets the full series, and Current marks this step's index.
                if (chartShown) scene.Chart = new ChartInset { Title = setup.ChartTitle, Values = chart, Current = t, Bars = setup.ChartBars, Color = setup.ChartColor };
                frames.Add(new AnimationFrame { Time = t, Stamp = step.Stamp, Scene = scene });
            }
            return frames;
        }
    }
}
