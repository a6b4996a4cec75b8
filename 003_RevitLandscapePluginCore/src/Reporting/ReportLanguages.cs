/*
 * Maps report languages to lowercase two-letter codes and a text direction, and parses codes back,
 * with English as the fallback in both directions.
 */
namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// The language a report is written in. The two-letter names are the same values under the
    /// language codes, so either spelling picks the same language.
    /// </summary>
    public enum ReportLanguage
    {
        English,
        French,
        Arabic,
        Spanish,
        /// <summary>
        /// The aliases share the underlying numbers of the full names, so a comparison or switch
        /// case on English, French, Arabic or Spanish also matches En, Fr, Ar or Es.
        /// </summary>
        En = English,
        Fr = French,
        Ar = Arabic,
        Es = Spanish,
    }

    public static class ReportLanguages
    {
        /// <summary>
        /// English has no case of its own: it falls through to "en", as does any number cast to the
        /// enum that is none of the four defined values.
        /// </summary>
        public static string Code(ReportLanguage language)
        {
            switch (language)
            {
                case ReportLanguage.Spanish:
                    return "es";
                case ReportLanguage.French:
                    return "fr";
                case ReportLanguage.Arabic:
                    return "ar";
            }

            return "en";
        }

        public static string Direction(ReportLanguage language)
        {
            // Only Arabic is right-to-left; every other value, including undefined ones, gives
            // "ltr".
            return language == ReportLanguage.Arabic ? "rtl" : "ltr";
        }

        public static ReportLanguage FromCode(string code)
        {
            // A null code becomes empty, and codes are trimmed and lowercased, so " FR " gives
            // French; empty or unrecognised codes give English. FromCode(Code(x)) returns x for
            // each of the four languages.
            switch ((code ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "ar":
                    return ReportLanguage.Arabic;
                case "fr":
                    return ReportLanguage.French;
                case "es":
                    return ReportLanguage.Spanish;
                default:
                    return ReportLanguage.English;
            }
        }
    }
}
