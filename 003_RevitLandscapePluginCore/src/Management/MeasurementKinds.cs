using System;
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The seasonal measurement types shared by the register (one entry) and the monitoring
    /// screen (the whole season) — declared once so the two cannot drift apart.
    /// </summary>
    public static class MeasurementKinds
    {
        /// <summary>
        /// These key strings are the stored identifiers of each kind. Renaming one orphans
        /// measurements already saved under the old value.
        /// </summary>
        public const string TreeSize = "tree_size";
        public const string Irrigation = "irrigation";
        public const string Nutrients = "nutrients";
        public const string SoilTest = "soil_test";
        public const string WaterTest = "water_test";
        public const string LeafTest = "leaf_test";
        /// <summary>
        /// The order of this list is the order in which kinds are listed wherever the full set is
        /// shown.
        /// </summary>
        public static readonly string[] All =
            { TreeSize, Irrigation, Nutrients, SoilTest, WaterTest, LeafTest };

        /// <summary>
        /// Field keys are unique only within a kind. n_pct, ph and ec_ds_m recur across kinds with
        /// different meanings, so a value is read together with its kind. The fourth argument is an
        /// upper bound, and fields without one have no bound.
        /// </summary>
        private static readonly Dictionary<string, MeasureField[]> FieldsOfKind =
            new Dictionary<string, MeasureField[]>
            {
                [TreeSize] = new[]
                {
                    new MeasureField("trees_measured", "Trees measured"),
                    // Ceilings exist to catch unit mistakes — e.g. a diameter entered in mm.
                    new MeasureField("height_m", "Height", "m", 200),
                    new MeasureField("crown_width_m", "Crown width", "m", 100),
                    new MeasureField("trunk_cm", "Trunk diameter", "cm", 1000),
                },
                [Irrigation] = new[]
                {
                    new MeasureField("hours", "Hours", "h"),
                    new MeasureField("flow_m3h", "Flow", "m³/h"),
                    // an already-measured amount, given alongside (or without) hours × flow
                    new MeasureField("water_m3", "Water given", "m³"),
                },
                [Nutrients] = new[]
                {
                    new MeasureField("quantity_kg", "Quantity", "kg"),
                    new MeasureField("n_pct", "Nitrogen (N)", "%", 100),
                    new MeasureField("p_pct", "Phosphorus (P)", "%", 100),
                    new MeasureField("k_pct", "Potassium (K)", "%", 100),
                },
                [SoilTest] = new[]
                {
                    new MeasureField("ph", "pH", null, 14),
                    new MeasureField("ec_ds_m", "Salinity ECe (paste extract)", "dS/m"),
                    new MeasureField("esp_pct", "Sodium (ESP)", "%", 100),
                    new MeasureField("organic_pct", "Organic matter", "%", 100),
                    new MeasureField("n_pct", "Nitrogen (N)", "%", 100),
                    new MeasureField("p_ppm", "Phosphorus (P)", "ppm"),
                    new MeasureField("k_ppm", "Potassium (K)", "ppm"),
                    new MeasureField("depth_cm", "Sampling depth", "cm", 500),
                },
                [WaterTest] = new[]
                {
                    new MeasureField("ph", "pH", null, 14),
                    new MeasureField("ec_ds_m", "Salinity (EC)", "dS/m"),
                    new MeasureField("tds_mg_l", "Total dissolved salts", "mg/L"),
                    new MeasureField("sar", "SAR", null),
                    new MeasureField("na_mg_l", "Sodium (Na)", "mg/L"),
                    new MeasureField("ca_mg_l", "Calcium (Ca)", "mg/L"),
                    new MeasureField("mg_mg_l", "Magnesium (Mg)", "mg/L"),
                    new MeasureField("cl_mg_l", "Chloride (Cl)", "mg/L"),
                    new MeasureField("b_mg_l", "Boron (B)", "mg/L"),
                    new MeasureField("hco3_mg_l", "Bicarbonate (HCO3)", "mg/L"),
                    new MeasureField("so4_mg_l", "Sulfate (SO4)", "mg/L"),
                },
                [LeafTest] = new[]
                {
                    new MeasureField("n_pct", "Nitrogen (N)", "%", 100),
                    new MeasureField("p_pct", "Phosphorus (P)", "%", 100),
                    new MeasureField("k_pct", "Potassium (K)", "%", 100),
                    new MeasureField("ca_pct", "Calcium (Ca)", "%", 100),
                    new MeasureField("mg_pct", "Magnesium (Mg)", "%", 100),
                },
            };

        /// <summary>The fields a kind is entered with — nothing else.</summary>
        public static IReadOnlyList<MeasureField> Fields(string kind) =>
            FieldsOfKind.TryGetValue(kind ?? string.Empty, out var f) ? f : Array.Empty<MeasureField>();

        /// <summary>
        /// An unknown kind comes back unchanged as its own label, and null stays null.
        /// </summary>
        public static string Label(string kind) => kind switch
        {
            TreeSize => "Tree size",
            Irrigation => "Irrigation",
            Nutrients => "Fertiliser",
            SoilTest => "Soil test",
            WaterTest => "Water test",
            LeafTest => "Leaf test",
            _ => kind,
        };

        /// <summary>Fertiliser and lab results carry a free text besides numbers.</summary>
        public static bool HasText(string kind) =>
            kind == Nutrients || kind == SoilTest || kind == WaterTest || kind == LeafTest;

        /// <summary>
        /// The water a session actually gave, in cubic metres — <c>water_m3</c> when the
        /// driver measured it directly, otherwise hours × flow. <c>null</c> if neither is given.
        /// </summary>
        public static double? Water(FarmMeasurement m)
        {
            // A directly measured amount wins even when hours and flow are also given.
            if (m.Value("water_m3") is double direct) return m.Value("water_m3");
            // Both factors are required. Hours alone or flow alone gives null, never zero.
            if (!(m.Value("hours") is double h) || !(m.Value("flow_m3h") is double q)) return null;
            // For example, 3 h at 12 m³/h gives 36 m³.
            return h * q;
        }

        /// <summary>
        /// The numbers of one recorded measurement as a single line. <paramref name="translate"/>
        /// supplies the label; the fallback is the fixed English field label.
        /// </summary>
        public static string Summary(FarmMeasurement m, Func<string, string> translate = null)
        {
            // Without a translator the English label is used as it is.
            translate = translate ?? (x => x);
            var parts = new List<string>();
            // Free text leads the line, before any number.
            if (!string.IsNullOrWhiteSpace(m.Text)) parts.Add(m.Text);
            // Fields appear in their declared order. An unknown kind has no fields, so only its
            // text shows.
            foreach (var field in Fields(m.Kind))
            {
                var value = m.Value(field.Key);
                // Missing values are left out entirely, while a recorded zero is still shown.
                if (value != null)
                    parts.Add(translate(field.Label) + " " + Units.Text(value, field.Unit));
            }
            // A measurement with neither text nor values gives an empty string.
            return string.Join(" · ", parts);
        }
    }
}
