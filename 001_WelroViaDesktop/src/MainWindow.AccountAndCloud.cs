using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

/// <summary>
/// The main window. This part holds the CAD import, the account button with its menu, and opening
/// and saving projects as farm sites.
/// </summary>
public sealed partial class MainWindow : Window, IPlantEditor
{
  /// <summary>
  /// Imports plants, prickly areas and pipes from a CAD file (DXF): each symbol's style decides what
  /// it becomes, each style is matched to a species from the library, and you review the coloured
  /// sheet before anything lands in the project. Blocks such as trees are named species; CIRCLE and
  /// POINT entities are named plants; filled hatches and closed outlines are areas; other closed outlines
  /// such as beds become zones, so plants inside them are placed into the right zone and view.
  /// </summary>
  private async void ImportCad()
  {
    // The drawing is placed relative to the site origin, so importing without one stops here.
    if (!HasOrigin)
    {
      _status.Text = "Set the site origin first: the drawing is placed on the site.";
      return;
    }

    if (!ConvertCadIntroDialog.ShowIfWanted(new System.Windows.Interop.WindowInteropHelper(this).Handle))
      return;

    var open = new Microsoft.Win32.OpenFileDialog
    {
      Title = "Import plants from CAD",
      Filter = "AutoCAD DXF (*.dxf)|*.dxf",
    };
    if (open.ShowDialog(this) != true) return;

    RevitLandscapePlugin.Core.Cad.DxfDrawing drawing;
    try
    {
      drawing = RevitLandscapePlugin.Core.Cad.DxfReader.Read(open.FileName);
    }
    catch (Exception ex)
    {
      CzAsk.Error(this, "Import from CAD",
        $"This drawing cannot be read.\n{ex.Message} DWG files: save them as DXF (ASCII) from your CAD program.", ex);
      return;
    }

    // An empty drawing ends here, before any dialogs about placing it.
    if (drawing.Items.Count == 0)
    {
      CzAsk.Tell(this, "Import from CAD", "No plant symbols, circles, points or closed outlines were found in this drawing.");
      return;
    }

    // A CAD file has no position: say what it is, and where to put it, before matching styles. Reading
    // again at the chosen scale redoes the unit math only, never the file.
    var place = new CadPlaceDialog(System.IO.Path.GetFileName(open.FileName), drawing.UnitName, drawing.Items.Count) { Owner = this };
    if (place.ShowDialog() != true) return;
    // The file is read again only when the chosen scale differs from the drawing's own. A drawing
    // with no unit counts as 1 metre per unit.
    if (place.MetersPerUnit != (drawing.MetersPerUnit ?? 1d))
      drawing = RevitLandscapePlugin.Core.Cad.DxfReader.Read(open.FileName, place.MetersPerUnit);

    // Centre on the map means move the WHOLE package, so whatever the file holds rides along: zones,
    // areas and plants land together, shaped the same as before.
    if (place.CentreOnMap)
    {
      var (cx, cy) = await MapCentre();
      var pts = drawing.Items.SelectMany(i => i.Boundary ?? new List<PointXY> { new(i.X, i.Y) }).ToList();
      // The offset moves the centre of the drawing's bounding box onto the map centre. Items with
      // an outline count all of their points, and the others count only their X/Y. For example,
      // points spanning X 10..30 have a centre at 20, so with a map centre of 100, dx is 80.
      double dx = cx - (pts.Min(q => q.X) + pts.Max(q => q.X)) / 2, dy = cy - (pts.Min(q => q.Y) + pts.Max(q => q.Y)) / 2;
      foreach (var i in drawing.Items)
      {
        // The anchor and the outline shift by the same dx/dy, so the whole package keeps its
        // shape. The outline is rebuilt as a new list rather than edited in place.
        i.X += dx; i.Y += dy;
        if (i.Boundary != null) i.Boundary = i.Boundary.Select(q => new PointXY(q.X + dx, q.Y + dy)).ToList();
      }
    }

    // The converter gets the plants already in the project. Areas carry their absolute area in
    // square metres, and point plants carry 0.
    var existing = _state.Project.Plants.Select(p => new RevitLandscapePlugin.Core.Cad.ExistingPlantRef
    {
      SpeciesId = p.SpeciesId,
      X = p.XMeters,
      Y = p.YMeters,
      IsArea = p.AreaBoundary != null,
      AreaM2 = p.AreaBoundary != null ? RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(
        p.AreaBoundary.Select(b => new RevitLandscapePlugin.Core.Geometry.PointXY(b[0], b[1])).ToList()) : 0,
    }).ToList();

    var notes = new List<string>();
    // Open lines are only counted, and the count is passed to the converter as a note.
    if (drawing.OpenLinesSkipped > 0)
      notes.Add($"{drawing.OpenLinesSkipped} open lines skipped (only closed outlines become fields or zones).");

    var win = new ConvertCadWindow(System.IO.Path.GetFileName(open.FileName), drawing.Items, _state.Library, existing, string.Join(" ", notes))
    {
      Owner = this,
    };
    // A closed window without a plan counts as cancelled, and nothing is added.
    if (win.ShowDialog() != true || win.Plan == null) return;
    var plan = win.Plan;

    var project = _state.Project;
    // Zones are added before plants and fields, so the ZoneIdAt calls below already find them
    // in project.Zones.
    foreach (var z in plan.Zones)
    {
      // Zone.Count grows with each Add, so ids from one import differ by number. For example, the
      // third zone added at 14:05:09 gets "z3_140509".
      project.Zones.Add(new RevitLandscapePlugin.Core.Project.ProjectZone
      {
        Id = "z" + (project.Zones.Count + 1) + "_" + System.DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture),
        Name = z.Name,
        Boundary = z.Boundary.Select(q => new[] { q.X, q.Y }).ToList(),
      });
    }
    foreach (var p in plan.Plants)
    {
      var plant = NewPlantAndAdd(p.Species.Id, p.AgeYears, p.X, p.Y);
      plant.ZMeters = p.Z;
      plant.ZoneId = ZoneIdAt(project, p.ZoneName, p.X, p.Y);
      // Imported plants are marked existing when the dialog says the drawing shows what is already
      // planted.
      if (place.Existing) plant.Status = "existing";   // a surveyed state, not tomorrow's plan
    }
    foreach (var a in plan.Fields)
    {
      // The field plant sits at the average of the outline's vertices, not its area centroid. For
      // the rectangle (0,0),(4,0),(4,2),(0,2) that average is (2,1).
      var cx = a.Boundary.Average(q => q.X);
      var cy = a.Boundary.Average(q => q.Y);
      var plant = NewPlantAndAdd(a.Species.Id, a.AgeYears, cx, cy);
      // Area corners are stored as [x, y] pairs rounded to 3 decimals, so 12.34567 becomes 12.346.
      plant.AreaBoundary = a.Boundary.Select(q => new[] { System.Math.Round(q.X, 3), System.Math.Round(q.Y, 3) }).ToList();
      plant.Label = a.Species.CommonName + " - field (" + a.Layer + ")";
      plant.ZoneId = ZoneIdAt(project, a.ZoneName, cx, cy);
      if (place.Existing) plant.Status = "existing";
    }
    _state.Dirty = true;
    RefreshAll(zoom: true);
    _status.Text = $"From {System.IO.Path.GetFileName(open.FileName)}: {plan.Plants.Count} plants, {plan.Fields.Count} fields, {plan.Zones.Count} zones."
      + (plan.Warnings.Count > 0 ? " " + plan.Warnings[0] : string.Empty);
  }

  private RevitLandscapePlugin.Core.Project.ProjectCloudLink Link => _state.Project.Cloud;

  // ---------------------------------------------------------- account button (ribbon slot)

  /// <summary>
  /// The Account slot at the right end of the Home group. An avatar square with the user's initials when
  /// there is an account (accent-filled in this slot), or a "select" icon placeholder and a Sign in
  /// word when its not. A click opens AccountMenu.
  /// </summary>
  private Button BuildAccountButton()
  {
    _accountButton = CzButtonsAccount();
    _accountButton.Click += (_, _) => AccountMenu();
    UpdateAccountButton();
    // The refresh runs in the background. The button is drawn first from what is already known.
    if (_cloud.SignedIn) _ = RefreshAccount();
    return _accountButton;
  }

  private static Button CzButtonsAccount()
  {
    var button = new Button
    {
      Height = 40,
      Padding = new Thickness(10, 0, 12, 0),
      ToolTip = "Your account: farms, sites, team",
    };
    button.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
    return button;
  }

  /// <summary>
  /// My farms: pick a site. A site with no saved project yet starts a new project linked to it;
  /// any other site opens as this project.
  /// </summary>
  private async Task OpenMyFarms()
  {
    if (!_cloud.SignedIn && !await SignIn()) return;
    var pick = new MyFarmsWindow { Owner = this };
    if (pick.ShowDialog() != true || !ConfirmDiscard()) return;
    // ProjectVersion 0 means the site has no saved project yet, so a new project is started and
    // linked with Version 0.
    if (pick.ChosenSite.ProjectVersion == 0)
    {
      StartProject(pick.ChosenSite.Name);
      _state.Project.Cloud = new RevitLandscapePlugin.Core.Project.ProjectCloudLink
      {
        Server = _cloud.Server, FarmId = pick.ChosenFarm.Id, FarmName = pick.ChosenFarm.Name,
        SiteId = pick.ChosenSite.Id, SiteName = pick.ChosenSite.Name, Version = 0,
      };
      UpdateTitle();
      return;
    }
    await OpenSite(pick.ChosenFarm, pick.ChosenSite);
    // An archived site still opens, and only this note explains why it is read-only.
    if (pick.ChosenSite.Status == "archived")
      _status.Text = "This farm is archived: you can read and export it. Restore it in My Farms to change it.";
  }

  /// <summary>Opens a recently used site and puts it at the top of the recent list.</summary>
  private async Task SwitchToFarm(MyFarmsHistory.Entry recent)
  {
    if (!_cloud.SignedIn && !await SignIn()) return;
    if (!ConfirmDiscard()) return;
    await OpenSite(new CloudFarm { Id = recent.FarmId, Name = recent.FarmName, Role = recent.Role },
      new CloudSite { Id = recent.Id, Name = recent.Name, FarmId = recent.FarmId });
    // Adding the entry again puts it at the top of the recent list.
    MyFarmsHistory.Add(recent.Id, recent.Name, recent.FarmId, recent.FarmName, recent.Role);
  }

  private void UpdateAccountButton()
  {
    if (_accountButton == null) return;
    var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    var circle = new Border
    {
      Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
      Margin = new Thickness(0, 0, 8, 0),
    };
    // The initials are the first letters of up to two words that start with a letter. "anna maria
    // lee" gives "AM". With no such word the string is empty and the icon is shown instead.
    circle.SetResourceReference(Border.BackgroundProperty, _cloud.SignedIn ? "CZ.Brush.Canopy600" : "CZ.Brush.SurfaceSunken");
    var initials = _cloud.Me?.User?.Display;
    string initial = string.IsNullOrEmpty(initials) ? null
      : new string((initials.Split(' ').Where(w => w.Length > 0 && char.IsLetter(w[0])).Take(2)
        .Select(w => char.ToUpperInvariant(w[0])).ToArray()));
    if (_cloud.SignedIn && !string.IsNullOrEmpty(initial))
    {
      circle.Child = new System.Windows.Controls.TextBlock
      {
        Text = initial, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold,
        FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
      };
    }
    else
    {
      var icon = RevitLandscapePlugin.UI.Controls.CzIcons.Create("select", 16);
      icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      icon.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      circle.Child = icon;
    }
    row.Children.Add(circle);
    if (_cloud.SignedIn)
    {
      // When signed in, no "Sign in" text follows the circle, so its right margin is dropped.
      circle.Margin = new Thickness(0);
      _accountButton.ToolTip = (initials ?? "Account") + " · " + RevitLandscapePlugin.Services.Tr.T("Account");
    }
    else
    {
      row.Children.Add(new System.Windows.Controls.TextBlock { Text = "Sign in", VerticalAlignment = System.Windows.VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
      _accountButton.ToolTip = null;
    }
    _accountButton.Content = row;
  }

  private void AccountMenu()
  {
    var menu = new ContextMenu { PlacementTarget = _accountButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
    void Add(string label, Action act, bool enabled = true)
    {
      var it = new MenuItem { Header = label, IsEnabled = enabled };
      it.Click += (_, _) => { act(); };
      menu.Items.Add(it);
    }

    if (!_cloud.SignedIn)
    {
      Add("Sign in (phone or email)...", () => _ = SignIn());
      menu.Items.Add(new Separator());
      menu.Items.Add(new MenuItem
      {
        Header = "Save your sites online, work with your team, keep each tree's history and photos.",
        IsEnabled = false,
      });
    }
    else
    {
      var me = _cloud.Me;
      menu.Items.Add(new MenuItem { Header = me?.User?.Display + " · " + (me?.User?.Phone ?? me?.User?.Email), IsEnabled = false });
      foreach (var f in me?.Farms ?? [])
        menu.Items.Add(new MenuItem { Header = $"   {f.Name} - {RoleWords.Title(f.Role)}, {f.Sites.Count} site(s)", IsEnabled = false });
      menu.Items.Add(new Separator());
      Add("Open from my farms...", () => _ = OpenMyFarms());
      Add(Link != null ? "Save to " + Link.FarmName + " / " + Link.SiteName : "Save to a farm...", () => _ = SaveToCloud(false));
      // This item stays disabled until a report has been made in this session.
      Add("Send the last report to the farm", () => _ = SendLastReport(), _lastReport != null);
      // Farms being null gives a null comparison, which disables the item just as zero farms does.
      Add("Team...", OpenTeam, me?.Farms?.Count > 0);
      Add("Change my name...", () => _ = RenameMe());
      menu.Items.Add(new Separator());
      Add("Sign out", () => _ = SignOut());
    }

    menu.IsOpen = true;
  }

  /// <summary>Opens the phone or email sign in window; true when signed in.</summary>
  private async Task<bool> SignIn()
  {
    var win = new SignInWindow { Owner = this };
    if (win.ShowDialog() != true) return false;
    UpdateAccountButton();
    // A null Farms list makes the comparison false, so the hint shows only for an empty list.
    _status.Text = "Signed in as " + _cloud.Me?.User?.Display + "." + (_cloud.Me?.Farms.Count == 0 ? " Make your farm with Save to a farm." : string.Empty);
    RefreshPanels();
    // The window does the work modally. This await only keeps the method's Task signature.
    await Task.CompletedTask;
    return true;
  }

  /// <summary>Change my name: the server renames the account.</summary>
  private async Task RenameMe()
  {
    string name = Prompt.Ask(this, "Your name", "The name your team sees", _cloud.Me?.User?.Name ?? string.Empty);
    if (string.IsNullOrWhiteSpace(name)) return;
    try
    {
      await _cloud.RenameMeAsync(name.Trim());
      await RefreshAccount();
    }
    catch (CloudException ex) { _status.Text = ex.Message; }
  }

  private async Task SignOut()
  {
    await _cloud.SignOutAsync();
    UpdateAccountButton();
    RefreshPanels();
    _status.Text = "Signed out. Your files on this computer stay.";
  }

  /// <summary>
  /// The team window of the linked farm, or of the first farm. With several farms and no linked one,
  /// a menu picks the farm first.
  /// </summary>
  private void OpenTeam()
  {
    var farms = _cloud.Me?.Farms;
    if (farms == null || farms.Count == 0) return;
    // The linked farm is preferred, then the first one.
    var farm = farms.FirstOrDefault(f => f.Id == Link?.FarmId) ?? farms[0];
    // With several farms and no link there is no obvious farm, so a menu asks which team to open.
    if (farms.Count > 1 && Link == null)
    {
      var menu = new ContextMenu { PlacementTarget = _accountButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
      foreach (var f in farms)
      {
        var it = new MenuItem { Header = "Team of " + f.Name };
        var ff = f;
        it.Click += (_, _) => { var w = new TeamWindow(ff.Id, ff.Name) { Owner = this }; w.ShowDialog(); };
        menu.Items.Add(it);
      }
      menu.IsOpen = true;
      return;
    }
    var window = new TeamWindow(farm.Id, farm.Name) { Owner = this };
    window.ShowDialog();
  }

  // ------------------------------------------------------------- open / save

  private static string CacheFile(string siteId)
  {
    // Each site gets one cache file, named by its id, under the Cloud folder. CreateDirectory does
    // nothing when the folder exists.
    string folder = Path.Combine(AppState.DataFolder, "Cloud");
    Directory.CreateDirectory(folder);
    return Path.Combine(folder, siteId + ".welrovia");
  }

  /// <summary>
  /// Open from my farms: pick a project, open it as this one, remember it for autosave.
  /// </summary>
  private async Task OpenFromCloud()
  {
    if (!_cloud.SignedIn && !await SignIn()) return;
    if (!ConfirmDiscard()) return;
    var pick = new CloudOpenWindow(false, _state.Project.Name) { Owner = this };
    if (pick.ShowDialog() != true) return;
    await OpenSite(pick.Farm, pick.Site);
  }

  private async Task OpenSite(WelroVia.Desktop.Cloud.CloudFarm farm, WelroVia.Desktop.Cloud.CloudSite site)
  {
    try
    {
      var (json, version) = await _cloud.GetProjectAsync(site.Id);
      string file = CacheFile(site.Id);
      // The download goes through the per-site cache file, so it opens the same way as a local
      // file.
      File.WriteAllText(file, json);
      Open(file);
      // The link is set after Open, so it lands on the project that Open just loaded.
      _state.Project.Cloud = new RevitLandscapePlugin.Core.Project.ProjectCloudLink
      {
        Server = _cloud.Server, FarmId = farm.Id, FarmName = farm.Name,
        SiteId = site.Id, SiteName = site.Name, Version = version,
      };
      // The project is marked clean because the local copy and the server now hold the same
      // version.
      _state.Dirty = false;
      UpdateTitle();
      RefreshPanels();
      _status.Text = $"Opened {farm.Name} / {site.Name} (version {version}).";
      CheckPresence();
    }
    catch (CloudException ex)
    {
      CzAsk.Error(this, "Open from my farms", "The site could not be opened.\n" + ex.Message, ex);
    }
  }

  /// <summary>
  /// Sends the last report's PDF as a document on the site, so it waits for the team on the phone.
  /// The PDF is made first when it is missing or older than the report.
  /// </summary>
  private async Task SendLastReport()
  {
    if (_lastReport == null) { CzAsk.Tell(this, "Send to the farm", "Make the full report first."); return; }
    if (Link?.SiteId == null || !_cloud.SignedIn)
    {
      CzAsk.Tell(this, "Send to the farm", "Save this project to a farm first, so the report has a place to go.");
      // Saving is offered first. If it is cancelled or fails, nothing is sent.
      if (!await SaveToCloud(false)) return;
    }
    string pdfPath = Path.Combine(_lastReport.Folder, "report.pdf");
    // A saved PDF is reused unless the report is newer.
    if (!File.Exists(pdfPath) || File.GetLastWriteTimeUtc(pdfPath) < File.GetLastWriteTimeUtc(_lastReport.HtmlPath))
    {
      var made = new ReportPdfWindow(_lastReport.HtmlPath, pdfPath, _lastReport.Paper) { Owner = this };
      made.ShowDialog();
      if (made.Error != null)
      {
        CzAsk.Error(this, "Send to the farm", "The PDF could not be made.\n" + made.Error);
        return;
      }
    }
    // The document name is the project name plus today's date as yyyy-MM-dd, formatted the same
    // under every culture.
    string name = _state.Project.Name + " - " + System.DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    _status.Text = "Sending the report to the farm...";
    try
    {
      await _cloud.UploadReportAsync(Link.SiteId, pdfPath, name, "analysis");
      _status.Text = "Report sent to the farm.";
      CzToast.Show("Report sent to " + Link.FarmName + ": open it on the phone under Reports.");
    }
    catch (CloudException ex)
    {
      _status.Text = string.Empty;
      CzAsk.Error(this, "Send to the farm",
        "The report was not sent. It is still on this computer:\n" + pdfPath + "\n\n" + ex.Message, ex);
    }
  }

  /// <summary>
  /// After a local save, put the same bytes on the phone-visible copy when the project has one.
  /// Returns a message to show, or null.
  /// </summary>
  private async Task<string> SaveAfterSync()
  {
    var link = Link;
    if (link?.SiteId == null || !_cloud.SignedIn) return null;
    string file = CacheFile(link.SiteId);
    try
    {
      // The copy is written twice. The first write produces the bytes to upload. The second
      // records the version the server returned in the local copy, and in the project's own file
      // when it had no unsaved change.
      _state.SaveCopy(file);
      link.Version = await _cloud.PutProjectAsync(link.SiteId, link.Version, File.ReadAllText(file));
      _state.SaveCopy(file, uploaded: true); // keep the recorded version in the local copy and the own file too
      UpdateTitle();
      return null;
    }
    catch (CloudException ex) when (ex.Status == 403)
    {
      // A 403 means the user may not write this site, so the sync step ends silently and the local
      // save stands.
      return null; // a viewer: saving is theirs to skip
    }
    catch (CloudException ex)
    {
      return ex.Message;
    }
    catch (Exception ex)
    {
      return ex.Message;
    }
  }

  private async Task<bool> SaveToCloud(bool quiet)
  {
    CloudSite resumeAt = null;
    if (!_cloud.SignedIn && !await SignIn()) return false;
    var link = Link;
    // The picker: its own last choice is the default when there was one; a fresh sign-in starts
    // at the site this project was last saved to, with a site name pre-filled; an unplaced sketch
    // keeps the old ribbon prompt since its never saved yet.
    if (link == null || link.SiteId == null)
    {
      // A linked project with no site, no zones and no plants makes a new farm with a first site.
      // A quiet save never prompts.
      if (link != null && _state.Project.Zones.Count == 0 && _state.Project.Plants.Count == 0 && !quiet)
      {
        string name = Prompt.Ask(this, "Save to a farm", "Name the new farm", _state.Project.Name ?? "My farm");
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (!Legal.TermsWindow.AcceptForWorkspace(this)) return false;
        try
        {
          var farm = await _cloud.CreateFarmAsync(name.Trim(), true);
          await AddFirstSiteAsync(farm);
          link = Link;
        }
        catch (CloudException ex)
        {
          _status.Text = ex.Message;
          return false;
        }
      }
      else
      {
        // A last saved there that is since archived or gone: forget it, so the picker comes up with
        // no default instead of naming a site that cannot be written to.
        if (link?.SiteId != null)
        {
          // Any status other than "active", including a missing site, drops the link. A failed
          // request keeps it.
          try { if ((await _cloud.GetSiteAsync(link.SiteId))?.Status != "active") _state.Project.Cloud = null; }
          catch (CloudException) { } // offline is not a reason to forget the link
        }
        // A fresh sign-in starts at the site this project was last saved to (with a site name
        // pre-filled); the picker's own last choice wins when there is one.
        var save = new CloudSaveWindow(resumeAt, null) { Owner = this };
        // With no link, the computer's name is suggested as the site name when it is not empty.
        if (link == null && WindowsPcName() is { Length: > 0 } suggested)
        {
          save.SetSuggestedSite(suggested);
        }
        else if (link != null)
        {
          save.SetSuggestedSite(link.SiteName);
        }
        // A cancelled dialog or no chosen farm ends the save without changes on the server.
        if (save.ShowDialog() != true || save.ChosenFarm == null) return false;
        try
        {
          if (save.WantTemplate) await _cloud.PutTemplateAsync(save.ChosenFarm.Id, _state.Project);
          if (save.WantNewSite)
          {
            var siteId = await _cloud.AddSiteAsync(save.ChosenFarm.Id, save.NewSiteName);
            await _cloud.RefreshAsync(); // the new site and its role are in the account, as for a first site
            // The site is read back so its server fields are used. When it is not listed, it is
            // built from the id and the typed name.
            var site = (await _cloud.GetSitesAsync(save.ChosenFarm.Id)).FirstOrDefault(s => s.Id == siteId)
                       ?? new CloudSite { Id = siteId, Name = save.NewSiteName, FarmId = save.ChosenFarm.Id };
            // A failed establish step does not stop the save. The site and its link are still
            // written.
            if (save.WantTemplate) try { await _cloud.EstablishAsync(site, _state.Project); } catch (CloudException) { }
            _state.Project.Cloud = new RevitLandscapePlugin.Core.Project.ProjectCloudLink
            {
              Server = _cloud.Server, FarmId = save.ChosenFarm.Id, FarmName = save.ChosenFarm.Name,
              SiteId = siteId, SiteName = save.NewSiteName, Version = 0,
            };
          }
          else
          {
            // An existing site keeps its current ProjectVersion, so the put below is checked
            // against it.
            _state.Project.Cloud = new RevitLandscapePlugin.Core.Project.ProjectCloudLink
            {
              Server = _cloud.Server, FarmId = save.ChosenFarm.Id, FarmName = save.ChosenFarm.Name,
              SiteId = save.ChosenSite.Id, SiteName = save.ChosenSite.Name, Version = save.ChosenSite.ProjectVersion,
            };
          }
          link = Link;
        }
        catch (CloudException ex)
        {
          _status.Text = ex.Message;
          return false;
        }
      }
    }

    try
    {
      // The phone copy is a copy: the project keeps its own file and its unsaved or saved state.
      // Once uploaded, a saved project's own file takes the link and the version too.
      string file = CacheFile(link.SiteId);
      _state.SaveCopy(file);
      // The put sends the version this copy was based on. A newer version on the server comes back
      // as 409.
      int version = await _cloud.PutProjectAsync(link.SiteId, link.Version, File.ReadAllText(file));
      link.Version = version;
      _state.SaveCopy(file, uploaded: true); // keep the version recorded in the local copy and the own file too
      UpdateTitle();
      RefreshPanels();
      _status.Text = $"Saved to {link.FarmName}: {link.SiteName} (version {version}).";
      // A quiet save updates only the status line, with no toast.
      if (!quiet) CzToast.Show($"Saved to {link.FarmName}. The team on the phone will see it.",
        CzToastKind.Done, "Open the phone app", () => ShowMobile());
      return true;
    }
    catch (CloudException ex) when (ex.Status == 409)
    {
      var again = CzAsk.YesNo(this, "The project changed in the cloud",
        "Someone else saved this site while you had it open. Save anyway? (Their version stays in the site's history.)");
      if (again == CzAnswer.Yes)
      {
        // With -1 the next put overwrites the server copy. The link now has a SiteId, so the retry
        // skips the picker and goes straight to the put.
        link.Version = -1; // next put simply wins
        return await SaveToCloud(quiet);
      }
      return false;
    }
    catch (CloudException ex)
    {
      _status.Text = ex.Message;
      if (!quiet) CzAsk.Error(this, "Save to a farm", ex.Message, ex);
      return false;
    }
  }
}
