/*
 * Defines the visit-kind keys and the record for one farm visit, with who came, where, why, what
 * they found, what it cost and any follow-up. VisitKinds holds stable lower-case string keys, and
 * Label turns a key into its display name. FarmVisit stores its kind as one of those keys; a new
 * visit starts with the Other key. Every new visit gets a fresh id from Worker.NewId.
 */
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Management
{
    public static class VisitKinds
    {
        public const string Engineer = "engineer";
        public const string Authority = "authority";
        public const string PumpTechnician = "pump_technician";
        public const string SolarTechnician = "solar_technician";
        public const string IrrigationTechnician = "irrigation_technician";
        public const string Agronomist = "agronomist";
        public const string Supplier = "supplier";
        public const string Other = "other";

        /// <summary>
        /// The eight keys in declaration order; Label has a case for each of them.
        /// </summary>
        public static readonly string[] All =
        {
            Engineer, Authority, PumpTechnician, SolarTechnician,
            IrrigationTechnician, Agronomist, Supplier, Other
        };

        public static string Label(string kind)
        {
            switch (kind)
            {
                case Engineer: return "Engineer";
                case Authority: return "Authority";
                case PumpTechnician: return "Pump technician";
                case SolarTechnician: return "Solar technician";
                case IrrigationTechnician: return "Irrigation technician";
                case Agronomist: return "Agronomist";
                case Supplier: return "Supplier";
                // Other, null and any unrecognised key all fall through to "Other", so an unknown
                // stored kind never shows its raw text. AuditStandards.Label, by contrast, returns
                // an unknown key as it is.
                default: return "Other";
            }
        }
    }

    /// <summary>
    /// A visit to the farm — the engineer, an authority, a pump/solar/irrigation
    /// technician, an agronomist. Keeps visits, names, findings, and cost.
    /// </summary>
    public sealed class FarmVisit
    {
        /// <summary>
        /// A new 32-character hex GUID is created for each instance; assigning Id replaces it.
        /// </summary>
        public string Id { get; set; } = Worker.NewId();
        public string Date { get; set; }
        public string Kind { get; set; } = VisitKinds.Other;
        public string Name { get; set; }
        public string Company { get; set; }
        public string ZoneId { get; set; }
        public string Reason { get; set; }
        public string Findings { get; set; }
        /// <summary>
        /// Nullable, so a cost that was never entered stays distinct from a cost of zero.
        /// </summary>
        public double? Cost { get; set; }

        /// <summary>Optional follow-up date, yyyy-MM-dd. Empty = none.</summary>
        public string NextDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new visit never has null Photos.
        /// </summary>
        public List<string> Photos { get; set; } = new List<string>();

        /// <summary>
        /// Set once this visit has been adopted into the farm's shared cloud log.
        /// </summary>
        public bool OnCloud { get; set; }
    }
}
