using System;
using System.Collections.Generic;
using System.Linq;
namespace RevitLandscapePlugin.Core.Cad
{
    /// <summary>One plan label: its anchor in metres and what it could say.</summary>
    public sealed class LabelRequest
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Longest first: the shorter forms are tried only where the longer
        /// ones would not fit.</summary>
        public List<string> Candidates { get; set; } = new List<string>();
    }
    /// <summary>Where one label ended up.</summary>
    public sealed class LabelPlacement
    {
        public LabelRequest Request { get; set; } = null!;
        /// <summary>The text to draw, possibly one of the shorter candidates.</summary>
        public string Text { get; set; } = null!;
        /// <summary>How far the text sits from the anchor: positive is north, negative
        /// south, zero when it stays on the anchor.</summary>
        public double OffsetY { get; set; }
        /// <summary>A last resort -- the text is placed even though it overlaps another.</summary>
        public bool Overlaps { get; set; }
        public bool Shortened { get; set; }
    }
    /// <summary>
    /// Decides what to write next to each plant so the text does not land on top of the
    /// others.
    ///
    /// Labels whose full-length texts would overlap at their anchors are grouped together;
    /// the largest groups are placed first. Within a group each level of shortening is
    /// tried in turn, longest first. At each level every label tries its anchor, then spots
    /// shifted north and south of it. The first level at which every label of the group
    /// finds a free spot is used; if none does, the last level tried is kept and the labels
    /// that found no spot are drawn at their anchor and marked as overlapping.
    /// No rotation is ever done.
    /// </summary>
    public static class LabelFitter
    {
        private const double LineHeights = 1.3;

        /// <param name="textHeightM">Height of a line (ascents and descenders together) of
        /// the text that will be drawn, in metres.</param>
        /// <param name="charWidthShare">A character's average width as a share of the height: about 0.62 for
        /// Noto Sans.</param>
        public static List<LabelPlacement> Fit(IEnumerable<LabelRequest> requests, double textHeightM, double charWidthShare = 0.62)
        {
            // With a 0.5 m text height and share 0.62, each character is 0.31 m wide.
            double h = textHeightM, charW = charWidthShare * h;
            // How far, from the anchor, a text is pushed when its own spot is taken.
            double[] stackDispl = { 0.0, 1.35 * h, -1.35 * h, 2.70 * h, -2.70 * h };
            // North to south, then west to east: this order decides which label of a group gets
            // first pick of a spot.
            var list = requests.OrderByDescending(r => r.Y).ThenBy(r => r.X).ToList();
            // Labels with fewer candidates than this repeat their shortest one at the deeper
            // levels.
            int levels = list.Count == 0 ? 1 : list.Max(r => r.Candidates.Count);

            (double xMin, double xMax, double yMin, double yMax) Box(LabelRequest r, string text, double offset)
            {
                // Width is characters times charW plus 0.15h margin each side. For 10 characters
                // at h 0.5 that is 3.1 + 0.15 = 3.25 m wide and 0.65 m tall.
                double wd = text.Length * charW, half = (wd + 0.30 * h) / 2.0;
                return (r.X - half, r.X + half, r.Y + offset - 0.65 * h, r.Y + offset + 0.65 * h);
            }
            // Every request must hold at least one candidate, or the index here is -1.
            string TextAt(LabelRequest r, int level) => r.Candidates[Math.Min(level, r.Candidates.Count - 1)];
            // Group the requests that are close enough that their texts could overlap: any
            // two whose full-length texts overlap at their anchors are in one group.
            int[] parent = Enumerable.Range(0, list.Count).ToArray();
            // Union-find with path halving; parent is shared with the grouping loop below.
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            for (int a = 0; a < list.Count; a++)
                for (int b = a + 1; b < list.Count; b++)
                    if (Overlap(Box(list[a], TextAt(list[a], 0), 0.0), Box(list[b], TextAt(list[b], 0), 0.0)))
                        parent[Find(a)] = Find(b);
            var placedBoxes = new List<(double, double, double, double)>();
            var result = new List<LabelPlacement>();

            // Largest groups go first, and every group placed earlier takes space that later
            // groups must avoid through placedBoxes.
            foreach (var group in Enumerable.Range(0, list.Count).GroupBy(Find).OrderByDescending(g => g.Count()))
            {
                var reqs = group.Select(i => list[i]).ToList();
                List<LabelPlacement>? best = null;
                List<(double xMin, double xMax, double yMin, double yMax)>? bestBoxes = null;
                for (int level = 0; level < levels; level++)
                {
                    var placed = new List<LabelPlacement>();
                    var boxes = new List<(double xMin, double xMax, double yMin, double yMax)>();
                    bool ok = true;
                    foreach (var r in reqs)
                    {
                        string t = TextAt(r, level);
                        LabelPlacement? p = null;
                        foreach (double off in stackDispl)
                        {
                            var bb = Box(r, t, off);
                            if (placedBoxes.Any(b => Overlap(bb, b)) || boxes.Any(b => Overlap(bb, b))) continue;
                            p = new LabelPlacement { Request = r, Text = t, OffsetY = off, Shortened = level > 0 };
                            boxes.Add(bb); break;
                        }
                        if (p is null)
                        {
                            ok = false;
                            // No free spot at this level: drawn at the anchor, overlapping.
                            p = new LabelPlacement { Request = r, Text = t, OffsetY = 0.0, Overlaps = true, Shortened = level > 0 };
                            // The forced box still counts, so the group's later labels keep clear
                            // of it.
                            boxes.Add(Box(r, t, 0.0));
                        }
                        placed.Add(p);
                    }
                    // Each level replaces the previous attempt, so when no level succeeds the
                    // last, shortest level is the one kept.
                    best = placed; bestBoxes = boxes;
                    if (ok) break;         // shortening got everything in, use it
                }
                result.AddRange(best!);
                placedBoxes.AddRange(bestBoxes!);
            }
            return result;
        }

        /// <summary>
        /// The comparisons are strict, so boxes that only share an edge do not overlap.
        /// </summary>
        internal static bool Overlap((double xMin, double xMax, double yMin, double yMax) a, (double xMin, double xMax, double yMin, double yMax) b)
            => a.xMin < b.xMax && a.xMax > b.xMin && a.yMin < b.yMax && a.yMax > b.yMin;
    }
}
