/*
 * Assigns each point a circuit index in one of two ways: a deterministic k-means, or a recursive
 * flow-capped bisection. Both order items along the axis with the larger coordinate spread.
 * ValvesFor turns a flow into a valve count, and SplitByLocation uses it to decide how many
 * circuits each part of a cut should get. The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Irrigation;

/// <summary>
/// Groups plants into valve circuits. ValveCount = ceil(flow / MaxFlowPerValveM3h), at least 1.
/// Location-based split: items are ordered along the dominant axis and cut recursively into
/// flow-capped circuits.
/// </summary>
public static class ValveSplitter
{
    /// <summary>Valve count for a given flow — ceil(flow/limit), ≥1.</summary>
    public static int ValvesFor(double flowM3h, double maxFlowM3h) =>
        maxFlowM3h > 0 && flowM3h > 0 ? Math.Max(1, (int)Math.Ceiling(flowM3h / maxFlowM3h - 1e-9)) : 1;

    /// <summary>1-D-sorted k-means (deterministic): sort along the wider axis, init centroids at even index stride.</summary>
    public static int[] KMeans(IReadOnlyList<(double X, double Y)> points, int k, int iterations = 25)
    {
        int n = points.Count;
        // k is clamped to between 1 and n; with one cluster or no points, every assignment stays
        // 0.
        k = Math.Max(1, Math.Min(k, n));
        int[] assignment = new int[n];
        if (k == 1 || n == 0) return assignment;

        // sort along the wider axis
        double spreadX = points.Max(p => p.X) - points.Min(p => p.X);
        double spreadY = points.Max(p => p.Y) - points.Min(p => p.Y);
        var order = Enumerable.Range(0, n).OrderBy(i => spreadX >= spreadY ? points[i].X : points[i].Y).ToList();

        // centroids at even index stride
        (double X, double Y)[] centroids = new (double, double)[k];
        for (int c = 0; c < k; c++)
        {
            // Each centroid is seeded at the middle of its 1/k share of the sorted order: for n=10
            // and k=3, this picks sorted positions 1, 5 and 8.
            int idx = order[(int)(((c + 0.5) * n) / k)];
            centroids[c] = points[idx];
        }

        for (int iter = 0; iter < iterations; iter++)
        {
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                int best = 0; double bestD = double.MaxValue;
                for (int c = 0; c < k; c++)
                {
                    double dx = points[i].X - centroids[c].X, dy = points[i].Y - centroids[c].Y;
                    double d = dx * dx + dy * dy;
                    // The 1e-12 margin keeps the lower centroid index on a near tie, so rounding
                    // noise does not flip assignments.
                    if (d < bestD - 1e-12) { bestD = d; best = c; }
                }
                if (assignment[i] != best) { assignment[i] = best; changed = true; }
            }
            // recompute centroids
            for (int c = 0; c < k; c++)
            {
                var members = Enumerable.Range(0, n).Where(i => assignment[i] == c).ToList();
                // A centroid that has no members keeps its previous position instead of being
                // reseeded.
                if (members.Count > 0)
                    centroids[c] = (members.Average(i => points[i].X), members.Average(i => points[i].Y));
            }
            // Stops after a pass that changes no assignment; otherwise at most iterations passes
            // run.
            if (!changed) break;
        }
        return assignment;
    }

    /// <summary>Split items into flow-capped circuits by recursive cuts along the dominant axis.</summary>
    public static int[] SplitByLocation(IReadOnlyList<(double X, double Y)> points,
                                        IReadOnlyList<double> flowsM3h, double maxFlowM3h)
    {
        int n = points.Count;
        var result = new int[n];
        int next = 0;
        // Each leaf takes the next free circuit number, so circuits are numbered depth-first,
        // first part before second along each cut.
        void Split(List<int> items, int valves)
        {
            double flow = items.Sum(i => flowsM3h[i]);
            // A single item becomes its own circuit even when its flow alone exceeds the cap.
            if (items.Count == 1 || flow <= maxFlowM3h + 1e-9)
            {
                foreach (int i in items) result[i] = next;
                next++;
                return;
            }
            // dominant-axis spread
            double spreadX = items.Max(i => points[i].X) - items.Min(i => points[i].X);
            double spreadY = items.Max(i => points[i].Y) - items.Min(i => points[i].Y);
            var ordered = spreadX >= spreadY
                ? items.OrderBy(i => points[i].X).ThenBy(i => points[i].Y).ToList()
                : items.OrderBy(i => points[i].Y).ThenBy(i => points[i].X).ToList();
            // From here on valves is at least 2 and at least what this group's flow requires.
            valves = Math.Max(Math.Max(2, valves), ValvesFor(flow, maxFlowM3h));
            int half = valves / 2;
            // The first part aims at half/valves of the flow: with 5 valves, half is 2 and the
            // target is 40% of the flow.
            double target = flow * half / valves;
            int count = 0; double acc = 0;
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                // The first item is always taken and the loop stops before the last one, so both
                // parts are non-empty and the recursion ends.
                if (i == 0 || acc + flowsM3h[ordered[i]] <= target + 1e-9)
                {
                    acc += flowsM3h[ordered[i]];
                    count++;
                }
                else break;
            }
            Split(ordered.GetRange(0, count), half);
            Split(ordered.GetRange(count, ordered.Count - count), valves - half);
        }
        // Starts with every item and the valve count for the total flow; empty input returns an
        // empty array.
        if (n > 0) Split(Enumerable.Range(0, n).ToList(), ValvesFor(flowsM3h.Sum(), maxFlowM3h));
        return result;
    }
}
