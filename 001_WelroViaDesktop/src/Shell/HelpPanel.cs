/*
 * Builds and runs one shared F1 help window that sits beside whichever window asked for it.
 * Register hooks F1 for every Window class-wide, and TopicOf maps the pressed window to a topic
 * key. Show reuses or creates the single panel held in _open, places it next to its owner, and
 * rebuilds its body for that key. ShowTopic and ShowWalkthrough each clear _body and fill it again
 * from the static Topics and Walkthroughs lists. Links inside the panel switch between those views
 * or open the HTML user guide at a section anchor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop.Shell
{
    /// <summary>
    /// The help under each screen's F1: what the screen shows, what it needs, and the
    /// same sections of the user guide in the language the panel is open in. A panel
    /// on the side - it does not stop the screen.
    /// </summary>
    public sealed class HelpPanel : Window
    {
        /// <summary>
        /// The one panel shared by every window; Show reuses it while it is loaded, and the Closed
        /// handler clears it.
        /// </summary>
        private static HelpPanel _open;
        /// <summary>
        /// Holds everything the panel shows; ShowTopic and ShowWalkthrough empty it and refill it
        /// on each call, so it never holds two views at once.
        /// </summary>
        private readonly StackPanel _body;

        private HelpPanel()
        {
            // The body exists before any topic is shown, because Add and Section write straight
            // into it.
            _body = new StackPanel { Margin = new Thickness(20) };
            Title = Tr.T("Help");
            // A fixed width, so Place can compute Left from Width before the window has been laid
            // out.
            Width = 420;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            // Resource references rather than fixed brushes, so the panel follows the theme
            // brushes named here if they change.
            SetResourceReference(BackgroundProperty, "CZ.Brush.Surface");
            SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
            FontFamily = new FontFamily("Segoe UI");
            // Uses the same flow direction as Place, which reads Tr.Rtl to choose the side the
            // panel opens on.
            FlowDirection = Tr.Flow;
            var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Content = scroll;
            // Escape closes the panel while it has focus.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            // Clears the shared slot only if it still points to this panel, so closing a replaced
            // panel cannot remove the newer one.
            Closed += (s, e) => { if (_open == this) _open = null; };
        }

        /// <summary>
        /// Short builder used only to keep the Topics list compact.
        /// </summary>
        private static HelpTopic T(string key, string title, string shows, string needs, string guide)
        {
            return new HelpTopic { Key = key, Title = title, Shows = shows, Needs = needs, Guide = guide };
        }

        /// <summary>
        /// Short builder used only to keep the Walkthroughs list compact; the steps keep their
        /// order and are numbered from one when shown.
        /// </summary>
        private static Walkthrough W(string title, string minutes, params string[] steps)
        {
            return new Walkthrough { Title = title, Minutes = minutes, Steps = steps };
        }

        /// <summary>F1 opens the help, everywhere. One handler does it: every screen,
        /// present and whatever comes after, has it. The main window keeps its own.</summary>
        public static void Register()
        {
            // A class handler on Window receives the preview key event of every window instance of
            // any subclass, including windows created after this call, so Register needs to run
            // only once.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
                new KeyEventHandler((s, e) =>
                {
                    if (e.Key != Key.F1) return;
                    var w = s as Window;
                    // The panel ignores F1 pressed inside itself, and the main window is skipped
                    // here so that its own F1 handling stays in charge.
                    if (w == null || w is HelpPanel || w is MainWindow) return;
                    Show(w, TopicOf(w));
                    // Marking the key handled keeps other handlers further down from acting on the
                    // same F1.
                    e.Handled = true;
                }));
        }

        /// <summary>
        /// Returns a key looked up in Topics; unknown window types fall through to "main". Keys
        /// that no window maps to, such as "check.water", can still be reached from the panel's
        /// combo box.
        /// </summary>
        public static string TopicOf(Window w)
        {
            var mw = w as Manage.ManagementWindow;
            // A management window gives "farm." plus its current group, for example "farm.today";
            // a group with no matching topic ends at Topics[0] in ShowTopic.
            if (mw != null) return "farm." + mw.CurrentGroup;
            if (w is Manage.AnimalsWindow) return "animals";
            if (w is Cloud.MyFarmsWindow) return "myfarms";
            // Matching on the class name needs no reference to those window types; renaming one of
            // those classes silently sends its F1 to "main".
            switch (w.GetType().Name)
            {
                case "PlantLibraryWindow": return "library";
                case "ClimateDataWindow": return "climate";
                case "SalinityWindow": return "check.salinity";
                case "ProductionWindow": return "check.production";
                case "IrrigationDesignWindow": return "check.irrigation";
                case "BudgetWindow": return "check.budget";
                case "TimelineWindow": return "check.timeline";
                case "SiteSimulationsWindow": return "check.simulations";
                case "WindClimateWindow": return "check.windclimate";
                case "BloomCalendarWindow": return "check.bloom";
                case "AnimationExportWindow": return "check.animation";
                case "ReportPdfWindow":
                case "ReportProgressWindow": return "report";
                default: return "main";
            }
        }

        /// <summary>The help open next to the window, on its own screen.</summary>
        public static HelpPanel Show(Window owner, string topic)
        {
            // A panel that was closed, or never loaded, is replaced; otherwise the one already
            // open just moves to the new owner and topic.
            if (_open == null || !_open.IsLoaded) _open = new HelpPanel();
            _open.Owner = owner;
            // Owner is set before Place, so the panel stays with that window. Place reads the
            // owner's position and size.
            _open.Place(owner);
            // The content is filled before the first Show, so the window opens already showing the
            // topic.
            _open.ShowTopic(topic);
            if (!_open.IsVisible) _open.Show();
            // Activate also brings an already visible panel forward when F1 is pressed again.
            _open.Activate();
            return _open;
        }

        /// <summary>Next to the window it explains, inside the screen, and its full
        /// height: the topic plus the links there is to read.</summary>
        private void Place(Window owner)
        {
            // The work area is the primary screen's area without the taskbar; all clamps below
            // stay inside it.
            var area = SystemParameters.WorkArea;
            // At least 480 high, as tall as the owner if taller, never taller than the work area.
            // An owner 300 high on a 1040 area gives 480.
            Height = System.Math.Min(System.Math.Max(480, owner.ActualHeight), area.Height);
            // Aligns with the owner's top but pushes up so the bottom stays on screen. With
            // owner.Top 700, area bottom 1040 and Height 480, Top is min(700, 560) = 560.
            Top = System.Math.Max(area.Top, System.Math.Min(owner.Top, area.Bottom - Height));
            // Left-to-right opens just right of the owner; right-to-left opens just left of it.
            var right = Tr.Rtl ? owner.Left - Width : owner.Left + owner.ActualWidth;
            // If that spot leaves the work area, the panel overlaps the owner's own edge instead.
            // An owner at Left 1200 and 600 wide on a 1920 area gives 1800, and 1800 + 420 > 1920,
            // so Left becomes 1800 − 420 = 1380.
            Left = right + Width <= area.Right && right >= area.Left
                ? right
                : Tr.Rtl ? owner.Left : owner.Left + owner.ActualWidth - Width;
        }

        /// <summary>One topic's help.</summary>
        public void ShowTopic(string key)
        {
            // An unknown key falls back to the first topic, "main", so the list must never be
            // empty and "main" should stay first.
            var t = Topics.FirstOrDefault(x => x.Key == key) ?? Topics[0];
            // Each call rebuilds the whole body; nothing from the previous view is kept.
            _body.Children.Clear();
            Add(ShellUi.Text(Tr.T(t.Title), 18, FontWeights.SemiBold), 4);
            Add(ShellUi.Text(Tr.T("About this screen"), 12, null, "CZ.Brush.InkMuted"), 14);
            Section("What it shows", t.Shows);
            Section("What it needs", t.Needs);
            Add(ShellUi.Text(Tr.T("The figures are estimates to help you decide: check them against a soil or water test, your experience or a local specialist."), 12, null, "CZ.Brush.InkMuted", wrap: true), 12);
            // The link uses the topic's Guide value as the anchor in the user guide page.
            Add(Link(Tr.T("Read more in the user guide"), () => OpenGuide(t.Guide)), 16);
            var line = new Border { Height = 1, Margin = new Thickness(0, 4, 0, 14) };
            line.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Border");
            _body.Children.Add(line);
            Add(ShellUi.Text(Tr.T("Walk-throughs"), 14, FontWeights.SemiBold), 6);
            foreach (var w in Walkthroughs)
            {
                // Each link holds its own walkthrough, so a click opens the one it was made for.
                var walk = w;
                Add(Link(Tr.T(w.Title) + "  ·  " + Tr.F("{0} min", w.Minutes), () => ShowWalkthrough(walk)), 6);
            }
            // Add sets only a bottom margin; this heading overrides it with a top gap too, to
            // separate it from the walk-through links.
            Add(ShellUi.Text(Tr.T("Other screens"), 14, FontWeights.SemiBold), 6).Margin = new Thickness(0, 12, 0, 6);
            var pick = new ComboBox { Height = 32 };
            foreach (var item in Topics)
            {
                // The current topic is preselected. This happens before the SelectionChanged
                // handler is attached, so it does not trigger a rebuild.
                pick.Items.Add(new ComboBoxItem { Content = Tr.T(item.Title), Tag = item.Key, IsSelected = item.Key == t.Key });
            }
            pick.SelectionChanged += (s, e) =>
            {
                var cb = pick.SelectedItem as ComboBoxItem;
                // Choosing the topic already shown does nothing.
                if (cb != null && (string)cb.Tag != t.Key)
                    Dispatcher.BeginInvoke((System.Action)(() => ShowTopic((string)cb.Tag)));
            };
            Add(pick, 6);
            // Called after the body is filled, on every rebuild, as ShowWalkthrough also does.
            Tr.SetSkip(_body, true);
        }

        /// <summary>The help of each screen, by its key.</summary>
        public static readonly List<HelpTopic> Topics = new List<HelpTopic>
        {
            T("main", "The map",
                "The site, its zones and plants on the map or in 3D, the analysis year and the colours of one result at a time.",
                "A site origin and climate data; then plants, zones and their soil and water tests.",
                "first"),
            T("check.water", "Water",
                "How much water the trees and crops need, week by week and zone by zone.",
                "Climate data, plants, and each zone's soil; the irrigation water test for salt.",
                "analyses"),
            T("check.irrigation", "Irrigation design",
                "Valves, flows and the running time of a peak day for each zone.",
                "Zones with plants, the water need, and your irrigation method and pump.",
                "analyses"),
            T("check.salinity", "Salinity",
                "Salt in the soil and water, how it builds up over the years, and its effect on yield.",
                "A soil test (ECe) and a water test (ECw) for each zone, the irrigation, and climate data.",
                "analyses"),
            T("check.nutrients", "Nutrients",
                "The fertiliser the plants need.",
                "Plants and their age; a soil or leaf test makes it closer to your farm.",
                "analyses"),
            T("check.light", "Light and shade",
                "Sun and shade on each plant through the day and the year.",
                "The site's place on the map and the plants with their sizes.",
                "analyses"),
            T("check.tolerance", "Tolerance",
                "Whether each species suits the site's climate and soil.",
                "Climate data and each zone's soil and water tests.",
                "analyses"),
            T("check.wind", "Wind risk",
                "Which trees are exposed to wind, and windbreak options.",
                "The wind climate of the site and the plants.",
                "analyses"),
            T("check.windclimate", "Wind climate",
                "Where the wind comes from and how strong, by season.",
                "The site's place; you can correct it with a local station.",
                "analyses"),
            T("check.pollination", "Pollination",
                "Pollinizers and whether the flowers will be pollinated.",
                "The varieties planted and where they stand.",
                "analyses"),
            T("check.bloom", "Bloom calendar",
                "When each variety flowers.",
                "The varieties planted and the climate data.",
                "analyses"),
            T("check.collision", "Collision",
                "Trees that will grow into each other or into structures.",
                "Plants with their spacing and sizes over the years.",
                "analyses"),
            T("check.production", "Production",
                "The expected harvest over the years.",
                "Plants, their age, and the climate data.",
                "analyses"),
            T("check.budget", "Budget",
                "Costs and income. WelroVia fills in the quantities and you enter the prices; a line without a price is left out of the totals.",
                "Your prices; the quantities come from the plants and the other analyses.",
                "analyses"),
            T("check.maintenance", "Maintenance",
                "The hours of work through the year.",
                "Plants and their age.",
                "analyses"),
            T("check.timeline", "Timeline",
                "How the site evolves over the years.",
                "Plants and their age.",
                "analyses"),
            T("check.simulations", "Site simulations",
                "How the site evolves in other years: drought, heat, frost.",
                "Plants and climate data.",
                "analyses"),
            T("check.animation", "Animation",
                "A video of the site growing.",
                "Plants; the 3D view sets the camera.",
                "analyses"),
            T("farm.today", "Today",
                "What to do today, the weather, the tasks and what was done.",
                "The farm's tasks; the phones add what was done in the field.",
                "manage"),
            T("farm.field", "Field work",
                "The spray diary, the harvest, the engineer's visits and the mill deliveries.",
                "Your records, or those sent by the phones.",
                "manage"),
            T("farm.measurements", "Measurements",
                "Soil and water tests, tree sizes and other measurements kept over the years, sensor readings and crop health from satellite images.",
                "Lab results or measurements; a sensor app's file or a connected app; the zones' outlines for the satellite view.",
                "fielddata"),
            T("farm.people", "Team and stock",
                "The workers, attendance and pay, and the stock of products and equipment.",
                "Your workers and products; the phones add attendance and use.",
                "manage"),
            T("farm.review", "Review",
                "The season's results against the plan, and the audits and settings of the farm.",
                "A season of records.",
                "yearlyreview"),
            T("animals", "Animals",
                "The groups, their climate check, housing, breeding, feeding, records and the engineer's notes.",
                "The animals by group, and their buildings and yards on the map.",
                "farm"),
            T("library", "Plant library",
                "The species and varieties with what they need; the analyses read it.",
                "Nothing: add or correct a species when your farm differs.",
                "draw"),
            T("myfarms", "My Farms and clients",
                "Your farms, your clients, their agreements and invoices.",
                "An account and farms saved online.",
                "myfarms"),
            T("climate", "Climate data",
                "Ten years of weather for the site; every analysis reads it.",
                "The site's place on the map, or a file from a local station.",
                "first"),
            T("report", "Full report",
                "Every analysis in one report, to print or send.",
                "The analyses you want in it.",
                "reports"),
        };

        /// <summary>The walk-throughs: the same pages, in the order a job goes.</summary>
        public static readonly List<Walkthrough> Walkthroughs = new List<Walkthrough>
        {
            W("Start a farm from a map", "8",
                "Search the place or paste coordinates, then set the site origin.",
                "Open Climate and download the climate data.",
                "Draw the zones and enter their soil and water tests.",
                "Plant: trees one by one, rows, or Detect trees in the satellite image.",
                "Open Check and run the analyses you need."),
            W("Check salinity on a farm", "10",
                "Enter a soil test and a water test for each zone (Farm records › Measurements › Field data).",
                "Choose to use them for the zone's analyses.",
                "Open Check › Salinity and run it.",
                "Read the expected yield loss and the leaching advice for each zone.",
                "Later lab tests are compared with the prediction (Soil salinity over the years)."),
            W("Run the farm with the phones", "12",
                "Save the project to a farm (Project menu › Save to a farm).",
                "Invite the team from My Farms.",
                "Plan the tasks in Farm records › Today.",
                "Press Sync with phones: the tasks go out, the records come in.",
                "Read the season in Farm records › Review."),
            W("Connect a sensor app", "5",
                "Open Farm records › Measurements › Sensors.",
                "Connected apps › Connect an app, and type the app's name.",
                "Send the key and the guide link to the app's makers.",
                "Get new readings, or sync with the phones: the readings come in.",
                "Place each sensor in its zone."),
            W("Make the yearly report for a client", "6",
                "Open Farm records › Review › Yearly review.",
                "Check the season's figures and add your notes.",
                "Make the report and send it to the farm.",
                "The client reads it on the phone.",
                "Bill the work from My Farms and clients."),
        };

        private void ShowWalkthrough(Walkthrough w)
        {
            _body.Children.Clear();
            // Back always returns to the "main" topic, not to the topic that was open before the
            // walkthrough.
            Add(Link("‹ " + Tr.T("Back"), () => ShowTopic("main")), 10);
            Add(ShellUi.Text(Tr.T(w.Title), 18, FontWeights.SemiBold, wrap: true), 4);
            Add(ShellUi.Text(Tr.F("{0} min", w.Minutes), 12, null, "CZ.Brush.InkMuted"), 14);
            // Each step gets a round badge numbered from 1 beside its wrapped text, so a five-step
            // walkthrough shows badges 1 to 5.
            for (int i = 0; i < w.Steps.Length; i++)
            {
                var row = new DockPanel();
                var badge = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
                badge.Child = new TextBlock { Text = (i + 1).ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
                badge.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy600");
                row.Children.Add(badge);
                row.Children.Add(ShellUi.Text(Tr.T(w.Steps[i]), 13, null, "CZ.Brush.Ink", wrap: true));
                Add(row, 10);
            }
            Tr.SetSkip(_body, true);
        }

        /// <summary>
        /// Replaces any margin the element had with a bottom gap only, adds it to the body, and
        /// returns it so a caller can adjust it, as the "Other screens" heading does.
        /// </summary>
        private T Add<T>(T e, double below) where T : FrameworkElement
        {
            e.Margin = new Thickness(0, 0, 0, below);
            _body.Children.Add(e);
            return e;
        }

        /// <summary>
        /// A bold heading with its wrapped text below; both strings are passed through Tr.T here,
        /// so callers pass the untranslated English.
        /// </summary>
        private void Section(string head, string text)
        {
            Add(ShellUi.Text(Tr.T(head), 13, FontWeights.SemiBold), 2);
            Add(ShellUi.Text(Tr.T(text), 13, null, "CZ.Brush.Ink", wrap: true), 12);
        }

        /// <summary>
        /// A hyperlink inside a wrapping TextBlock, so long translated labels break across lines;
        /// the click runs the given action.
        /// </summary>
        private static TextBlock Link(string text, System.Action click)
        {
            var h = new Hyperlink(new Run(text));
            h.Click += (s, e) => click();
            return new TextBlock(h) { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        }

        /// <summary>
        /// Picks Help/&lt;lang&gt;.html under the application folder, using French, Arabic or
        /// Spanish when that is the UI language and English otherwise. A "de" setting with section
        /// "analyses" opens en.html#analyses.
        /// </summary>
        private static void OpenGuide(string section)
        {
            var lang = RevitLandscapePlugin.Services.UiSettingsService.GetLanguage();
            var file = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Help",
                (lang == "fr" || lang == "ar" || lang == "es" ? lang : "en") + ".html");
            try
            {
                // A file URI carries the #section anchor, which a plain path cannot, and shell
                // execute hands it to the system's default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new System.Uri(file).AbsoluteUri + (section != null ? "#" + section : string.Empty)) { UseShellExecute = true });
            }
            catch (System.Exception)
            {
                // If the URI form fails to open, the bare file is tried without the anchor. A
                // second failure is ignored, so the click does nothing.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Opens the panel for a topic, renders its content to layout-help.png, then renders the
        /// second walkthrough to layout-help-walk.png in the same folder, and closes it.
        /// </summary>
        internal static void SelfTestRender(Window owner, string topic, string folder)
        {
            var p = Show(owner, topic);
            // Layout is forced before each render so the image has the new content measured and
            // arranged.
            p.UpdateLayout();
            SelfTest.RenderElement((FrameworkElement)p.Content, System.IO.Path.Combine(folder, "layout-help.png"));

            p.ShowWalkthrough(Walkthroughs[1]);
            p.UpdateLayout();
            SelfTest.RenderElement((FrameworkElement)p.Content, System.IO.Path.Combine(folder, "layout-help-walk.png"));
            // Closing runs the Closed handler, which empties the shared slot so the next Show
            // creates a fresh panel.
            p.Close();
        }
    }
}
