/*
 * Collects a name, height and width in metres for one hedge run and hands them back through
 * properties once the dialog closes. The segment-count constructor only builds a title and passes
 * everything on to the main constructor. Pressing OK parses both number boxes and checks them. If
 * they fail, an error line is shown and the dialog stays open. Delete closes the dialog as well,
 * so the caller has to tell the two ways out apart.
 */
using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;
using Tr = RevitLandscapePlugin.Services.Tr;

namespace WelroVia.Desktop;

/// <summary>
/// Name, height and width for one run of a hedge.
/// </summary>
public sealed class HedgeDialog : CzDialogWindow
{
    /// <summary>The typed name, or the original name when the Name box is left blank.</summary>
    public string HedgeName { get; private set; }
    public double HeightMeters { get; private set; }
    public double WidthMeters { get; private set; }

    /// <summary>For a hedge drawn in several segments: the title counts them.</summary>
    public HedgeDialog(string name, double height, double width, int segments)
        : this(segments > 1 ? Tr.F("Hedge in {0} segments", segments) : Tr.T("Hedge"), name, height, width) { }

    public HedgeDialog(string title, string name, double height, double width)
        : base(title, Tr.T("Where units are not fixed, they apply to the plant. They do NOT change this hedge's siblings. See the bonus tabs for details."), CzDialogSize.Medium)
    {
        // HedgeName starts as the given name so it has a value even after Cancel or Delete.
        // HeightMeters and WidthMeters stay 0 in those cases.
        HedgeName = name;
        var grid = CzFormGrid.Create();
        var nameBox = CzFormGrid.AddTextRow(grid, Tr.T("Name"), name);
        var heightBox = CzFormGrid.AddNumericRow(grid, Tr.T("Height"), Tr.T("metres"), Num.Text(height));
        var widthBox = CzFormGrid.AddNumericRow(grid, Tr.T("Width"), Tr.T("metres"), Num.Text(width));
        var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Maroon };
        CzFormGrid.AddControlRow(grid, "", error);
        AddBodySection(CzGroup.Create(Tr.T("Dimensions"), grid));

        var cancel = CzButtons.Secondary(Tr.T("Cancel"));
        cancel.IsCancel = true;
        var ok = CzButtons.Primary(Tr.T("OK"));
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            double? h = Num.Parse(heightBox.Text);
            double? w = Num.Parse(widthBox.Text);
            // A null result means the text could not be read as a number. For example, a height of
            // "0.15" is below the 0.2 floor, so the message shows and DialogResult is left unset,
            // keeping the dialog open.
            if (h is null || w is null || h < 0.2 || w < 0.1)
            {
                error.Text = "Height and width must be numbers (at least 0.2 m high, 0.1 m wide).";
                return;
            }
            HedgeName = string.IsNullOrWhiteSpace(nameBox.Text) ? name : nameBox.Text.Trim();
            HeightMeters = h.Value;
            WidthMeters = w.Value;
            DialogResult = true;
        };
        var delete = CzButtons.Subtle(Tr.T("Delete"));
        // Delete also sets DialogResult to true, so a caller must check Deleted before trusting
        // the dimensions.
        delete.Click += (_, _) => { Deleted = true; DialogResult = true; };
        SetFooterLeft(delete);
        SetFooterButtons(cancel, ok);
    }

    /// <summary>True if Delete was chosen.</summary>
    public bool Deleted { get; private set; }
}
