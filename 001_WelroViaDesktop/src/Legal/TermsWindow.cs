/*
 * Loads a versioned terms document in several languages from an embedded JSON resource and shows
 * it in a dialog, either to ask for acceptance or only to read. An acceptance is recorded by
 * writing the current version into a file under the user's application data. A check passes only
 * while that file holds the current version, so a new version asks again. AcceptForWorkspace uses
 * a short prompt instead and opens the read-only window whenever the user asks to read first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using static WelroVia.Desktop.Legal.TermsDocument;

namespace WelroVia.Desktop.Legal
{
    /// <summary>
    /// The terms' embedded document and its version, apart from the window so that the cloud
    /// calls that send the version don't need the window.
    /// </summary>
    internal static class TermsDocument
    {
        // ---- The document -----------------------------------------------------------

        internal sealed class Doc
        {
            [System.Text.Json.Serialization.JsonPropertyName("version")]
            public string Version { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("en")]
            public Text En { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("fr")]
            public Text Fr { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("ar")]
            public Text Ar { get; set; }
        }

        internal sealed class Text
        {
            [System.Text.Json.Serialization.JsonPropertyName("title")]
            public string Title { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("updated")]
            public string Updated { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("intro")]
            public string Intro { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("accept")]
            public string Accept { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("decline")]
            public string Decline { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("read")]
            public string Read { get; set; }

            /// <summary>
            /// A document with no "sections" key keeps this empty list, so the window draws no
            /// section blocks for that language.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("sections")]
            public List<Section> Sections { get; set; } = new();
        }

        internal sealed class Section
        {
            [System.Text.Json.Serialization.JsonPropertyName("h")]
            public string H { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("p")]
            public string P { get; set; }
        }

        /// <summary>
        /// Set by the first Load and returned by later calls while it is non-null, so the resource
        /// is read and parsed only once.
        /// </summary>
        private static Doc _doc;

        internal static Doc Load()
        {
            if (_doc != null) return _doc;
            using Stream s = typeof(TermsDocument).Assembly.GetManifestResourceStream("welrovia-terms.json");
            using StreamReader r = new(s);
            _doc = System.Text.Json.JsonSerializer.Deserialize<Doc>(r.ReadToEnd());
            return _doc;
        }

        /// <summary>
        /// Loads the document on demand, so callers don't need to call Load first.
        /// </summary>
        public static string Version => Load().Version;
    }

    /// <summary>
    /// The licence agreement: 18 or older, and the terms. The wording is one embedded document
    /// with a version, shown in English, French or Arabic, right to left for Arabic.
    /// </summary>
    internal sealed class TermsWindow : CzDialogWindow
    {
        /// <summary>
        /// The file holds only the accepted version string, in a per-user WelroVia folder.
        /// </summary>
        private static string AcceptedFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelroVia", "terms-accepted.txt");

        public static bool Accepted()
        {
            try
            {
                // Trim ignores a trailing newline. For example, a file holding "1.2\n" matches
                // version "1.2", but a new version "1.3" no longer matches, so the user is asked
                // again. Any read or load error counts as not accepted.
                return File.Exists(AcceptedFile) && File.ReadAllText(AcceptedFile).Trim() == Load().Version;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Asks once per version: true when the current terms are accepted on this computer.</summary>
        public static bool Ask(Window owner = null)
        {
            if (Accepted()) return true;
            var w = new TermsWindow(asking: true) { Owner = owner };
            // Closing the window or pressing Decline returns false and writes nothing.
            if (w.ShowDialog() != true) return false;
            // A failed write is ignored. Acceptance still holds for this call, but the user will
            // be asked again next time because Accepted will find no matching file.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AcceptedFile));
                File.WriteAllText(AcceptedFile, Load().Version);
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>A disposable instance at the top-left of the screen, to review the wording. Not to be shown.</summary>
        internal static Window Preview()
        {
            return new TermsWindow(asking: true) { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        }

        /// <summary>The 18+ and the agreements for a workspace. True once accepted; reading the terms asks again.</summary>
        public static bool AcceptForWorkspace(Window owner)
        {
            // Repeats until the user gives an answer other than No. No opens the full terms and
            // then prompts again, Yes accepts, and any other answer refuses.
            while (true)
            {
                var a = CzAsk.Choose(owner, Tr.T("Licence agreement"),
                    Tr.T("I am 18 or older and I accept the WelroVia licence agreement and the data processing terms for this workspace."),
                    "I accept", "Read it first");
                if (a == CzAnswer.Yes) return true;
                if (a != CzAnswer.No) return false;
                ShowTerms(owner);
            }
        }

        /// <summary>The full terms, to read.</summary>
        public static void ShowTerms(Window owner)
        {
            // The read-only window has no Read notice and only a close button, so its result is
            // ignored.
            new TermsWindow(asking: false) { Owner = owner }.ShowDialog();
        }

        // ---- The window -------------------------------------------------------------

        private static Text Current()
        {
            var doc = Load();
            // Any language other than "fr" or "ar" falls back to English.
            return Tr.Language switch { "fr" => doc.Fr, "ar" => doc.Ar, _ => doc.En };
        }

        /// <summary>
        /// Calling Current twice in the base arguments costs little, because Load returns the
        /// cached document.
        /// </summary>
        private TermsWindow(bool asking)
            : base(Current().Title, Current().Updated, CzDialogSize.Large)
        {
            Text t = Current();
            // The flow direction is set on the outer panel, so every paragraph and section inside
            // it inherits right-to-left layout for Arabic.
            bool rtl = Tr.Language == "ar";

            var body = new StackPanel { Margin = new Thickness(4), FlowDirection = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            // The extra Read notice appears only when acceptance is being asked for.
            if (asking) body.Children.Add(Para(t.Read, 13, FontWeights.SemiBold, "CZ.Brush.Canopy700"));
            body.Children.Add(Para(t.Intro, 13.5, null, "CZ.Brush.Ink"));

            for (int i = 0; i < t.Sections.Count; i++)
            {
                Section s = t.Sections[i];
                var block = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                block.Children.Add(Para(s.H, 14, FontWeights.SemiBold, "CZ.Brush.Ink"));
                block.Children.Add(Para(s.P, 13, null, "CZ.Brush.Ink"));
                if (i == 2) // the third section is set apart as a warning
                {
                    // The block goes inside a warning-coloured border. The border takes the
                    // block's top spacing, and the block's own margin is cleared, so the gap is
                    // not doubled inside the padding.
                    var alert = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 10, 0, 0), Child = block };
                    alert.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
                    block.Margin = new Thickness(0);
                    body.Children.Add(alert);
                }
                else body.Children.Add(block);
            }

            // Long terms scroll within a 520-pixel height instead of growing the dialog.
            var scroll = new ScrollViewer { Content = body, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            AddBodySection(scroll);

            if (asking)
            {
                var accept = CzButtons.Primary(t.Accept);
                accept.IsDefault = true;
                // Setting DialogResult to true closes the modal window and makes ShowDialog return
                // true. The Decline button is a cancel button, so it closes the window with a
                // false result.
                accept.Click += (s, e) => { DialogResult = true; };
                var refuse = CzButtons.Secondary(t.Decline);
                refuse.IsCancel = true;
                SetFooterButtons(refuse, accept); // refusal left, confirmation right
            }
            else
            {
                // Picks the close label by comparing the shown text with each language's object in
                // the cached document.
                var close = CzButtons.Secondary(Load().Fr == t ? "Fermer" : Load().Ar == t ? "إغلاق" : "Close");
                close.IsCancel = true;
                SetFooterButtons(close);
            }
        }

        private static TextBlock Para(string text, double size, FontWeight? weight, string brush)
        {
            var tb = ShellUi.Text(text, size, weight, brush, true);
            // Adds a small vertical gap between consecutive paragraphs.
            tb.Margin = new Thickness(0, 2, 0, 2);
            return tb;
        }
    }
}
