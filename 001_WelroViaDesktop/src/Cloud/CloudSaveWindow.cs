using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Legal;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud;

/// <summary>
/// Save to a farm: one of the farms the user runs, then one of its sites or a new one. The caller
/// does the saving (PutProjectAsync) with what is chosen here.
/// </summary>
public sealed class CloudSaveWindow : CzDialogWindow
{
    /// <summary>The last farm and site chosen here, the default next time.</summary>
    private static (string FarmId, string? SiteId)? _last;

    private readonly CloudSite? _resumeAt;
    private readonly CloudFarm? _farm;
    private readonly ComboBox _farms = new() { Height = 36, MinWidth = 320 };
    private readonly StackPanel _sites = new();
    private readonly RadioButton _newSite = new() { Content = "A new site, named", Margin = new Thickness(0, 6, 0, 2) };
    private readonly TextBox _newName = new() { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 0, 4) };
    private readonly CheckBox _template = new() { Content = "Keep this plan as the farm's template: its new sites start from it", Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _message = CzText.Hint(string.Empty);
    private List<CloudFarm> _list = new();

    public CloudFarm? ChosenFarm { get; private set; }
    /// <summary>Null when a new site is wanted.</summary>
    public CloudSite? ChosenSite { get; private set; }
    public bool WantNewSite { get; private set; }
    public string NewSiteName { get; private set; } = string.Empty;
    public bool WantTemplate { get; private set; }

    /// <param name="resumeAt">The site to start at, when there is no earlier choice.</param>
    /// <param name="farm">The farm to start at, when there is neither.</param>
    public CloudSaveWindow(CloudSite? resumeAt, CloudFarm? farm)
        : base("Save to a farm", "The project becomes a site of the farm you choose: your team sees it, every save keeps a version.", CzDialogSize.Large)
    {
        _resumeAt = resumeAt;
        _farm = farm;
        var form = CzFormGrid.Create();
        CzFormGrid.AddControlRow(form, "Farm", _farms);
        AddBodySection(form);
        AddBodySection(new ScrollViewer { Content = _sites, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        AddBodySection(_template);
        AddBodySection(_message);
        _farms.SelectionChanged += (_, _) => ShowSites(null);
        _newName.GotFocus += (_, _) => _newSite.IsChecked = true;

        var newFarm = CzButtons.Subtle("New farm...");
        newFarm.Click += async (_, _) =>
        {
            var name = Prompt.Ask(this, "New farm", "The farm's name",
                CloudClient.Current.Me?.User?.Display is { } display ? $"{display}'s farm" : "My farm");
            if (string.IsNullOrWhiteSpace(name) || !TermsWindow.AcceptForWorkspace(this)) return;
            try
            {
                var made = await CloudClient.Current.CreateFarmAsync(name.Trim(), true);
                _last = (made.Id, null);
                await Fill();
            }
            catch (CloudException e) { _message.Text = e.Message; }
        };
        SetFooterLeft(newFarm);
        var cancel = CzButtons.Secondary("Cancel");
        cancel.IsCancel = true;
        var save = CzButtons.Primary("Save");
        save.IsDefault = true;
        save.Click += (_, _) => Save();
        SetFooterButtons(cancel, save);
        Loaded += async (_, _) => await Fill();
    }

    /// <summary>The name offered for a new site.</summary>
    public void SetSuggestedSite(string name) => _newName.Text = name ?? string.Empty;

    private async Task Fill()
    {
        _message.Text = "Loading...";
        CloudMe me;
        try { me = await CloudClient.Current.RefreshAsync(); }
        catch (CloudException e) { _message.Text = e.Message; return; }
        // Only owners and managers save plans to a farm.
        _list = me.Farms.Where(f => !f.Locked && f.Role is "owner" or "manager").ToList();
        _message.Text = _list.Count == 0 ? "No farm of yours yet: make one with New farm (bottom left)." : string.Empty;
        _farms.Items.Clear();
        foreach (var f in _list) _farms.Items.Add(new ComboBoxItem { Content = f.Name, Tag = f.Id });
        // The last choice here first, then the site to resume at, then the farm given.
        var farmId = _last?.FarmId ?? _resumeAt?.FarmId ?? _farm?.Id;
        var start = _farms.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == farmId)
                    ?? _farms.Items.Cast<ComboBoxItem>().FirstOrDefault();
        _farms.SelectedItem = start;
        ShowSites(_last?.SiteId ?? _resumeAt?.Id);
    }

    private CloudFarm? Farm => _list.FirstOrDefault(f => f.Id == (_farms.SelectedItem as ComboBoxItem)?.Tag as string);

    private void ShowSites(string? siteId)
    {
        _sites.Children.Clear();
        var farm = Farm;
        if (farm == null) return;
        // An archived site cannot be changed, so it is not offered.
        foreach (var site in farm.Sites.Where(s => s.Status != "archived"))
        {
            var pick = new RadioButton
            {
                Content = site.Name + (site.ProjectVersion > 0 ? $" (version {site.ProjectVersion})" : " (no plan yet)"),
                Tag = site, GroupName = "site", Margin = new Thickness(0, 3, 0, 3), IsChecked = site.Id == siteId,
            };
            _sites.Children.Add(pick);
        }
        _newSite.GroupName = "site";
        _newSite.IsChecked = !_sites.Children.OfType<RadioButton>().Any(r => r.IsChecked == true);
        _sites.Children.Add(_newSite);
        _sites.Children.Add(_newName);
    }

    private void Save()
    {
        var farm = Farm;
        if (farm == null) { _message.Text = "Choose a farm, or make one with New farm."; return; }
        var site = _sites.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true && r != _newSite)?.Tag as CloudSite;
        if (site == null && string.IsNullOrWhiteSpace(_newName.Text)) { _message.Text = "Give the new site a name."; return; }
        // A site that holds a plan is only replaced once confirmed; its earlier versions stay.
        if (site is { ProjectVersion: > 0 } && !CzAsk.Confirm(this, "Save to a farm",
                $"Replace the project of \"{site.Name}\"? Its earlier versions are kept on the server.", "Replace", "Cancel", false))
            return;
        ChosenFarm = farm;
        ChosenSite = site;
        WantNewSite = site == null;
        NewSiteName = site == null ? _newName.Text.Trim() : string.Empty;
        WantTemplate = _template.IsChecked == true;
        _last = (farm.Id, site?.Id);
        DialogResult = true;
    }
}
