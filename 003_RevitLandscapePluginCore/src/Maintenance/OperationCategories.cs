/*
 * Maps free-form operation names onto a short fixed set of category keys by substring match, so
 * that work can be totalled per category. A name that matches no rule keeps its own normalised
 * text as its category.
 */
using System;

namespace RevitLandscapePlugin.Core.Maintenance
{
    /// <summary>The roll-up of operations into categories —
    /// pruning, mowing, irrigation, fertilising, spraying, soil and more. "Mulching" lands under Soil.</summary>
    public static class OperationCategories
    {
        /// <summary>
        /// These values are what Normalize returns on a keyword hit.
        /// </summary>
        public const string Pruning = "pruning";
        public const string Harvest = "harvest";
        public const string Spraying = "spraying";
        public const string Soil = "soil";
        public const string Leaves = "leaves";
        public const string Fertilising = "fertilising";
        public const string Irrigation = "irrigation";
        public const string Mowing = "mowing";
        public const string FruitCare = "fruit care";

        // (canonical category, substrings that mean it). Checked in order, first hit wins, so the
        // more specific operations come before the general words they contain.
        static readonly (string Category, string[] Keywords)[] Rules =
        {
            (Harvest,     new[] { "harvest", "picking", "pick_", "reaping", "gather" }),
            (Spraying,    new[] { "spray", "pest", "fungicid", "pesticid", "insecticid", "herbicid",
                                  "treatment", "fly", "disease", "protection_spray" }),
            (Fertilising, new[] { "fertili", "fertig", "manure", "compost", "feeding", "nutrition" }),
            (Irrigation,  new[] { "irrigat", "watering", "drip" }),
            (Mowing,      new[] { "mow", "lawn", "turf_cut", "grass_cut" }),
            (FruitCare,   new[] { "pollinat", "caprific", "profichi", "thinning", "bagging", "bending",
                                  "fruit_set", "bunch", "caging" }),
            (Pruning,     new[] { "prun", "trim", "offshoot", "sucker", "shear", "cut_back", "cutback",
                                  "topping", "deadhead", "shaping", "training" }),
            (Leaves,      new[] { "leaf", "leaves", "litter", "frond_clean", "sweep", "rake", "debris" }),
            (Soil,        new[] { "soil", "till", "cultivat", "mulch", "weed", "hoeing",
                                  "aeration", "digging" }),
        };

        public static string Normalize(string operationName)
        {
            // Null, empty and blank names all land in the "other" bucket.
            if (string.IsNullOrWhiteSpace(operationName)) return "other";
            // Spaces and hyphens become underscores, so keywords written with underscores, such as
            // cut_back, match either spelling.
            var n = operationName.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            // Order decides overlaps: "Leaf Spraying" becomes leaf_spraying and returns spraying,
            // because the Spraying rule is checked before Leaves.
            foreach (var (category, keywords) in Rules)
                foreach (var w in keywords)
                    if (n.Contains(w)) return category;
            // With no hit, "Fence Repair" comes back as "fence repair": lower-cased, with
            // underscores turned back into spaces, so hyphens in the input also end up as spaces.
            return n.Replace('_', ' ');
        }
    }
}
