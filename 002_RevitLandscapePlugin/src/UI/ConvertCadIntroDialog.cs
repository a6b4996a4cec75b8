/*
 * Shows the CAD layer-naming rules in one of two modes, both built by the private constructor.
 * Before a conversion it appears as a skippable intro with a "do not show" box and Cancel/Continue
 * buttons. From the conversion window it appears as a plain rules view with only Close. The hide
 * choice is stored in UiSettingsService: ShowIfWanted reads it first and the OK handler writes it,
 * so a ticked box only takes effect when the designer continues.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// The first thing a designer sees when they open "Convert from CAD": what a drawing has to look
    /// like for the plugin to turn it into landscape content. Can be silenced for next time.
    /// </summary>
    public sealed class ConvertCadIntroDialog : CzDialogWindow
    {
        /// <summary>
        /// Created only when the hide option is offered. It stays null for the rules view, which is
        /// why the OK handler checks for null before reading it.
        /// </summary>
        readonly CheckBox _dontShow;

        ConvertCadIntroDialog(bool offerHide, string okText)
            : base("Convert from CAD", "How the conversion reads your drawing.", CzDialogSize.Medium)
        {
            var body = new TextBlock
            {
                Text =
                    "Name the CAD layers like this and one click converts the plan:\n\n" +
                    "  plant_<species>_<variety>      a tree or shrub    plant_olive_chemlali\n" +
                    "  field_<species>                a planted field    field_turf\n" +
                    "  zone_<name>                    a site zone        zone_north\n\n" +
                    "Optional parts at the end: _age12 (age in years), _zoneNorth (soil/water zone).\n" +
                    "Use hyphens inside a word group: plant_date-palm_deglet-nour. " +
                    "Capital letters do not matter.\n\n" +
                    "What is drawn on the layer:\n" +
                    "  plant_ layers   blocks (the insertion point is the trunk), circles (center = trunk, diameter = crown), points\n" +
                    "  field_ layers   closed polylines (each becomes a planted area)\n" +
                    "  zone_ layers    closed polylines (the outline of a site zone)\n\n" +
                    "Link the DWG into Revit first (Insert > Link CAD). Species names are matched to " +
                    "your Plant Library; anything not recognised is shown so you can pick the species " +
                    "yourself.",
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                FontSize = 12.5,
            };
            // A resource reference rather than a fixed brush, so the text follows whatever
            // CZ.Brush.Ink resolves to at runtime, such as after a theme switch.
            body.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");

            var frame = new Border
            {
                Padding = new Thickness(14),
                Child = body,
                BorderThickness = new Thickness(1),
            };
            frame.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
            frame.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
            AddBodySection(frame);

            if (offerHide)
            {
                _dontShow = new CheckBox { Content = "Do not show this next time" };
                AddBodySection(_dontShow);
            }

            // With IsCancel set, Esc or this button closes the dialog with DialogResult false,
            // which ShowIfWanted reports as a cancel.
            var cancel = CzButtons.Secondary(offerHide ? "Cancel" : "Close");
            cancel.IsCancel = true;
            var ok = CzButtons.Primary(okText);
            ok.IsDefault = true;
            ok.Click += (s, e) =>
            {
                // The preference is saved only on OK; ticking the box and then cancelling leaves
                // the intro showing next time.
                if (_dontShow != null && _dontShow.IsChecked == true)
                    UiSettingsService.SetHideCadIntro(true);
                DialogResult = true;
            };

            if (offerHide)
                SetFooterButtons(cancel, ok);
            else
                SetFooterButtons(ok);
        }

        /// <summary>
        /// Shows the rules unless the designer has asked not to see them again. Returns false when
        /// they pressed Cancel.
        /// </summary>
        public static bool ShowIfWanted(IntPtr owner)
        {
            // A hidden intro counts as continuing, so callers go straight to the conversion.
            if (UiSettingsService.GetHideCadIntro()) return true;
            var dlg = new ConvertCadIntroDialog(offerHide: true, okText: "Continue");
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(dlg) { Owner = owner };
            return dlg.ShowDialog() == true;
        }

        /// <summary>The "Layer rules..." button on the conversion window: always shown, never hidden.</summary>
        public static void ShowRules(Window owner)
        {
            var dlg = new ConvertCadIntroDialog(offerHide: false, okText: "Close");
            if (owner != null) dlg.Owner = owner;
            // The result is ignored because this view only informs and has no choice to return.
            dlg.ShowDialog();
        }
    }
}
