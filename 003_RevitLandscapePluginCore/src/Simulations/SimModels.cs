using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>What the simulation could take from the plant library, and so how much to trust the answer.</summary>
    public sealed class SimulationMeta
    {
        public string Name { get; set; }
        public string Mode { get; set; } = "estimate";
        public string Confidence { get; set; } = "medium";
        /// <summary>
        /// The set ignores case, so the same species and field reported twice is listed once, in
        /// sorted order.
        /// </summary>
        public SortedSet<string> Missing { get; } = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Notes { get; } = new List<string>();
        public void MissingField(string speciesName, string field) => Missing.Add(speciesName + ": " + field);

        /// <summary>
        /// Only the first 12 entries are listed and the rest are counted, so 15 missing fields end
        /// in "(+3 more)".
        /// </summary>
        public string Describe() =>
            Name + ": " + Mode + ", confidence " + Confidence +
            (Missing.Count > 0
                ? "; missing library fields: " + string.Join(", ", Missing.Take(12)) + (Missing.Count > 12 ? $" (+{Missing.Count - 12} more)" : string.Empty)
                : string.Empty);
    }

    /// <summary>A plant placed in the study, with its species, age and an optional scenario tweak.</summary>
    public sealed class SimPlant
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Ground height the plant stands on.</summary>
        public double Z { get; set; }
        public PlantSpeciesData Species { get; set; }
        /// <summary>Years already on the plant when the study starts; 0 for a young plant.</summary>
        public double AgeYears { get; set; } = 0;
        /// <summary>Optional scenario tweak applied to the computed growth state.</summary>
        public Func<GrowthState, GrowthState> Adjust { get; set; }

        /// <summary>The plant's size at a given age, after any scenario tweak.</summary>
        public GrowthState StateAt(double age)
        {
            // Age is clamped at zero so the growth model never sees a negative age. The scenario
            // tweak runs on the computed state.
            var state = GrowthModel.Compute(Species, Math.Max(0, age));
            return Adjust != null ? Adjust(state) : state;
        }
        /// <summary>The size at AgeYears; a state set here (a given size) stands instead.</summary>
        public GrowthState State { get => _state ?? StateAt(AgeYears); set => _state = value; }
        private GrowthState? _state;
        /// <summary>The species' name unless a name is set here.</summary>
        public string Name { get => _name ?? Species?.CommonName ?? Species?.Id ?? "plant"; set => _name = value; }
        private string _name;
    }

    /// <summary>A tree as the view tester sees it: a vertical cylinder of crown over a vertical
    /// trunk cylinder.</summary>
    public readonly struct PlantVolumes
    {
        public PlantVolumes(double x, double y, double crownRadius, double crownBottom, double crownTop, double trunkRadius)
        {
            X = x; Y = y;
            CrownRadius = crownRadius;
            CrownBottom = crownBottom;
            CrownTop = crownTop;
            TrunkRadius = trunkRadius;
        }
        public double X { get; }
        public double Y { get; }
        public double CrownRadius { get; }
        public double CrownBottom { get; }
        public double CrownTop { get; }
        public double TrunkRadius { get; }

        public static PlantVolumes Of(SimPlant p, GrowthState s)
        {
            double trunkTop = s.TrunkHeightM;
            double crownBottom = trunkTop - s.FoliageHeightM;
            // TrunkHeightM is used as the plant's top, with the crown hanging FoliageHeightM below
            // it, so 6 m and 4 m give a crown from 2 to 6 m. When the foliage is taller, the crown
            // starts at the ground and reaches FoliageHeightM, so 3 m and 4 m give 0 to 4 m.
            if (crownBottom < 0) { crownBottom = 0; trunkTop = s.FoliageHeightM; }
            // Heights are raised by the ground Z so they compare with the absolute sightline
            // heights. The 0.02 m floor keeps a trunk testable, since Overlap drops zero radii.
            return new PlantVolumes(
                p.X, p.Y,
                s.FoliageWidthM / 2, p.Z + crownBottom, p.Z + trunkTop, Math.Max(0.02, s.TrunkDiameterM / 2));
        }
    }

    /// <summary>A designer zone of land: name, type, polygon and height.</summary>
    public sealed class SimZone
    {
        /// <summary>A text or a number: drawn zones carry a GUID, greenhouses "gh" and their id.</summary>
        public object Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Type { get; set; }
        public List<PointXY> Polygon { get; set; } = new List<PointXY>();
        public double HeightM { get; set; }
        /// <summary>Whether litter on the zone counts (paving, pool, ...); by default a zone of one of the target types.</summary>
        public bool IsTarget { get => _isTarget ?? SimulationInputs.TargetTypes.Contains(Type); set => _isTarget = value; }
        private bool? _isTarget;

        /// <summary>
        /// Fewer than three points have no area, so one or two points fall back to their average
        /// and an empty polygon falls back to the origin.
        /// </summary>
        public PointXY Centroid => Polygon.Count >= 3 ? PolygonGeometry.Centroid(Polygon) :
            (Polygon.Count > 0 ? new PointXY(Polygon.Average(p => p.X), Polygon.Average(p => p.Y)) : new PointXY(0, 0));

        /// <summary>Where the tester aims: the centre, then each vertex pulled a quarter of the way
        /// toward the centre.</summary>
        public List<PointXY> SamplePoints()
        {
            var c = Centroid;
            var pts = new List<PointXY> { c };
            foreach (var p in Polygon)
                pts.Add(new PointXY(p.X + (c.X - p.X) * 0.25, p.Y + (c.Y - p.Y) * 0.25));
            return pts;
        }

        public double Area => Polygon.Count >= 3 ? PolygonGeometry.AbsoluteArea(Polygon) : 0;
    }

    /// <summary>A regular grid over the study area.</summary>
    public sealed class SimGrid
    {
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public double Cell { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }
        /// <summary>World position of a cell centre.</summary>
        public double X(int col) => OriginX + (col + 0.5) * Cell;
        public double Y(int row) => OriginY + (row + 0.5) * Cell;

        public static SimGrid Around(IEnumerable<(double X, double Y)> points, double margin, double cell, int maxCells = 12000)
        {
            var pts = points.ToList();
            // With no points the grid is built around the origin. The Max(1, ...) below keeps at
            // least one row and column when width or height is zero.
            if (pts.Count == 0) pts.Add((0, 0));
            double minX = pts.Min(p => p.X) - margin, minY = pts.Min(p => p.Y) - margin;
            double width = pts.Max(p => p.X) + margin - minX, height = pts.Max(p => p.Y) + margin - minY;
            while (Math.Ceiling(width / cell) * Math.Ceiling(height / cell) > maxCells) cell *= 1.25;
            return new SimGrid
            {
                OriginX = minX, OriginY = minY, Cell = cell,
                Cols = Math.Max(1, (int)Math.Ceiling(width / cell)),
                Rows = Math.Max(1, (int)Math.Ceiling(height / cell))
            };
        }
    }

    /// <summary>A designer zone as stored with the project.</summary>
    public sealed class SimZoneRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public double HeightM { get; set; }
        /// <summary>Polygon vertices as [x, y] pairs.</summary>
        public List<double[]> Points { get; set; } = new List<double[]>();

        /// <summary>
        /// A missing Id gets a fresh GUID on every conversion, so it stays stable only once written
        /// back. Pairs with fewer than two numbers are dropped, and values past the second are
        /// ignored.
        /// </summary>
        public SimZone ToZone() => new SimZone
        {
            Id = Id ?? Guid.NewGuid().ToString("N"), Name = Name, Type = Type, HeightM = HeightM,
            Polygon = Points.Where(p => p.Length >= 2).Select(p => new PointXY(p[0], p[1])).ToList()
        };

        public static SimZoneRecord From(SimZone z) => new SimZoneRecord
        {
            Id = z.Id?.ToString(), Name = z.Name, Type = z.Type, HeightM = z.HeightM,
            Points = z.Polygon.Select(p => new[] { p.X, p.Y }).ToList()
        };
    }

    /// <summary>A sightline as stored with the project: points, heights and kind.</summary>
    public sealed class SightRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public SightKind Kind { get; set; }
        public List<double[]> Points { get; set; } = new List<double[]>();
        /// <summary>
        /// The default eye height is 1.6 m at both ends.
        /// </summary>
        public double HeightA { get; set; } = 1.6;
        public double HeightB { get; set; } = 1.6;
        public double DirectionDeg { get; set; }
        public double AngleDeg { get; set; } = 60;
        public double RangeM { get; set; } = 30;
        public double BandLowM { get; set; } = 0.9;
        public double BandHighM { get; set; } = 2.4;
        public double GroundZ { get; set; }

        /// <summary>
        /// This follows the same rules as zone records: a missing Id gets a new GUID and short
        /// pairs are dropped.
        /// </summary>
        public SightObject ToSight() => new SightObject
        {
            Id = Id ?? Guid.NewGuid().ToString("N"), Name = Name, Kind = Kind,
            Points = Points.Where(p => p.Length >= 2).Select(p => new PointXY(p[0], p[1])).ToList(),
            HeightA = HeightA, HeightB = HeightB, DirectionDeg = DirectionDeg,
            AngleDeg = AngleDeg, RangeM = RangeM, BandLowM = BandLowM, BandHighM = BandHighM, GroundZ = GroundZ
        };

        public static SightRecord From(SightObject s) => new SightRecord
        {
            Id = s.Id, Name = s.Name, Kind = s.Kind,
            Points = s.Points.Select(p => new[] { p.X, p.Y }).ToList(),
            HeightA = s.HeightA, HeightB = s.HeightB, DirectionDeg = s.DirectionDeg,
            AngleDeg = s.AngleDeg, RangeM = s.RangeM, BandLowM = s.BandLowM, BandHighM = s.BandHighM, GroundZ = s.GroundZ
        };
    }

    /// <summary>Everything the simulations read from the project, gathered once.</summary>
    public sealed class SimulationInputs
    {
        public List<SimZoneRecord> Zones { get; set; } = new List<SimZoneRecord>();
        public List<SightRecord> Sights { get; set; } = new List<SightRecord>();
        public FireSettings Fire { get; set; } = new FireSettings();
        /// <summary>Path of the weather file the simulations read.</summary>
        public string EpwPath { get; set; }
        /// <summary>Months (1-12) the allergy view counts.</summary>
        public List<int> AllergyMonths { get; set; } = new List<int>();

        /// <summary>Types a tester treats as where people stand.</summary>
        public static readonly string[] ReceptorTypes =
        {
            "playground", "terrace", "window",
            "entrance", "seating", "school",
            "other"
        };
        /// <summary>
        /// These are the zone types Targets() returns, matched exactly like ReceptorTypes.
        /// </summary>
        public static readonly string[] TargetTypes =
        {
            "pool", "paving", "roof", "drain",
            "path", "parking"
        };

        /// <summary>
        /// Array Contains compares exactly, so a Type must match these lowercase names. A null or
        /// differently cased type is neither a receptor nor a target.
        /// </summary>
        public List<SimZone> Receptors() => Zones.Where(z => ReceptorTypes.Contains(z.Type)).Select(z => z.ToZone()).ToList();
        public List<SimZone> Targets() => Zones.Where(z => TargetTypes.Contains(z.Type)).Select(z => z.ToZone()).ToList();
        public const string BuildingType = "building";
        public List<SimZone> Buildings() => Zones.Where(z => z.Type == BuildingType).Select(z => z.ToZone()).ToList();
        public List<SightObject> SightObjects() => Sights.Select(s => s.ToSight()).ToList();

        /// <summary>
        /// The order of checks decides overlaps: "Pool terrace" reads as terrace and "Parking path"
        /// as parking. The stem "entr" matches any name containing it. The method returns null when
        /// nothing matches.
        /// </summary>
        public static string TypeFromName(string name)
        {
            var n = (name ?? string.Empty).ToLowerInvariant();
            // play first so a "Playground entrance" is read as play, not as an entrance
            if (n.Contains("play") || n.Contains("jeux") || n.Contains("kinder")) return "playground";
            if (n.Contains("terrace") || n.Contains("terrasse") || n.Contains("patio") || n.Contains("balcon")) return "terrace";
            if (n.Contains("entr")) return "entrance";
            if (n.Contains("school") || n.Contains("ecole") || n.Contains("class")) return "school";
            if (n.Contains("seat") || n.Contains("bench") || n.Contains("cafe")) return "seating";
            if (n.Contains("pool") || n.Contains("piscine") || n.Contains("bassin")) return "pool";
            if (n.Contains("paving") || n.Contains("pavement") || n.Contains("dallage") || n.Contains("plaza")) return "paving";
            if (n.Contains("roof") || n.Contains("toit") || n.Contains("gutter")) return "roof";
            if (n.Contains("drain") || n.Contains("caniveau")) return "drain";
            if (n.Contains("parking")) return "parking";
            if (n.Contains("path") || n.Contains("walk") || n.Contains("allee")) return "path";
            return null;
        }
    }
}
