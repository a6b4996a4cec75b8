/*
 * Translates English interface strings into the current language and applies them to WPF windows.
 * T resolves a string through exact entries, entries with their trailing punctuation stripped, {n}
 * templates, plant names, ' · '-joined parts and finally the shared report translator, and it
 * memoizes the result. Load rebuilds the tables from ui*.<code>.json files whenever the language
 * code changes. Install hooks class-level Loaded, SizeChanged and popup Opened events so enabled
 * elements pass through Translate. Translate stores the English source and the last shown text in
 * private attached properties, which lets later passes tell a newly assigned value from its own
 * translation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using RevitLandscapePlugin.Core.Reporting;

namespace RevitLandscapePlugin.Services
{
    public static class Tr
    {
        /// <summary>
        /// Left-to-right mark. Wrapping a value in two of these keeps Latin text and digits in
        /// their own order inside right-to-left text, and a leading one is how Arg recognises an
        /// already wrapped value.
        /// </summary>
        private const char Lrm = '\u200E';
        /// <summary>
        /// Language code whose tables are currently loaded; Load compares against it so the tables
        /// are rebuilt only when the code changes.
        /// </summary>
        private static string? _loaded;
        /// <summary>
        /// Set by the first Install call so the class handlers are registered only once.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// English key to translated text, compared ordinally; Load replaces the whole dictionary
        /// rather than editing it.
        /// </summary>
        private static Dictionary<string, string> _exact = new(StringComparer.Ordinal);
        /// <summary>
        /// Templates built from keys containing {n} holes, sorted by their literal length once
        /// loading finishes.
        /// </summary>
        private static List<Template> _templates = new();
        /// <summary>
        /// Cache of T results for the loaded language, keyed by the untrimmed input; Load clears it
        /// on a language change.
        /// </summary>
        private static readonly Dictionary<string, string> Memo = new(StringComparer.Ordinal);
        /// <summary>
        /// Matches a numbered placeholder such as {0} and captures its digits.
        /// </summary>
        private static readonly Regex Hole = new(@"\{(\d+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Localization files may contain comments and trailing commas.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        /// <summary>
        /// Falls back to "en" when LocalizationService reports no language code.
        /// </summary>
        public static string Language => LocalizationService.CurrentLanguageCode ?? "en";
        public static bool Rtl => LocalizationService.CurrentIsRtl;
        public static FlowDirection Flow => Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        /// <summary>
        /// Raised once SetLanguage has retranslated the enabled windows, or straight away when
        /// there is no WPF application.
        /// </summary>
        public static event Action? Changed;

        // LTR data inside Arabic prose keeps its own reading order instead of inheriting
        // the paragraph's.
        private static readonly Regex Arabic = new(@"[؀-ۿ]", RegexOptions.Compiled);
        /// <summary>
        /// Any ASCII letter or digit, used to decide whether a value needs LRM protection.
        /// </summary>
        private static readonly Regex Ltr = new(@"[0-9A-Za-z]", RegexOptions.Compiled);
        /// <summary>
        /// A plus sign followed by digit groups separated by single spaces, such as "+12 345 678".
        /// </summary>
        private static readonly Regex Phone = new(@"\+\d+(?: \d+)+", RegexOptions.Compiled);

        /// <summary>
        /// Returns the English text itself for empty input, for English, or when the language
        /// loaded no entries; only the other cases are memoized.
        /// </summary>
        public static string T(string english)
        {
            if (string.IsNullOrEmpty(english)) return english;
            Load();
            if (Language == "en" || (_exact.Count == 0 && _templates.Count == 0)) return english;

            // " Save" and "Save" are cached as separate entries because the key is not trimmed.
            if (Memo.TryGetValue(english, out var memoized)) return memoized;

            var text = Lookup(english);

            // Number rewriting runs after the lookup, so numbers in translated and untranslated
            // text alike get the French or Spanish separators.
            if (Language == "fr" || Language == "es")
                text = FrenchNumbers(text);

            // A phone number inside Arabic prose would otherwise be reordered by the
            // surrounding right-to-left paragraph, so it is wrapped in LRM marks and trimmed.
            if (Rtl)
                text = Phone.Replace(text, m => Lrm + m.Value.Replace(" ", string.Empty) + Lrm);

            // The cache is dropped whole once it passes 20000 entries, and later calls repopulate
            // it.
            if (Memo.Count > 20000) Memo.Clear();
            Memo[english] = text;
            return text;
        }

        /// <summary>
        /// Rewrites numbers formatted the en-US way into the French convention: grouping
        /// commas become no-break spaces and decimal points become commas. Text without a
        /// period or comma is returned untouched.
        /// </summary>
        public static string FrenchNumbers(string text)
        {
            // Cheap pre-check: without a period or comma, neither number pattern can match.
            if (string.IsNullOrEmpty(text) || text.IndexOfAny(new[] { '.', ',' }) < 0)
                return text;

            // Grouped numbers run first. "1,234,567.5" becomes "1 234 567,5" with no-break spaces,
            // and it no longer contains a period for the decimal pass to touch.
            text = Grouped.Replace(text, m => m.Value.Replace(",", "\u00A0").Replace(".", ","));
            return Decimal.Replace(text, m => m.Value.Replace(".", ","));
        }

        // Grouped thousands (1,234,567.5) and any plain decimal are numbers.
        private static readonly Regex Grouped = new(@"(?<![\d.,])\d{1,3}(?:,\d{3})+(?:\.\d+)?(?![\d,]|\.\d)", RegexOptions.Compiled);
        /// <summary>
        /// Turns a plain decimal such as "3.75" into "3,75". The lookarounds leave "1.2.3" alone:
        /// "1.2" is followed by ".3", and "2.3" is preceded by a period.
        /// </summary>
        private static readonly Regex Decimal = new(@"(?<![\d.,])\d+\.\d+(?![\d]|[.,]\d)", RegexOptions.Compiled);

        /// <summary>
        /// Tries each strategy in turn and stops at the first hit. Matching uses the trimmed text,
        /// and when the input had surrounding whitespace the result is put back with String.Replace
        /// so the whitespace survives.
        /// </summary>
        private static string Lookup(string english)
        {
            var trimmed = english.Trim();

            if (_exact.TryGetValue(trimmed, out var hit))
                return trimmed.Length == english.Length ? hit : english.Replace(trimmed, hit);

            // Trailing punctuation is kept; only the text before it is translated.
            var stripped = trimmed.TrimEnd(':', '.', '…', ' ', '·');
            // Example: "Width:" misses as an exact key, strips to "Width", and if that key exists
            // the colon stays after its translation. The length checks skip text made only of
            // punctuation or text with nothing to strip.
            if (stripped.Length > 0 && stripped.Length < trimmed.Length
                && _exact.TryGetValue(stripped, out hit))
                return english.Replace(stripped, hit);

            foreach (var template in _templates)
            {
                // The anchor is the template's longest literal part; if it is absent the template
                // cannot match, so its regex is not run.
                if (template.Anchor.Length > 0 && trimmed.IndexOf(template.Anchor, StringComparison.Ordinal) < 0)
                    continue;
                // Templates are ordered by descending literal length, so the most specific
                // matching template wins.
                var m = template.Pattern.Match(trimmed);
                if (!m.Success) continue;
                // Each {n} in the target is filled from group gn, which first passes through T and
                // Arg so captured words are translated and Latin values keep their order. Example:
                // key "Area of {0}" matches "Area of Garden" and yields the target with
                // T("Garden") in the hole. A hole without a matching group stays as written.
                var target = Hole.Replace(template.Target, match =>
                {
                    var group = m.Groups["g" + match.Groups[1].Value];
                    return group.Success ? Arg(T(group.Value)) : match.Value;
                });
                return trimmed.Length == english.Length ? target : english.Replace(trimmed, target);
            }

            // Plant generator names carry the catalogue number: "Acer palmatum #3".
            var plant = PlantName.Match(trimmed);
            if (plant.Success &&
                _exact.TryGetValue(plant.Groups["sp"].Value, out var name))
            {
                var target = name + plant.Groups["rest"].Value;
                return trimmed.Length == english.Length ? target : english.Replace(trimmed, target);
            }

            // Text joined by " · " is translated part by part through T, and each part is
            // memoized. The joined result is used only if some part changed.
            if (trimmed.Contains(" · "))
            {
                var parts = trimmed.Split(new[] { " · " }, StringSplitOptions.None);
                var target = string.Join(" · ", parts.Select(T));
                if (target != trimmed)
                    return trimmed.Length == english.Length ? target : english.Replace(trimmed, target);
            }

            // Remaining text with words goes through the shared report translator, whose
            // missing-phrase record is kept bounded.
            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, "[A-Za-z]{3}"))
            {
                // The report translator is looked up for the current code on every call that
                // reaches this point.
                var report = ReportTranslator.For(ReportLanguages.FromCode(Language));
                var sentence = report.Translate(trimmed);
                if (report.Missing.Count > 5000) report.Missing.Clear();
                if (sentence != trimmed)
                    return trimmed.Length == english.Length ? sentence : english.Replace(trimmed, sentence);
            }

            // Nothing matched, so the original untrimmed text is returned, and T memoizes it.
            return english;
        }

        /// <summary>
        /// Splits "Acer palmatum #3" into sp "Acer palmatum" and rest " #3": the lazy sp stops
        /// where an optional " - ..." suffix and " #n" number can reach the end.
        /// </summary>
        private static readonly Regex PlantName = new(@"^(?<sp>[A-Z][^#·:]*?)(?<rest>( - [^#·:]+)?( #\d+)?)$", RegexOptions.Compiled);

        /// <summary>
        /// Translates the template by exact key only; no template matching or number rewriting is
        /// applied. Every argument is turned into a string in the current culture, with null
        /// becoming empty, before it is wrapped by Arg.
        /// </summary>
        public static string F(string englishTemplate, params object[] args)
        {
            Load();
            var template = Language != "en" && _exact.TryGetValue(englishTemplate, out var hit)
                ? hit
                : englishTemplate;
            // Each argument is formatted in the current culture and kept in its own reading order.
            return string.Format(template, args.Select(a =>
                Arg(Convert.ToString(a, CultureInfo.CurrentCulture) ?? string.Empty)).ToArray());
        }

        /// <summary>
        /// Wraps a left-to-right value in LRM marks so it keeps its own order inside
        /// right-to-left text.
        /// </summary>
        public static string Arg(string value)
        {
            // Wraps a value only while a right-to-left language is active, and only when it holds
            // an ASCII letter or digit and no Arabic character. A value that already starts with
            // LRM is left alone, so repeated calls never nest marks. Example: in Arabic, "12.5 m"
            // becomes LRM + "12.5 m" + LRM; in French it is unchanged.
            return Rtl && !string.IsNullOrEmpty(value) && !Arabic.IsMatch(value) && Ltr.IsMatch(value) && value[0] != Lrm
                ? Lrm + value + Lrm
                : value;
        }

        /// <summary>
        /// While this is true, SetText retranslates even text that still equals what it last
        /// showed; only Retranslate sets it.
        /// </summary>
        private static bool _forcing;
        /// <summary>
        /// Depth of SetText's own writes; Watch ignores changes while it is above zero, so a
        /// translation never queues itself again.
        /// </summary>
        private static int _setting;

        /// <summary>
        /// The order matters. LocalizationService changes first so Language and Rtl read the new
        /// values, then Load rebuilds the tables, and only then are the enabled windows re-flowed
        /// and forcibly retranslated.
        /// </summary>
        public static void SetLanguage(string code)
        {
            LocalizationService.SetLanguage(code);
            Load();

            if (Application.Current == null)
            {
                Changed?.Invoke();
                return;
            }
            foreach (Window w in Application.Current.Windows)
            {
                if (!GetEnabled(w)) continue;
                w.FlowDirection = Flow;
                Retranslate(w);
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Inherits down the element tree, so enabling a window turns translation on for all its
        /// descendants; it is false by default.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(Tr), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

        /// <summary>
        /// Also inherits, so setting it excludes a whole subtree from Translate.
        /// </summary>
        public static readonly DependencyProperty SkipProperty = DependencyProperty.RegisterAttached(
            "Skip", typeof(bool), typeof(Tr), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetSkip(DependencyObject d, bool value) => d.SetValue(SkipProperty, value);

        // The original text and the text last shown are recorded on the object itself.
        private static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(Tr));
        /// <summary>
        /// The text SetText last wrote. If the current value differs from it, other code set the
        /// text, and that value becomes the new source.
        /// </summary>
        private static readonly DependencyProperty ShownProperty =
            DependencyProperty.RegisterAttached("Shown", typeof(string), typeof(Tr));
        /// <summary>
        /// Tooltips and headers keep their own source and shown pairs, so an element's text,
        /// tooltip and header are each tracked independently.
        /// </summary>
        private static readonly DependencyProperty TipSourceProperty =
            DependencyProperty.RegisterAttached("TipSource", typeof(string), typeof(Tr));
        private static readonly DependencyProperty HeaderSourceProperty =
            DependencyProperty.RegisterAttached("HeaderSource", typeof(string), typeof(Tr));
        private static readonly DependencyProperty TipShownProperty =
            DependencyProperty.RegisterAttached("TipShown", typeof(string), typeof(Tr));
        private static readonly DependencyProperty HeaderShownProperty =
            DependencyProperty.RegisterAttached("HeaderShown", typeof(string), typeof(Tr));
        /// <summary>Marks controls that already have a change watcher.</summary>
        private static readonly DependencyProperty WatchedProperty =
            DependencyProperty.RegisterAttached("Watched", typeof(bool), typeof(Tr));

        /// <summary>
        /// The given assemblies, plus this one, own windows that are enabled automatically when
        /// they load. Windows from other assemblies are translated only if Enabled was already set
        /// on them. Every handler is registered with handledEventsToo, so it runs even after
        /// another handler marks the event handled.
        /// </summary>
        public static void Install(params Assembly[] ours)
        {
            if (_installed) return;
            _installed = true;
            var names = new HashSet<string>(ours.Concat(new[] { typeof(Tr).Assembly }).Select(a => a.GetName().Name!));

            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                var w = (Window)s;
                var owned = names.Contains(w.GetType().Assembly.GetName().Name!);
                if (!owned && !Tr.GetEnabled(w)) return;
                Tr.SetEnabled(w, true);
                if (w.FlowDirection != Flow) w.FlowDirection = Flow;
                // In English the authored text is already correct, so a freshly loaded window only
                // gets its flow direction.
                if (Language != "en") Retranslate(w);
            }), true);

            // Every FrameworkElement is translated when it loads and again on each size change.
            // Translate returns at once for elements that are not enabled.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) => Translate((DependencyObject)s)), true);
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler((s, e) => Translate((DependencyObject)s)), true);
            // Popups have a tree of their own, so Enabled does not reach them from the placement
            // target. It is copied over when the menu opens, and then the menu's logical tree is
            // translated.
            EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((s, e) =>
            {
                var m = (ContextMenu)s;
                if (m.PlacementTarget != null && Tr.GetEnabled(m.PlacementTarget))
                {
                    Tr.SetEnabled(m, true);
                    m.FlowDirection = Flow;
                    TranslateTree(m);
                }
            }), true);

            // Tooltips are handled the same way as context menus.
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler((s, e) =>
            {
                var tip = (ToolTip)s;
                if (tip.PlacementTarget != null && Tr.GetEnabled(tip.PlacementTarget))
                {
                    Tr.SetEnabled(tip, true);
                    tip.FlowDirection = Flow;
                    TranslateTree(tip);
                }
            }), true);
        }

        /// <summary>Translates one DependencyObject: window titles, text, content, headers and
        /// string tooltips.</summary>
        public static void Translate(DependencyObject d)
        {
            // Disabled and skipped elements are ignored. In English an element with no recorded
            // source has nothing to restore and is skipped; one with a source still passes, so a
            // forced pass can put its English text back.
            if (d == null || !GetEnabled(d) || (bool)d.GetValue(SkipProperty)) return;
            if (Language == "en"
                && d.GetValue(SourceProperty) == null
                && d.GetValue(TipSourceProperty) == null
                && d.GetValue(HeaderSourceProperty) == null) return;
            switch (d)
            {
                // A text box's contents are never translated; only its flow direction may change.
                case TextBox textBox:
                    // A right-to-left field whose text starts with a digit is shown left to right.
                    if (Rtl && textBox.FlowDirection == FlowDirection.RightToLeft
                        && textBox.Text.Length > 0 && char.IsDigit(textBox.Text[0]))
                        textBox.FlowDirection = FlowDirection.LeftToRight;
                    break;
                // Only ComboBoxItem objects placed in Items are enabled and translated; plain data
                // items are filtered out by OfType.
                case ComboBox combo:
                    foreach (ComboBoxItem it in combo.Items.OfType<ComboBoxItem>())
                    {
                        Tr.SetEnabled(it, true);
                        if (it.Content is string) SetContent(it);
                    }
                    break;
                case TextBlock tb:
                    // The watcher is attached before the templated and bound check, so a TextBlock
                    // is watched even when its text is left alone.
                    if (!(bool)tb.GetValue(WatchedProperty)) Watch(tb, TextBlock.TextProperty);
                    // Templated or bound text is left to its source.
                    if (tb.TemplatedParent != null || BindingOperations.IsDataBound(tb, TextBlock.TextProperty))
                        break;
                    // A block with no inlines, or with one inline that is not a Run whose text
                    // differs from the block's, is translated as a whole through Text.
                    if (tb.Inlines.Count <= 1
                        && !(tb.Inlines.FirstOrDefault() is Run only && only.Text != tb.Text))
                    {
                        SetText(tb, TextBlock.TextProperty);
                        break;
                    }
                    // A mixed block (an expander header with a check mark) keeps its inlines:
                    // translate the Run texts, not the whole text.
                    TranslateInlines(tb.Inlines);
                    break;
                // Header and string content are translated separately, each with its own source
                // record.
                case HeaderedContentControl hcc:
                    SetHeader(hcc, HeaderedContentControl.HeaderProperty);
                    SetContent(hcc);
                    break;
                // Items controls with a header only have that header translated.
                case HeaderedItemsControl hic:
                    SetHeader(hic, HeaderedItemsControl.HeaderProperty);
                    break;
                // A Window is also a ContentControl. Without the Window exclusion it would take
                // this branch, and its Title would never be reached.
                case ContentControl cc when cc is not Window && !IsGenerated(cc):
                    // Only string content is watched, so code that later assigns new text gets it
                    // translated again.
                    if (cc.Content is string && !(bool)cc.GetValue(WatchedProperty))
                        Watch(cc, ContentControl.ContentProperty);
                    SetContent(cc);
                    break;
                case Window w:
                    SetText(w, Window.TitleProperty);
                    break;
            }
            if (d is FrameworkElement el)
            {
                // A string tooltip that is neither the recorded shown text nor the source's
                // translation was assigned anew and becomes the source.
                if (el.ToolTip is string || el.GetValue(TipSourceProperty) is not null)
                {
                    var source = (string?)el.GetValue(TipSourceProperty);
                    if (el.ToolTip is string tip && (source == null || (tip != (string?)el.GetValue(TipShownProperty)
                        && tip != T(source))))
                        source = tip;
                    if (source != null)
                    {
                        el.SetValue(TipSourceProperty, source);
                        var shown = T(source);
                        el.SetValue(TipShownProperty, shown);
                        if (!Equals(el.ToolTip, shown)) el.ToolTip = shown;
                    }
                }
            }
        }

        /// <summary>
        /// Non-string content, such as a nested element, is left for the tree walk to reach.
        /// </summary>
        private static void SetContent(ContentControl cc)
        {
            if (cc.Content is string)
                SetText(cc, ContentControl.ContentProperty);
        }

        /// <summary>Item containers carry data rather than authored text.</summary>
        private static bool IsGenerated(ContentControl cc)
        {
            // Any ListBoxItem counts as generated. A ComboBoxItem counts only when its string
            // content is the very object held in its DataContext.
            return cc is ListBoxItem
                || cc is ComboBoxItem item && item.Content is string
                    && ReferenceEquals(item.Content, item.DataContext);
        }

        private static void SetHeader(DependencyObject d, DependencyProperty header)
        {
            // Headers that are not strings are left alone.
            if (d.GetValue(header) is not string current) return;
            var source = (string)d.GetValue(HeaderSourceProperty);
            // A header that differs from the text last shown was set anew, so it becomes the
            // source.
            if (source == null || (current != (string?)d.GetValue(HeaderShownProperty) && current != T(source)))
                source = current;

            d.SetValue(HeaderSourceProperty, source);
            // Show is used instead of T so an untranslated Latin header in a right-to-left
            // language is wrapped in LRM marks.
            var target = Show(source);
            d.SetValue(HeaderShownProperty, target);
            // The header is written only when it changes, to avoid needless change notifications.
            if (current != target)
                d.SetValue(header, target);
        }

        /// <summary>
        /// Example: source "Save" is shown as its translation. If code later sets "Cancel", the
        /// value no longer equals the shown text, so "Cancel" becomes the source and is translated
        /// in turn.
        /// </summary>
        private static void SetText(DependencyObject d, DependencyProperty p)
        {
            if (d.GetValue(p) is not string current) return;
            var source = (string)d.GetValue(SourceProperty);
            var shown = (string)d.GetValue(ShownProperty);
            if (source != null && current == shown && !_forcing) return;
            if (source == null || current != shown) source = current;

            var target = Show(source);
            d.SetValue(SourceProperty, source);
            d.SetValue(ShownProperty, target);
            if (current == target)
                return;
            // The counter is raised around the write so Watch's handler ignores this change.
            _setting++;
            try { d.SetValue(p, target); } finally { _setting--; }
        }

        /// <summary>Translates the Run texts inside an inline collection, descending into spans.</summary>
        private static void TranslateInlines(InlineCollection inlines)
        {
            // Only Run and Span inlines are handled; other inline kinds are passed over.
            foreach (var inline in inlines.ToList())
            {
                if (inline is Run run)
                    SetText(run, Run.TextProperty);
                else if (inline is Span span)
                    TranslateInlines(span.Inlines);
            }
        }

        /// <summary>Translates text for display; untranslated Latin text in a right-to-left
        /// language is wrapped in LRM marks.</summary>
        private static string Show(string english)
        {
            // Example: in Arabic with no entry, "Area" comes back unchanged and is shown wrapped
            // in LRM marks. Text that already holds an LRM or any Arabic letter is returned as is.
            var t = T(english);
            if (Rtl && t == english && !Arabic.IsMatch(t) && Ltr.IsMatch(t) && t.IndexOf(Lrm) < 0)
                return Lrm + t + Lrm;
            return t;
        }

        /// <summary>Re-translates a control when the watched property changes, once per dispatcher
        /// pass, for as long as the control stays loaded.</summary>
        private static void Watch(FrameworkElement element, DependencyProperty property)
        {
            // The mark is set first, so later Translate calls do not attach a second handler.
            element.SetValue(WatchedProperty, true);
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
            // The queued flag is local to this watcher and collapses a burst of changes into one
            // Translate at DataBind priority.
            var queued = false;
            EventHandler changed = (_, _) =>
            {
                if (_setting > 0 || queued) return;
                queued = true;
                element.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                {
                    queued = false;
                    Translate(element);
                }));
            };
            descriptor.AddValueChanged(element, changed);
            // On unload the handler is detached and the mark is cleared, so a reloaded element
            // gets a fresh watcher on its next Translate.
            element.Unloaded += (_, _) =>
            {
                descriptor.RemoveValueChanged(element, changed);
                element.SetValue(WatchedProperty, false);
            };
        }

        private static void TranslateTree(DependencyObject root)
        {
            // Walks the logical tree only; the popups use this.
            Translate(root);
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
                TranslateTree(child);
        }

        /// <summary>Re-translates one subtree and every dependent in it.</summary>
        private static void Retranslate(DependencyObject root)
        {
            // The flag covers the whole walk and is reset in finally even if a translation throws.
            _forcing = true;
            try { RetranslateTree(root); } finally { _forcing = false; }
        }

        /// <summary>Walks the logical and visual trees, translating every node at most once.</summary>
        private static void RetranslateTree(DependencyObject root)
        {
            // The logical and visual trees overlap, and this set keeps a node reached through both
            // from being translated twice.
            var seen = new HashSet<DependencyObject>();

            void Walk(DependencyObject d)
            {
                if (d == null || !seen.Add(d))
                    return;

                Translate(d);
                // Inline runs are not reached by the tree walks.
                if (d is TextBlock textBlock)
                    TranslateInlines(textBlock.Inlines);
                foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
                    Walk(child);
                // XAML lays children into Visual slots that are not logical children,
                // most visibly the tabs inside a TabControl.
                if (d is Visual or System.Windows.Media.Media3D.Visual3D)
                {
                    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
                        Walk(VisualTreeHelper.GetChild(d, i));
                }
            }

            Walk(root);
        }

        /// <summary>Loads the current language's ui*.json files from Resources\Localization
        /// next to the assembly.</summary>
        private static void Load()
        {
            // Called from T, F and SetLanguage, but it rebuilds only when the language code has
            // changed. The cache is cleared and the tables replaced before any file is read, so
            // English ends up with empty tables.
            var language = Language;
            if (_loaded == language) return;
            _loaded = language;
            Memo.Clear();
            _exact = new Dictionary<string, string>(StringComparer.Ordinal);
            _templates = new List<Template>();
            if (language == "en") return;
            try
            {
                // The files are read from Resources\Localization beside this assembly's location.
                var root = Path.GetDirectoryName(typeof(Tr).Assembly.Location) ?? string.Empty;
                var directory = Path.Combine(root, "Resources", "Localization");
                // Every file matching ui*.<code>.json is merged. When files share a key, the first
                // one added is kept.
                foreach (var path in Directory.Exists(directory)
                    ? Directory.GetFiles(directory, "ui*." + language + ".json") : System.Array.Empty<string>())
                {
                    var extra = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), JsonOptions);
                    if (extra == null) continue;
                    // An exception anywhere in loading ends it; entries added so far remain, and
                    // the templates stay unsorted.
                    var culture = CultureInfo.GetCultureInfo(language);
                    foreach (var pair in extra)
                    {
                        // Keys starting with an underscore and entries with empty values are not
                        // loaded.
                        if (pair.Key.StartsWith("_", StringComparison.Ordinal) || string.IsNullOrEmpty(pair.Value)) continue;
                        Add(pair.Key, pair.Value);
                        // Each key also gets an upper-case variant so capitalised text such as
                        // "SAVE" translates, unless the file defines that key itself. The value is
                        // upper-cased in the language's culture, except for Arabic, whose values
                        // are used as written.
                        var upper = pair.Key.ToUpperInvariant();
                        if (upper != pair.Key && !extra.ContainsKey(upper))
                            Add(upper, language == "ar" ? pair.Value! : pair.Value!.ToUpper(culture));
                    }
                }

                // Templates with more literal text are tried first.
                _templates = _templates.OrderByDescending(t => t.Literal).ToList();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The first value for a key wins. A template is built only when the key has a hole and two
        /// consecutive ASCII letters outside its holes, so "{0} m" stays an exact entry.
        /// </summary>
        private static void Add(string key, string target)
        {
            if (_exact.ContainsKey(key)) return;
            _exact[key] = target;
            if (!Hole.IsMatch(key) || !System.Text.RegularExpressions.Regex.IsMatch(Hole.Replace(key, string.Empty), "[A-Za-z]{2}"))
                return;
            _templates.Add(MakeTemplate(key, target));
        }

        private static Template MakeTemplate(string key, string target)
        {
            // Splitting with a capturing pattern interleaves literals and hole numbers: "Area of
            // {0} m" gives "Area of ", "0", " m". Even indices are therefore literals and odd ones
            // are hole numbers.
            var parts = Hole.Split(key);
            string pattern = "^", anchor = string.Empty;
            for (var i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 0)
                {
                    // Doubled braces are format escapes and are unescaped before the literal is
                    // matched.
                    var literal = parts[i].Replace("{{", "{").Replace("}}", "}");
                    pattern += Regex.Escape(literal);
                    if (literal.Trim().Length > anchor.Length)
                        anchor = literal.Trim();
                }
                else
                {
                    // Each hole lazily matches at least one character but never across " · ", so a
                    // separated list is not swallowed by a single template.
                    pattern += "(?<g" + parts[i] + ">(?:(?! · ).)+?)";
                }
            }
            // Literal is the key's length without holes and serves as the sort weight. Singleline
            // lets holes capture newlines.
            return new Template
            {
                Pattern = new Regex(pattern + "$", RegexOptions.Singleline),
                Anchor = anchor,
                Literal = Hole.Replace(key, string.Empty).Length,
                Target = target.Replace("{{", "{").Replace("}}", "}")
            };
        }

        /// <summary>
        /// Pattern matches the trimmed text, Anchor allows a quick substring pre-check, Target
        /// holds the {n} holes to fill, and Literal orders the templates.
        /// </summary>
        private sealed class Template
        {
            public required Regex Pattern;
            public string Anchor = string.Empty;
            public required string Target;
            public int Literal;
        }
    }
}
