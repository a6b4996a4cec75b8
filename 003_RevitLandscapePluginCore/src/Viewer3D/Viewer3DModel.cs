using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Viewer3D
{
    /// <summary>
    /// The issue categories the viewer can toggle, with their colours and localized labels.
    /// </summary>
    public static class Viewer3DIssues
    {
        /// <summary>
        /// These keys are what the viewer toggles on and what each Viewer3DIssue carries. The
        /// Labels table repeats them as literal strings, so renaming a key here also means renaming
        /// it in every language block there.
        /// </summary>
        public const string Collision = "collision";
        public const string Light = "light";
        public const string Tolerance = "tolerance";
        public const string Nutrients = "nutrients";
        public const string Wind = "wind";
        public const string Pollination = "pollination";
        public const string Salinity = "salinity";

        /// <summary>The viewer's issue checkboxes, in display order.</summary>
        public static readonly IReadOnlyList<Viewer3DIssueType> All = new Viewer3DIssueType[]
        {
            new Viewer3DIssueType { Key = Viewer3DIssues.Collision,   Label = "Collisions (roots, canopies)", Color = "#d7263d" },
            new Viewer3DIssueType { Key = Viewer3DIssues.Light,       Label = "Light: too much shade or sun",  Color = "#7b3fb5" },
            new Viewer3DIssueType { Key = Viewer3DIssues.Tolerance,   Label = "Site conditions (tolerance)",    Color = "#f07f12" },
            new Viewer3DIssueType { Key = Viewer3DIssues.Nutrients,   Label = "Nutrients likely short",          Color = "#d4b106" },
            new Viewer3DIssueType { Key = Viewer3DIssues.Wind,        Label = "Wind risk",                      Color = "#1e88e5" },
            new Viewer3DIssueType { Key = Viewer3DIssues.Pollination, Label = "Poor pollination",               Color = "#00897b" },
            new Viewer3DIssueType { Key = Viewer3DIssues.Salinity,    Label = "Salinity (root zone, sodium, dying trees)", Color = "#8d6e63" }
        };

        /// <summary>Localized copies — the checkboxes are drawn by the viewer, not by WelroVia.</summary>
        public static List<Viewer3DIssueType> For(string lang)
        {
            System.Collections.Generic.Dictionary<string, string> names;
            // Each call returns new objects, so callers may edit the list without touching All.
            // The lookup key is lang in lower case, so "FR" finds "fr" but "fr-FR" does not. An
            // unknown language, or a key missing from that language's table, keeps the English
            // label.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(All, t => new Viewer3DIssueType
            {
                Key = t.Key,
                Color = t.Color,
                Label = lang != null && Labels.TryGetValue(lang.ToLowerInvariant(), out names) &&
                        names.TryGetValue(t.Key, out var name) ? name : t.Label
            }));
        }

        /// <summary>
        /// Language codes here must be lower case, because For lowercases the requested language
        /// before looking it up. A key left out of one language falls back to English for that
        /// checkbox only.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Dictionary<string, string>> Labels =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
            {
                ["fr"] = new System.Collections.Generic.Dictionary<string, string> {
                    ["collision"]   = "Collisions (racines, couronnes)",
                    ["light"]       = "Lumière : trop d'ombre ou de soleil",
                    ["tolerance"]   = "Conditions du site (tolérance)",
                    ["nutrients"]   = "Nutriments probablement insuffisants",
                    ["wind"]        = "Risque de vent",
                    ["pollination"] = "Pollinisation faible",
                    ["salinity"]    = "Salinité (zone racinaire, sodium, arbres mourants)" },
                ["es"] = new System.Collections.Generic.Dictionary<string, string> {
                    ["collision"]   = "Contactos (raíces, copas)",
                    ["light"]       = "Luz: demasiada sombra o sol",
                    ["tolerance"]   = "Condiciones del sitio (tolerancia)",
                    ["nutrients"]   = "Nutrientes probablemente insuficientes",
                    ["wind"]        = "Riesgo de viento",
                    ["pollination"] = "Polinización débil",
                    ["salinity"]    = "Salinidad (zona radicular, sodio, árboles que mueren)" },
                ["ar"] = new System.Collections.Generic.Dictionary<string, string> {
                    ["collision"]   = "تداخل (الجذور، التيجان)",
                    ["light"]       = "الضوء: ظل أو شمس أكثر من اللازم",
                    ["tolerance"]   = "ظروف الموقع (التحمّل)",
                    ["nutrients"]   = "نقص محتمل في العناصر الغذائية",
                    ["wind"]        = "خطر الرياح",
                    ["pollination"] = "تلقيح ضعيف",
                    ["salinity"]    = "الملوحة (منطقة الجذور، الصوديوم، أشجار مهددة)" }
            };
    }

    public sealed class Viewer3DSpecies
    {
        [JsonPropertyName("name")]     public string Name { get; set; }
        [JsonPropertyName("sci")]      public string Scientific { get; set; }
        [JsonPropertyName("variety")]  public string Variety { get; set; }   // garden cultivar, or null
        [JsonPropertyName("color")]    public string Color { get; set; }     // foliage colour (trim tinting)
        [JsonPropertyName("shape")]    public string Shape { get; set; }     // tree | shrub | palm | ground
        /// <summary>
        /// WelroVia's own size curve for this species, one row per year from 0 — trunk height m, trunk diameter m,
        /// canopy width m, canopy height m, root radius m, root depth m.
        /// </summary>
        [JsonPropertyName("growth")]   public List<double[]> Growth { get; set; } = new List<double[]>();
    }

    public sealed class Viewer3DPlant
    {
        /// <summary>
        /// Viewer3DPlantLayer.Values and Viewer3DPollenTree refer to plants by this id. Two plants
        /// sharing an id could not be told apart there, and a layer can hold only one value per id.
        /// </summary>
        [JsonPropertyName("id")]       public int Id { get; set; }
        [JsonPropertyName("sp")]       public string SpeciesId { get; set; }
        [JsonPropertyName("x")]        public double X { get; set; }
        [JsonPropertyName("y")]        public double Y { get; set; }
        /// <summary>
        /// This is the terrain height at the trunk, so the plant's geometry is placed from this
        /// height upward.
        /// </summary>
        [JsonPropertyName("z")]        public double Z { get; set; }   // terrain height at the trunk
        [JsonPropertyName("age")]      public double AgeNow { get; set; }
        [JsonPropertyName("label")]    public string Label { get; set; }

        [JsonPropertyName("zone"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Zone { get; set; }

        [JsonPropertyName("origin"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Origin { get; set; }
        /// <summary>Hover detail lines.</summary>
        [JsonPropertyName("info"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Info { get; set; }
        /// <summary>Issues flagged on this plant.</summary>
        [JsonPropertyName("issues"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<Viewer3DIssue> Issues { get; set; }
        /// <summary>Ages at which the growth segments end; null when unknown.</summary>
        [JsonPropertyName("ga"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double> GrowthAges { get; set; }
        /// <summary>Age from which the tree is shown dead; null when it does not die.</summary>
        [JsonPropertyName("dead"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? DeadFrom { get; set; }
    }

    public sealed class Viewer3DField
    {
        [JsonPropertyName("name")]  public string Name { get; set; }
        [JsonPropertyName("key")]   public string Key { get; set; }
        [JsonPropertyName("color")] public string Color { get; set; }
        [JsonPropertyName("z")]     public double Z { get; set; }
        [JsonPropertyName("h")]     public double Height { get; set; }
        [JsonPropertyName("pts")]   public List<double[]> Points { get; set; } = new List<double[]>();
    }

    /// <summary>
    /// A hedge segment: its end points, width, height and base elevation.
    /// </summary>
    public sealed class Viewer3DHedge
    {
        [JsonPropertyName("x0")] public double X0 { get; set; }
        [JsonPropertyName("y0")] public double Y0 { get; set; }
        [JsonPropertyName("x1")] public double X1 { get; set; }
        [JsonPropertyName("y1")] public double Y1 { get; set; }
        [JsonPropertyName("w")]  public double Width { get; set; }
        [JsonPropertyName("h")]  public double Height { get; set; }
        [JsonPropertyName("z")]  public double Z { get; set; }
    }

    /// <summary>
    /// A wall or fence in the scene, with its base elevation, height and shading.
    /// </summary>
    public sealed class Viewer3DStructure
    {
        [JsonPropertyName("kind")]     public string Kind { get; set; }   // wall | fence
        [JsonPropertyName("name")]     public string Name { get; set; }
        [JsonPropertyName("z")]        public double Z { get; set; }
        [JsonPropertyName("h")]        public double Height { get; set; }
        [JsonPropertyName("shading")]  public double Shading { get; set; }
        [JsonPropertyName("pts")]      public List<double[]> Points { get; set; } = new List<double[]>();
    }

    /// <summary>
    /// An enclosure or paddock outline.
    /// </summary>
    public sealed class Viewer3DPen
    {
        [JsonPropertyName("kind")] public string Kind { get; set; }   // enclosure | paddock
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("h")]    public double Height { get; set; }
        /// <summary>The boundary line only.</summary>
        [JsonPropertyName("pts")]  public List<double[]> Points { get; set; } = new List<double[]>();
    }

    /// <summary>
    /// A fence line with its height.
    /// </summary>
    public sealed class Viewer3DFence
    {
        [JsonPropertyName("kind")] public string Kind { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("h")]    public double Height { get; set; }
        /// <summary>The boundary line only.</summary>
        [JsonPropertyName("pts")]  public List<double[]> Points { get; set; } = new List<double[]>();
    }

    /// <summary>One per-plant reading layered onto the tree model (a site's soil maps sampled under each tree).</summary>
    public sealed class Viewer3DPlantLayer
    {
        [JsonPropertyName("title")]  public string Title { get; set; }
        [JsonPropertyName("units")]  public string Units { get; set; }
        [JsonPropertyName("min")]    public string MinLabel { get; set; }
        [JsonPropertyName("max")]    public string MaxLabel { get; set; }
        /// <summary>The low end of the reading's range — the value the low end of <see cref="Colors"/> stands for.</summary>
        [JsonPropertyName("lo")]     public double Low { get; set; }
        /// <summary>The high end of the reading's range — the value the high end of <see cref="Colors"/> stands for.</summary>
        [JsonPropertyName("hi")]     public double High { get; set; }
        /// <summary>Colour ramp as #rrggbb, low end first.</summary>
        [JsonPropertyName("colors")] public List<string> Colors { get; set; } = new List<string>();
        /// <summary>plant id (Viewer3DPlant.Id) → value. Plants with no value are absent.</summary>
        [JsonPropertyName("values")] public Dictionary<int, double> Values { get; set; } = new Dictionary<int, double>();
    }

    /// <summary>
    /// Pollinator layer: the trees carrying pollinator data, their classes, and the pollen sources with their plumes.
    /// </summary>
    public sealed class Viewer3DPollination
    {
        [JsonPropertyName("species")] public string Species { get; set; }
        [JsonPropertyName("chip")]    public string Chip { get; set; }   // legend label
        [JsonPropertyName("note")]    public string Note { get; set; }
        /// <summary>Every tree carrying pollinator data.</summary>
        [JsonPropertyName("trees")]   public List<Viewer3DPollenTree> Trees { get; set; } = new List<Viewer3DPollenTree>();
        /// <summary>Pollinator classes with their counts.</summary>
        [JsonPropertyName("classes")] public List<Viewer3DPollenClass> Classes { get; set; } = new List<Viewer3DPollenClass>();
        /// <summary>One per pollen source.</summary>
        [JsonPropertyName("sources")] public List<Viewer3DPollenSource> Sources { get; set; } = new List<Viewer3DPollenSource>();
    }

    public sealed class Viewer3DPollenTree
    {
        [JsonPropertyName("id")]    public int Id { get; set; }   // Viewer3DPlant.Id — pairs this colour with the plant
        [JsonPropertyName("color")] public string Color { get; set; } // the colour of the class this tree shows
    }

    /// <summary>One pollinator class: the label its chip draws and the colour its trims and emitters share.</summary>
    public sealed class Viewer3DPollenClass
    {
        [JsonPropertyName("label")] public string Label { get; set; }
        [JsonPropertyName("color")] public string Color { get; set; }
        [JsonPropertyName("count")] public int Count { get; set; }
    }

    /// <summary>One pollen source: its position, height and plume outlines as flattened [x,y,…] rows.</summary>
    public sealed class Viewer3DPollenSource
    {
        [JsonPropertyName("x")]     public double X { get; set; }
        [JsonPropertyName("y")]     public double Y { get; set; }
        [JsonPropertyName("h")]     public double Height { get; set; }
        [JsonPropertyName("plume")] public List<double[]> Plume { get; set; } = new List<double[]>();
    }

    public sealed class Viewer3DTotal
    {
        [JsonPropertyName("group")] public string Group { get; set; }
        [JsonPropertyName("label")] public string Label { get; set; }
        [JsonPropertyName("value")] public string Value { get; set; }
    }

    public sealed class Viewer3DClimate
    {
        [JsonPropertyName("wind")]   public Viewer3DWind Wind { get; set; }
        [JsonPropertyName("months")] public List<Viewer3DClimateMonth> Months { get; set; } = new List<Viewer3DClimateMonth>();
    }

    public sealed class Viewer3DClimateMonth
    {
        /// <summary>
        /// These monthly values are nullable. A month with no reading drops the field from the JSON
        /// rather than writing zero.
        /// </summary>
        [JsonPropertyName("tmin")] public double? TminC { get; set; }
        [JsonPropertyName("tmax")] public double? TmaxC { get; set; }
        [JsonPropertyName("et0")]  public double? Et0 { get; set; }
    }

    /// <summary>
    /// The diagnostic's own wind block: the gust figure and the monthly winds.
    /// </summary>
    public sealed class Viewer3DWind
    {
        [JsonPropertyName("gust")]   public double Gust { get; set; }
        [JsonPropertyName("months")] public List<Viewer3DWindMonth> Months { get; set; } = new List<Viewer3DWindMonth>();
    }

    public sealed class Viewer3DWindMonth
    {
        /// <summary>Direction the wind blows FROM, in degrees.</summary>
        [JsonPropertyName("from")]  public double From { get; set; }
        /// <summary>Mean wind speed.</summary>
        [JsonPropertyName("v")]     public double Speed { get; set; }
        /// <summary>Night-time wind speed.</summary>
        [JsonPropertyName("night")] public double NightSpeed { get; set; }
        [JsonPropertyName("share")] public double Share { get; set; }
    }

    public sealed class Viewer3DTag
    {
        [JsonPropertyName("tag")]   public string Tag { get; set; }
        [JsonPropertyName("name")]  public string Name { get; set; }
        /// <summary>
        /// Sex is "F", "M" or null. Because of the serializer's null handling, the viewer gets no
        /// "sex" field at all when it is unknown.
        /// </summary>
        [JsonPropertyName("sex")]   public string Sex { get; set; }   // "F"/"M"/null
        [JsonPropertyName("young")] public bool Young { get; set; }
        [JsonPropertyName("dam")]   public string Dam { get; set; }   // mother this calf belongs to
    }

    public sealed class Viewer3DHerd
    {
        [JsonPropertyName("id")]      public string Id { get; set; }
        [JsonPropertyName("species")] public string Species { get; set; }
        [JsonPropertyName("breed")]   public string Breed { get; set; }
        [JsonPropertyName("males")]   public int Males { get; set; }
        [JsonPropertyName("follow")]  public bool Follow { get; set; }
        [JsonPropertyName("name")]    public string Name { get; set; }
        [JsonPropertyName("label")]   public string Label { get; set; }
        [JsonPropertyName("count")]   public int Count { get; set; }
        [JsonPropertyName("shown")]   public int Shown { get; set; }
        [JsonPropertyName("young")]   public int Young { get; set; }
        [JsonPropertyName("seed")]    public int Seed { get; set; }
        [JsonPropertyName("tags")]    public List<Viewer3DTag> Tags { get; set; } = new List<Viewer3DTag>();
        [JsonPropertyName("roam")]    public List<int> Roam { get; set; } = new List<int>();
        [JsonPropertyName("home")]    public List<int> Home { get; set; } = new List<int>();
    }

    /// <summary>A fenced grazing area, drawn as its polygon.</summary>
    public sealed class Viewer3DZone
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("pts")]  public List<double[]> Points { get; set; } = new List<double[]>();
    }

    public sealed class Viewer3DImage
    {
        [JsonPropertyName("data")] public string DataUri { get; set; }
        [JsonPropertyName("cx")] public double CenterX { get; set; }
        [JsonPropertyName("cy")] public double CenterY { get; set; }
        [JsonPropertyName("w")]  public double Width { get; set; }
        [JsonPropertyName("h")]  public double Height { get; set; }
        [JsonPropertyName("rot")] public double Rotation { get; set; }
    }

    public sealed class Viewer3DMap
    {
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("units")] public string Units { get; set; }
        [JsonPropertyName("min")]   public string MinLabel { get; set; }
        [JsonPropertyName("max")]   public string MaxLabel { get; set; }
        /// <summary>Base elevation of the image quads; null when not set.</summary>
        [JsonPropertyName("off"), System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public double? Offset { get; set; }
        [JsonPropertyName("colors")] public List<string> Colors { get; set; } = new List<string>();
        [JsonPropertyName("images")] public List<Viewer3DImage> Images { get; set; } = new List<Viewer3DImage>();
    }

    /// <summary>Runtime half of the viewer: the scene JSON, the embedded renderer, and the geometry helpers the exporter uses.</summary>
    public static class Viewer3DExport
    {
        /// <summary>
        /// This caps the growth table, so a species row never holds more than 121 entries.
        /// </summary>
        public const int MaxAgeYears = 120;

        /// <summary>
        /// Checks run in order and the first match wins. A type containing both "palm" and "shrub"
        /// gives "palm", and "ornamental grass shrub" gives "ground". A null species or null type
        /// becomes the empty string and falls through to "tree".
        /// </summary>
        public static string ShapeOf(Models.PlantSpeciesData species)
        {
            string t = (species?.Type ?? string.Empty).ToLowerInvariant();
            if (t.Contains("palm")) return "palm";
            // Only "groundcover" must start the type. The other words match anywhere, so
            // "seagrass" and "crop tree" both give "ground".
            if (t.StartsWith("groundcover") || t.Contains("grass") || t.Contains("crop") || t.Contains("turf")) return "ground";
            if (t.Contains("shrub") || t.Contains("vine") || t.Contains("climber")) return "shrub";
            return "tree";
        }

        /// <summary>The species' size table, one row per year from 0 up to maxAge (at least 1, at most MaxAgeYears).</summary>
        public static System.Collections.Generic.List<double[]> GrowthTable(Models.PlantSpeciesData species, int maxAge)
        {
            var rows = new List<double[]>();
            // The table length is clamped to 1..MaxAgeYears years. maxAge 0 or below gives 2 rows
            // (ages 0 and 1), and maxAge 200 gives 121 rows (ages 0 to 120).
            int lastAge = Math.Min(MaxAgeYears, Math.Max(1, maxAge));
            for (int age = 0; age <= lastAge; age++)
            {
                GrowthState a = GrowthModel.Compute(species, age);
                // Column order must match the Growth layout on Viewer3DSpecies: trunk height,
                // trunk diameter, canopy width, canopy height, root radius, root depth.
                rows.Add(new[] { R(a.TrunkHeightM), R(a.TrunkDiameterM), R(a.FoliageWidthM), R(a.FoliageHeightM), R(a.RootRadiusM), R(a.RootDepthM) });
            }
            return rows;
        }
        /// <summary>
        /// Each point becomes an [x, y] pair rounded to three decimals. An empty polygon gives an
        /// empty list, and a null one throws from Select.
        /// </summary>
        public static List<double[]> Points(IEnumerable<Geometry.PointXY> polygon)
            => polygon.Select(p => new[] { R(p.X), R(p.Y) }).ToList();

        /// <summary>
        /// Rounding to three decimals keeps millimetre precision and shortens the JSON. Math.Round
        /// uses round-half-to-even, so 0.0005 becomes 0.0 and 0.0015 becomes 0.002.
        /// </summary>
        private static double R(double v) => Math.Round(v, 3);

        /// <summary>
        /// WhenWritingNull applies to every property of every type in the scene. Nulls such as
        /// Variety, Sex, Dam or a month's TminC are left out of the JSON entirely, so the viewer
        /// sees them as absent, not as null.
        /// </summary>
        public static string ToJson(Viewer3DScene scene)
            => System.Text.Json.JsonSerializer.Serialize(scene, new System.Text.Json.JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });

        public static void WriteHtml(Viewer3DScene scene, string path)
        {
            string template = Resource("viewer3d-template.html");
            string three = Resource("three.min.js");
            string orbit = Resource("OrbitControls.js");
            // The JSON is pasted inside a script block, so any "</" in a label or name (for
            // example "</script>") would end that block early. Written as "<\/", it still reads
            // back as the same string in JSON, so the data is unchanged.
            string json = ToJson(scene).Replace("</", "<\\/");
            // The template's scene placeholder is a quoted string, so the JSON replaces the quotes
            // too and the script receives a literal object. The title is HTML-encoded and falls
            // back to "WelroVia 3D" when null.
            string html = template
                .Replace("/*__THREE__*/", three)
                .Replace("/*__ORBIT__*/", orbit)
                .Replace("\"__SCENE__\"", json)
                .Replace("__TITLE__", System.Net.WebUtility.HtmlEncode(scene.Title ?? "WelroVia 3D"));
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark. The Arabic, French and
            // Spanish labels need UTF-8 to survive.
            System.IO.File.WriteAllText(path, html, new System.Text.UTF8Encoding(false));
        }

        private static string Resource(string name)
        {
            // GetManifestResourceStream returns null for an unknown name. Here that becomes an
            // exception naming the resource, so a missing or misnamed template or library fails
            // the export instead of producing an empty page.
            using (var stream = typeof(Viewer3DExport).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Missing embedded resource " + name))
            using (var reader = new System.IO.StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
