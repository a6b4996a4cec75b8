/*
 * Works out, for each livestock group, how many animals it has by class and how much roofed space,
 * yard, feeder length, water and livestock units they need, then compares that with the housings
 * drawn on the map and linked to the group. Check is the entry point. It builds one GroupHousing
 * per group through Needs, which calls Heads. It then splits each housing's polygon area among the
 * groups that link it and adds findings for space, pasture feed, building orientation, trees
 * inside grazed areas and unlinked housings. Recommendations per species are filled last. Each
 * finding carries a severity from 0 to 3, which GroupHousing.Level and Text summarise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>One holder of farm supplies, per feed.</summary>
    internal sealed class FarmSupplyHolder
    {
        public string FeedId;
        /// <summary>
        /// Twelve-slot arrays are allocated with the object, so their slots can be indexed at once
        /// without a null check.
        /// </summary>
        public double[] OfferKgDm = new double[12];

        /// <summary>
        /// Same twelve-slot shape as OfferKgDm, so the two arrays can be read slot by slot
        /// together.
        /// </summary>
        public double[] UsedKgDm = new double[12];
        public System.Collections.Generic.Dictionary<string, double[]> OfferByGroup
            = new System.Collections.Generic.Dictionary<string, double[]>();

        /// <summary>
        /// Only the feed id is set here; the arrays and the dictionary come from the field
        /// initialisers.
        /// </summary>
        public FarmSupplyHolder(string id)
        {
            FeedId = id;
        }
    }

    /// <summary>One check result: a short sentence and how urgent it is.</summary>
    public sealed class LivestockFinding
    {
        /// <summary>0 OK, 1 note, 2 warning, 3 serious.</summary>
        public int Severity { get; set; }

        public string Text { get; set; }
        /// <summary>The group it talks about, or null.</summary>
        public string GroupId { get; set; }

        /// <summary>
        /// Null for findings about the group as a whole; set for findings raised by one housing,
        /// such as orientation or trees.
        /// </summary>
        public string HousingId { get; set; }
    }

    /// <summary>The animals of one group by class and what they need.</summary>
    public sealed class GroupNeeds
    {
        /// <summary>Animals (females + males + young + replacements).</summary>
        public int Total
        {
            // Sums every class entry, so a group whose classes are all zero reads 0, and Check
            // then reports it as having no counted animals.
            get { return Heads.Values.Sum(); }
        }

        /// <summary>Heads by class.</summary>
        public System.Collections.Generic.Dictionary<string, int> Heads { get; set; }
            = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>Area the group needs under a roof (m2).</summary>
        public double InsideM2 { get; set; }

        /// <summary>Open yard or run needed (m2).</summary>
        public double YardM2 { get; set; }

        /// <summary>Feeding space needed (m).</summary>
        public double FeederM { get; set; }

        /// <summary>Water needed in cool months (litres).</summary>
        public double WaterCoolL { get; set; }

        /// <summary>Water needed in hot months (litres).</summary>
        public double WaterHotL { get; set; }

        /// <summary>Livestock units.</summary>
        public double LivestockUnits { get; set; }
    }

    /// <summary>Housing, livestock units and check results for one group.</summary>
    public sealed class GroupHousing
    {
        /// <summary>The group.</summary>
        public LivestockGroup Group { get; set; }
        /// <summary>The species.</summary>
        public AnimalSpecies Species { get; set; }
        /// <summary>The breed.</summary>
        public AnimalBreed Breed { get; set; }
        /// <summary>The needs.</summary>
        public GroupNeeds Needs { get; set; }
        /// <summary>The group's first linked housing, or null.</summary>
        public LivestockHousing Housing { get; set; }
        /// <summary>Roofed space linked (m2).</summary>
        public double RoofedM2 { get; set; }
        /// <summary>Yard or run linked (m2).</summary>
        public double YardM2 { get; set; }
        /// <summary>Pasture linked (ha).</summary>
        public double PastureHa { get; set; }
        /// <summary>Heads the linked pasture can feed.</summary>
        public double PastureHeads { get; set; }
        /// <summary>Advice lines for this group (housing, climate, water, handling).</summary>
        public System.Collections.Generic.List<string> Recommendations { get; }
            = new System.Collections.Generic.List<string>();
        /// <summary>What to fix.</summary>
        public System.Collections.Generic.List<LivestockFinding> Findings { get; }
            = new System.Collections.Generic.List<LivestockFinding>();

        /// <summary>Built space under a roof linked to the group (m2).</summary>
        public double Finished => RoofedM2;
        /// <summary>Space the group needs under a roof (m2).</summary>
        public double Required => Needs?.InsideM2 ?? 0;
        /// <summary>The most urgent finding: 0 OK, 1 note, 2 warning, 3 serious.</summary>
        public int Level => Findings.Select(f => f.Severity).DefaultIfEmpty(0).Max();
        /// <summary>The most urgent finding, or the room it has when all is well.</summary>
        public string Text => Findings.Where(f => f.Severity > 0).OrderByDescending(f => f.Severity).FirstOrDefault()?.Text
            ?? $"Enough room: {RoofedM2:0.#} m2 under a roof for {Required:0.#} m2 needed";
    }

    /// <summary>Checks that each group's housings give every head enough room; recommendations by species and uses.</summary>
    public static class LivestockHousingCheck
    {
        /// <summary>Heads by class: for a tag-counted group, its active animals by their class on the day plus the group's young; otherwise the group's own numbers.</summary>
        public static System.Collections.Generic.Dictionary<string, int> Heads(LivestockData data, LivestockGroup g, DateTime day, AnimalLibrary library = null)
        {
            // The same default library is used by Needs and Check, so all three read the same
            // species and breed tables.
            library = library ?? AnimalLibrary.Default;
            var (sp, br) = library.Breed(g.BreedId);
            // Every known class starts at 0, so the ++ below and the later reads of "female",
            // "male", "young" and "replacement" find their keys; a class outside AnimalClasses.All
            // from ClassOn would throw here.
            var h = AnimalClasses.All.ToDictionary(c => c, c => 0);
            if (data.CountsByTag(g))
            {
                // Only active animals of this group count, and each is classed on the given day,
                // so an animal can move from young to replacement or female as the day changes.
                foreach (var a in data.Animals.Where(a => a.GroupId == g.Id && a.Active))
                    h[a.ClassOn(day, sp, br)]++;
                // Tagged counts never include the group's untagged young, so those are added on
                // top; a negative entry is clamped to 0.
                h["young"] += Math.Max(0, g.Young);
            }
            else
            {
                // Group-level counts may be negative in the data; each is clamped to 0 so no class
                // subtracts space.
                h["female"] = Math.Max(0, g.Females);
                h["male"] = Math.Max(0, g.Males);
                h["young"] = Math.Max(0, g.Young);
                h["replacement"] = Math.Max(0, g.Replacements);
            }
            return h;
        }

        /// <summary>The group's housing needs (using the per-head overrides, the breed's space scale and the classes on the day).</summary>
        public static GroupNeeds Needs(LivestockData data, LivestockGroup g, DateTime day, AnimalLibrary library = null)
        {
            library = library ?? AnimalLibrary.Default;
            var (sp, br) = library.Breed(g.BreedId);
            var n = new GroupNeeds { Heads = Heads(data, g, day, library) };
            // With no species, only the head counts are known; every need stays 0, and Check turns
            // this into a "choose the breed" warning.
            if (sp == null) return n;
            // With no breed, both scales are 1. The space scale multiplies areas and livestock
            // units directly and feeder length by its square root; the water scale affects water
            // only.
            double k = br?.SpaceScale ?? 1, w = br?.WaterScale ?? 1;
            // A per-head override becomes a factor against the scaled female allowance, so every
            // class grows or shrinks in proportion. For example, with a female inside allowance of
            // 1.5 m2, k 1.2 and an override of 2.7, the factor is 2.7 / 1.8 = 1.5. If the female
            // allowance is 0 or missing, the factor stays 1 and the override is ignored.
            double insideF = g.InsideM2PerHead != null && Get(sp.Space.Inside, "female") > 0
                ? g.InsideM2PerHead.Value / (Get(sp.Space.Inside, "female") * k) : 1;
            double yardF = g.YardM2PerHead != null && Get(sp.Space.Yard, "female") > 0
                ? g.YardM2PerHead.Value / (Get(sp.Space.Yard, "female") * k) : 1;
            foreach (var kv in n.Heads)
            {
                // This weight applies only to water and livestock units: young count a quarter and
                // replacements 0.6. Space and feeder length come from the per-class tables
                // instead.
                double young = kv.Key == "young" ? 0.25 : kv.Key == "replacement" ? 0.6 : 1;
                n.InsideM2 += kv.Value * Get(sp.Space.Inside, kv.Key) * k * insideF;
                n.YardM2 += kv.Value * Get(sp.Space.Yard, kv.Key) * k * yardF;
                // Feeder length grows with the square root of the space scale. With k = 1.44, each
                // head gets 1.2 times its table value.
                n.FeederM += kv.Value * Get(sp.FeederM, kv.Key) * Math.Sqrt(k);
                n.WaterCoolL += kv.Value * sp.Water.Cool * w * young;
                n.WaterHotL += kv.Value * sp.Water.Hot * w * young;
                n.LivestockUnits += kv.Value * sp.LivestockUnit * young * k;
            }
            // Rounding happens once, after all classes are summed, so the per-class fractions do
            // not compound; areas and feeder length keep one decimal, water whole litres and
            // livestock units two decimals.
            n.InsideM2 = Math.Round(n.InsideM2, 1);
            n.YardM2 = Math.Round(n.YardM2, 1);
            n.FeederM = Math.Round(n.FeederM, 1);
            n.WaterCoolL = Math.Round(n.WaterCoolL);
            n.WaterHotL = Math.Round(n.WaterHotL);
            n.LivestockUnits = Math.Round(n.LivestockUnits, 2);
            return n;

            // Returns 0 for a null table or a class with no entry, so such a class adds nothing
            // rather than throwing.
            double Get(System.Collections.Generic.Dictionary<string, double> values, string key)
            {
                double v;
                return values != null && values.TryGetValue(key, out v) ? v : 0;
            }
        }

        /// <summary>Area of a housing bracketed by its boundary (m2).</summary>
        public static double AreaM2(LivestockHousing h)
        {
            // A null housing, a null boundary or fewer than three points gives 0 m2; each boundary
            // point is read as x at index 0 and y at index 1.
            if (h?.Boundary == null || h.Boundary.Count < 3) return 0;
            return PolygonGeometry.AbsoluteArea(h.Boundary.Select(b => new PointXY(b[0], b[1])).ToList());
        }

        /// <summary>Checks every group and returns the holders; findings and recommendations are written into each.</summary>
        public static System.Collections.Generic.List<GroupHousing> Check(WelroViaProject project, DateTime day, AnimalLibrary library = null)
        {
            library = library ?? AnimalLibrary.Default;
            // A project without livestock data gets an empty set, so the result is an empty list.
            var data = project.Livestock ?? new LivestockData();
            var result = data.Groups.Select(g =>
            {
                var (sp, br) = library.Breed(g.BreedId);
                // Housing is the first linked id that resolves to a real housing; ids with no
                // match are skipped, and the result is null if none match.
                return new GroupHousing { Group = g, Species = sp, Breed = br, Needs = Needs(data, g, day, library),
                    Housing = g.HousingIds.Select(id => data.Housings.FirstOrDefault(x => x.Id == id)).FirstOrDefault(x => x != null) };
            }).ToList();
            // Yearly rain is the sum of the monthly values; with no climate data it is 0, which
            // later suppresses the pasture feed note.
            double rain = project.ClimateDataset?.Monthly?.Sum(m => m.RainfallMm) ?? 0;
            foreach (var h in data.Housings)
            {
                var users = result.Where(x => x.Group.HousingIds.Contains(h.Id)).ToList();
                double area = AreaM2(h);
                // Housings no group links are skipped here; the loop near the end of the method
                // reports them.
                if (users.Count == 0) continue;
                if (h.Kind == "pasture")
                {
                    // Pasture is split evenly in hectares (10,000 m2 each). For example, a 30,000
                    // m2 field linked by two groups gives each 1.5 ha.
                    foreach (var u in users) u.PastureHa += area / 10000 / users.Count;
                    continue;
                }
                // Any kind that is neither pasture nor roofed is credited as yard or run.
                bool roofed = HousingKinds.Roofed(h.Kind);
                double totalNeed = users.Sum(u => roofed ? u.Needs.InsideM2 : u.Needs.YardM2);
                foreach (var u in users)
                {
                    // Area is shared in proportion to each group's need for that kind of space. A
                    // 120 m2 barn linked by groups needing 60 and 20 m2 gives them 90 and 30 m2.
                    // If every need is 0, the groups get equal parts.
                    double share = totalNeed > 0
                        ? (roofed ? u.Needs.InsideM2 : u.Needs.YardM2) / totalNeed
                        : 1.0 / users.Count;
                    if (roofed) u.RoofedM2 += area * share;
                    else u.YardM2 += area * share;
                }
            }
            foreach (var u in result)
            {
                // Falls back to the species name, then to "Group", so messages always have a
                // subject.
                string name = u.Group.Name ?? u.Species?.Name ?? "Group";
                void add(int sev, string text, string housing = null)
                    => u.Findings.Add(new LivestockFinding { Severity = sev, Text = text, GroupId = u.Group.Id, HousingId = housing });
                // Without a species, no later check can run, so the rest of this group's checks
                // are skipped; the same holds for an empty group on the next line.
                if (u.Species == null) { add(2, name + ": choose the breed."); continue; }
                if (u.Needs.Total == 0) { add(1, name + ": no animal counted yet."); continue; }
                // Linked areas are rounded only after every housing has added its share.
                u.RoofedM2 = Math.Round(u.RoofedM2, 1);
                u.YardM2 = Math.Round(u.YardM2, 1);
                // A group whose ids are present but match no housing goes to the else branch and
                // is compared with 0 m2 there.
                if (u.Group.HousingIds.Count == 0)
                {
                    add(2, $"{name}: draw its building, yard or pasture on the map and link it (needs {u.Needs.InsideM2:0} m2 under a roof, {u.Needs.YardM2:0} m2 of yard).");
                }
                else
                {
                    Compare(u, "under a roof", u.RoofedM2, u.Needs.InsideM2, add, false);
                    // Yard is compared only when the species needs some. A linked pasture lowers a
                    // missing yard from a warning to a note.
                    if (u.Needs.YardM2 > 0)
                        Compare(u, u.Species.IsPoultry ? "of outdoor run" : "of yard",
                            u.YardM2, u.Needs.YardM2, add, pastureToo: u.PastureHa > 0);
                }
                if (u.PastureHa > 0)
                {
                    // Feed capacity is heads per hectare per 100 mm of rain, scaled by the year's
                    // rain. For example, 0.5 head at 400 mm gives 2 head/ha, so 3 ha carries 6
                    // head.
                    double feed = u.Species.PastureHeadPerHaPer100Mm * rain / 100;
                    u.PastureHeads = Math.Round(feed * u.PastureHa, 1);
                    // Young are left out of the grazing herd. The note fires only above 110 % of
                    // capacity, so with 6 head of capacity a herd of 7 triggers it and 6 does not.
                    int herd = u.Needs.Heads["female"] + u.Needs.Heads["male"] + u.Needs.Heads["replacement"];
                    if (feed > 0 && herd > u.PastureHeads * 1.1)
                        add(1, u.PastureHeads < 1
                            ? $"{name}: the pastures ({u.PastureHa:0.##} ha) feed less than one head on {rain:0} mm of rain a year; the {herd} head need hay, straw or barley most of the year."
                            : $"{name}: the pastures ({u.PastureHa:0.##} ha) feed about {u.PastureHeads:0} head on {rain:0} mm of rain a year; the {herd} head need hay, straw or barley most of the year.");
                }
            }
            // True north is turned from radians to degrees so it can be added to the map-based
            // edge bearing.
            double north = (project.Site?.TrueNorthRad ?? 0) * 180 / Math.PI;
            // This loop also visits housings no group links; their notes go to a throwaway holder.
            foreach (var h in data.Housings.Where(x => x.Boundary?.Count >= 3))
            {
                var outline = h.Boundary.Select(b => new PointXY(b[0], b[1])).ToList();
                var users = result.Where(x => x.Group.HousingIds.Contains(h.Id)).ToList();
                var first = users.FirstOrDefault()
                    ?? new GroupHousing { Group = new LivestockGroup() }; // note goes to the first group's findings if some, else dropped
                if (HousingKinds.Roofed(h.Kind))
                {
                    // Only a normalised long-side bearing from 55 to 125 degrees passes without a
                    // note.
                    double bearing = RowPlanting.Normalize(RowPlanting.LongestEdgeBearingDeg(outline) + north);
                    // A long side east-west keeps the sun out in summer
                    if (Math.Abs(bearing - 90) > 35)
                        first.Findings.Add(new LivestockFinding
                        {
                            Severity = 1,
                            HousingId = h.Id,
                            GroupId = first.Group.Id,
                            Text = $"{h.Name}: its long side runs {Compass(bearing)}; a long side east-west keeps the sun out in summer (shade on the south side)."
                        });
                }
                if (h.Kind == "pasture" || h.Kind == "run" || h.Kind == "yard")
                {
                    // Only point plants count: those with an area boundary, or marked for removal,
                    // are left out. Each is tested by its own position inside the housing outline.
                    var plants = project.Plants.Where(p => p.Status != "remove" && p.AreaBoundary == null
                        && PolygonGeometry.Contains(outline, p.XMeters, p.YMeters)).ToList();
                    // Trees planted fewer than four years ago count as young.
                    int young = plants.Count(p => p.PlantedYearsAgo < 4);
                    // A group with no species counts as non-poultry here, because the null
                    // comparison with true is true.
                    if (young > 0 && users.Any(x => x.Species?.IsPoultry != true))
                        first.Findings.Add(new LivestockFinding
                        {
                            Severity = 2,
                            HousingId = h.Id,
                            GroupId = first.Group.Id,
                            Text = $"{h.Name}: {young} young tree(s) inside; animals eat young trees: protect each one (guard) or keep the animals out for 3-4 years."
                        });
                    // Goats always get a warning when any tree stands inside, whatever its age.
                    if (plants.Count > 0 && users.Any(x => x.Species?.Id == "goat"))
                        first.Findings.Add(new LivestockFinding
                        {
                            Severity = 2,
                            HousingId = h.Id,
                            GroupId = first.Group.Id,
                            Text = $"{h.Name}: goats eat bark and leaves of the {plants.Count} tree(s) inside; graze them there only under watch, or fence the trees."
                        });
                    // Other grazing species get only a note. A housing shared by goats and cattle
                    // therefore gets both this note and the goat warning.
                    if (plants.Count > 0 && users.Any(x => x.Species != null && x.Species.Id != "goat" && !x.Species.IsPoultry))
                        first.Findings.Add(new LivestockFinding
                        {
                            Severity = 1,
                            HousingId = h.Id,
                            GroupId = first.Group.Id,
                            Text = $"{h.Name}: grazing under the {plants.Count} tree(s) is fine for grown trees; keep the animals out until the waiting time of each spray is over."
                        });
                }
            }
            // Housings no group uses
            foreach (var h in data.Housings.Where(x => result.All(u => !u.Group.HousingIds.Contains(x.Id))))
                result.FirstOrDefault()?.Findings.Add(new LivestockFinding { Severity = 1, HousingId = h.Id, Text = $"{h.Name}: no group uses it yet." });
            // Recommendations come last and do not change the findings or Level.
            foreach (var u in result)
                Recommend(project, u, day, library);
            return result;
        }

        /// <summary>One check message: the linked area next to the need; under three quarters is serious, a little short a warning, enough an OK.</summary>
        private static void Compare(GroupHousing u, string what, double has, double needs, Action<int, string, string> add, bool pastureToo = false)
        {
            // Species is never null here, because Check skips groups without one before calling
            // Compare.
            string name = u.Group.Name ?? u.Species.Name;
            if (needs <= 0) return;
            // For example, 70 m2 against a need of 100 gives 0.7, which is serious. 90 m2 is a
            // warning, and 95 m2 or more is OK. An OK finding has severity 0, which
            // GroupHousing.Text passes over.
            double f = has / needs;
            if (has <= 0)
                add(pastureToo ? 1 : 2, $"{name}: no area {what} linked (needs {needs:0} m2).", null);
            else if (f < 0.75)
                add(3, $"{name}: {has:0} m2 {what}, needs {needs:0} m2: too crowded for {u.Needs.Total} head.", null);
            else if (f < 0.95)
                add(2, $"{name}: {has:0} m2 {what}, needs {needs:0} m2: a little tight.", null);
            else
                add(0, $"{name}: {has:0} m2 {what} for {needs:0} m2 needed: OK.", null);
        }

        /// <summary>
        /// Bins the normalised bearing into four axis names by 45-degree sectors centred on 0, 45,
        /// 90 and 135. Anything from 157.5 degrees up reads as north-south.
        /// </summary>
        private static string Compass(double bearing)
        {
            double b = RowPlanting.Normalize(bearing);
            if (b < 22.5 || b >= 157.5) return "north-south";
            if (b < 67.5) return "north-east to south-west";
            if (b < 112.5) return "east-west";
            return "north-west to south-east";
        }

        /// <summary>Fills the group's recommendations from its species, the climate and its needs.</summary>
        private static void Recommend(WelroViaProject project, GroupHousing u, DateTime day, AnimalLibrary library)
        {
            // The climate assessment and the water line are skipped too, so a group without a
            // species gets no recommendations.
            if (u.Species == null) return;
            var cl = LivestockClimate.Assess(project, u.Group.BreedId, library);
            var recs = u.Recommendations;
            // A month counts as hard when its level is 2 or more and moderate, severe and danger
            // days together reach five. For example, 3 moderate and 2 severe days qualify.
            var badMonths = cl.Months.Where(m => m.Level >= 2 && m.DaysModerate + m.DaysSevere + m.DaysDanger >= 5).Select(m => m.Month).ToList();
            string climate = badMonths.Count > 0 ? LivestockClimate.Months(badMonths) : null;
            switch (u.Species.Id)
            {
                case "sheep":
                case "goat":
                    recs.Add($"An open shed (roof, open on the side away from the winter wind) of {u.Needs.InsideM2:0} m2 with a yard of {u.Needs.YardM2:0} m2.");
                    if (climate != null) recs.Add("Shade over the yard, the feeders and the water in " + climate + "; graze early morning and late afternoon only.");
                    // The birth pen line depends on the wording of a climate note that starts with
                    // "Births in".
                    if (cl.Notes.Any(n => n.StartsWith("Births in"))) recs.Add("A closed birth pen, about 10 % of the shed, with dry straw, for the cold months.");
                    if (u.Species.RainRoof) recs.Add("Goats need a dry roofed place in every rain; a raised slatted floor keeps feet dry.");
                    break;
                case "cattle":
                    // The group's own purpose overrides the breed's, and only the exact value
                    // "milk" gives the dairy barn and calving pen.
                    bool milk = (u.Group.Purpose ?? u.Breed?.Purpose) == "milk";
                    recs.Add(milk
                        ? $"An open-sided barn with a high roof (4 m or more) of {u.Needs.InsideM2:0} m2, and a yard of {u.Needs.YardM2:0} m2 with shade."
                        : $"A shade shelter of {u.Needs.InsideM2:0} m2 with a yard of {u.Needs.YardM2:0} m2.");
                    if (climate != null) recs.Add("In " + climate + ": shade over feed and water, fans and water sprinklers at the feeding place (moderate stress or worse cuts milk).");
                    if (milk) recs.Add("A clean, separate calving pen (about 12 m2 per cow) and a dry, shaded place for the calves.");
                    break;
                case "chicken":
                    recs.Add($"A closed poultry house for the night (foxes, jackals, dogs) of {u.Needs.InsideM2:0} m2 with perches (20 cm per bird) and one nest for 5 hens, and a fenced run of {u.Needs.YardM2:0} m2.");
                    recs.Add("Shade in the run: trees (olives are good), a net or a roof; fence 1.8 m high with the bottom buried.");
                    if (climate != null) recs.Add("In " + climate + ": ventilate the house, cool water in the shade, collect eggs early, no handling at midday.");
                    recs.Add("Chicks need heat (a lamp, 32 degC falling to 21 degC) for their first 4-5 weeks, then the run from 6 weeks.");
                    break;
            }
            // The water and feeder line is added for every species, including those without a case
            // above.
            recs.Add($"Water: about {u.Needs.WaterCoolL:0} L a day in cool months, {u.Needs.WaterHotL:0} L in hot months; feeders {u.Needs.FeederM:0.#} m long in all.");
            // The climate's water advice is added only when it has text and a level of at least 1.
            if (cl.WaterText != null && cl.WaterLevel >= 1) recs.Add(cl.WaterText);
        }
    }

    /// <summary>Heads of one group in one housing.</summary>
    public sealed class PenHeads
    {
        /// <summary>The housing.</summary>
        public LivestockHousing Pen { get; set; }
        /// <summary>The group.</summary>
        public LivestockGroup Group { get; set; }
        /// <summary>The species.</summary>
        public AnimalSpecies Species { get; set; }
        /// <summary>Heads.</summary>
        public int Heads { get; set; }
        /// <summary>Of which young.</summary>
        public int Young { get; set; }
    }
}
