using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;
using Tr = RevitLandscapePlugin.Services.Tr;

namespace WelroVia.Desktop;

/// <summary>
/// How a CAD layout is laid onto the map, asked once per import: what unit the drawing's
/// coordinates are in, whether to centre it on the current ground or leave it where it was
/// drawn, and what the drawing represents.
/// </summary>
public sealed class CadPlaceDialog : CzDialogWindow
{
    /// <summary>Metres per one drawing unit, for the unit the coordinates are in.</summary>
    public double MetersPerUnit { get; private set; } = 1.0;

    /// <summary>True to centre the drawing on the current ground; false to leave it in place.</summary>
    public bool CentreOnMap { get; private set; }

    /// <summary>Set from the choice of what the drawing represents.</summary>
    public bool Existing { get; private set; }

    /// <summary>
    /// Meters converts a drawing coordinate to metres. For example, 1500 in millimetres is 1500 ×
    /// 0.001 = 1.5 m, and 10 in feet is 3.048 m.
    /// </summary>
    private static readonly (string Name, double Meters)[] Units = {
        ("Metres", 1.0), ("Centimetres", 0.01), ("Millimetres", 0.001),
        ("Feet", 0.3048), ("Inches", 0.0254) };

    // remembered between imports in the one desktop session
    private static bool _lastCentre;

    /// <summary>The default unit is the drawing's own, when it names one; else millimetres.</summary>
    public CadPlaceDialog(string importName, string? fileUnit, int items = 0)
        : base(Tr.F("Import {0}", importName),
            Tr.T("Most CAD layouts are not in the same units as the landscape, and have no fixed "
                + "place on the ground. Say what unit the drawing is in and how it should lie."),
            CzDialogSize.Small)
    {
        var grid = CzFormGrid.Create();
        var unit = CzFormGrid.AddSelectRow(grid, "The drawing's units",
            Units.Select(u => (u.Name, (object)u.Meters)));
        // The file's unit name is matched against these names, ignoring case. No match, or no unit
        // at all, gives -1.
        unit.SelectedIndex = Array.FindIndex(Units, u =>
            u.Name.Equals(fileUnit ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        // Index 2 is Millimetres only while Units keeps its current order.
        if (unit.SelectedIndex < 0) unit.SelectedIndex = 2;        // millimetres
        var where = CzFormGrid.AddSelectRow(grid, "Where it goes", new[]
        {
            (Tr.T("Keep the drawing's own coordinates (only fix the bearing and the size)"), (object)0),
            (Tr.T("Centre it on the ground here"), (object)1),
        });
        where.SelectedIndex = _lastCentre ? 1 : 0;
        var status = CzFormGrid.AddSelectRow(grid, "What it represents", new[]
        {
            (Tr.T("An existing condition — cut up the ground around it"), (object)0),
            (Tr.T("An object — a tag, a title block or new work over the terrain"), (object)1),
        });
        status.SelectedIndex = 0;
        if (items > 0)
            AddBodySection(new TextBlock { Text = Tr.F("{0} plant symbols, circles, points or outlines were read.", items.ToString("#,##0")), TextWrapping = System.Windows.TextWrapping.Wrap });
        AddBodySection(CzGroup.Create(Tr.T("How its coordinates map to the ground"), grid));

        var cancel = CzButtons.Secondary(Tr.T("Cancel"));
        cancel.IsCancel = true;
        var ok = CzButtons.Primary(Tr.T("Import"));
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            // Math.Max keeps a cleared selection (-1) from indexing out of range; Metres is used
            // then.
            MetersPerUnit = Units[Math.Max(0, unit.SelectedIndex)].Meters;
            // _lastCentre changes only on Import. Cancelling keeps the earlier choice.
            CentreOnMap = _lastCentre = where.SelectedIndex == 1;
            // The first choice is the existing condition.
            Existing = status.SelectedIndex == 0;
            DialogResult = true;
        };
        SetFooterButtons(cancel, ok);
    }
}
