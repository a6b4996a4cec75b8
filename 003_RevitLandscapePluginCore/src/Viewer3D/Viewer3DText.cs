/*
 * Turns the English strings produced by the 3D-report code into French, Arabic or Spanish for
 * display, and leaves English as it is. Each public entry point first passes the language through
 * Norm, so any code starting with fr, ar or es selects that language, and everything else, null
 * included, becomes English. Dates and month names come from fixed twelve-entry month tables.
 * Chart titles are recognised by an ordered list of anchored patterns that carry numbers, dates
 * and scenario names across. Units, issue messages and factor labels are key lookups, with Spanish
 * kept in separate tables that are consulted whenever the language is es.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitLandscapePlugin.Core.Viewer3D
{
    /// <summary>
    /// Localisation of the strings the 3D-report panels compute and display: the page headers, detail
    /// titles and units, the validation messages, and the labels on the per-cell model data.
    /// </summary>
    public static class Viewer3DText
    {
        /// <summary>
        /// Month indexes this table from 0 to 11, so the names must stay in calendar order.
        /// </summary>
        static readonly string[] MonthsFr = {"janvier", "février", "mars", "avril", "mai", "juin",
            "juillet", "août", "septembre", "octobre", "novembre", "décembre"};

        /// <summary>
        /// Arabic month names in the same calendar order as the other tables, which Month indexes
        /// with the same clamped position.
        /// </summary>
        static readonly string[] MonthsAr = {"جانفي", "فيفري", "مارس", "أفريل", "ماي", "جوان",
            "جويلية", "أوت", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر"};

        static readonly string[] MonthsEs = {"enero", "febrero", "marzo", "abril", "mayo", "junio",
            "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"};

        /// <summary>
        /// MonthNames holds thirteen entries, the last one empty for thirteen-month calendars, so
        /// Take(12) drops it and the table lines up with the others. DayMonth also searches this
        /// table to recognise English month names inside titles.
        /// </summary>
        static readonly string[] MonthsEn = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).ToArray();

        /// <summary>Reduces a language code to "fr", "ar", "es" or "en".</summary>
        public static string Norm(string lang)
        {
            // Null is read as English, and trimming and lower-casing make input like " FR-ca "
            // compare as "fr-ca".
            var code = (lang ?? "en").Trim().ToLowerInvariant();
            // These are prefix tests, so regional codes such as "fr-CA", "ar-DZ" or "es-MX" fold
            // into their base language, while "de" or an empty string ends up as "en".
            if (code.StartsWith("fr")) return "fr";
            if (code.StartsWith("ar")) return "ar";
            if (code.StartsWith("es")) return "es";
            return "en";
        }

        public static string Month(int month, string lang)
        {
            // Clamps the month before indexing, so out-of-range input never throws: 0 or a
            // negative month gives January, and 14 gives i = 11, December.
            var i = Math.Max(1, Math.Min(12, month)) - 1;
            switch (Norm(lang))
            {
                case "fr": return MonthsFr[i];
                case "ar": return MonthsAr[i];
                case "es": return MonthsEs[i];
                default: return MonthsEn[i];
            }
        }

        /// <summary>English keeps its own .NET spelling ("8 January 2026"); French, Arabic and Spanish
        /// get the recognisable local form.</summary>
        public static string Date(DateTime date, string lang)
        {
            var l = Norm(lang);
            // French and Arabic share the day-month-year order with a local month name, so 8
            // January 2026 in French gives "8 janvier 2026".
            if (l == "fr") return $"{date.Day} {Month(date.Month, l)} {date.Year}";
            if (l == "ar") return $"{date.Day} {Month(date.Month, l)} {date.Year}";
            // Spanish joins the parts with "de", so the same date gives "8 de enero de 2026".
            if (l == "es") return $"{date.Day} de {Month(date.Month, l)} de {date.Year}";
            // The invariant culture keeps English month names whatever the machine's culture is.
            // The single "d" prints the day without a leading zero.
            return date.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        }

        public static string Subtitle(int plants, DateTime date, string lang)
        {
            // Each language joins the plant count and the localised date with a middle dot; for
            // example, 12 plants on 8 January 2026 in Spanish gives "12 plantas · 8 de enero de
            // 2026". Date receives the raw language and normalises it again.
            switch (Norm(lang))
            {
                case "fr": return $"{plants} plantes · {Date(date, lang)}";
                case "ar": return $"{plants} نبتة · {Date(date, lang)}";
                case "es": return $"{plants} plantas · {Date(date, lang)}";
                default: return $"{plants} plants · {Date(date, lang)}";
            }
        }

        // --- Titles, units and the validation wording ---

        static readonly Dictionary<string, (string Fr, string Ar)> Words = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys are case-insensitive, so "pruning" and "Pruning" both hit. Each entry pairs the
            // French and Arabic forms that Word puts in place of scenario and task names inside
            // titles.
            ["Pessimistic"] = ("Pessimiste", "متشائم"),
            ["Typical"] = ("Typique", "عادي"),
            ["Optimistic"] = ("Optimiste", "متفائل"),
            ["Pruning"] = ("taille", "التقليم"),
            ["harvest"] = ("récolte", "الجني"),
            ["spraying"] = ("traitements", "الرش"),
            ["soil"] = ("sol", "التربة"),
            ["leaves"] = ("feuilles", "الأوراق"),
            ["mowing"] = ("tonte", "جز العشب"),
            ["irrigation"] = ("irrigation", "الري"),
            ["fertilizing"] = ("fertilisation", "التسميد"),
        };

        /// <summary>
        /// The Spanish counterpart with the same keys. Word checks only this table when the
        /// language is Spanish, so a word missing here stays in English even if Words has it.
        /// </summary>
        static readonly Dictionary<string, string> WordsEs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Pessimistic"] = "Pesimista", ["Typical"] = "Típico", ["Optimistic"] = "Optimista",
            ["Pruning"] = "poda", ["harvest"] = "cosecha", ["spraying"] = "tratamientos",
            ["soil"] = "suelo", ["leaves"] = "hojas", ["mowing"] = "siega",
            ["irrigation"] = "riego", ["fertilizing"] = "abonado",
        };

        /// <summary>A single word from a title, trimmed, in the given language; unknown words stay as they are.</summary>
        static string Word(string w, string lang)
        {
            // Trimming matters because titles are split on ',' before this is called, which leaves
            // leading spaces such as " harvest".
            var key = w.Trim();
            if (Norm(lang) == "es") return WordsEs.TryGetValue(key, out var es) ? es : key;
            // Any language other than fr that reaches this line gets the Arabic form. Callers only
            // arrive here with fr or ar, because Title returns early for English.
            if (!Words.TryGetValue(key, out var t)) return key;
            return Norm(lang) == "fr" ? t.Fr : t.Ar;
        }

        /// <summary>Detail titles, keeping the numbers in position.</summary>
        static readonly (Regex Re, Func<Match, string, string> Make)[] Titles =
        {
            (new Regex(@"^Water Demand \(week (\d+), mm/week\)$"),
                (m, l) => l == "fr" ? $"Besoin en eau (semaine {m.Groups[1].Value}, mm/semaine)" : $"الاحتياج المائي (الأسبوع {m.Groups[1].Value}، مم/أسبوع)"),
            (new Regex(@"^Water Uptake \(soil depletion\) \(week (\d+), mm/week\)$"),
                (m, l) => l == "fr" ? $"Prélèvement d'eau (épuisement du sol) (semaine {m.Groups[1].Value}, mm/semaine)" : $"امتصاص الماء (استنزاف التربة) (الأسبوع {m.Groups[1].Value}، مم/أسبوع)"),
            (new Regex(@"^Daily Light Integral, (.+) \(mol/m2/day\)$"),
                (m, l) => l == "fr" ? $"Lumière journalière intégrée, {DayMonth(m.Groups[1].Value, l)} (mol/m²/jour)" : $"مجموع الضوء اليومي، {DayMonth(m.Groups[1].Value, l)} (مول/م²/يوم)"),
            (new Regex(@"^Direct-sun hours, (.+)$"),
                (m, l) => l == "fr" ? $"Heures de soleil direct, {DayMonth(m.Groups[1].Value, l)}" : $"ساعات الشمس المباشرة، {DayMonth(m.Groups[1].Value, l)}"),
            (new Regex(@"^Shade hours, (.+) \((.+)\)$"),
                (m, l) => l == "fr" ? $"Heures d'ombre, {m.Groups[1].Value} ({DayMonth(m.Groups[2].Value, l)})" : $"ساعات الظل، {m.Groups[1].Value} ({DayMonth(m.Groups[2].Value, l)})"),
            (new Regex(@"^Nitrogen to Apply \(kg N/sqm/yr\)$"),
                (m, l) => l == "fr" ? "Azote à apporter (kg N/m²/an)" : "الآزوت الواجب إضافته (كغ N/م²/سنة)"),
            (new Regex(@"^Root Competition \(root systems reaching this cell\)$"),
                (m, l) => l == "fr" ? "Concurrence racinaire (systèmes racinaires atteignant cette cellule)" : "تنافس الجذور (عدد المجاميع الجذرية في هذه الخلية)"),
            (new Regex(@"^All tasks - intervention intensity$"),
                (m, l) => l == "fr" ? "Toutes les tâches - intensité d'intervention" : "كل الأشغال - كثافة التدخل"),
            (new Regex(@"^(.+) only - intervention intensity$"),
                (m, l) => (l == "fr" ? $"{string.Join(", ", m.Groups[1].Value.Split(',').Select(w => Word(w, l)))} seulement - intensité d'intervention"
                                     : $"{string.Join("، ", m.Groups[1].Value.Split(',').Select(w => Word(w, l)))} فقط - كثافة التدخل")),
            (new Regex(@"^Wind shelter - % of the open wind at 2 m$"),
                (m, l) => l == "fr" ? "Abri du vent - % du vent libre à 2 m" : "الحماية من الرياح - % من الرياح المكشوفة على ارتفاع 2 م"),
            (new Regex(@"^Pollen coverage index - (.+)$"),
                (m, l) => l == "fr" ? $"Indice de couverture pollinique - {m.Groups[1].Value}" : $"مؤشر تغطية حبوب اللقاح - {m.Groups[1].Value}"),
            (new Regex(@"^Root-zone salinity ECe \(scenario (.+)\)$"),
                (m, l) => l == "fr" ? $"Salinité de la zone racinaire CEe (scénario {m.Groups[1].Value})" : $"ملوحة منطقة الجذور ECe (السيناريو {m.Groups[1].Value})"),
            (new Regex(@"^Root-zone salinity ECe, (\d{4}) \(scenario (.+)\)$"),
                (m, l) => l == "fr" ? $"Salinité de la zone racinaire CEe, {m.Groups[1].Value} (scénario {m.Groups[2].Value})" : $"ملوحة منطقة الجذور ECe، {m.Groups[1].Value} (السيناريو {m.Groups[2].Value})"),
            (new Regex(@"^Yield loss from salt, (\d{4}) \(scenario (.+)\)$"),
                (m, l) => l == "fr" ? $"Perte de rendement due au sel, {m.Groups[1].Value} (scénario {m.Groups[2].Value})" : $"فقد المحصول بسبب الملوحة، {m.Groups[1].Value} (السيناريو {m.Groups[2].Value})"),
            (new Regex(@"^Yield (\d{4}) \(year (\d+)\) - (.+)$"),
                (m, l) => l == "fr" ? $"Rendement {m.Groups[1].Value} (année {m.Groups[2].Value}) - {Word(m.Groups[3].Value, l)}" : $"المحصول {m.Groups[1].Value} (السنة {m.Groups[2].Value}) - {Word(m.Groups[3].Value, l)}"),
        };

        /// <summary>
        /// Uses the same patterns in the same order as the French–Arabic list, but every builder
        /// writes Spanish only, and Title picks this list for es. The patterns are case-sensitive
        /// and anchored at both ends, so a title with extra text or different casing matches
        /// nothing and comes back unchanged.
        /// </summary>
        static readonly (Regex Re, Func<Match, string, string> Make)[] TitlesEs =
        {
            (new Regex(@"^Water Demand \(week (\d+), mm/week\)$"), (m, l) => $"Demanda de agua (semana {m.Groups[1].Value}, mm/semana)"),
            (new Regex(@"^Water Uptake \(soil depletion\) \(week (\d+), mm/week\)$"), (m, l) => $"Absorción de agua (agotamiento del suelo) (semana {m.Groups[1].Value}, mm/semana)"),
            (new Regex(@"^Daily Light Integral, (.+) \(mol/m2/day\)$"), (m, l) => $"Integral de luz diaria, {DayMonth(m.Groups[1].Value, l)} (mol/m²/día)"),
            (new Regex(@"^Direct-sun hours, (.+)$"), (m, l) => $"Horas de sol directo, {DayMonth(m.Groups[1].Value, l)}"),
            (new Regex(@"^Shade hours, (.+) \((.+)\)$"), (m, l) => $"Horas de sombra, {m.Groups[1].Value} ({DayMonth(m.Groups[2].Value, l)})"),
            (new Regex(@"^Nitrogen to Apply \(kg N/sqm/yr\)$"), (m, l) => "Nitrógeno por aplicar (kg N/m²/año)"),
            (new Regex(@"^Root Competition \(root systems reaching this cell\)$"), (m, l) => "Competencia radicular (sistemas radiculares que llegan a esta celda)"),
            (new Regex(@"^All tasks - intervention intensity$"), (m, l) => "Todas las tareas - intensidad de intervención"),
            (new Regex(@"^(.+) only - intervention intensity$"), (m, l) => $"Solo {string.Join(", ", m.Groups[1].Value.Split(',').Select(w => Word(w, l)))} - intensidad de intervención"),
            (new Regex(@"^Wind shelter - % of the open wind at 2 m$"), (m, l) => "Abrigo del viento - % del viento abierto a 2 m"),
            (new Regex(@"^Pollen coverage index - (.+)$"), (m, l) => $"Índice de cobertura de polen - {m.Groups[1].Value}"),
            (new Regex(@"^Root-zone salinity ECe \(scenario (.+)\)$"), (m, l) => $"Salinidad de la zona radicular CEe (escenario {m.Groups[1].Value})"),
            (new Regex(@"^Root-zone salinity ECe, (\d{4}) \(scenario (.+)\)$"), (m, l) => $"Salinidad de la zona radicular CEe, {m.Groups[1].Value} (escenario {m.Groups[2].Value})"),
            (new Regex(@"^Yield loss from salt, (\d{4}) \(scenario (.+)\)$"), (m, l) => $"Pérdida de rendimiento por la sal, {m.Groups[1].Value} (escenario {m.Groups[2].Value})"),
            (new Regex(@"^Yield (\d{4}) \(year (\d+)\) - (.+)$"), (m, l) => $"Rendimiento {m.Groups[1].Value} (año {m.Groups[2].Value}) - {Word(m.Groups[3].Value, l)}"),
        };

        /// <summary>
        /// Unit keys are case-insensitive, and both "mm/wk" and "mm/week" map to the same short
        /// form.
        /// </summary>
        static readonly Dictionary<string, (string Fr, string Ar)> UnitWords = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["mm/wk"] = ("mm/sem.", "مم/أسبوع"), ["mm/week"] = ("mm/sem.", "مم/أسبوع"),
            ["kg/sqm/yr"] = ("kg/m²/an", "كغ/م²/سنة"), ["h"] = ("h", "س"),
            ["mol/m2/d"] = ("mol/m²/j", "مول/م²/يوم"), ["worker-h/m2/yr"] = ("h-ouvrier/m²/an", "ساعة عمل/م²/سنة"),
            ["t/ha"] = ("t/ha", "طن/هك"), ["CI"] = ("IC", "مؤشر"),
        };

        /// <summary>
        /// Spanish unit forms, looked up in place of UnitWords when the language is es.
        /// </summary>
        static readonly Dictionary<string, string> UnitWordsEs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mm/wk"] = "mm/sem.", ["mm/week"] = "mm/sem.", ["kg/sqm/yr"] = "kg/m²/año",
            ["h"] = "h", ["mol/m2/d"] = "mol/m²/d", ["worker-h/m2/yr"] = "h-trabajador/m²/año",
            ["t/ha"] = "t/ha", ["CI"] = "IC",
        };

        /// <summary>Localises a chart title. Unknown titles are returned untouched; English is too.</summary>
        public static string Title(string title, string lang)
        {
            var l = Norm(lang);
            // English titles and blank titles, null included, are returned exactly as given.
            if (l == "en" || string.IsNullOrWhiteSpace(title)) return title;
            // The first pattern that matches wins, so the list order decides any title two
            // patterns could both accept. For example, "Pruning, harvest only - intervention
            // intensity" becomes "taille, récolte seulement - intensité d'intervention" in French,
            // "Solo poda, cosecha - intensidad de intervención" in Spanish, and the Arabic form
            // joined with "، ".
            foreach (var item in l == "es" ? TitlesEs : Titles)
            {
                // Matching runs on the trimmed title, but a title that matches nothing is returned
                // untrimmed, as it came in.
                var m = item.Re.Match(title.Trim());
                if (m.Success) return item.Make(m, l);
            }
            return title;
        }

        /// <summary>Localises a chart's unit, or returns it untouched.</summary>
        public static string Units(string units, string lang)
        {
            var l = Norm(lang);
            if (l == "es")
                return !string.IsNullOrWhiteSpace(units) && UnitWordsEs.TryGetValue(units.Trim(), out var u) ? u : units;
            // English, blank or unlisted units come back unchanged. A listed unit falls through to
            // the French or Arabic form, since only those two languages remain here.
            if (l == "en" || string.IsNullOrWhiteSpace(units) || !UnitWords.TryGetValue(units.Trim(), out var w)) return units;
            return l == "fr" ? w.Fr : w.Ar;
        }

        /// <summary>
        /// This table uses the default comparer, so issue keys are case-sensitive, unlike the other
        /// lookup tables. Each entry holds composite-format templates whose {0}, {1} and {2}
        /// placeholders are filled from the args passed to Issue.
        /// </summary>
        static readonly Dictionary<string, (string En, string Fr, string Ar)> Issues = new Dictionary<string, (string, string, string)>
        {
            ["roots"] = ("Roots overlap {0} % with {1}", "Racines superposées à {0} % avec {1}", "تداخل الجذور {0} % مع {1}"),
            ["canopy"] = ("Canopy touches {0}", "La couronne touche {0}", "التاج يلامس {0}"),
            ["light.unsuitable"] = ("Unsuitable light", "Lumière inadaptée", "إضاءة غير مناسبة"),
            ["light.marginal"] = ("Marginal light", "Lumière limite", "إضاءة حدّية"),
            ["light.hours"] = ("{0} h of direct sun a day, needs {1} h", "{0} h de soleil direct par jour, besoin {1} h", "{0} س من الشمس المباشرة يومياً، يحتاج {1} س"),
            ["nutrients.short"] = ("Likely short of {0}", "Carence probable en {0}", "نقص محتمل في {0}"),
            ["nutrients.watch"] = ("Watch {0}", "À surveiller : {0}", "للمراقبة: {0}"),
            ["site.unsuitable"] = ("Site unsuitable: {0}", "Site inadapté : {0}", "الموقع غير مناسب: {0}"),
            ["site.stressful"] = ("Site stressful: {0}", "Site contraignant : {0}", "الموقع مُجهِد: {0}"),
            ["wind.damage"] = ("Likely wind damage", "Dégâts de vent probables", "أضرار محتملة من الرياح"),
            ["wind.risk"] = ("At risk from wind", "Exposé au vent", "معرّض لخطر الرياح"),
            ["wind.breakage"] = ("breakage", "casse", "انكسار"),
            ["wind.uprooting"] = ("uprooting", "déracinement", "اقتلاع"),
            ["pollination.little"] = ("Little pollen reaches it (coverage index {0})", "Peu de pollen l'atteint (indice de couverture {0})", "يصله القليل من حبوب اللقاح (مؤشر التغطية {0})"),
            ["salinity.above"] = ("Root-zone salinity {0} dS/m above its threshold ({1}): about {2} % of the yield lost", "Salinité racinaire {0} dS/m au-dessus du seuil ({1}) : environ {2} % du rendement perdu", "ملوحة منطقة الجذور {0} dS/m فوق العتبة ({1}): يُفقد حوالي {2} % من المحصول"),
            ["salinity.approaching"] = ("Root-zone salinity {0} dS/m approaching its threshold ({1}): plan a leaching irrigation", "Salinité racinaire {0} dS/m proche du seuil ({1}) : prévoir un lessivage", "ملوحة منطقة الجذور {0} dS/m تقترب من العتبة ({1}): برمج رية غسيل"),
            ["salinity.sodic"] = ("Sodic soil: ESP {0} % - plan gypsum", "Sol sodique : ESP {0} % - prévoir du gypse", "تربة صودية: نسبة الصوديوم المتبادل {0} % - برمج الجبس"),
            ["salinity.dying"] = ("About {0} % of this group may have died from salt by now", "Environ {0} % de ce groupe a pu mourir du sel à cette date", "قد يكون حوالي {0} % من هذه المجموعة قد مات بسبب الملوحة"),
            ["salinity.dead"] = ("Likely dead from salt", "Probablement mort à cause du sel", "على الأرجح ميت بسبب الملوحة"),
            ["pollination.weak"] = ("Weak pollination (coverage index {0})", "Pollinisation faible (indice de couverture {0})", "تلقيح ضعيف (مؤشر التغطية {0})"),
        };

        /// <summary>
        /// Spanish templates for the same twenty keys, with the placeholders in the same positions
        /// so the same args fit.
        /// </summary>
        static readonly Dictionary<string, string> IssuesEs = new Dictionary<string, string>
        {
            ["roots"] = "Raíces solapadas un {0} % con {1}", ["canopy"] = "La copa toca {0}",
            ["light.unsuitable"] = "Luz inadecuada", ["light.marginal"] = "Luz al límite",
            ["light.hours"] = "{0} h de sol directo al día, necesita {1} h", ["nutrients.short"] = "Probable falta de {0}",
            ["nutrients.watch"] = "Vigilar: {0}", ["site.unsuitable"] = "Sitio inadecuado: {0}",
            ["site.stressful"] = "Sitio exigente: {0}", ["wind.damage"] = "Daño por viento probable",
            ["wind.risk"] = "En riesgo por el viento", ["wind.breakage"] = "rotura", ["wind.uprooting"] = "arranque",
            ["pollination.little"] = "Le llega poco polen (índice de cobertura {0})",
            ["salinity.above"] = "Salinidad radicular {0} dS/m por encima de su umbral ({1}): se pierde alrededor del {2} % del rendimiento",
            ["salinity.approaching"] = "Salinidad radicular {0} dS/m cerca de su umbral ({1}): prevea un riego de lavado",
            ["salinity.sodic"] = "Suelo sódico: PSI {0} % - prevea yeso", ["salinity.dying"] = "Alrededor del {0} % de este grupo puede haber muerto por la sal a esta fecha",
            ["salinity.dead"] = "Probablemente muerto por la sal", ["pollination.weak"] = "Polinización débil (índice de cobertura {0})",
        };

        /// <summary>Renders an issue in the report language. Unknown keys come back as themselves, and an
        /// unknown language as English - so an older payload still reads correctly.</summary>
        public static string Issue(string key, string lang, params object[] args)
        {
            // A key must exist in Issues even for Spanish output. An unknown key is returned as
            // the key itself and any args are ignored.
            if (!Issues.TryGetValue(key, out var t)) return key;
            var l = Norm(lang);
            // Spanish uses IssuesEs when the key is there. A key missing from it falls through the
            // French and Arabic tests and ends as English.
            var text = l == "es" && IssuesEs.TryGetValue(key, out var es) ? es : l == "fr" ? t.Fr : l == "ar" ? t.Ar : t.En;
            // Formatting uses the invariant culture, so decimals print with a point in every
            // language: Issue("light.hours", "es", 4.5, 6) gives "4.5 h de sol directo al día,
            // necesita 6 h". With no args the template is returned raw, placeholders included.
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }

        /// <summary>
        /// Factor keys are case-insensitive and mix snake_case site factors with capitalised
        /// nutrient names. All three forms are stored so one lookup serves English too.
        /// </summary>
        static readonly Dictionary<string, (string En, string Fr, string Ar)> Factors = new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["soil_type"] = ("soil type", "type de sol", "نوع التربة"),
            ["soil_depth"] = ("soil depth", "profondeur du sol", "عمق التربة"),
            ["drainage"] = ("drainage", "drainage", "الصرف"),
            ["compaction"] = ("compaction", "tassement", "انضغاط التربة"),
            ["soil_ph"] = ("soil pH", "pH du sol", "حموضة التربة"),
            ["soil_salinity"] = ("soil salinity", "salinité du sol", "ملوحة التربة"),
            ["water_salinity"] = ("water salinity", "salinité de l'eau", "ملوحة الماء"),
            ["light"] = ("light", "lumière", "الإضاءة"),
            ["temp_min"] = ("winter cold", "froid hivernal", "برد الشتاء"),
            ["temp_max"] = ("summer heat", "chaleur estivale", "حرارة الصيف"),
            ["thermal_shock"] = ("day-night swings", "écarts jour-nuit", "الفارق الحراري بين النهار والليل"),
            ["humidity"] = ("air humidity", "humidité de l'air", "رطوبة الهواء"),
            ["chilling"] = ("winter chill", "besoin en froid", "ساعات البرودة"),
            ["Phosphorus"] = ("phosphorus", "phosphore", "الفسفور"),
            ["Potassium"] = ("potassium", "potassium", "البوتاسيوم"),
            ["Iron"] = ("iron", "fer", "الحديد"),
            ["Nitrogen"] = ("nitrogen", "azote", "الآزوت"),
        };

        /// <summary>
        /// Spanish factor labels, checked before Factors only when the language is es.
        /// </summary>
        static readonly Dictionary<string, string> FactorsEs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["soil_type"] = "tipo de suelo", ["soil_depth"] = "profundidad del suelo",
            ["drainage"] = "drenaje", ["compaction"] = "compactación", ["soil_ph"] = "pH del suelo",
            ["soil_salinity"] = "salinidad del suelo", ["water_salinity"] = "salinidad del agua",
            ["light"] = "luz", ["temp_min"] = "frío invernal", ["temp_max"] = "calor de verano",
            ["thermal_shock"] = "oscilaciones día-noche", ["humidity"] = "humedad del aire",
            ["chilling"] = "horas de frío", ["Phosphorus"] = "fósforo", ["Potassium"] = "potasio",
            ["Iron"] = "hierro", ["Nitrogen"] = "nitrógeno",
        };

        /// <summary>A flag or factor key as a readable label. Unknown keys fall back to their own words
        /// with underscores as spaces.</summary>
        public static string Factor(string key, string lang)
        {
            // Null or empty keys are returned unchanged before the Replace call further down is
            // reached.
            if (string.IsNullOrEmpty(key)) return key;
            // A Spanish request for a key missing here but present in Factors falls through and
            // gets the English label.
            if (Norm(lang) == "es" && FactorsEs.TryGetValue(key, out var es)) return es;
            if (Factors.TryGetValue(key, out var t))
            {
                // Every language except French and Arabic, including Spanish that reached this
                // point, gets the English label.
                var l = Norm(lang);
                return l == "fr" ? t.Fr : l == "ar" ? t.Ar : t.En;
            }
            // Unknown keys only lose their underscores, so "frost_pocket" becomes "frost pocket"
            // in every language.
            return key.Replace('_', ' ');
        }

        /// <summary>Arabic's comma mark ("، "), for joining a year's nutrients and the like;
        /// every other language gets ", ".</summary>
        public static string Comma(string lang) => Norm(lang) == "ar" ? "، " : ", ";

        /// <summary>Localises a "day month" fragment such as "21 June" or "Jun 21". Returns the text
        /// untouched when it does not match that shape.</summary>
        static string DayMonth(string text, string lang)
        {
            // Accepts two shapes: day then name, as in "21 June" (groups 1 and 2), or name then
            // day, as in "Jun 21" or "Jun. 21" (groups 3 and 4). Only ASCII letters and a one- or
            // two-digit day are allowed.
            var m = Regex.Match(text.Trim(), @"^(?:(\d{1,2})\s+([A-Za-z]+)|([A-Za-z]+)\.?\s+(\d{1,2}))$");
            if (!m.Success) return text;
            var day = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[4].Value;
            var name = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            // The name must be at least three letters long and a prefix of an English month name,
            // and the first such month is taken. So "Jun" gives June at index 5, "Mar" gives
            // March, and "Ma" is rejected.
            var i = Array.FindIndex(MonthsEn, x => x.StartsWith(name, StringComparison.OrdinalIgnoreCase) && name.Length >= 3);
            // Output always puts the day first, and the day is parsed to drop any leading zero, so
            // "Jun 05" in French becomes "5 juin". An unrecognised month name returns the original
            // text.
            return i < 0 ? text : $"{int.Parse(day, CultureInfo.InvariantCulture)} {Month(i + 1, lang)}";
        }
    }
}
