using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>
    /// The kinds of logged event on a group or an animal.
    /// One record per thing that happened, one shape for all of them;
    /// the details go in Data and the photos as links.
    /// </summary>
    public static class LivestockEventTypes
    {
        public const string Mating = "mating", Insemination = "insemination",
            PregnancyCheck = "pregnancy_check", Birth = "birth", Abortion = "abortion",
            Weaning = "weaning", DryOff = "dry_off", Weight = "weight", Vaccination = "vaccination",
            Treatment = "treatment", Death = "death", Sale = "sale", Purchase = "purchase",
            Eggs = "eggs", Milk = "milk", EggsSet = "eggs_set", Hatch = "hatch", Health = "health",
            Note = "note";

        /// <summary>
        /// Health sits after Weight here, so lists built from All show it in that place.
        /// </summary>
        public static readonly string[] All =
        {
            Mating, Insemination, PregnancyCheck, Birth, Abortion, Weaning, DryOff, Weight, Health,
            Vaccination, Treatment, Death, Sale, Purchase, Eggs, Milk, EggsSet, Hatch, Note,
        };

        /// <summary>
        /// Any type not listed falls through to "Note".
        /// </summary>
        public static string Label(string t) => t switch
        {
            Mating => "Mating (male put in)",
            Insemination => "Insemination",
            PregnancyCheck => "Pregnancy check",
            Birth => "Birth",
            Abortion => "Abortion",
            Weaning => "Weaning",
            DryOff => "Milking stopped (dry-off)",
            Weight => "Weighing",
            Health => "Sick or injured",
            Vaccination => "Vaccination",
            Treatment => "Treatment",
            Death => "Death",
            Sale => "Sale",
            Purchase => "Bought",
            Eggs => "Eggs collected",
            Milk => "Milk",
            EggsSet => "Eggs set to hatch",
            Hatch => "Hatch",
            _ => "Note",
        };
    }

    public sealed class LivestockEvent
    {
        public string Id { get; set; } = LivestockData.NewId("evt");
        /// <summary>
        /// Where the record was entered. One event belongs to a
        /// group, to an animal, or to both.
        /// </summary>
        public string Source { get; set; } = "windows";
        public string Date { get; set; }
        public string Type { get; set; }
        public string GroupId { get; set; }
        public string AnimalId { get; set; }
        /// <summary>The event's details, by key (see LivestockEventTypes).</summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        /// <summary>Photos as file names on this machine or as links.</summary>
        public List<string> Photos { get; set; } = new List<string>();
        public string Author { get; set; }
        /// <summary>How many more photos are already in the cloud for this event.</summary>
        public int CloudPhotos { get; set; }

        /// <summary>
        /// A missing key, a null Data, a blank value and the literal string "null" all come back as
        /// null, so callers can treat them alike with ??.
        /// </summary>
        public string Text(string key)
        {
            return Data != null && Data.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) && v != "null"
                ? v
                : null;
        }

        /// <summary>
        /// Parsed with the invariant culture, so "2.5" reads as 2.5 on any machine. "2,5" fails and
        /// gives null, and "1e3" gives 1000.
        /// </summary>
        public double? Number(string key) =>
            double.TryParse(Text(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
    }
}
