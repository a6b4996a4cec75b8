/*
 * Holds the fixed English wording of the landscape analysis report: the reliability caveat, to-do
 * advice, the appendix methods, limits, credits and glossary, and the section definitions with
 * their numbers, titles and sub-headings. Each member that returns a list or array builds a new
 * one on every call or property read, so a caller can change what it receives without affecting
 * later calls. Analyses gives the twelve analysis sections in report order by reading the static
 * SectionDef fields, which are initialised with the type. Caption joins three fixed phrase
 * choices; for example zones false, placed true and a null holds gives "Plants coloured by
 * irrigation method; emitters and lines as placed in the model.".
 */
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Static and stateless apart from the readonly section fields, so its members can be called in
    /// any order.
    /// </summary>
    public static class ReportText
    {
        /// <summary>
        /// The same reliability caveat at three lengths: ReliabilityShort and ReliabilityNote send
        /// the reader to the appendix, while ReliabilityFull is the complete statement with the
        /// advice to verify inputs and have results reviewed.
        /// </summary>
        public const string ReliabilityTitle = "Reliability of the results";
        public const string ReliabilityShort = "These results are only as reliable as the data behind them: the plant data in the library and the site data entered by the designer or grower. Verified, site-specific data gives results that match conditions in the field; estimated or default values give indicative results. See the appendix for details.";
        /// <summary>
        /// The escaped quotes put the word estimate in double quotes in the output text.
        /// </summary>
        public const string ReliabilityNote = "Results are only as good as the data: library values marked \"estimate\" and missing tests lower the confidence. See the appendix.";
        public const string ReliabilityFull = "The results in this report are computed from the data available at the time of analysis: the plant data in the WelroVia library (growth, roots, water and nutrient needs, tolerances, wind and pollination properties) and the site data entered by the designer or the grower (location, climate, soil, water quality, wind and site conditions). Their accuracy depends directly on the accuracy of these inputs. Values that are estimated, taken from library defaults or not verified on site should be read as indicative. Before any decision on planting, irrigation or investment, verify the key inputs with soil and water tests, local climate records and species data from a recognised source, and have the results reviewed by a qualified professional.";

        /// <summary>
        /// Fixed advice sentences for collision and light findings; unlike the tolerance and
        /// mineral advice below, these need no key lookup.
        /// </summary>
        public const string TodoRootCollision = "Increase the spacing or change one of the two species, then re-run the collision check.";
        public const string TodoFoliageCollision = "Increase the spacing, plan regular pruning, or choose a narrower species.";
        public const string TodoUnderShaded = "Move the plant to a sunnier spot, remove or thin the crown that shades it, or choose a shade-tolerant species.";
        public const string TodoOverExposed = "Add shade (a tree, a net or a pergola), move the plant, or choose a species that tolerates more sun.";
        /// <summary>
        /// Meant for a plant that reaches its light need on most days but not every day, as the
        /// sentence itself says.
        /// </summary>
        public const string TodoMarginal = "Check the light figures for this plant; it meets the need on most days but not all.";

        // Analysis sections, in report order.
        public static IReadOnlyList<SectionDef> Analyses => new[]
        {
            Collision, Light, Water, Irrigation, Salinity, Nutrients, Tolerance, Maintenance, Wind, Pollination, Production, Budget
        };

        /// <summary>How to read the collision plan and table.</summary>
        public static List<string> CollisionExplain => new List<string>
        {
            "Roots collide when two root zones overlap underground. The overlap is the shared root volume as a share of the smaller one: under 10 % is fine (green), then yellow, orange from 25 % and red from 50 %. Foliage collides when two canopies overlap above ground.",
            "Both grow with age, so the check is also run forward in time. \"Colliding now\" is true at the analysis year; \"Colliding after 2.5 y\" is the first year it will happen."
        };

        /// <summary>
        /// The caption under an irrigation map: what is coloured, whether the emitters and lines are
        /// the ones placed in the model or the suggested layout, and what the map holds.
        /// </summary>
        public static string Caption(bool zones, bool placed, string holds)
            => (zones ? "Hydrozones coloured one by one" : "Plants coloured by irrigation method")
               + (placed ? "; emitters and lines as placed in the model" : "; emitters at the suggested positions, none placed in the model yet")
               + (string.IsNullOrWhiteSpace(holds) ? "." : " - " + holds + ".");

        // Methods shown in the appendix.
        public static List<Dictionary<string, object>> Methods()
        {
            // The twelve entries run in the same order as the twelve sections of Analyses, from
            // collision to budget, and each carries a short standard label beside its explanation.
            return new List<Dictionary<string, object>>
            {
                Method("Plant collision", "Spec section 6",
                    "Each plant has a root cylinder and a canopy cylinder that grow with age. Two plants collide when their root cylinders, or their canopy cylinders, overlap. The check runs for the analysis year and forward in time, so a collision that will happen later is reported too."),
                Method("Light and shade", "WMO sunshine · Beer-Lambert",
                    "The sun's position is computed every 15 minutes. A minute counts as sunshine when the direct beam is strong enough (WMO threshold). Each crown is a porous ellipsoid: light is reduced along its path through the leaves (Beer-Lambert law) using the leaf area index, so a thin crown lets sun through. Sky light is added to give the Daily Light Integral (DLI)."),
                Method("Water", "FAO-56 · MWELO",
                    "Demand is reference evapotranspiration (ET0) times a crop coefficient (Kc). On a field, Kc blends the ground cover and the crowns above it by how much sun the crowns intercept. Roots draw the water from the soil around each plant; where root zones overlap the draws add up. Rain and irrigation efficiency are netted off."),
                Method("Irrigation design brief", "FAO-56 · FAO-29",
                    "Plants are grouped into hydrozones that can share a valve. Each zone gets a method (drip, bubbler, spray, rotor or subsurface drip) with its own efficiency, and the extra water needed to flush salts when the irrigation water is saline (leaching requirement). Drip emitters are sized from the root zone at three ages. The irrigation interval follows the soil's available water and the crop water use (FAO-56). Valves, peak flow and storage are sized for the peak day. Design brief only: pipes, pressure and pumps are for the irrigation engineer."),
                Method("Salinity", "FAO-56 · FAO-29 · AquaCrop · Maas-Hoffman",
                    "A daily water and salt balance of the soil in six layers, under and between the emitters, for 1 to 30 years: crop water use (FAO-56 dual Kc), drainage layer to layer (AquaCrop), salt carried down by the draining water and left behind by the roots and evaporation. Root-zone salinity (ECe) reduces transpiration, yield (Maas-Hoffman) and growth; sodium, chloride and boron are checked against the species limits. Rainfall years are drawn around the climate normals to give a range."),
                Method("Nutrients", "ANSI A300",
                    "Each plant's yearly nitrogen need comes from its species and canopy area, scaled by age. The need is spread over the root zone. Credits from the soil test and the irrigation water are subtracted. Phosphorus, potassium and iron are a screening status, not a rate: the species' need level (low, medium or high, from the plant library) is read against the soil test and, for iron, against soil pH and irrigation water bicarbonate. Laboratories use different test methods, so compare with your laboratory's own ranges."),
                Method("Tolerance", "Maas-Hoffman · FAO",
                    "Each plant is rated against its site: soil type, pH, salinity of soil and irrigation water, light, minimum and maximum temperature and humidity. Each factor is a green, yellow, orange or red band between tolerated and lethal limits. The overall rating is the worst factor. A factor with no data is not counted as a pass or a fail."),
                Method("Maintenance", "Workload model",
                    "Each species lists its yearly operations with the hours per plant and the months they happen. Hours add up by month and task, then crew size follows from the working days, productive hours and any outdoor-hours restriction."),
                Method("Wind risk", "ForestGALES · WEPS shelter",
                    "Each tree's critical wind is the wind at which the turning moment of its crown (drag with reconfiguration, times the gust factor and the crown height) reaches the stem's breaking moment or the roots' overturning moment, whichever is lower. Upwind trees, hedges and structures reduce the wind by a shelter curve. The result is compared with the site's design wind and its hourly wind statistics. Without wood mechanics in the library, a tolerance class sets the critical wind (simple mode)."),
                Method("Wind pollination", "Power law · WALD · von Mises",
                    "Each male or pollinizer sheds pollen in proportion to its crown and its bloom overlap with the receiving tree. Pollen falls off with distance (a pollen-trap power law, or the WALD model without trap data) and is spread around the bloom-period wind direction. The coverage index is the pollen a tree receives divided by what a tree at the species' maximum effective distance from one male receives."),
                Method("Production", "Yield curve x site factors",
                    "Each tree's yield follows its age: nothing before the first harvest, an S-shaped rise to full production, a plateau, then a decline, with alternate on / off years. The library gives these values as min / typical / max per management system; the pessimistic and optimistic scenarios take the unfavourable and favourable ends. Site factors from the other analyses lower the yield: the worst one caps it, the others take a little more. Harvest labour is the forecast divided by the harvest rate of each zone's method."),
                Method("Budget", "Model quantities x your prices",
                    "Quantities come from the model for every year: plants, planting, emitters, water, fertilizer, labour hours by task and machine hours. Prices come from your price list, saved per currency and region. A line without a price is left out of the totals and shown as to fill.")
            };
        }

        /// <summary>
        /// Builds one appendix entry as a loosely typed dictionary: values are stored as object, so
        /// a reader must use these exact lowercase keys and cast the values back to string.
        /// </summary>
        private static Dictionary<string, object> Method(string name, string standard, string text)
        {
            // A new dictionary for every entry on every call, so changing one entry never touches
            // another or a later result of Methods.
            return new Dictionary<string, object>
            {
                ["name"] = name,
                ["standard"] = standard,
                ["text"] = text
            };
        }

        // Known modelling limits.
        public static List<string> Limits()
        {
            // Five known modelling limits, returned as a new list on each call so a caller can add
            // its own lines.
            return new List<string>
            {
                "Crowns and root zones are simplified shapes (cylinders and ellipsoids), not surveyed outlines.",
                "Shade structures and greenhouse roofs are flat light filters; greenhouse walls are not modelled.",
                "Plant growth is a straight line from planting size to mature size over the maturity period.",
                "Wind risk is an estimate for planning, not structural certification; shelter curves assume flat ground, and hills or channelling between buildings need CFD. Most species run in simple mode until their wood mechanics are in the library.",
                "Pollination counts wind only (not insects); hand-pollinated and self-fertile trees are not rated."
            };
        }

        public static List<string> Credits()
        {
            // Attribution lines for the external weather, climate, satellite and map sources,
            // returned in a fixed order on each call.
            return new List<string>
            {
                "Weather data by Open-Meteo.com (CC BY 4.0), from the ERA5 reanalysis: contains modified Copernicus Climate Change Service information.",
                "Climate normals: NASA Langley Research Center (LaRC) POWER Project, funded through the NASA Earth Science/Applied Science Program.",
                "Crop health: contains modified Copernicus Sentinel data, through Microsoft Planetary Computer.",
                "Map imagery: Esri, Maxar, Earthstar Geographics. Map data © OpenStreetMap contributors (ODbL)."
            };
        }

        // Terms used in the report.
        public static List<KeyValuePair<string, string>> Glossary()
        {
            // A list of pairs instead of a dictionary keeps the twelve terms in this display order
            // and does not reject a repeated term.
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("DLI", "Daily Light Integral: all the light reaching a spot in a day, mol/m²/day."),
                new KeyValuePair<string, string>("PACL", "Percent of open-sky light that reaches the plant."),
                new KeyValuePair<string, string>("ET0", "Reference evapotranspiration: water an open grass surface loses in a week, mm."),
                new KeyValuePair<string, string>("Kc", "Crop coefficient: how a crop's water use compares with ET0."),
                new KeyValuePair<string, string>("LAI", "Leaf area index: leaf area per m² of ground under the crown."),
                new KeyValuePair<string, string>("FTE", "Full-time equivalent: the crew size needed on a working day."),
                new KeyValuePair<string, string>("ECe", "Electrical conductivity of the soil saturation extract, dS/m (soil salinity)."),
                new KeyValuePair<string, string>("ECw", "Electrical conductivity of the irrigation water, dS/m."),
                new KeyValuePair<string, string>("dS/m", "Deci-siemens per metre, the unit of salinity."),
                new KeyValuePair<string, string>("mm/wk", "Millimetres per week; 1 mm over 1 m² is 1 litre."),
                new KeyValuePair<string, string>("CWS", "Critical wind speed: the open 10 m wind at which a tree breaks or is uprooted, m/s."),
                new KeyValuePair<string, string>("CI", "Coverage index: pollen a tree receives, 1 = as much as at the species' maximum effective distance from one male.")
            };
        }

        // One or two sentences telling the farmer how to fix a red or orange
        // rating.
        public static string TodoForToleranceFactor(string factorKey)
        {
            // Matching is exact and case-sensitive on the eight factor keys; a null key, an
            // unknown key or a differently cased one such as "Soil_pH" falls to the general advice
            // in the default case instead of throwing.
            switch (factorKey)
            {
                case "soil_type":
                    return "Improve the soil (organic matter, drainage) or choose a species suited to this soil class.";
                case "soil_ph":
                    return "Correct the pH (sulphur to lower it, lime to raise it) or choose a species suited to this pH.";
                case "soil_salinity":
                    return "Leach the salts, improve drainage or choose a more salt-tolerant species.";
                case "water_salinity":
                    return "Use a less saline water source or blend it, increase leaching, or choose a more tolerant species.";
                case "light":
                    return "Move the plant, change the shading around it, or choose a species that suits this light.";
                // temp_min and temp_max are separate keys, so cold and heat get different advice.
                case "temp_min":
                    return "Protect from cold (location, cover) or choose a hardier species.";
                case "temp_max":
                    return "Give shade or irrigation in heat waves, or choose a more heat-tolerant species.";
                case "humidity":
                    return "Change the planting spot or choose a species suited to this humidity.";
                // The fallback keeps the to-do text non-empty for any factor key the cases do not
                // list.
                default:
                    return "Review this factor in the tolerance table and change the species or the site conditions.";
            }
        }

        // Advice for a phosphorus, potassium or iron flag.
        public static string TodoForMineral(string nutrient)
        {
            // Only the exact strings "Phosphorus" and "Potassium" get their own advice; every
            // other value, including "Iron", "phosphorus" in lower case or null, gets the iron
            // advice, so the iron sentence also serves as the fallback.
            switch (nutrient)
            {
                case "Phosphorus":
                    return "Have the soil phosphorus tested again and ask an agronomist for a phosphorus plan, or choose a species with a lower phosphorus need.";
                case "Potassium":
                    return "Have the soil potassium tested again and ask an agronomist for a potassium plan, or choose a species with a lower potassium need.";
                default:
                    return "Ask an agronomist about chelated iron or acidifying amendments, or choose a species that tolerates alkaline soil and water.";
            }
        }

        /// <summary>
        /// Each section is built once when the type is initialised; the arguments are key, number,
        /// full title, short title and then any number of sub-headings, which LeadIn joins. Summary
        /// has three sub-headings, so its LeadIn is those three joined by " · " with a final full
        /// stop.
        /// </summary>
        public static readonly SectionDef Summary = new SectionDef("summary", "1", "Summary", "Summary",
            "Key numbers for the whole design", "Status of every analysis",
            "The most important issues and what to do about them");
        /// <summary>
        /// Summary, SiteData and Design are not among the twelve sections that Analyses returns;
        /// they sit outside that analysis sequence.
        /// </summary>
        public static readonly SectionDef SiteData = new SectionDef("sitedata", "2", "Site data",
            "Site data", "Soil", "Irrigation water", "Climate");

        public static readonly SectionDef Design = new SectionDef("design", "3", "The design", "Design",
            "Plan view with plants coloured by species",
            "Plant legend and site assumptions",
            "Plant schedule with positions and sizes");
        /// <summary>
        /// Collision is the first entry of Analyses, and its two sub-headings give the LeadIn "Plan
        /// with colliding plants marked · Table of colliding pairs, now and in the future.".
        /// </summary>
        public static readonly SectionDef Collision = new SectionDef("collision", "4", "Plant collision", "Collision",
            "Plan with colliding plants marked",
            "Table of colliding pairs, now and in the future");

        public static readonly SectionDef Light = new SectionDef("light", "5", "Light and shade", "Light",
            "Direct-sun hours on the ground in June and December",
            "Daily light on the analysed date, with flagged plants",
            "Per-plant sun, shade and light results");

        /// <summary>
        /// The arguments can be spread over lines freely; only their order matters, with the first
        /// four fixed and the rest becoming Contents.
        /// </summary>
        public static readonly SectionDef Water = new SectionDef("water", "6", "Water", "Water",
            "Weekly water demand and where roots draw it from", "Water through the year", "Per-plant yearly water");

        public static readonly SectionDef Irrigation = new SectionDef("irrigation", "7",
            "Irrigation design brief", "Irrigation",
            "Hydrozones and the irrigation method for each",
            "Emitters per plant and the monthly controller program",
            "System sizing, data sources and warnings");

        public static readonly SectionDef Salinity = new SectionDef("salinity", "8", "Salinity", "Salinity",
            "Root-zone salinity and yield over the years",
            "Where the salt builds up",
            "Per group results and what to do");

        /// <summary>
        /// Nutrients has four sub-headings, one more than most analysis sections, the last covering
        /// the phosphorus, potassium and iron status.
        /// </summary>
        public static readonly SectionDef Nutrients = new SectionDef("nutrients", "9", "Nutrients", "Nutrients",
            "Nitrogen to apply across the field", "Root competition", "Per-plant nitrogen need",
            "Phosphorus, potassium and iron: status of each plant");

        public static readonly SectionDef Tolerance = new SectionDef("tolerance", "10", "Tolerance to the site",
            "Tolerance", "Each plant rated against soil, salinity, light, temperature and humidity",
            "Reasons for every rating that is not OK");

        public static readonly SectionDef Maintenance = new SectionDef("maintenance", "11", "Maintenance",
            "Maintenance", "Worker-hours by month and task", "Crew size through the year",
            "Where the maintenance effort is concentrated");

        public static readonly SectionDef Wind = new SectionDef("wind", "12", "Wind risk", "Wind",
            "Trees coloured by the risk of breaking or uprooting",
            "Shelter from trees, hedges and structures",
            "Per-tree critical wind and hours above it");

        public static readonly SectionDef Pollination = new SectionDef("pollination", "13", "Wind pollination",
            "Pollination", "Pollen coverage of every receiving tree",
            "Pollen plumes of the males and pollinizers",
            "Warnings on bloom overlap, pollinizers and ratios");

        public static readonly SectionDef Production = new SectionDef("production", "14", "Production", "Production",
            "Yield and revenue per year, by scenario", "Yield maps of key years",
            "Limiting factors and the assumptions used");

        /// <summary>
        /// Budget is the last entry of Analyses; its LeadIn is "Key figures · Costs by category ·
        /// Cost lines.".
        /// </summary>
        public static readonly SectionDef Budget = new SectionDef("budget", "15", "Budget", "Budget",
            "Key figures", "Costs by category", "Cost lines");
        /// <summary>
        /// Crops and Animals are not part of Analyses either, so anything that walks Analyses alone
        /// does not reach them.
        /// </summary>
        public static readonly SectionDef Crops = new SectionDef("crops", "16", "Crop fields", "Crops",
            "Water and harvest of the crop fields", "Per field results", "Fertiliser plan");

        /// <summary>
        /// Animals has six sub-headings, the most of any section here, and all six go into its
        /// LeadIn.
        /// </summary>
        public static readonly SectionDef Animals = new SectionDef("animals", "17", "Animals", "Animals",
            "Animals at a glance", "Groups, climate and housing", "Feeding this month",
            "Herd simulation", "Deaths by cause", "Engineer's recommendations");

        /// <summary>
        /// Contents and MapList have an empty number and no sub-headings: the params array is then
        /// empty, so their LeadIn is null rather than an empty string.
        /// </summary>
        public static readonly SectionDef Contents = new SectionDef("contents", "", "Contents", "Contents");
        public static readonly SectionDef MapList = new SectionDef("maplist", "", "List of maps", "Maps");

        /// <summary>
        /// Three of the Appendix's four sub-headings line up with the texts that Methods, Limits
        /// and Glossary return.
        /// </summary>
        public static readonly SectionDef Appendix = new SectionDef("appendix", "16", "Appendix", "Appendix",
            "How each analysis works", "Assumptions and limits", "Data quality", "Glossary");

        /// <summary>
        /// Describes one report section; every property is get-only and set once in the
        /// constructor, and Contents is the params array as received.
        /// </summary>
        public sealed class SectionDef
        {
            /// <summary>
            /// Calling with no sub-headings gives an empty Contents array, while passing null
            /// explicitly for the params leaves Contents null; LeadIn returns null in both cases.
            /// </summary>
            public SectionDef(string key, string num, string title, string shortTitle, params string[] contents)
            {
                Key = key;
                Num = num;
                Title = title;
                // The constructor parameter shortTitle is stored as Short.
                Short = shortTitle;
                Contents = contents;
            }

            /// <summary>
            /// Key is a lowercase single-word identifier, distinct for every section defined above.
            /// </summary>
            public string Key { get; }
            /// <summary>
            /// Num is a string, not a number, so unnumbered sections can carry an empty value.
            /// </summary>
            public string Num { get; }
            public string Title { get; }
            public string Short { get; }
            /// <summary>
            /// Contents keeps the sub-headings in the order given, and LeadIn joins them with " · "
            /// and adds a full stop, so Budget gives "Key figures · Costs by category · Cost
            /// lines.".
            /// </summary>
            public string[] Contents { get; }

            /// <summary>The standfirst under the section title: its sub-headings in one line, or null without any.</summary>
            public string LeadIn => Contents == null || Contents.Length == 0 ? null : string.Join(" · ", Contents) + ".";
        }
    }
}
