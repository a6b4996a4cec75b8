using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroVia.Desktop.Legal;
using WelroVia.Desktop.Shell;
using Microsoft.Win32;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud;

/// <summary>What a role is, said about people.</summary>
internal static class RoleWords
{
    /// <summary>
    /// Any role string not listed here, including null or empty, falls through the discard arm and
    /// is described as a viewer.
    /// </summary>
    public static string Describe(string role) => role switch
    {
        "owner" => "Owner - everything, including the people",
        "manager" => "Manager - edits plants and sites, plans the work, adds workers",
        "supervisor" => "Supervisor - runs a team: attendance, harvest and tasks for people without a phone",
        "worker" => "Worker - records the work, photos and harvests",
        _ => "Viewer - sees, changes nothing",
    };

    /// <summary>
    /// Only the first character is uppercased, culture-invariantly, and the rest is kept as is:
    /// "manager" becomes "Manager". A null or empty role is returned unchanged.
    /// </summary>
    public static string Title(string role) => !string.IsNullOrEmpty(role)
        ? char.ToUpperInvariant(role[0]) + role[1..] : role;

    /// <summary>The roles a manager can hand out.</summary>
    public static readonly string[] Grantable = ["manager", "supervisor", "worker", "viewer"];
}

/// <summary>One phone or e-mail, one code, a name the first time: that is sign-in.</summary>
public sealed class SignInWindow : CzDialogWindow
{
    private readonly TextBox _target = new() { Height = 36, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 15 };
    /// <summary>
    /// Only the length is capped at six characters; whatever is typed is passed to VerifyAsync
    /// unchanged.
    /// </summary>
    private readonly TextBox _code = new() { Height = 40, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 20, MaxLength = 6, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly TextBox _name = new() { Height = 36, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 15 };
    private readonly TextBlock _message = CzText.Hint(string.Empty);
    private readonly Button _next = CzButtons.Primary("Send me a code");
    /// <summary>
    /// This drives the two-step sign-in. While it is false the main button requests a code; once it
    /// is true the same button verifies the code.
    /// </summary>
    private bool _codeSent;

    public SignInWindow()
        : base("Sign in to WelroVia",
               "Save your sites online, work on them with your team, and keep the history and photos of every tree.")
    {
        var form = CzFormGrid.Create();
        CzFormGrid.AddControlRow(form, "Phone or email", _target);
        AddBodySection(form);
        AddBodySection(CzText.Hint(
            "A phone number with its country code (e.g. +216 20 000 000) gets the code by WhatsApp; an email address gets it by email. No password."));

        var codeGrid = CzFormGrid.Create();
        CzFormGrid.AddControlRow(codeGrid, "Code", _code);
        CzFormGrid.AddControlRow(codeGrid, "Your name", _name);
        // The code and name rows stay hidden until a code has been sent.
        codeGrid.Visibility = Visibility.Collapsed;
        AddBodySection(codeGrid);
        AddBodySection(_message);

        var cancel = CzButtons.Secondary("Cancel");
        cancel.IsCancel = true;
        _next.IsDefault = true;
        // The button is disabled for the whole awaited call so a second click cannot start a
        // parallel request. The finally block re-enables it whether the call succeeds or throws.
        _next.Click += async (_, _) =>
        {
            _next.IsEnabled = false;
            try
            {
                if (!_codeSent)
                {
                    // If StartAsync throws a CloudException, _codeSent stays false, the code rows
                    // stay hidden and the window remains on step one showing the error.
                    var (channel, target) = await CloudClient.Current.StartAsync(_target.Text);
                    _codeSent = true;
                    codeGrid.Visibility = Visibility.Visible;
                    _target.IsEnabled = false;
                    // Only the channel value "whatsapp" is shown as WhatsApp; any other channel is
                    // reported as email.
                    _message.Text = $"A code was sent by {(channel == "whatsapp" ? "WhatsApp" : "email")} to {target}. It is valid for 10 minutes. Your name is asked only the first time.";
                    _next.Content = "Sign in";
                    _code.Focus();
                    return;
                }
                // The target is read again from its box, which is disabled after the code is sent,
                // so it still matches the address the code went to. A blank name is sent as null;
                // otherwise it is trimmed.
                await CloudClient.Current.VerifyAsync(_target.Text, _code.Text,
                    string.IsNullOrWhiteSpace(_name.Text) ? null : _name.Text.Trim());
                // With the dialog shown modally, setting DialogResult closes it and reports
                // success to the caller.
                DialogResult = true;
            }
            catch (CloudException cloudError) { _message.Text = cloudError.Message; }
            finally { _next.IsEnabled = true; }
        };

        var again = CzButtons.Subtle("Send a new code");
        // This returns the window to step one so the target can be edited. Text already typed into
        // the code and name boxes is kept.
        again.Click += (_, _) =>
        {
            _codeSent = false;
            _target.IsEnabled = true;
            codeGrid.Visibility = Visibility.Collapsed;
            _next.Content = "Send me a code";
            _message.Text = string.Empty;
        };
        SetFooterLeft(again);
        SetFooterButtons(cancel, _next);
        Loaded += (_, _) => _target.Focus();
    }
}

/// <summary>Your farms and their sites, to open one or save to one (and to make one).</summary>
public sealed class CloudOpenWindow : CzDialogWindow
{
    private readonly StackPanel _list = new();
    private readonly TextBlock _message = CzText.Hint(string.Empty);
    /// <summary>
    /// Fixed at construction, this flag decides each site button's label, when it is enabled, and
    /// whether a confirmation is asked before saving.
    /// </summary>
    private readonly bool _saveMode;
    private string ProjectName { get; }

    /// <summary>
    /// Farm and Site are set only just before DialogResult becomes true, so a cancelled or closed
    /// dialog leaves both null.
    /// </summary>
    public CloudSite? Site { get; private set; }
    public CloudFarm? Farm { get; private set; }

    public CloudOpenWindow(bool saveMode, string projectName)
        : base(saveMode ? "Save to a farm" : "Open from my farms",
               saveMode
                   ? $"\"{projectName}\" becomes a site of the farm you choose: your team sees it, every save keeps a version."
                   : "Your farms and their sites (zones far from each other are sites of one farm).",
               CzDialogSize.Large)
    {
        _saveMode = saveMode;
        var scroll = new ScrollViewer { Content = _list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AddBodySection(scroll);
        AddBodySection(_message);

        var newFarm = CzButtons.Subtle("New farm...");
        // A blank or cancelled name stops here. The terms must be accepted before the farm is
        // created, and the list is then rebuilt so the new farm appears.
        newFarm.Click += async (_, _) =>
        {
            var name = Prompt.Ask(this, "New farm", "The farm's name",
                CloudClient.Current.Me?.User?.Display is { } display ? $"{display}'s farm" : "My farm");
            if (string.IsNullOrWhiteSpace(name)) return;
            if (!TermsWindow.AcceptForWorkspace(this)) return;
            try { await CloudClient.Current.CreateFarmAsync(name!.Trim(), true); await Fill(); }
            catch (CloudException e) { _message.Text = e.Message; }
        };
        SetFooterLeft(newFarm);
        var close = CzButtons.Secondary("Close");
        close.IsCancel = true;
        SetFooterButtons(close);
        Loaded += async (_, _) => await Fill();
        // Although set last in the constructor, ProjectName is assigned before any click or load
        // handler can run.
        ProjectName = projectName;
    }

    /// <summary>
    /// The list is rebuilt from scratch on every call using a fresh RefreshAsync. If the refresh
    /// fails, the list stays empty and the error replaces the loading text. Each farm gets a header
    /// with its role chip on the right, then one row per site, then an add-site button when its
    /// role allows.
    /// </summary>
    private async Task Fill()
    {
        _list.Children.Clear();
        _message.Text = "Loading...";
        CloudMe me;
        try { me = await CloudClient.Current.RefreshAsync(); }
        catch (CloudException e) { _message.Text = e.Message; return; }
        _message.Text = me.Farms.Count == 0 ? "No farm yet: make one with New farm (bottom left)." : string.Empty;
        foreach (var farm in me.Farms)
        {
            var head = new DockPanel { Margin = new Thickness(0, 10, 0, 4) };
            var role = ShellUi.Chip(RoleWords.Title(farm.Role), "neutral");
            DockPanel.SetDock(role, Dock.Right);
            head.Children.Add(role);
            head.Children.Add(ShellUi.Text(farm.Name, 16, FontWeights.SemiBold, "CZ.Brush.Ink"));
            _list.Children.Add(head);
            foreach (var site in farm.Sites)
            {
                var open = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // Save mode reads "Save over it", enabled only when the site's own role is manager
                // or owner. Open mode reads "Open" when ProjectVersion > 0; otherwise it reads
                // "Empty" and is disabled. For example, a site at version 0 in open mode shows a
                // disabled "Empty".
                var btn = new Button
                {
                    Content = _saveMode ? "Save over it" : site.ProjectVersion > 0 ? "Open" : "Empty",
                    Height = 30, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0),
                    IsEnabled = _saveMode ? site.Role is "manager" or "owner" : site.ProjectVersion > 0,
                };
                btn.SetResourceReference(StyleProperty, "CZ.Button.App");
                btn.Click += (_, _) =>
                {
                    // A confirmation is asked only when saving over a site that already has a
                    // project; an empty site is taken at once.
                    if (_saveMode && site.ProjectVersion > 0 && !CzAsk.Confirm(this, "Save to a farm",
                        $"Replace the project of \"{site.Name}\" with \"{ProjectName}\"? Its earlier versions are kept on the server.",
                        "Replace", "Cancel", false))
                        return;
                    // The foreach variables are fresh on each iteration, so each handler captures
                    // its own farm and site.
                    Farm = farm; Site = site; DialogResult = true;
                };
                DockPanel.SetDock(btn, Dock.Right);
                open.Children.Add(btn);
                var col = new StackPanel();
                col.Children.Add(ShellUi.Text(site.Name, 14, null, "CZ.Brush.Ink"));
                // Coordinates are appended only when Latitude is not null, rounded to two
                // decimals; for example, 36.806 and 10.181 show as "36.80, 10.18".
                col.Children.Add(ShellUi.Text(site.ProjectVersion > 0
                    ? $"Version {site.ProjectVersion} · saved {site.ProjectUpdatedAt}" + (site.Latitude is null ? string.Empty : $" · {site.Latitude:0.00}, {site.Longitude:0.00}")
                    : "No project saved yet", 12, null, "CZ.Brush.InkMuted"));
                open.Children.Add(col);
                _list.Children.Add(open);
            }
            // Adding a site depends on the farm's role, while the save buttons above depend on
            // each site's role.
            if (farm.Role is "owner" or "manager")
            {
                var addSite = new Button
                {
                    Content = _saveMode ? "+ Save as a new site of " + farm.Name : "+ New site",
                    Height = 30, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
                };
                addSite.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
                addSite.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
                addSite.Click += async (_, _) =>
                {
                    // In save mode, the prompt is pre-filled with the project's name.
                    var name = Prompt.Ask(this, "New site", "The site's name (e.g. the place)", _saveMode ? ProjectName : "New site");
                    if (string.IsNullOrWhiteSpace(name)) return;
                    try
                    {
                        var created = await CloudClient.Current.CreateSiteAsync(farm.Id, name!.Trim());
                        // In save mode, the newly created site becomes the result and the dialog
                        // closes. In open mode, the list is reloaded so the empty site appears.
                        if (_saveMode) { Farm = farm; Site = created; DialogResult = true; }
                        else await Fill();
                    }
                    catch (CloudException e) { _message.Text = e.Message; }
                };
                _list.Children.Add(addSite);
            }
        }
    }
}
