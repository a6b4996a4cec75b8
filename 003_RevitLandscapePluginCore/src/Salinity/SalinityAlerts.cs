/*
 * Turns the yearly results of a salinity run into a short list of plain-language warnings in
 * English, French or Arabic. For walks run.Years in their stored order and checks each year
 * against limits from the response and, for leaching, the optional irrigation schedule. The local
 * Once keeps only the first alert of each key, so each message names the earliest year that
 * tripped it. The foliar check runs once after the loop. T picks and fills a template from Texts,
 * N formats the numbers, and the list comes back sorted by severity, then year.
 */
namespace RevitLandscapePlugin.Core.Salinity;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>A plain-language, seasonally aware warning raised from a salinity run.</summary>
public sealed class SalinityAlert
{
    /// <summary>
    /// Always one of the keys of Texts; Once compares it to keep a single alert per key.
    /// </summary>
    public string Key { get; set; }             // the message template (used to de-duplicate)
    /// <summary>
    /// For assigns only 1, 2 or 3, and the returned list is sorted on it, highest first.
    /// </summary>
    public int Severity { get; set; }           // 1 information, 2 warning, 3 severe
    /// <summary>
    /// The foliar alert has no year of its own and is stored with 1.
    /// </summary>
    public int Year { get; set; }               // the first simulated year the message concerns
    public string Text { get; set; }            // the rendered message

    public SalinityAlert() { }
}

/// <summary>
/// Turns a run's diagnostics into early, actionable warnings - most usefully
/// BEFORE the damage is irreversible: a rising root-zone ECe while the soil
/// can still be leached, a sodifying soil while gypsum is still cheap, a
/// seasonal foliar spray in a persistently saline climate.
/// </summary>
public static class SalinityAlerts
{
    /// <summary>
    /// The three templates of a key share their placeholders; all but foliar put the year in {0},
    /// and above is the only one that uses four arguments.
    /// </summary>
    static readonly Dictionary<string, (string en, string fr, string ar)> Texts = new()
    {
        ["approaching"] = (
            "Year {0}: root-zone ECe {1} dS/m is approaching the threshold ({2}) - schedule a leaching irrigation before the rainy season.",
            "Année {0} : la CEe de la zone racinaire ({1} dS/m) approche du seuil ({2}) - prévoir une irrigation de lessivage avant la saison des pluies.",
            "السنة {0}: ملوحة منطقة الجذور {1} dS/m تقترب من العتبة ({2}) - برمج رية غسيل قبل موسم الأمطار."),
        ["above"] = (
            "Year {0}: root-zone ECe {1} dS/m is above the threshold ({2}) - about {3} % of the yield is lost; increase the leaching or use fresher water.",
            "Année {0} : CEe {1} dS/m au-dessus du seuil ({2}) - environ {3} % du rendement perdu ; augmenter le lessivage ou utiliser une eau moins salée.",
            "السنة {0}: ملوحة منطقة الجذور {1} dS/m فوق العتبة ({2}) - يُفقد حوالي {3} % من المحصول؛ زِد الغسيل أو استعمل ماءً أقل ملوحة."),
        ["sodic"] = (
            "Year {0}: root-zone ESP {1} % - the soil is turning sodic; plan a gypsum application and watch infiltration.",
            "Année {0} : ESP {1} % - le sol devient sodique ; prévoir un apport de gypse et surveiller l'infiltration.",
            "السنة {0}: نسبة الصوديوم المتبادل {1} % - التربة تصبح صودية؛ برمج إضافة الجبس وراقب تسرّب الماء."),
        ["foliar"] = (
            "Sprinkler water wets the leaves with Na/Cl ({0} meq/L against a limit of {1}) - irrigate at night or switch to drip.",
            "L'aspersion mouille les feuilles avec du Na/Cl ({0} meq/L pour une limite de {1}) - irriguer la nuit ou passer au goutte-à-goutte.",
            "الرش يبلل الأوراق بالصوديوم/الكلور ({0} meq/L مقابل حد {1}) - اسقِ ليلاً أو انتقل إلى التنقيط."),
        ["ions"] = (
            "Year {0}: chloride, sodium or boron in the root zone exceed the species limit (index {1}) - leaf burn likely.",
            "Année {0} : chlorure, sodium ou bore au-dessus de la limite de l'espèce (indice {1}) - brûlures foliaires probables.",
            "السنة {0}: الكلور أو الصوديوم أو البورون في منطقة الجذور فوق حد النوع (المؤشر {1}) - احتراق الأوراق محتمل."),
        ["mortality"] = (
            "Year {0}: about {1} % of the trees may die this year from salt - young trees first.",
            "Année {0} : environ {1} % des arbres peuvent mourir cette année à cause du sel - les jeunes d'abord.",
            "السنة {0}: قد يموت حوالي {1} % من الأشجار هذه السنة بسبب الملوحة - الصغيرة أولاً."),
        ["growth"] = (
            "By year {0} the trees are {1} years behind their normal growth.",
            "En année {0}, les arbres ont {1} ans de retard sur leur croissance normale.",
            "في السنة {0} تتأخر الأشجار {1} سنوات عن نموها العادي."),
        ["leaching"] = (
            "Year {0}: only {1} % of the water leaches below the roots (aimed at {2} %) - salt is building up at depth.",
            "Année {0} : seulement {1} % de l'eau lessive sous les racines (objectif {2} %) - le sel s'accumule en profondeur.",
            "السنة {0}: فقط {1} % من الماء يغسل تحت الجذور (الهدف {2} %) - الأملاح تتراكم في العمق."),
    };

    static string T(string key, string lang, params object[] args)
    {
        // An unknown key throws KeyNotFoundException; every call in For passes a key that exists.
        var set = Texts[key];
        // A null language falls back to English; the prefix test means a tag such as fr-CA selects
        // French, and any language other than fr or ar gets English.
        var l = (lang ?? "en").ToLowerInvariant();
        var template = l.StartsWith("fr") ? set.fr : l.StartsWith("ar") ? set.ar : set.en;
        return string.Format(CultureInfo.InvariantCulture, template, args);
    }

    /// <summary>
    /// Formats with a dot as decimal separator; the default pattern keeps at most one decimal, so
    /// 4.56 gives 4.6 and 4.0 gives 4.
    /// </summary>
    static string N(double v, string f = "0.#") => v.ToString(f, CultureInfo.InvariantCulture);

    public static List<SalinityAlert> For(SalinityRun run, SalinityResponse response,
        IrrigationSchedule? schedule = null, string? lang = null)
    {
        var alerts = new List<SalinityAlert>();
        void Once(string key, int severity, int year, string text)
        {
            if (alerts.Any(a => a.Key == key)) return;    // one message per kind of trouble
            alerts.Add(new SalinityAlert { Key = key, Severity = severity, Year = year, Text = text });
        }
        // Null input yields an empty list rather than an exception.
        if (run == null || response == null) return alerts;

        foreach (var year in run.Years)
        {
            double threshold = response.EceThreshold;
            // Above and approaching exclude each other within one year, but both may be reported
            // from different years. With a threshold of 2.0, an ECe of 1.7 counts as approaching
            // (at least 1.6). An ECe of 2.3 with relative yield 0.7 is above, with severity 3, and
            // the text says 30 % lost.
            if (year.EceRootZone > threshold)
                Once("above", year.RelativeYieldSalt < 0.75 ? 3 : 2, year.Year,
                    T("above", lang!, year.Year, N(year.EceRootZone), N(threshold),
                      N((1.0 - year.RelativeYieldSalt) * 100.0, "0")));
            else if (year.EceRootZone >= 0.8 * threshold)
                Once("approaching", 1, year.Year, T("approaching", lang!, year.Year, N(year.EceRootZone), N(threshold)));

            // A null tolerance falls back to an ESP of 15 %, and equal values do not raise the
            // alert.
            if (year.EspRootZone > (response.EspTolerancePercent ?? 15.0))
                Once("sodic", 2, year.Year, T("sodic", lang!, year.Year, N(year.EspRootZone, "0")));

            if (year.IonToxicityIndex > 0.5)
                Once("ions", year.IonToxicityIndex > 2.0 ? 3 : 2, year.Year,
                    T("ions", lang!, year.Year, N(year.IonToxicityIndex, "0.##")));

            // The probability is a fraction: 0.12 is over 0.05, prints as 12 % and stays at
            // severity 2 because it is not over 0.2.
            if (year.MortalityProbability > 0.05)
                Once("mortality", year.MortalityProbability > 0.2 ? 3 : 2, year.Year,
                    T("mortality", lang!, year.Year, N(year.MortalityProbability * 100.0, "0")));

            if (year.PhysiologicalAge.HasValue && year.AgeLagYears >= 1.0)
                Once("growth", year.AgeLagYears >= 3.0 ? 2 : 1, year.Year,
                    T("growth", lang!, year.Year, N(year.AgeLagYears, "0.#")));

            // planned leaching that came up short: there was irrigation, the soil
            // is near the threshold, and yet little water left the root zone
            double target = schedule?.TargetLeachingFraction ?? 0;
            // Fires only in rule-based mode with a positive target, some irrigation that year,
            // leaching below half the target and ECe over 80 % of the threshold. With a target of
            // 0.15, a leaching fraction of 0.06 qualifies and prints 6 % against 15 %. Without a
            // schedule the mode test is false.
            if (schedule?.Mode == IrrigationMode.RuleBased && target > 0 && year.IrrigationMm > 0 &&
                year.LeachingFraction < target / 2.0 && year.EceRootZone > 0.8 * threshold)
                Once("leaching", 2, year.Year,
                    T("leaching", lang!, year.Year, N(year.LeachingFraction * 100.0, "0"), N(target * 100.0, "0")));
        }

        // The foliar level is compared by enum order, so every level from Moderate upward raises
        // it; only Critical is severe.
        if (run.Foliar != null && run.Foliar.Level >= FoliarLevel.Moderate)
            Once("foliar", run.Foliar.Level == FoliarLevel.Critical ? 3 : 2, 1,
                T("foliar", lang!, N(run.Foliar.DoseMeqPerL), N(run.Foliar.LimitMeqPerL, "0")));

        // OrderBy is stable, so alerts of equal severity and year keep the order in which Once
        // added them.
        return alerts.OrderByDescending(a => a.Severity).ThenBy(a => a.Year).ToList();
    }
}
