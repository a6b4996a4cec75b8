using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using JsonSer = System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Site
{
    /// <summary>
    /// The physical soil profile of a site or zone: chemistry, texture, depth and
    /// hydraulic properties. Every quantity carries its unit in its name.
    /// </summary>
    public sealed class SoilProfile
    {
        /// <summary>
        /// These readings are not nullable and read 0 when never set, so an unmeasured value and a
        /// true zero look alike; the nullable fields keep null for unmeasured.
        /// </summary>
        public double NitrogenPpm { get; set; }
        public double PhosphorusPpm { get; set; }
        public double PotassiumPpm { get; set; }
        public double OrganicMatterPercent { get; set; }
        /// <summary>
        /// Defaults to neutral 7.0, so a profile with no test reads as neutral rather than 0.
        /// </summary>
        public double PH { get; set; } = 7.0;
        public string SoilClass { get; set; }
        public double? SalinityEceDsPerM { get; set; }
        public double? UsableDepthM { get; set; }
        public string Compaction { get; set; }
        public double? BulkDensityGPerCm3 { get; set; }
        public string Drainage { get; set; }

        // Hydraulic properties.
        public double? AwcMmPerM { get; set; }
        public double? InfiltrationMmPerH { get; set; }

        /// <summary>The horizons of the soil pit beneath this site.</summary>
        public List<SoilLayerData> Layers { get; set; }

        public double? WaterTableDepthM { get; set; }
        public double? WaterTableEcDsPerM { get; set; }

        // Provenance: which test and lab these values came from.
        public string TestId { get; set; }
        /// <summary>
        /// Test dates are free-form strings; nothing here parses or checks them.
        /// </summary>
        public string TestDate { get; set; }
        public string TestLab { get; set; }
    }

    /// <summary>One horizon of a soil pit.</summary>
    public sealed class SoilLayerData
    {
        public double ThicknessM { get; set; }
        public string SoilClass { get; set; }
        public double? ThetaSat { get; set; }
        public double? ThetaFc { get; set; }
        public double? ThetaWp { get; set; }
        public double? KsatMmPerDay { get; set; }
        public double? BulkDensityGPerCm3 { get; set; }
        public double? EceDsPerM { get; set; }
        public double? EspPercent { get; set; }
        public double? CecCmolPerKg { get; set; }
        public bool? HasGypsum { get; set; }
        public bool? HasCarbonate { get; set; }
        /// <summary>A gypsiferous layer: salinity thresholds on it are read 2 dS/m higher.</summary>
        public bool IsGypsumSoil => HasGypsum == true;
    }

    /// <summary>
    /// The chemistry of the irrigation water of a site or zone, with the unit in each name.
    /// </summary>
    public sealed class IrrigationWaterProfile
    {
        /// <summary>
        /// As in SoilProfile, these non-nullable values read 0 when never set.
        /// </summary>
        public double ElectricalConductivityDsPerM { get; set; }
        public double CalciumPpm { get; set; }
        public double MagnesiumPpm { get; set; }
        public double SodiumPpm { get; set; }
        public double ChloridePpm { get; set; }
        public double BoronPpm { get; set; }
        public double SulfatePpm { get; set; }
        public double BicarbonatePpm { get; set; }
        public double NitrateNPpm { get; set; }
        /// <summary>
        /// Defaults to neutral 7.0, as in SoilProfile.
        /// </summary>
        public double PH { get; set; } = 7.0;
        /// <summary>
        /// Nothing here restricts this to WaterSources.Keys; DisplayName returns null for any other
        /// value.
        /// </summary>
        public string SourceType { get; set; }
        public double? FlowM3h { get; set; }
        public double? TdsMgPerL { get; set; }
        // Provenance: which test and lab these values came from.
        public string TestId { get; set; }
        public string TestDate { get; set; }
        public string TestLab { get; set; }
    }

    /// <summary>
    /// The irrigation-water source keys and their human-readable labels.
    /// </summary>
    public static class WaterSources
    {
        /// <summary>
        /// Keys and the DisplayName switch must list the same values, so adding a source means
        /// adding it to both.
        /// </summary>
        public static readonly string[] Keys =
        {
            "well", "network", "cistern", "river", "desalinated", "treated", "other",
        };

        /// <summary>
        /// The human-readable label for a key, or <c>null</c> for an unknown key.
        /// </summary>
        public static string DisplayName(string key)
        {
            // Matching trims and ignores case, so " Well " finds the well label; a null key is
            // treated as empty and returns null.
            switch ((key ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "well": return "Well / borehole";
                case "network": return "Public network";
                case "cistern": return "Rainwater cistern";
                case "river": return "River / canal / dam";
                case "desalinated": return "Desalinated water";
                case "treated": return "Treated wastewater";
                case "other": return "Other";
                default: return null;
            }
        }
    }

    /// <summary>
    /// One physical zone of a site: its own polygonal boundary and its own soil and
    /// water-chemistry analyses.
    /// </summary>
    public sealed class SiteZone
    {
        /// <summary>
        /// Id is fixed at construction; the name, profiles and boundary can change later.
        /// </summary>
        public SiteZone(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; set; }
        /// <summary>
        /// Soil and Water are not created by the constructor and stay null until assigned.
        /// </summary>
        public SoilProfile Soil { get; set; }
        public IrrigationWaterProfile Water { get; set; }

        /// <summary>Zone polygon in model-local coordinates; null or under three points
        /// while area-less.</summary>
        public List<PointXY> Boundary { get; set; }

        /// <summary>
        /// Fewer than three points encloses no area, so such a zone counts as area-less.
        /// </summary>
        public bool HasBoundary => Boundary != null && Boundary.Count >= 3;
    }

    /// <summary>The climatic profile of a site: design temperatures, humidity, the monthly
    /// temperature record, and where each resolved value came from.</summary>
    public sealed class ProjectClimate
    {
        /// <summary>
        /// Fields with no recorded source report "Project climate". Sources is not serialised, so
        /// after loading every field reports that until the sources are filled again. The lookup is
        /// case-sensitive, and a null key throws.
        /// </summary>
        public string SourceOf(string key) =>
            Sources.TryGetValue(key, out var s) ? s : "Project climate";

        public double? DesignMinTempC { get; set; }
        public double? DesignMaxTempC { get; set; }

        /// <summary>The monthly temperature record, one row per month.</summary>
        public List<MonthlyTemperature> MonthlyTemperatures { get; set; }

        public double? HumidityMinPercent { get; set; }
        public double? HumidityMaxPercent { get; set; }

        // Derived values that are not persisted.

        /// <summary>Twelve monthly mean minimums; null where unknown.</summary>
        [JsonSer.JsonIgnore]
        public double?[] MonthlyTminC { get; set; }

        /// <summary>Twelve monthly mean maximums; null where unknown.</summary>
        [JsonSer.JsonIgnore]
        public double?[] MonthlyTmaxC { get; set; }

        /// <summary>Twelve monthly temperature ranges; null where unknown.</summary>
        [JsonSer.JsonIgnore]
        public double?[] MonthlySwingC { get; set; }

        [JsonSer.JsonIgnore]
        public bool SwingFromMeans { get; set; }

        /// <summary>Estimated chill accumulation (null when not yet derived).</summary>
        [JsonSer.JsonIgnore]
        public double? ChillHours { get; set; }

        /// <summary>Estimated weeks below 12 degrees (null when not yet derived).</summary>
        [JsonSer.JsonIgnore]
        public double? WeeksBelow12C { get; set; }

        [JsonSer.JsonIgnore]
        public bool ChillFromMeans { get; set; }

        /// <summary>Where each resolved field's value came from.</summary>
        [JsonSer.JsonIgnore]
        public Dictionary<string, string> Sources { get; } = new Dictionary<string, string>();
    }

    /// <summary>One month of the site climate: monthly means in °C and the diurnal
    /// range.</summary>
    public sealed class MonthlyTemperature
    {
        /// <summary>
        /// Month is a plain int with no range check here.
        /// </summary>
        public int Month { get; set; }
        public double? TminC { get; set; }
        public double? TmaxC { get; set; }
        public double? MaxSwingC { get; set; }
    }

    /// <summary>
    /// The physical definition of a greenhouse: its footprint, height, climate setpoints
    /// and light transmittance, with the internal shading screen factored in.
    /// </summary>
    public sealed class GreenhouseDef
    {
        public GreenhouseDef(int id, string name, IReadOnlyList<PointXY> footprint)
        {
            Id = id;
            Name = name;
            // The footprint is copied, so later edits to the caller's list don't reach the
            // greenhouse; a null footprint throws from the List constructor.
            Footprint = new List<PointXY>(footprint);
        }

        public int Id { get; }
        public string Name { get; set; }
        public List<PointXY> Footprint { get; }
        public double ZMeters { get; set; }
        public double HeightMeters { get; set; } = 3.0;
        public double TempMinSetpointC { get; set; } = 15.0;
        public double TempMaxSetpointC { get; set; } = 30.0;
        public double HumidityMinPercent { get; set; } = 60.0;
        public double HumidityMaxPercent { get; set; } = 80.0;
        public double GlazingTransmittance { get; set; } = 0.80;
        public double InternalShadingPercent { get; set; }
        /// <summary>
        /// Glazing and screen multiply: 0.80 glazing with 30% internal shading gives 0.80 × 0.70 =
        /// 0.56.
        /// </summary>
        public double Transmittance => GlazingTransmittance * (1 - (InternalShadingPercent / 100.0));
        public double InsideEt0Percent { get; set; } = 70.0;
        public double InsideAirSpeedMs { get; set; } = 0.5;

        /// <summary>Pollination practice inside the house: "bees", "hand", "vents" or "none".</summary>
        public string PollinationMode { get; set; } = GreenhousePollination.None;

        public double AreaSqM => PolygonGeometry.AbsoluteArea(Footprint);
        /// <summary>
        /// A footprint under three points contains nothing.
        /// </summary>
        public bool Contains(double x, double y) => Footprint.Count >= 3 && PolygonGeometry.Contains(Footprint, x, y);
    }

    /// <summary>
    /// Greenhouse pollination practice: how the crop is pollinated inside the house.
    /// </summary>
    public static class GreenhousePollination
    {
        /// <summary>
        /// Label matches these exact lower-case strings; any other value, including null, gets the
        /// None label.
        /// </summary>
        public const string None = "none";
        public const string Bees = "bees";
        public const string Hand = "hand";
        public const string Vents = "vents";

        /// <summary>Human-readable label for the UI.</summary>
        public static string Label(string mode) => mode switch
        {
            Bees => "Bumblebees / bees inside",
            Hand => "By hand",
            Vents => "Vents open (outside wind and pollen get in)",
            _ => "None (closed: wind pollen cannot get in)",
        };

        /// <summary>
        /// A new mode needs adding here and to Label, or it shows the None label.
        /// </summary>
        public static readonly string[] All = { None, Bees, Hand, Vents };
    }

    /// <summary>
    /// One shade structure: its footprint, height, shading percentage and whether it
    /// covers the ground from rain.
    /// </summary>
    public sealed class ShadeStructureDef
    {
        public ShadeStructureDef(int id, string name, IReadOnlyList<PointXY> footprint)
        {
            Id = id;
            Name = name;
            // Copied as in GreenhouseDef, so the caller's list stays separate.
            Footprint = new List<PointXY>(footprint);
        }

        public int Id { get; }
        public string Name { get; set; }
        public List<PointXY> Footprint { get; }
        public double ZMeters { get; set; }
        public double HeightMeters { get; set; } = 3.0;
        public double ShadingPercent { get; set; } = 50.0;
        /// <summary>
        /// Type is free text with no fixed set of values.
        /// </summary>
        public string Type { get; set; } = "Shade net";
        public bool CoveredFromRain { get; set; }
        /// <summary>
        /// 50% shading gives 0.5; unlike GreenhouseDef there is no separate glazing factor.
        /// </summary>
        public double Transmittance => 1 - (ShadingPercent / 100.0);
        public double AreaSqM => PolygonGeometry.AbsoluteArea(Footprint);
        public bool Contains(double x, double y) => Footprint.Count >= 3 && PolygonGeometry.Contains(Footprint, x, y);
    }

    /// <summary>One tree the detector proposed on the imagery raster.</summary>
    public sealed class DetectedTree
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// The radius is in raster pixels, unlike the diameters in metres in TreeDetectionOptions.
        /// </summary>
        public double RadiusPx { get; set; }
        public double Score { get; set; }

        /// <summary>The mark comes from the planting grid rather than from a detected crown.</summary>
        public bool FromGrid { get; set; }

        /// <summary>The mark lies off its nominal layout position.</summary>
        public bool OffGrid { get; set; }

        /// <summary>A layout position where no tree was detected.</summary>
        public bool Missing { get; set; }
    }

    /// <summary>The trees the detector found, plus the canopy-index raster they were
    /// found on.</summary>
    public sealed class TreeDetectionResult
    {
        public List<DetectedTree> Trees { get; set; } = new List<DetectedTree>();

        /// <summary>The canopy-index raster at detection resolution.</summary>
        internal float[] Index;
        /// <summary>
        /// Index and these sizes are internal fields, not properties, so System.Text.Json leaves
        /// the raster out of serialisation.
        /// </summary>
        internal int WorkWidth, WorkHeight;
        /// <summary>
        /// Image coordinates are divided by Factor to reach the work raster; 1 means detection ran
        /// at image resolution.
        /// </summary>
        internal int Factor = 1;

        /// <summary>Max of the canopy index within <paramref name="radiusPx"/> image
        /// pixels of a pixel position in the detected image.</summary>
        public double IndexNear(double x, double y, double radiusPx)
        {
            // Without a raster the answer is 0.
            if (Index == null) return 0;
            double wx = x / Factor, wy = y / Factor;
            // The radius is at least one work pixel, so a tiny radius still samples a
            // neighbourhood.
            double r = Math.Max(1, radiusPx / Factor);
            // Starting at 0 means negative index values, and a disc wholly off the raster, report
            // 0.
            double best = 0;
            for (int dy = (int)(wy - r); dy <= (int)(wy + r); dy++)
                for (int dx = (int)(wx - r); dx <= (int)(wx + r); dx++)
                {
                    if (dx < 0 || dy < 0 || dx >= WorkWidth || dy >= WorkHeight) continue;
                    if ((dx - wx) * (dx - wx) + (dy - wy) * (dy - wy) > r * r) continue;
                    // Index is row-major, WorkWidth values per row.
                    best = Math.Max(best, Index[dy * WorkWidth + dx]);
                }
            return best;
        }
    }

    /// <summary>
    /// The diameter bounds and the 0 to 1 sensitivity range are not enforced here.
    /// </summary>
    public sealed class TreeDetectionOptions
    {
        /// <summary>Crown diameter bounds in metres.</summary>
        public double MinDiameterM { get; set; } = 2.5;
        public double MaxDiameterM { get; set; } = 12.0;

        /// <summary>0 = keep only confident crowns, 1 = keep every plausible one.</summary>
        public double Sensitivity { get; set; } = 0.5;
    }
}
