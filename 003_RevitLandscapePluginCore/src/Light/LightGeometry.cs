using System;
using System.Linq;

namespace RevitLandscapePlugin.Core.Light;

/// <summary>A crown in model coordinates, in meters, reused for every date.</summary>
public sealed class Crown
{
    public Crown(int instanceId, double xMeters, double yMeters, double zCenterMeters,
        double aMeters, double cMeters, double lai, double clumping, double[] leafOnByMonth)
    {
        InstanceId = instanceId;
        XMeters = xMeters;
        YMeters = yMeters;
        ZCenterMeters = zCenterMeters;
        AMeters = aMeters;
        CMeters = cMeters;
        Lai = lai;
        Clumping = clumping;
        LeafOnByMonth = leafOnByMonth;
    }
    public int InstanceId { get; }
    public double XMeters { get; }       // model X, meters (from feet)
    public double YMeters { get; }       // model Y, meters
    public double ZCenterMeters { get; } // crown center height above the reference, meters
    public double AMeters { get; }       // ellipsoid axis, horizontal radius
    public double CMeters { get; }       // ellipsoid axis, vertical radius
    public double Lai { get; }
    public double Clumping { get; }
    // 12 phenology weights, 0..1 — index 0 = January.
    public double[] LeafOnByMonth { get; }
    /// <summary>Leaf area density: LAI times the crown's footprint over its volume, 3 LAI / 4c.</summary>
    public double Lad
    {
        get
        {
            // A non-positive or NaN vertical radius gives a density of zero, never a division by
            // zero. Example: LAI 3 and c 2 m give 9/8 = 1.125.
            if (!(CMeters > 0)) return 0;
            return 3.0 * Lai / (4.0 * CMeters);
        }
    }
}

/// <summary>
/// 2-D grid over the crowns' horizontal centers. A cell is at least as wide as the
/// widest crown's horizontal radius, so a crown's footprint never reaches beyond the
/// cells next to the one holding its center.
///
/// A shadow ray is walked along its horizontal projection in half-cell strides, up to
/// where it climbs above the tallest crown, and the 3x3 cells around each step are
/// tested; each crown is tested at most once per ray.
/// </summary>
internal sealed class CrownIndex
{
    public const int MinCrowns = 64;   // below this, the plain loop is the faster of the two
    /// <summary>
    /// Entries are keyed on the list's identity and live only as long as the list is referenced
    /// elsewhere.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Collections.Generic.IReadOnlyList<Crown>, CrownIndex>
        Cache = new System.Runtime.CompilerServices.ConditionalWeakTable<System.Collections.Generic.IReadOnlyList<Crown>, CrownIndex>();

    private readonly System.Collections.Generic.IReadOnlyList<Crown> _crowns;
    private readonly double _cell;
    private readonly double _maxTop;
    private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>> _cells
        = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
    private readonly System.Threading.ThreadLocal<int[]> _stamp;
    private readonly System.Threading.ThreadLocal<int[]> _ray // per-thread ray counter
        = new System.Threading.ThreadLocal<int[]>(() => new int[1]);

    private CrownIndex(System.Collections.Generic.IReadOnlyList<Crown> crowns)
    {
        _crowns = crowns;
        // Max throws on an empty sequence, so the index needs at least one crown.
        double maxA = crowns.Max(c => c.AMeters);
        // The cell is never under 3 m, and the 1 % margin keeps the widest footprint inside the
        // neighbouring cells. Example: a widest radius of 4 m gives 4.04 m cells.
        _cell = Math.Max(3.0, maxA * 1.01);
        _maxTop = crowns.Max(c => c.ZCenterMeters + c.CMeters);
        for (int i = 0; i < crowns.Count; i++)
        {
            var c = crowns[i];
            long k = Key(Cell(c.XMeters), Cell(c.YMeters));
            System.Collections.Generic.List<int> list;
            if (!_cells.TryGetValue(k, out list)) _cells[k] = list = new System.Collections.Generic.List<int>();
            list.Add(i); // indices ascend, so each cell's list does too — the per-cell max is its last element
        }
        int n = crowns.Count;
        // Stamps are sized to the crown count at build time, so the index is rebuilt when the
        // count changes.
        _stamp = new System.Threading.ThreadLocal<int[]>(() => new int[n]);
    }

    /// <summary>The index for this crown list, built once — every observer of a grid run shares it.</summary>
    public static CrownIndex For(System.Collections.Generic.IReadOnlyList<Crown> crowns)
    {
        var ix = Cache.GetValue(crowns, c => new CrownIndex(c));
        // The table keys on identity; a list whose count changed since it was indexed
        // gets a fresh index.
        if (ix._crowns.Count != crowns.Count)
        {
            Cache.Remove(crowns);
            ix = Cache.GetValue(crowns, c => new CrownIndex(c));
        }
        return ix;
    }

    private long Cell(double v) { return (long)Math.Floor(v / _cell); }
    /// <summary>
    /// cx fills the high 32 bits and cy the low 32. Masking cy stops a negative cy from setting the
    /// high bits, so (1, -1) becomes 0x1_FFFFFFFF.
    /// </summary>
    private static long Key(long cx, long cy) { return (cx << 32) ^ (cy & 0xffffffffL); }

    /// <summary>Transmittance through the crowns along the ray p + t*d, t > 0, and the crown that shades it.</summary>
    public double Transmittance(double px, double py, double pz, double dx, double dy, double dz,
        LightSite site, int month, int excludeInstanceId, out int shadingInstanceId)
    {
        shadingInstanceId = -1;
        double T = 1.0;
        // A climbing ray that starts above the tallest crown crosses none; a level or
        // falling ray has no height bound, so it takes the plain loop.
        if (dz <= 0 || pz >= _maxTop)
            return dz > 0 ? 1.0 : PlainLoop(px, py, pz, dx, dy, dz, site, month, excludeInstanceId, out shadingInstanceId);
        var stamp = _stamp.Value;
        // Incrementing a small counter is the stamping clear — no sentinel fill.
        var counter = _ray.Value; // per-thread, so parallel callers don't share stamps
        int epoch = ++counter[0];
        // At the wrap the stamps are zeroed and counting restarts at 1, so an old stamp can never
        // equal a new epoch.
        if (epoch == int.MaxValue) { Array.Clear(stamp, 0, stamp.Length); counter[0] = epoch = 1; }
        // The ray's horizontal projection: step along it in half-cell strides.
        double tTop = (_maxTop - pz) / dz;
        double rx = dx * tTop, ry = dy * tTop;
        double reach = Math.Sqrt(rx * rx + ry * ry);
        // With steps of at most half a cell, consecutive samples never skip a cell. Example: reach
        // 10 m and 4 m cells give 5 steps.
        int steps = Math.Max(1, (int)Math.Ceiling(reach / (_cell * 0.5)));
        long lcx = long.MinValue, lcy = long.MinValue;
        int bestI = -1;
        for (int s = 0; s <= steps; s++)
        {
            double f = s / (double)steps;
            long cx = Cell(px + rx * f), cy = Cell(py + ry * f);
            // A sample in the same cell as the last one would retest the same 3x3 block.
            if (cx == lcx && cy == lcy) continue;
            lcx = cx; lcy = cy;
            for (long qx = cx - 1; qx <= cx + 1; qx++)
            for (long qy = cy - 1; qy <= cy + 1; qy++)
            {
                System.Collections.Generic.List<int> list;
                if (!_cells.TryGetValue(Key(qx, qy), out list)) continue;
                foreach (int i in list)
                {
                    // Stamping happens before the exclusion check, so even the excluded crown is
                    // visited only once.
                    if (stamp[i] == epoch) continue;
                    stamp[i] = epoch;
                    var c = _crowns[i];
                    if (c.InstanceId == excludeInstanceId) continue;
                    // The month runs from 1 to 12; any other value indexes outside the weights.
                    double kBudLeaf = site.LeafProjectionG * c.Clumping * c.Lad * c.LeafOnByMonth[month - 1];
                    if (kBudLeaf <= 0) continue;
                    double path = LightAnalyzer.CrownPathLength(px, py, pz, dx, dy, dz, c);
                    if (path <= 0) continue;
                    T *= Math.Exp(-kBudLeaf * path);
                    // The plain loop walks crowns in ascending order and keeps the last hit, which
                    // is the highest index. Tracking the maximum matches it whatever order the
                    // cells are visited in.
                    if (i > bestI) bestI = i;
                }
            }
        }
        // The shading crown is the highest-indexed one crossed, as in the plain loop.
        if (bestI >= 0) shadingInstanceId = _crowns[bestI].InstanceId;
        return T;
    }

    /// <summary>Tests every crown; used for rays with no height bound.</summary>
    private double PlainLoop(double px, double py, double pz, double dx, double dy, double dz,
        LightSite site, int month, int excludeInstanceId, out int shadingInstanceId)
    {
        shadingInstanceId = -1;
        double T = 1.0;
        foreach (var c in _crowns)
        {
            if (c.InstanceId == excludeInstanceId) continue;
            double kBudLeaf = site.LeafProjectionG * c.Clumping * c.Lad * c.LeafOnByMonth[month - 1];
            if (kBudLeaf <= 0) continue;
            double path = LightAnalyzer.CrownPathLength(px, py, pz, dx, dy, dz, c);
            if (path <= 0) continue;
            shadingInstanceId = c.InstanceId;
            T *= Math.Exp(-kBudLeaf * path);
        }
        return T;
    }
}
