/*
 * Defines the vocabulary and inputs of the irrigation design. IrrigationMethods holds the method
 * keys, turns free text into a key and a key into a display name; PlantingKinds maps the planting
 * enum to display names and dictionary keys. IrrigationSettings carries user limits with built-in
 * defaults, and PreferenceFor links both helpers by looking up a method under the planting kind's
 * key. PlantStage and IrrigationPlant are the per-planting data the design reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Irrigation
{
    public static class IrrigationMethods
    {
        public const string Auto = "auto";
        public const string Drip = "drip";
        public const string Bubbler = "bubbler";
        public const string Spray = "spray";
        public const string Rotor = "rotor";
        public const string SubsurfaceDrip = "subsurface_drip";

        /// <summary>
        /// Normalize accepts only keys in this list, so "auto" is valid input.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Auto, Drip, Bubbler, Spray, Rotor, SubsurfaceDrip,
        };

        /// <summary>"subsurface" and "sdi" map to subsurface_drip; an unknown method gives null.</summary>
        public static string Normalize(string value)
        {
            // Trims, lowercases and turns spaces and hyphens into underscores, e.g. "Subsurface
            // Drip" gives "subsurface_drip" and "SDI" gives "sdi", which the next line maps.
            var key = (value ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "_").Replace("-", "_");
            if (key == "subsurface" || key == SubsurfaceDrip || key == "sdi") { return SubsurfaceDrip; }
            return All.Contains(key) ? key : null;
        }

        /// <summary>
        /// Any value without a case, including null and "auto", displays as "Auto".
        /// </summary>
        public static string Display(string method)
        {
            switch (method)
            {
                case Drip: return "Drip";
                case Bubbler: return "Bubbler";
                case Spray: return "Spray";
                case Rotor: return "Rotor";
                case SubsurfaceDrip: return "Subsurface drip";
                default: return "Auto";
            }
        }

        /// <summary>
        /// Both tests compare exact normalized keys, so "auto" is neither emitter-based nor
        /// overhead.
        /// </summary>
        public static bool IsEmitterBased(string method) { return method == Drip || method == Bubbler || method == SubsurfaceDrip; }
        public static bool IsOverhead(string method) { return method == Spray || method == Rotor; }
    }

    public static class PlantingKinds
    {
        public static string Display(PlantingKind kind)
        {
            switch (kind)
            {
                case PlantingKind.AreaFill: return "Turf / ground cover";
                case PlantingKind.Tree: return "Trees";
                // Shrub and any other enum value fall through to the shrub group; Key does the
                // same.
                default: return "Shrubs, palms, climbers";
            }
        }

        public static string Key(PlantingKind kind)
        {
            switch (kind)
            {
                case PlantingKind.AreaFill: return "area_fill";
                case PlantingKind.Tree: return "tree";
                default: return "shrub";
            }
        }

        /// <summary>
        /// The area-fill flag wins over the species type; only "tree" or "small_tree", in any case,
        /// give Tree, and null gives Shrub.
        /// </summary>
        public static PlantingKind From(string speciesType, bool isAreaFill)
        {
            if (isAreaFill) { return PlantingKind.AreaFill; }
            var type = (speciesType ?? string.Empty).ToLowerInvariant();
            return type == "tree" || type == "small_tree" ? PlantingKind.Tree : PlantingKind.Shrub;
        }
    }

    public sealed class IrrigationSettings
    {
        public double WateringWindowH { get; set; } = 8.0;
        /// <summary>One valve's flow ceiling.</summary>
        public double MaxFlowPerValveM3h { get; set; } = 3.0;
        public double StorageDays { get; set; } = 1.0;
        public Dictionary<string, string> MethodPreference { get; set; } = new Dictionary<string, string>();   // planting kind -> preferred method
        public Dictionary<string, string> ZoneMethodOverrides { get; set; } = new Dictionary<string, string>();
        public Dictionary<int, string> ManualZoneByPlant { get; set; } = new Dictionary<int, string>();         // plant id -> zone
        /// <summary>
        /// A fraction, so 0.40 means 40 %.
        /// </summary>
        public double LeachingCap { get; set; } = 0.40;
        /// <summary>
        /// Null means no source capacity was entered.
        /// </summary>
        public double? SourceCapacityM3h { get; set; }
        /// <summary>
        /// ECw limits in dS/m for overhead methods: the first warns, the second is the higher burn
        /// level.
        /// </summary>
        public double OverheadWarnEcwDsM { get; set; } = 1.5;
        public double OverheadBurnEcwDsM { get; set; } = 3.0;

        /// <summary>Seeds the settings from the loaded irrigation defaults.</summary>
        public static IrrigationSettings CreateDefault()
        {
            var defaults = IrrigationDefaults.LoadDefault();
            // Only these six values come from the defaults; the dictionaries and SourceCapacityM3h
            // keep their initializers.
            return new IrrigationSettings
            {
                WateringWindowH = defaults.System.WateringWindowH,
                MaxFlowPerValveM3h = defaults.System.MaxFlowPerValveM3h,
                StorageDays = defaults.System.StorageDays,
                LeachingCap = defaults.Salinity.LrCap,
                OverheadWarnEcwDsM = defaults.Salinity.OverheadWarnEcw,
                OverheadBurnEcwDsM = defaults.Salinity.OverheadBurnEcw,
            };
        }

        public string PreferenceFor(PlantingKind kind)
        {
            string preferred;
            // A null dictionary, a missing key or an unrecognised stored method all give Auto;
            // {"tree": "Bubbler"} gives "bubbler" for trees.
            return MethodPreference != null && MethodPreference.TryGetValue(PlantingKinds.Key(kind), out preferred)
                ? (IrrigationMethods.Normalize(preferred) ?? IrrigationMethods.Auto)
                : IrrigationMethods.Auto;
        }
    }

    /// <summary>A size stage of a planting and the radii / Kc it has.</summary>
    public sealed class PlantStage
    {
        public string Name { get; set; }
        public double AgeYears { get; set; }
        public double RootRadiusM { get; set; }
        public double RootDepthM { get; set; }
        public double CanopyRadiusM { get; set; }
        public double Kc { get; set; }
    }

    /// <summary>
    /// One planting as the irrigation design reads it: a species, a position, the ground it stands on and its radii.
    /// </summary>
    public sealed class IrrigationPlant
    {
        public int Id { get; set; }
        public string Label { get; set; }
        public string SpeciesId { get; set; }
        public string SpeciesName { get; set; }
        public PlantingKind Kind { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public List<PointXY> Boundary { get; set; }
        public double AreaM2 { get; set; }
        public double Kc { get; set; }
        public List<PlantStage> Stages { get; set; } = new List<PlantStage>();
        public double? LightPercent { get; set; }
        public string SoilZoneId { get; set; }
        public string SoilZoneName { get; set; }
        public string SoilTexture { get; set; }
        public double? AwcMmPerM { get; set; }
        /// <summary>
        /// The weekly arrays start with 52 zeroed entries.
        /// </summary>
        public double[] GrossEtcLitersByWeek { get; set; } = new double[52];
        public double[] RainCreditLitersByWeek { get; set; } = new double[52];
        public double? InfiltrationMmPerH { get; set; }
        public bool Covered { get; set; }
        public double RootRadiusM { get; set; }
        public double RootDepthM { get; set; }
        public double CanopyRadiusM { get; set; }
        public double? EcwDsM { get; set; }
        public double? EceThresholdDsM { get; set; }
        public bool? SaltSpraySensitive { get; set; }
        /// <summary>
        /// Area fills use their drawn area; other plantings use a circle of the root radius, e.g.
        /// 1.5 m gives about 7.07 m².
        /// </summary>
        public double WateredAreaM2 => Kind == PlantingKind.AreaFill ? AreaM2 : Math.PI * RootRadiusM * RootRadiusM;
        public int? InAreaFillId { get; set; }
        public double? NitrogenKgPerWeek { get; set; }
    }
}
