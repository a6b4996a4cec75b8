/*
 * Edits a ProjectZone in place: its name, a soil profile and an irrigation water profile, each
 * shown with a line naming where its values came from. The soil and water objects are taken from
 * the zone, or created new when it has none, and the form reads them only once at the start.
 * Commit then writes the boxes back onto those objects and attaches them to the zone. OK and
 * "Change the outline" both run Commit before closing, while Delete and Cancel close without it.
 * The caller tells the closes apart by DialogResult together with the Deleted and EditOutline
 * flags.
 */
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;
using Tr = RevitLandscapePlugin.Services.Tr;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;

namespace WelroVia.Desktop;

/// <summary>
/// One soil and water zone: the few measurements that stand in for it, used by every
/// plant sited inside it. All the values are plain numbers here; the dated tests are
/// kept in Management, where lab tests can replace them.
/// </summary>
public sealed class ZoneDialog : CzDialogWindow
{
    /// <summary>
    /// Both flags are set alongside DialogResult true. A plain OK leaves both false.
    /// </summary>
    public bool Deleted { get; private set; }
    public bool EditOutline { get; private set; }

    public ZoneDialog(ProjectZone zone)
        : base(
            "Zone",
            "A soil and water zone: its tests feed the water, nutrient, tolerance and "
                + "salinity analyses of the plants inside it.",
            CzDialogSize.Medium)
    {
        var grid = CzFormGrid.Create();
        var name = CzFormGrid.AddTextRow(grid, "Name", zone.Name);
        AddBodySection(CzGroup.Create("Zone", grid));

        // A fresh profile is attached to the zone only inside Commit, so cancelling leaves
        // zone.Soil null when it started null.
        var soil = zone.Soil ?? new SoilProfile();
        var soilGrid = CzFormGrid.Create();
        var texture = new ComboBox();
        foreach (var name2 in Textures)
            texture.Items.Add(new ComboBoxItem { Content = Tr.T(SoilClasses.DisplayName(name2)),
                Tag = name2 });
        // A null class, or one not among Textures, falls back to "loam", so the First call below
        // always finds an item.
        var chosen = Textures.Contains(soil.SoilClass) ? soil.SoilClass! : "loam";
        texture.SelectedItem = texture.Items.Cast<ComboBoxItem>().First(i => (string?)i.Tag == chosen);
        CzFormGrid.AddControlRow(soilGrid, "Soil texture", texture);
        var ece = CzFormGrid.AddNumericRow(soilGrid, "Soil salinity ECe", "dS/m",
            Num.Text(soil.SalinityEceDsPerM));
        var infil = CzFormGrid.AddNumericRow(soilGrid, "Infiltration rate", "mm/h",
            Num.Text(soil.InfiltrationMmPerH));
        var ph = CzFormGrid.AddNumericRow(soilGrid, "Soil pH", null, Num.Text(soil.PH));
        CzFormGrid.AddControlRow(soilGrid, "From", Source(soil.TestDate, soil.TestLab));
        AddBodySection(CzGroup.Create("Soil test", soilGrid));

        var water = zone.Water ?? new IrrigationWaterProfile();
        var waterGrid = CzFormGrid.Create();
        var ec = CzFormGrid.AddNumericRow(waterGrid, "Water salinity EC", "dS/m",
            Num.Text(water.ElectricalConductivityDsPerM), "or give the TDS below");
        var tds = CzFormGrid.AddNumericRow(waterGrid, "Total dissolved salts", "mg/L",
            Num.Text(water.TdsMgPerL));
        var na = CzFormGrid.AddNumericRow(waterGrid, "Sodium (Na)", "mg/L",
            Num.Text(water.SodiumPpm));
        var ca = CzFormGrid.AddNumericRow(waterGrid, "Calcium (Ca)", "mg/L",
            Num.Text(water.CalciumPpm));
        var mg = CzFormGrid.AddNumericRow(waterGrid, "Magnesium (Mg)", "mg/L",
            Num.Text(water.MagnesiumPpm));
        var cl = CzFormGrid.AddNumericRow(waterGrid, "Chloride (Cl)", "mg/L",
            Num.Text(water.ChloridePpm));
        var b = CzFormGrid.AddNumericRow(waterGrid, "Boron (B)", "mg/L",
            Num.Text(water.BoronPpm));
        CzFormGrid.AddControlRow(waterGrid, "From", Source(water.TestDate, water.TestLab));
        AddBodySection(CzGroup.Create("Irrigation water test", waterGrid));

        var note = new TextBlock
        {
            Text = Tr.T("Every test is kept with its date in Management > Field data. A new lab "
                + "test entered there can replace these values, and the old ones stay in the "
                + "history."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(4, 0, 4, 0),
        };
        // A resource reference rather than a fixed brush, so the colour follows the
        // CZ.Brush.InkMuted resource if it changes.
        note.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        AddBodySection(note);

        var cancel = CzButtons.Secondary("Cancel");
        cancel.IsCancel = true;
        var ok = CzButtons.Primary("OK");
        ok.IsDefault = true;

        // Empty or unreadable boxes give null from Num.Parse, and each field treats that
        // differently. Soil ECe, infiltration and TDS become null. pH keeps its old value. EC and
        // the ions fall back to 0, so clearing the Sodium box stores 0 rather than leaving a
        // blank.
        void Commit()
        {
            // A blank name keeps the zone's current name instead of clearing it.
            zone.Name = string.IsNullOrWhiteSpace(name.Text) ? zone.Name : name.Text.Trim();
            // Stores the texture key from the Tag, not the translated display text.
            soil.SoilClass = (string?)((ComboBoxItem)texture.SelectedItem).Tag;
            soil.SalinityEceDsPerM = Num.Parse(ece.Text);
            soil.InfiltrationMmPerH = Num.Parse(infil.Text);
            soil.PH = Num.Parse(ph.Text) ?? soil.PH;
            zone.Soil = soil;
            water.ElectricalConductivityDsPerM = Num.Parse(ec.Text) ?? 0;
            water.TdsMgPerL = Num.Parse(tds.Text);
            water.SodiumPpm = Num.Parse(na.Text) ?? 0;
            water.CalciumPpm = Num.Parse(ca.Text) ?? 0;
            water.MagnesiumPpm = Num.Parse(mg.Text) ?? 0;
            water.ChloridePpm = Num.Parse(cl.Text) ?? 0;
            water.BoronPpm = Num.Parse(b.Text) ?? 0;
            zone.Water = water;
        }

        ok.Click += (_, _) => { Commit(); DialogResult = true; };

        // The outline is changed by dragging on the map: close this dialog and let the
        // caller start the drag.
        var editOutline = CzButtons.Subtle("Change the outline");
        editOutline.ToolTip = "Drag the corners on the map";
        // Values are committed first so nothing typed is lost when the dialog closes for the drag
        // on the map.
        editOutline.Click += (_, _) => { Commit(); EditOutline = true; DialogResult = true; };

        var delete = CzButtons.Subtle("Delete zone");
        // Delete skips Commit, so any edits made before it are dropped.
        delete.Click += (_, _) => { Deleted = true; DialogResult = true; };

        var subtleRow = new StackPanel { Orientation = Orientation.Horizontal };
        subtleRow.Children.Add(delete);
        subtleRow.Children.Add(editOutline);
        SetFooterLeft(subtleRow);
        SetFooterButtons(new[] { cancel, ok });
    }

    // Each test carries its own source: a lab submission, or the values entered here.
    private static TextBlock Source(string? date, string? lab)
    {
        // A null date reads as undated. The lab name "Zone settings" marks values typed in this
        // dialog, and any other lab is described through SoilWaterTests.Source. Commit never
        // changes the test date or lab.
        string text = date is null ? Tr.T("Not dated yet")
            : lab == "Zone settings" ? Tr.F("Typed here on {0}", date)
            : Tr.F("Lab test of {0}", SoilWaterTests.Source(date, lab));
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
        block.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        return block;
    }

    // The soil textures offered, by their keys.
    private static readonly string[] Textures =
        { "sand", "loamy_sand", "sandy_loam", "loam", "silt_loam", "clay_loam", "clay", "rocky" };
}
