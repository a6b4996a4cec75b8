/*
 * Defines the JSON document that the annual-report 3D viewer reads. One Viewer3DScene holds the
 * site reference, the timeline settings, the lists of drawable items, the catalogue of issue types
 * and the per-plant issues. The JsonPropertyName attributes fix the wire names, so renaming a C#
 * property does not change the output, but editing an attribute string changes what the viewer
 * receives. Collection properties start as empty lists, so producers such as the salinity pass can
 * append to them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Viewer3D
{
    /// <summary>Everything the annual-report 3D viewer needs. The viewer is a pure consumer of this
    /// document: growth, alerts and timeline are all decided outside it.</summary>
    public sealed class Viewer3DScene
    {
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("subtitle")] public string Subtitle { get; set; }
        [JsonPropertyName("climate")] public Viewer3DClimate Climate { get; set; }
        [JsonPropertyName("pollination")] public Viewer3DPollination Pollination { get; set; }
        // WGS84 reference of the site plane (model origin) and the north-axis rotation.
        [JsonPropertyName("site_lat")] public double? SiteLatitude { get; set; }
        [JsonPropertyName("site_lon")] public double? SiteLongitude { get; set; }
        [JsonPropertyName("true_north")] public double TrueNorthRad { get; set; }
        [JsonPropertyName("start_offset")] public double StartOffsetYears { get; set; }
        [JsonPropertyName("base_map")] public Viewer3DImage BaseMap { get; set; }
        [JsonPropertyName("credit")] public string Credit { get; set; }
        [JsonPropertyName("issue_year")] public int? IssueYear { get; set; }
        /// <summary>
        /// Lang is dropped from the output when it is null, rather than being written as a null
        /// value.
        /// </summary>
        [JsonPropertyName("lang")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Lang { get; set; }
        [JsonPropertyName("plant_layers")] public List<Viewer3DPlantLayer> PlantLayers { get; set; } = new List<Viewer3DPlantLayer>();
        [JsonPropertyName("totals")] public List<Viewer3DTotal> Totals { get; set; } = new List<Viewer3DTotal>();
        /// <summary>
        /// This default is evaluated when each scene is constructed, so the scene carries the local
        /// clock's year at that moment.
        /// </summary>
        [JsonPropertyName("year_now")] public int YearNow { get; set; } = DateTime.Today.Year;
        /// <summary>
        /// The salinity pass treats values below 1 as 1 and builds horizon + 1 growth ages, one for
        /// each year from 0 to the horizon.
        /// </summary>
        [JsonPropertyName("horizon")] public int HorizonYears { get; set; } = 30;
        [JsonPropertyName("species")] public Dictionary<string, Viewer3DSpecies> Species { get; set; } = new Dictionary<string, Viewer3DSpecies>();
        [JsonPropertyName("plants")] public List<Viewer3DPlant> Plants { get; set; } = new List<Viewer3DPlant>();
        [JsonPropertyName("fields")] public List<Viewer3DField> Fields { get; set; } = new List<Viewer3DField>();
        [JsonPropertyName("hedges")] public List<Viewer3DHedge> Hedges { get; set; } = new List<Viewer3DHedge>();
        [JsonPropertyName("structures")] public List<Viewer3DStructure> Structures { get; set; } = new List<Viewer3DStructure>();
        [JsonPropertyName("pens")] public List<Viewer3DPen> Pens { get; set; } = new List<Viewer3DPen>();
        [JsonPropertyName("fences")] public List<Viewer3DFence> Fences { get; set; } = new List<Viewer3DFence>();
        [JsonPropertyName("herds")] public List<Viewer3DHerd> Herds { get; set; } = new List<Viewer3DHerd>();
        [JsonPropertyName("zones")] public List<Viewer3DZone> Zones { get; set; } = new List<Viewer3DZone>();
        [JsonPropertyName("maps")] public List<Viewer3DMap> Maps { get; set; } = new List<Viewer3DMap>();
        /// <summary>
        /// This is the legend of issue categories. The salinity pass adds its entry only when no
        /// entry with the key "salinity" exists, so applying several runs does not duplicate it.
        /// </summary>
        [JsonPropertyName("issue_types")] public List<Viewer3DIssueType> IssueTypes { get; set; } = new List<Viewer3DIssueType>();
        [JsonPropertyName("steps")] public List<double> Steps { get; set; } = new List<double>();
        [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>
    /// A legend entry for one category of issue. Key matches the Key of the Viewer3DIssue objects
    /// that belong to that category.
    /// </summary>
    public sealed class Viewer3DIssueType
    {
        [JsonPropertyName("key")] public string Key { get; set; }
        [JsonPropertyName("label")] public string Label { get; set; }
        [JsonPropertyName("color")] public string Color { get; set; }
    }
    public sealed class Viewer3DIssue
    {
        /// <summary>
        /// The short JSON names keep per-plant issue lists small, because each plant can carry
        /// several issues for every evaluated step.
        /// </summary>
        [JsonPropertyName("k")] public string Key { get; set; }
        [JsonPropertyName("sev")] public int Severity { get; set; }   // 1..3
        [JsonPropertyName("t")] public string Text { get; set; }
        /// <summary>
        /// The scene year that the issue refers to. It is left out when null, and the salinity pass
        /// always sets it to the evaluated step.
        /// </summary>
        [JsonPropertyName("off")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Offset { get; set; }
    }
}
