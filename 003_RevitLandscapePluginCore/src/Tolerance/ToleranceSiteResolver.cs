/*
 * Turns a site position into SiteConditions by layering sources in a fixed order. The selected
 * zone supplies soil and water, then the project climate applies, then the smallest greenhouse
 * containing the point overrides temperature and humidity, and possibly thermal swing and
 * chilling. Light is worked out last by multiplying cover transmittances and tree shade. Most
 * values written also record a readable origin in ValueSources under a factor key, and ambiguous
 * or missing inputs add Notes. ZoneAt reuses the same zone selection without building conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Roots;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Everything tolerance advice needs to know about a point in the site: the zone
    /// it stands in (assigned zone first, then boundary with the smallest boundary
    /// winning an overlap, then the first project zone), that zone's soil and water,
    /// the project climate and any covering structure. Pure resolution — a position
    /// in, <see cref="SiteConditions"/> out; nothing here touches Revit.
    /// </summary>
    public sealed class ProjectContext
    {
        /// <summary>
        /// A null climate just skips every climate field; Resolve does not fail on it.
        /// </summary>
        public ProjectClimate Climate { get; set; }
        /// <summary>
        /// Zone order matters: the first zone is the fallback zone and also supplies default water.
        /// </summary>
        public IReadOnlyList<SiteZone> Zones { get; set; } = new SiteZone[0];
        public IReadOnlyList<GreenhouseDef> Greenhouses { get; set; } = new GreenhouseDef[0];
        public IReadOnlyList<ShadeStructureDef> ShadeStructures { get; set; } = new ShadeStructureDef[0];
    }

    public static class ToleranceSiteResolver
    {
        /// <summary>
        /// Resolve one plant position. <paramref name="treeShadeFraction"/> is the
        /// solar module's hard shade where it has one for this day; null = no sun
        /// analysis, and the resolver says so in its notes instead.
        /// </summary>
        public static SiteConditions Resolve(double xMeters, double yMeters,
            string assignedZoneId, ProjectContext context, double? treeShadeFraction = null)
        {
            var site = new SiteConditions();
            // A null context behaves as a project with no zones, covers or climate, giving
            // open-sky light and no soil values.
            context = context ?? new ProjectContext();

            // SelectZone may add an overlap note to site, so site must exist before this call.
            var zone = SelectZone(xMeters, yMeters, assignedZoneId, context, site, out string how);
            var defaultZone = context.Zones.FirstOrDefault();
            // The origin label reads, for example, "Zone Lawn (boundary)", naming how the zone was
            // chosen.
            string zoneSource = zone == null ? null : $"Zone {zone.Name} ({how})";
            site.ZoneName = zone?.Name;

            // Each soil field is set only when the zone has soil data and that value normalizes or
            // is present; unrecognized classes leave the SiteConditions default.
            if (zone?.Soil != null)
            {
                var soil = zone.Soil;
                string soilClass = SoilClasses.Normalize(soil.SoilClass);
                if (soilClass != null) { site.SoilType = soilClass; site.ValueSources["soil_type"] = zoneSource; }
                // A zero or negative depth is treated as unknown.
                if (soil.UsableDepthM.HasValue && soil.UsableDepthM.Value > 0)
                {
                    site.UsableDepthM = soil.UsableDepthM.Value;
                    site.ValueSources["soil_depth"] = zoneSource;
                }
                string drainage = SoilDrainage.Normalize(soil.Drainage);
                if (drainage != null) { site.Drainage = drainage; site.ValueSources["drainage"] = zoneSource; }
                string compaction = RootSoil.ClassifyCompaction(soil);
                if (compaction != null) { site.Compaction = compaction; site.ValueSources["compaction"] = zoneSource; }
                // pH is copied and attributed without a presence check, unlike the other soil
                // values.
                site.SoilPh = soil.PH;
                site.ValueSources["soil_ph"] = zoneSource;
                if (soil.SalinityEceDsPerM.HasValue)
                {
                    site.SoilSalinityEce = soil.SalinityEceDsPerM.Value;
                    site.ValueSources["soil_salinity"] = zoneSource;
                }
            }
            // Water falls back to the first project zone when the chosen zone has none. If the
            // chosen zone is that first zone, both checks see the same missing water.
            if (zone?.Water != null)
            {
                site.WaterSalinityEcw = zone.Water.ElectricalConductivityDsPerM;
                site.ValueSources["water_salinity"] = zoneSource;
            }
            else if (defaultZone?.Water != null)
            {
                site.WaterSalinityEcw = defaultZone.Water.ElectricalConductivityDsPerM;
                site.ValueSources["water_salinity"] = $"Project default (zone {defaultZone.Name})";
            }

            // Each climate group is copied only when at least one of its values is present, and
            // its source comes from the climate's own per-factor lookup.
            var climate = context.Climate;
            if (climate != null)
            {
                if (climate.DesignMinTempC.HasValue)
                {
                    site.TempMinC = climate.DesignMinTempC;
                    site.ValueSources["temp_min"] = climate.SourceOf("temp_min");
                }
                if (climate.DesignMaxTempC.HasValue)
                {
                    site.TempMaxC = climate.DesignMaxTempC;
                    site.ValueSources["temp_max"] = climate.SourceOf("temp_max");
                }
                if (climate.MonthlySwingC != null && climate.MonthlySwingC.Any(v => v.HasValue))
                {
                    // ToArray gives the result its own array rather than sharing the climate's.
                    site.MonthlySwingC = climate.MonthlySwingC.ToArray();
                    site.SwingFromMeans = climate.SwingFromMeans;
                    site.ValueSources["thermal_shock"] = climate.SourceOf("thermal_swing");
                }
                if (climate.ChillHours.HasValue || climate.WeeksBelow12C.HasValue)
                {
                    site.ChillHours = climate.ChillHours;
                    site.WeeksBelow12C = climate.WeeksBelow12C;
                    site.ChillFromMeans = climate.ChillFromMeans;
                    site.ValueSources["chilling"] = climate.SourceOf("chilling");
                }
                if (climate.HumidityMinPercent.HasValue || climate.HumidityMaxPercent.HasValue)
                {
                    site.HumidityMinPercent = climate.HumidityMinPercent;
                    site.HumidityMaxPercent = climate.HumidityMaxPercent;
                    site.ValueSources["humidity"] = climate.SourceOf("humidity");
                }
            }

            // When greenhouses overlap, only the smallest one is used, whereas every containing
            // shade structure below is applied.
            var greenhouse = context.Greenhouses
                .Where(g => g.Contains(xMeters, yMeters))
                .OrderBy(g => g.AreaSqM)
                .FirstOrDefault();
            if (greenhouse != null)
            {
                string source = $"Greenhouse {greenhouse.Name}";
                // Greenhouse setpoints replace the climate temperatures and humidity outright,
                // together with their sources.
                site.TempMinC = greenhouse.TempMinSetpointC;
                site.TempMaxC = greenhouse.TempMaxSetpointC;
                site.HumidityMinPercent = greenhouse.HumidityMinPercent;
                site.HumidityMaxPercent = greenhouse.HumidityMaxPercent;
                site.ValueSources["temp_min"] = source;
                site.ValueSources["temp_max"] = source;
                site.ValueSources["humidity"] = source;
                // For example, setpoints 16 and 24 give a swing of 8 for each of the 12 months;
                // equal or inverted setpoints keep the climate swing.
                if (greenhouse.TempMaxSetpointC > greenhouse.TempMinSetpointC)
                {
                    // A controlled space rides its own day/night setpoints: the
                    // setpoint swing stands for every month's swing.
                    site.MonthlySwingC = Enumerable.Repeat(
                        (double?)(greenhouse.TempMaxSetpointC - greenhouse.TempMinSetpointC), 12).ToArray();
                    site.SwingFromMeans = false;
                    site.ValueSources["thermal_shock"] = source;
                }
                // A minimum of 12 or more zeroes both chill hours and weeks below 12. From 7.2 up
                // to 12, only chill hours are zeroed and the climate's weeks below 12 stay. Below
                // 7.2, the climate chilling values remain.
                if (greenhouse.TempMinSetpointC >= 12.0)
                {
                    site.ChillHours = 0.0;
                    site.WeeksBelow12C = 0.0;
                    site.ValueSources["chilling"] = source;
                }
                else if (greenhouse.TempMinSetpointC >= 7.2)
                {
                    site.ChillHours = 0.0;  // kept above the 0–7.2 °C chilling band
                    site.ValueSources["chilling"] = source;
                }
                // IsCovered is set by any greenhouse and, below, by any rain-covering shade
                // structure; nothing here resets it.
                site.IsCovered = true;
            }

            // Light: open sky × covers × the solar module's hard shade for the day.
            double light = 100.0;
            var lightNotes = new List<string>();
            if (greenhouse != null)
            {
                light *= greenhouse.Transmittance;
                lightNotes.Add($"{greenhouse.Name} transmits {greenhouse.Transmittance * 100:0.#}%");
            }
            // Containing shade structures all multiply in, so covers compound: greenhouse 0.8, one
            // structure 0.5 and tree shade 0.25 give 100 × 0.8 × 0.5 × 0.75 = 30.
            foreach (var structure in context.ShadeStructures.Where(s => s.Contains(xMeters, yMeters)))
            {
                light *= structure.Transmittance;
                lightNotes.Add($"{structure.Name} shades {structure.ShadingPercent:0.#}%");
                if (structure.CoveredFromRain) site.IsCovered = true;
            }
            if (treeShadeFraction.HasValue)
            {
                // Clamping keeps an out-of-range fraction from pushing light below zero or above
                // the cover-reduced value.
                double f = Math.Max(0.0, Math.Min(1.0, treeShadeFraction.Value));
                light *= (1.0 - f);
                lightNotes.Add($"tree shade {f * 100:0.#}%");
            }
            else site.Notes.Add("Tree shade was not included in the light value.");
            site.LightPercent = light;
            // With no covers and no tree-shade value the source reads "Open sky"; the missing sun
            // analysis is reported in Notes, not here.
            site.ValueSources["light"] = lightNotes.Count == 0 ? "Open sky"
                                                               : string.Join(", ", lightNotes);
            return site;
        }

        /// <summary>
        /// The zone a point belongs to: the plant's assigned zone first, else boundary
        /// containment (the smallest containing boundary wins an overlap), else the
        /// first project zone.
        /// </summary>
        public static SiteZone ZoneAt(double xMeters, double yMeters,
            string assignedZoneId, ProjectContext context)
        {
            // The throwaway SiteConditions absorbs any overlap note, so callers of ZoneAt never
            // see it.
            context = context ?? new ProjectContext();
            return SelectZone(xMeters, yMeters, assignedZoneId, context,
                              new SiteConditions(), out _);
        }

        private static SiteZone SelectZone(double x, double y, string assignedZoneId,
            ProjectContext context, SiteConditions site, out string how)
        {
            how = null;
            // An assigned id is matched exactly; an unknown id falls through to boundary
            // containment rather than returning null.
            if (!string.IsNullOrEmpty(assignedZoneId))
            {
                var assigned = context.Zones.FirstOrDefault(z => z.Id == assignedZoneId);
                if (assigned != null) { how = "assigned"; return assigned; }
            }
            // Zones without a boundary never match here. OrderBy is stable, so zones of equal area
            // keep project order.
            var containing = context.Zones
                .Where(z => z.HasBoundary && PolygonGeometry.Contains(z.Boundary, x, y))
                .OrderBy(z => PolygonGeometry.AbsoluteArea(z.Boundary))
                .ToList();
            if (containing.Count > 0)
            {
                // Names are listed smallest first, so the first name is the zone chosen.
                if (containing.Count > 1)
                    site.Notes.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Zones overlap here ({0}); the smallest one ({1}) was used.",
                        string.Join(", ", containing.Select(z => z.Name)), containing[0].Name));
                how = "boundary";
                return containing[0];
            }
            // With no zones at all the result is null and how stays null, so Resolve sets no zone
            // name and no zone sources.
            var fallback = context.Zones.FirstOrDefault();
            if (fallback != null) how = "default";
            return fallback;
        }
    }
}
