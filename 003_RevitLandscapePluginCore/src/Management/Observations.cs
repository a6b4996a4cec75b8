using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// These keys are saved in Observation.Kind, so renaming one orphans stored observations.
    /// </summary>
    public static class ObservationKinds
    {
        public const string Note = "note";
        public const string Phenology = "phenology";
        public const string PestCount = "pest_count";
        public const string Disease = "disease";
        public const string Issue = "issue";

        /// <summary>Kinds shown in the logging dropdown.</summary>
        public static readonly string[] All =
        {
            Note, Phenology, PestCount, Disease, Issue
        };
    }

    /// <summary>
    /// A quick logged fact about a place. <see cref="Kind"/> is one of
    /// <see cref="ObservationKinds"/>.
    /// </summary>
    public sealed class Observation
    {
        public string Id { get; set; } = Worker.NewId();
        /// <summary>
        /// A new observation is a Note and, since Open defaults to false, it starts closed.
        /// </summary>
        public string Kind { get; set; } = ObservationKinds.Note;
        public string Date { get; set; }

        /// <summary>Attach to a zone and optionally specific Revit ElementIds.</summary>
        public string ZoneId { get; set; }
        /// <summary>
        /// Revit element ids. Empty means the observation applies to the whole zone.
        /// </summary>
        public List<int> PlantIds { get; set; } = new List<int>();

        public string Text { get; set; }

        /// <summary>Kind-specific numeric, e.g. a pest count.</summary>
        public double? Value { get; set; }

        public List<string> Photos { get; set; } = new List<string>();

        /// <summary>Open = needs action; closed = resolved or noted.</summary>
        public bool Open { get; set; }
    }
}
