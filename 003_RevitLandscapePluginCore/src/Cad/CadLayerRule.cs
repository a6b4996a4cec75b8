using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitLandscapePlugin.Core.Cad
{
    /// <summary>What a CAD layer NAME says it holds. This is the drawing-side contract:
    /// one side of the relationship (the user names a layer) is owned here once.</summary>
    public sealed class CadLayerInfo
    {
        public string Raw { get; set; }
        public CadLayerKind Kind { get; set; }
        /// <summary>Age in years from an "_age12" word, when the layer carries one.</summary>
        public double? AgeYears { get; set; }
        /// <summary>Zone name from a "_zone..." word, when present.</summary>
        public string ZoneName { get; set; }
        /// <summary>Free words after the category word - usually genus_species_variety.</summary>
        public List<string> Words { get; } = new List<string>();

        public bool Recognised => Kind != CadLayerKind.Unknown;
    }

    /// <summary>
    /// The CAD layer naming RULE - the one convention the plugin asks of a drawing.
    /// Unit-testable, no Revit anywhere.
    /// <para>
    /// A layer may carry a parent prefix (Revit's own convention is
    /// "ParentLayer$0$Child"); the LAST segment is the one read.
    /// </para>
    /// </summary>
    public static class CadLayerRule
    {
        /// <summary>The convention, as plain text - shown in the importer so the user
        /// never has to guess.</summary>
        public const string HelpText =
"Name the CAD layers like this and one click converts the plan:\n" +
"\n" +
"  plant_<species>_<variety>      a tree or shrub    plant_olive_chemlali\n" +
"  field_<species>                a planted field    field_turf\n" +
"  zone_<name>                    a site zone        zone_north\n" +
"\n" +
"Optional parts at the end: _age12 (age in years), _zoneNorth (soil/water zone).\n" +
"Use hyphens inside a word group: plant_date-palm_deglet-nour. Capital letters do not matter.\n" +
"\n" +
"What is drawn on the layer:\n" +
"  plant_ layers   blocks (the insertion point is the trunk), circles (center = trunk, diameter = crown), points\n" +
"  field_ layers   closed polylines (each becomes a planted area)\n" +
"  zone_ layers    closed polylines (the outline of a site zone)\n" +
"\n" +
"Link the DWG into Revit first (Insert > Link CAD). Species names are matched to your Plant Library; anything not recognised is shown so you can pick the species yourself.";

        static readonly HashSet<string> PlantWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "plant", "plants", "tree", "trees", "shrub", "shrubs" };
        static readonly HashSet<string> FieldWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "field", "fields", "area", "areas" };
        static readonly HashSet<string> ZoneWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "zone", "zones", "site" };
        /// <summary>
        /// An age word must be the whole word, with a dot or comma decimal: "age2,5" gives 2.5.
        /// </summary>
        static readonly Regex AgePart = new Regex(@"^age(?<n>\d+([.,]\d+)?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static CadLayerInfo Parse(string layerName)
        {
            // Raw keeps the name untrimmed. A null name is treated as empty and returns Unknown.
            CadLayerInfo info = new CadLayerInfo { Raw = layerName ?? string.Empty, Kind = CadLayerKind.Unknown };
            string name = (layerName ?? string.Empty).Trim();
            // The xref prefix and Revit's "$0$" parent are both cut at their last occurrence. For
            // example, "base|Site$0$plant_olive" reads as "plant_olive".
            int bar = name.LastIndexOf('|');          // "xref|layer"
            if (bar >= 0) name = name.Substring(bar + 1);
            int colon = name.LastIndexOf("$0$", StringComparison.Ordinal); // Revit's parent separator
            if (colon >= 0) name = name.Substring(colon + 3);

            // Empty segments from doubled underscores are dropped, so "plant__olive" gives "plant"
            // and "olive".
            List<string> parts = name.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (parts.Count == 0) return info;

            string first = parts[0];
            // An unrecognised first word returns Kind Unknown with no other fields filled.
            if (PlantWords.Contains(first)) info.Kind = CadLayerKind.Plant;
            else if (FieldWords.Contains(first)) info.Kind = CadLayerKind.Field;
            else if (ZoneWords.Contains(first)) info.Kind = CadLayerKind.Zone;
            else return info;

            List<string> rest = parts.Skip(1).ToList();
            if (info.Kind == CadLayerKind.Zone)
            {
                // Zone layers read no age or zone words. All remaining words form the name with
                // hyphens as spaces: "zone_north-east_b" gives "north east b". No words gives
                // "Site".
                info.ZoneName = rest.Count == 0 ? "Site" : string.Join(" ", rest.Select(r => r.Replace('-', ' ')));
                return info;
            }

            foreach (string word in rest)
            {
                Match age = AgePart.Match(word);
                // When a layer repeats an age or zone word, the last one wins.
                if (age.Success)
                    info.AgeYears = double.Parse(age.Groups["n"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                else if (word.StartsWith("zone", StringComparison.OrdinalIgnoreCase) && word.Length > 4)
                    info.ZoneName = word.Substring(4).Replace('-', ' ');
                else
                    foreach (string w in word.Split(new[] { '-', ' ', '.' }, StringSplitOptions.RemoveEmptyEntries))
                        info.Words.Add(w.ToLowerInvariant());
            }
            return info;
        }
    }
}
