namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The compliance modes an export can be assessed against. Stable keys; Tunisian
    /// organic (law 99-30) sits beside EU 2018/848 as a first-class mode.
    /// </summary>
    public static class AuditStandards
    {
        /// <summary>
        /// These strings are what gets saved in ManagementSettings.Audits, so renaming one orphans
        /// every saved selection.
        /// </summary>
        public const string GlobalGap = "globalgap";
        public const string OrganicEu = "organic_eu";
        public const string OrganicTunisia = "organic_tn";
        public const string ExportBuyer = "export_buyer";

        /// <summary>The fixed set, in display order.</summary>
        public static readonly string[] All =
        {
            GlobalGap, OrganicEu, OrganicTunisia, ExportBuyer
        };

        /// <summary>
        /// An unknown key comes back as itself rather than as a generic label, so a stored mode not
        /// listed here still shows.
        /// </summary>
        public static string Label(string key)
        {
            switch (key)
            {
                case GlobalGap:      return "GlobalG.A.P.";
                case OrganicEu:      return "Organic (EU 2018/848)";
                case OrganicTunisia: return "Organic (Tunisia, law 99-30)";
                case ExportBuyer:    return "Export buyer traceability";
                default:             return key;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match. GlobalGap, ExportBuyer and unknown keys are never organic.
        /// </summary>
        public static bool IsOrganic(string key)
        {
            return key == OrganicEu || key == OrganicTunisia;
        }
    }
}
