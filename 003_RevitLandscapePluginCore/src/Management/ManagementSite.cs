using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Aktuelle Anlage als <b>Callback-Fabrik</b>: Core.Management kennt weder Zone/ZonePlant/Species
    /// noch Revit, stellt die Anlagen-Fakten aber per <see cref="Func{TResult}"/> bereit. Die
    /// Composition-Root verdrahtet die echten Model-/Standort-Zugriffe. Standardwerte = „alles leer",
    /// damit Tests die Bundle-Logik ohne Hilfen nutzen können.
    /// </summary>
    public sealed class ManagementSite
    {
        /// <summary>ZonePlant-Id → (SpeciesId, SpeciesName, SpeciesCode).</summary>
        public Func<int, (string SpeciesId, string SpeciesName, string SpeciesCode)> SpeciesOfPlant { get; set; }
            = _ => (null, null, null);

        /// <summary>ZonePlant-Id → Zonen-Id (falls das Objekt einer Zone zugeordnet ist).</summary>
        public Func<int, string> ZoneOfPlant { get; set; } = _ => null;

        /// <summary>Zonen-Id → Zonenname.</summary>
        public Func<string, string> ZoneName { get; set; } = id => id;

        /// <summary>Zonen-Id → Zonenfläche in ha (falls bekannt).</summary>
        public Func<string, double?> ZoneAreaHa { get; set; } = _ => null;

        /// <summary>Zonen-Id → ZonePlant.Ids dieser Zone.</summary>
        public Func<string, IEnumerable<int>> PlantsOfZone { get; set; } = _ => Enumerable.Empty<int>();
    }
}
