/*
 * Flags fire-safety conflicts between plants and building footprints over a list of year offsets.
 * Run first reports species that lack a flammability class. For each year it then grows each
 * already-planted plant to its crown width and checks it against each building polygon for three
 * things: flammable crowns inside the firebreak bands, crowns over the roof, and pairs of crowns
 * too close together near the walls. One seen-key set, shared with Add, keeps each finding to a
 * single flag, so FirstYear is the first year in the caller's order that raised it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>
    /// Fire risk near buildings. Simplified approach: clear firebreak zones around the walls by
    /// flammability class and crown width. The distances are defaults to be set from the local fire code.
    /// </summary>

    public sealed class FireResult
    {
        public SimulationMeta Meta { get; set; } = new SimulationMeta { Name = "Fire risk near buildings", Mode = "simplified" };

        public List<FireFlag> Flags { get; set; } = new List<FireFlag>();
    }

    public static class FireRisk
    {
        public static FireResult Run(
            IReadOnlyList<SimPlant> plants,
            IReadOnlyList<SimZone> buildings,
            IReadOnlyList<double> years,
            FireSettings settings = null)
        {
            settings = settings ?? new FireSettings();
            var result = new FireResult();
            // Keys take two forms: kind:plantId:buildingId for single-plant flags and
            // spacing:lowId:highId:buildingId for pairs. The set spans all years, so a later year
            // never repeats a flag.
            var seen = new HashSet<string>();

            foreach (var sim in plants.Select(p => p.Species).Where(s => s != null)
                                      .GroupBy(s => s.Id).Select(g => g.First()))
            {
                if (string.IsNullOrWhiteSpace(sim.Impacts?.FlammabilityClass))
                    result.Meta.MissingField(sim.CommonName ?? sim.Id, "flammability class (taken as medium)");
            }

            foreach (var year in years)
            {
                // A plant whose age would be negative at this offset is not yet planted and is
                // left out. halfCrown is the crown radius at that age, used as the crown's reach
                // toward walls and neighbours.
                var trees = plants.Where(p => p.AgeYears + year >= 0)
                                  .Select(p => (plant: p, halfCrown: p.StateAt(p.AgeYears + year).FoliageWidthM / 2))
                                  .ToList();

                foreach (var b in buildings.Where(b => b.Polygon.Count >= 3))
                {
                    // closest crown edge of a plant to this building: inside -> 0, else distance to
                    // the wall minus the half crown (if the walls are closer, the crown overhangs them)
                    foreach (var (p, half) in trees)
                    {
                        bool inside = PolygonGeometry.Contains(b.Polygon, p.X, p.Y);
                        // Edge is the clear gap from the crown rim to the wall. A plant 5 m from
                        // the wall with a 3 m wide crown gives 5 - 1.5 = 3.5 m, and a crown that
                        // reaches the wall gives 0.
                        double edge = inside ? 0 : Math.Max(0, PolygonGeometry.DistanceToBoundary(b.Polygon, p.X, p.Y) - half);

                        // A null class falls back to medium; a low class never passes the band
                        // check below.
                        string flam = (p.Species?.Impacts?.FlammabilityClass ?? "medium").ToLowerInvariant();
                        // High-flammability crowns are flagged out to the intermediate distance,
                        // but medium ones only within the immediate distance.
                        bool immediateBand = flam == "high" && edge < settings.IntermediateM
                                          || flam == "medium" && edge < settings.ImmediateM;
                        if (immediateBand)
                        {
                            string zone = edge < settings.ImmediateM ? "immediate" : "intermediate";
                            Add(result, seen, p, b, "flammable-in-zone", year,
                                $"{p.Label} ({flam} flammability) reaches the {zone} zone of {b.Name} ({edge:0.0} m from the wall)");
                        }
                        // The crown reaches over the building when the trunk is inside the
                        // footprint or the crown radius exceeds the distance to the wall.
                        if (inside || PolygonGeometry.DistanceToBoundary(b.Polygon, p.X, p.Y) < half)
                            Add(result, seen, p, b, "overhangs-roof", year, p.Label + " crown touches / hangs over the roof of " + b.Name);
                    }

                    // adjacent crowns near this building
                    var near = trees.Where(x => !PolygonGeometry.Contains(b.Polygon, x.plant.X, x.plant.Y)
                                                && PolygonGeometry.DistanceToBoundary(b.Polygon, x.plant.X, x.plant.Y) - x.halfCrown < settings.ExtendedM)
                                    .ToList();
                    // Pairs are taken only among plants outside the footprint whose crown rim lies
                    // within the extended distance.
                    for (int i = 0; i < near.Count; i++)
                    {
                        for (int j = i + 1; j < near.Count; j++)
                        {
                            var (a, ha) = near[i];
                            var (c, hc) = near[j];
                            double dist = Math.Sqrt((a.X - c.X) * (a.X - c.X) + (a.Y - c.Y) * (a.Y - c.Y));
                            // Gap is the clear space between crown rims: centres 5 m apart with
                            // half crowns of 2 m and 1.5 m leave 1.5 m, which is flagged when
                            // CrownSpacingM is larger.
                            double gap = dist - ha - hc;
                            if (gap >= settings.CrownSpacingM) continue;
                            // Ordering the ids gives the same key whichever plant comes first, so
                            // each pair is flagged once per building.
                            string key = "spacing:" + Math.Min(a.Id, c.Id) + ":" + Math.Max(a.Id, c.Id) + ":" + b.Id;
                            if (!seen.Add(key)) continue;
                            result.Flags.Add(new FireFlag
                            {
                                PlantId = a.Id,
                                Label = a.Label,
                                Building = b.Name,
                                Kind = "crown-spacing",
                                FirstYear = year,
                                Text = $"{a.Label} and {c.Label}: crowns {Math.Max(0, gap):0.0} m apart near {b.Name} (minimum {settings.CrownSpacingM:0.#} m)"
                            });
                        }
                    }
                }
            }

            result.Meta.Notes.Add($"Zones: immediate 0-{settings.ImmediateM:0.#} m, intermediate to {settings.IntermediateM:0.#} m, extended to {settings.ExtendedM:0.#} m from the walls - defaults, set them from the local fire code.");
            return result;
        }

        /// <summary>
        /// Adds a single-plant flag unless the same kind was already raised for this plant and
        /// building in an earlier year. The text is prefixed with the year, written without
        /// decimals.
        /// </summary>
        static void Add(FireResult result, HashSet<string> seen, SimPlant p, SimZone b, string kind, double year, string text)
        {
            if (!seen.Add(kind + ":" + p.Id + ":" + b.Id)) return;
            result.Flags.Add(new FireFlag
            {
                PlantId = p.Id,
                Label = p.Label,
                Building = b.Name,
                Kind = kind,
                FirstYear = year,
                Text = "Year " + year.ToString("0", CultureInfo.InvariantCulture) + " - " + text
            });
        }
    }
}
