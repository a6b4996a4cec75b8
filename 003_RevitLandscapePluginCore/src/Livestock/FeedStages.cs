/*
 * Holds the feed-stage keys as string constants and turns a key into a display label. A poultry
 * species names every stage itself. Other species get fixed wording, except for males and kept
 * young females, where the species' own class name is preferred.
 */
namespace RevitLandscapePlugin.Core.Livestock
{
    public static class FeedStages
    {
        public const string Maintenance = "maintenance", Flushing = "flushing", LatePregnancy = "late_pregnancy",
            Lactation = "lactation", Male = "male", Replacement = "replacement", Young = "young",
            Hen = "female"; // poultry: the layers

        public static string Label(string stage, AnimalSpecies sp)
        {
            // A null species makes this test false, so it falls through to the generic wording;
            // any unknown stage key is returned unchanged.
            if (sp?.IsPoultry == true) return sp.ClassName(stage);
            return stage switch
            {
                Maintenance => "Females, not pregnant or early pregnancy",
                Flushing => "Females before mating (flushing)",
                LatePregnancy => "Females in late pregnancy",
                Lactation => "Females with young or milked",
                Male => sp?.ClassName(Male) ?? "Males",
                Replacement => sp?.ClassName(Replacement) ?? "Young females kept",
                Young => "Young on milk (creep feed)",
                _ => stage,
            };
        }

        public static readonly string[] Ruminant =
            { Maintenance, Flushing, LatePregnancy, Lactation, Male, Replacement, Young };
    }
}
