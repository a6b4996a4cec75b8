/*
 * Builds a fixed list of crop profiles once, when the type is first used. Two factory helpers
 * build the entries: one for seasonal crops with a four-stage Kc curve, one for perennials with
 * twelve monthly Kc values. Lookups by id and the group list both read that same list, so an entry
 * added to it shows up in both.
 */
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Crops
{
    public static class CropCatalog
    {
        /// <summary>
        /// Arguments are positional, so each value's meaning comes only from its place in A or P.
        /// For example, wheat reads as Kc 0.4/1.15/0.3, stages 30+140+40+30 = 240 season days,
        /// height 1.0 m, root 1.5 m, salt threshold 6 with slope 7.1, yield 5 t/ha, no spacing,
        /// N/P₂O₅/K₂O 22/9/6 kg/t and sowing month 11. Ids must stay unique, because Get returns
        /// only the first match.
        /// </summary>
        public static readonly IReadOnlyList<CropProfile> All = new List<CropProfile>
        {
            // ---- Cereals ----
            A("wheat",    "Wheat (winter)",   "Cereals", CropKind.Field, 0.4, 1.15, 0.3, new[]{30,140,40,30}, 1.0, 1.5, 6,   7.1, 5,    0, 0, 22, 9, 6, 11, "#e0c068", false, "t grain"),
            A("barley",   "Barley",           "Cereals", CropKind.Field, 0.3, 1.15, 0.25, new[]{20,30,60,30}, 1.0, 1.2, 8,  5,   4,    0, 0, 18, 8, 6, 11, "#d4b85a", false, "t grain"),
            A("maize",    "Maize (grain)",    "Cereals", CropKind.Row,   0.3, 1.20, 0.35, new[]{30,40,50,30}, 2.0, 1.3, 1.7, 12,  10,    0.75, 0.2, 15, 7, 5, 4,  "#c9b03d", false, "t grain"),
            A("sorghum",  "Sorghum (grain)",  "Cereals", CropKind.Row,   0.3, 1.05, 0.55, new[]{20,35,40,30}, 1.5, 1.3, 6.8, 16,   6,    0.7, 0.15, 15, 7, 5, 5, "#b6853e", false, "t grain"),
            // ---- Forage & lawn ----
            P("alfalfa",  "Alfalfa (lucerne)","Forage & lawn", new[]{0.4,0.45,0.8,0.95,1.05,1.05,1.05,1.05,1.00,0.85,0.55,0.4}, 0.7, 1.5, 2.0, 7.3,   15,    25, 6, 25,  "#7cb342", "t dry matter"),
            A("berseem",  "Berseem clover",   "Forage & lawn", CropKind.Field, 0.4, 0.9, 0.85, new[]{20,30,90,40}, 0.6, 0.8, 1.5, 5.7, 10,  0, 0, 25, 6, 25, 10, "#8bc34a", false, "t dry matter"),
            P("turf_warm","Lawn - warm season (Bermuda)","Forage & lawn", new[]{0.55,0.55,0.7,0.8,0.85,0.85,0.85,0.85,0.85,0.75,0.6,0.55}, 0.05, 0.5, 6.9, 6.4, 0,  0, 0, 0, "#66bb6a", "-"),
            P("turf_cool","Lawn - cool season (fescue)","Forage & lawn",new[]{0.8,0.85,0.9,0.95,0.95,0.95,0.95,0.95,0.95,0.9,0.85,0.8}, 0.06, 0.5, 3.9, 5.3, 0,   0, 0, 0, "#4caf50", "-"),

            // ---- Vegetables ----
            A("tomato",   "Tomato (field)",   "Vegetables", CropKind.Row, 0.6, 1.15, 0.8, new[]{30,40,45,30}, 0.6, 1.0, 2.5, 9.9, 60, 1.5, 0.4,  2.5, 0.8, 4, 4, "#e53935"),
            A("pepper",   "Pepper (sweet / chili)","Vegetables",CropKind.Row,0.6,1.05,0.9,new[]{25,35,40,20},0.7,0.8,1.5,14,  30,  0.8, 0.4,   3, 1, 5, 4, "#43a047"),
            A("potato",   "Potato",           "Vegetables", CropKind.Row, 0.5, 1.15, 0.75,new[]{25,30,45,30},0.6,0.5,1.7,12,  30,  0.75,0.3,   3.5,1.4,6, 2, "#a1887f"),
            A("garlic",   "Garlic",           "Vegetables", CropKind.Row, 0.7, 1.00, 0.7, new[]{30,60,60,30},0.3,0.4,3.9,14.3,10,  0.3, 0.1,   4, 1.5, 4, 10, "#f5f5dc"),
            A("onion",    "Onion (dry)",      "Vegetables", CropKind.Row, 0.7, 1.05, 0.75,new[]{15,25,70,40},0.4,0.4,1.2,16,  40,  0.3, 0.1,   2.5, 1,   3, 10, "#ce93d8"),
            A("watermelon","Watermelon",      "Vegetables", CropKind.Row, 0.4, 1.00, 0.75,new[]{20,30,30,30},0.4,1.0,2.0,8,   40,  2.0, 0.8,   1.5, 0.6, 2.5, 4, "#2e7d32", true),
            A("melon",    "Melon",            "Vegetables", CropKind.Row, 0.5, 0.85, 0.6, new[]{25,35,40,20},0.3,1.0,1.0,8.4, 30,  1.5, 0.5,   2, 0.8, 3.5, 4, "#ffb74d", false),
            A("cucumber", "Cucumber",         "Vegetables", CropKind.Row, 0.6, 1.00, 0.75,new[]{20,30,40,15},0.3,0.9,2.5,13,  40,  1.2, 0.4,   1.7, 0.8, 2.8, 4, "#9ccc65"),
            A("zucchini", "Zucchini / squash","Vegetables", CropKind.Row, 0.5, 0.95, 0.75,new[]{25,35,25,15},0.3,0.8,4.7,9.4, 30,  1.2, 0.6,   2, 0.8, 3, 3, "#558b2f"),
            A("cabbage",  "Cabbage",          "Vegetables", CropKind.Row, 0.7, 1.05, 0.95,new[]{40,60,50,15},0.4,0.6,1.8,9.7, 50,  0.6, 0.4,   3.5, 1.2, 4.5, 9, "#81c784"),
            A("lettuce",  "Lettuce",          "Vegetables", CropKind.Row, 0.7, 1.00, 0.95,new[]{20,30,15,10},0.3,0.4,1.3,13,  30,  0.3, 0.3,   2, 0.8, 4, 10, "#aed581"),
            A("carrot",   "Carrot",           "Vegetables", CropKind.Row, 0.7, 1.05, 0.95,new[]{20,30,30,20},0.3,0.7,1.0,14,  40,  0.3, 0.05,  1.5, 0.6, 4.5,9, "#ff8a65"),
            A("strawberry","Strawberry",      "Vegetables", CropKind.Row, 0.4, 0.85, 0.75,new[]{20,30,120,40},0.2,0.3,1.0,33, 30,  0.4, 0.3,   1.5, 0.6, 2.5, 10, "#f06292"),

            // ---- Field legumes ----
            A("faba_bean","Faba bean",        "Legumes", CropKind.Field, 0.5, 1.15, 0.3, new[]{20,30,50,25},0.8,0.7,1.6,9.6,3,   0, 0, 40, 12, 14, 11, "#795548", false, "t dry seed"),
            A("chickpea", "Chickpea",         "Legumes", CropKind.Field, 0.4, 1.00, 0.35,new[]{20,30,40,20},0.4,0.8,1.0,10, 2,   0, 0, 35, 10, 15, 2, "#bcaaa4", true, "t dry seed"),
            A("green_bean","Green bean",      "Legumes", CropKind.Row,   0.5, 1.05, 0.9, new[]{20,30,30,10},0.4,0.6,1.0,19, 10,  0.6, 0.1, 3, 1, 3.5, 3, "#689f38"),
        };

        /// <summary>
        /// Seasonal factory. Field crops pass 0 for both spacings, and CropModel only counts plants
        /// for Row crops whose spacings are both above zero. For maize, 0.75 m × 0.2 m gives 0.15
        /// m² a plant, so 1000 m² holds about 6667 plants. The stage days add up to the season
        /// length, here 30+40+50+30 = 150 days. SaltEstimated defaults to false and YieldWhat to
        /// "t".
        /// </summary>
        static CropProfile A(string id, string name, string group, CropKind kind, double ini, double mid, double end,
            int[] days, double h, double root, double salt, double slope, double yield, double row, double inRow,
            double n, double p, double k, int sow, string color, bool saltEst = false, string what = "t")
            => new CropProfile
            {
                Id = id, Name = name, Group = group, Kind = kind,
                KcIni = ini, KcMid = mid, KcEnd = end, StageDays = days,
                MaxHeightM = h, RootDepthM = root,
                SaltThreshold = salt, SaltSlope = slope, SaltEstimated = saltEst,
                YieldTPerHa = yield, YieldWhat = what, RowSpacingM = row, InRowSpacingM = inRow,
                NPerT = n, P2O5PerT = p, K2OPerT = k, SowingMonth = sow, Color = color,
            };

        /// <summary>
        /// Perennial factory. It sets Kind to Perennial and leaves StageDays null, so SeasonDays is
        /// 0 and CropModel runs the crop from January 1 to December 31. KcIni and KcEnd both take
        /// the lowest monthly value and KcMid the highest; for alfalfa that is 0.4 and 1.05.
        /// HeightOn divides by KcMid, so the plant reaches full height in its peak month. The array
        /// needs twelve entries, because PerennialKc indexes it by month modulo 12. Spacing and
        /// sowing month stay at 0.
        /// </summary>
        static CropProfile P(string id, string name, string group, double[] monthly, double h, double root,
            double salt, double slope, double yield, double n, double p, double k, string color,
            string what)
            => new CropProfile
            {
                Id = id, Name = name, Group = group, Kind = CropKind.Perennial,
                MonthlyKc = monthly, KcIni = monthly.Min(), KcMid = monthly.Max(), KcEnd = monthly.Min(),
                MaxHeightM = h, RootDepthM = root, SaltThreshold = salt, SaltSlope = slope,
                YieldTPerHa = yield, YieldWhat = what, NPerT = n, P2O5PerT = p, K2OPerT = k, Color = color,
            };

        /// <summary>
        /// Linear search using case-sensitive string equality. It returns null for an unknown id;
        /// CropEconomics.For then falls back to its default work rates, while CropModel.Season
        /// throws "No crop."
        /// </summary>
        public static CropProfile Get(string id) => All.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Rebuilt on every read. Groups are compared by exact string, so a crop spelled "Forage
        /// &amp; Lawn" would start a new group.
        /// </summary>
        public static IEnumerable<string> Groups => All.Select(c => c.Group).Distinct();
    }
}
