/*
 * Lists every farm site the user can reach, grouped by workspace, and lets them open, manage or
 * create one; choosing a site fills ChosenFarm and ChosenSite and closes the dialog with a true
 * result. Reload fetches the account from CloudClient and fills _spaces, which is the shared state
 * that ShowTop, Filtered and the three views read. The search box, workspace, status, sort and
 * view controls all call ShowResults, which filters and sorts _spaces and builds cards, a table or
 * a WebView2 map. Menu actions and child windows call the cloud, then Reload so the lists show the
 * server's new state. When a workspace's plan has lost places, Reload opens a chooser for the
 * sites to keep active.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using WelroVia.Desktop.Legal;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.UI.Controls;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;

namespace WelroVia.Desktop.Cloud;

/// <summary>Every farm of the user, whatever the office that holds it. Reachable without opening any office.</summary>
public sealed class MyFarmsWindow : CzDialogWindow
{
	/// <summary>
	/// Set by Choose from the row that was opened; holds only id, name and role, not the full farm
	/// record.
	/// </summary>
	public CloudFarm ChosenFarm { get; private set; }
	public CloudSite ChosenSite { get; private set; }
	private readonly StackPanel _top = new();
	private readonly ContentControl _results = new();
	private readonly TextBox _search = new() { Height = 36, MinWidth = 220, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
	private readonly ComboBox _workspace = new() { Height = 36, MinWidth = 180 };
	private readonly ComboBox _status = new() { Height = 36, MinWidth = 120 };
	private readonly ComboBox _sort = new() { Height = 36, MinWidth = 140 };
	private readonly CzSegmented _view = new("Cards", "Table", "Map");
	private readonly TextBlock _message = CzText.Hint(string.Empty, wrap: false);
	/// <summary>
	/// One overview per unlocked workspace: owner and manager workspaces are fetched in full with
	/// entitlements, the others are built locally from the farm's site list and carry no
	/// entitlements.
	/// </summary>
	private List<CloudOverview> _spaces = new();
	/// <summary>
	/// Created on the first switch to the map view and reused afterwards; ShowResults only hides it
	/// when another view is picked.
	/// </summary>
	private Microsoft.Web.WebView2.Wpf.WebView2 _map;
	/// <summary>
	/// Makes sure the web message handler is attached once, so one pin click calls Choose once.
	/// </summary>
	private bool _mapHooked;

	public MyFarmsWindow() : base("My Farms", "All the farms you manage. Choose one to open it.", CzDialogSize.Large)
	{
		Width = 1120;
		Height = 760;
		var bar = new System.Windows.Controls.WrapPanel() { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
		// Wraps each filter control in a small labelled column inside the wrap panel.
		foreach ((string label, System.Windows.FrameworkElement box) in new (string, System.Windows.FrameworkElement)[] { ("Search", _search), ("Workspace", _workspace), ("Status", _status), ("Sort by", _sort) })
		{
			var field = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 10, 4) };
			field.Children.Add(ShellUi.Text(label, 12, tone: "CZ.Brush.InkMuted"));
			field.Children.Add(box);
			bar.Children.Add(field);
		}
		// The tags are the values Filtered reads: "current" keeps every site that is not archived,
		// "all" turns the status filter off.
		foreach ((string value, string label) in new[] { ("current", "Active and draft"), ("active", "Active"), ("draft", "Draft"), ("archived", "Archived"), ("all", "All") })
			_status.Items.Add(new ComboBoxItem { Content = label, Tag = value });
		foreach ((string value, string label) in new[] { ("name", "Name"), ("activity", "Last activity"), ("area", "Area"), ("late", "Late tasks") })
			_sort.Items.Add(new ComboBoxItem { Content = label, Tag = value });
		_status.SelectedIndex = 0;
		_sort.SelectedIndex = 0;
		_view.Margin = new System.Windows.Thickness(0, 14, 0, 4);
		bar.Children.Add(_view);
		_search.TextChanged += (s, e) => ShowResults();
		// A workspace change also redraws the top row, because the target of the management
		// buttons and the plan summary both depend on the chosen workspace.
		_workspace.SelectionChanged += (s, e) => { ShowTop(); ShowResults(); };
		_status.SelectionChanged += (s, e) => ShowResults();
		_sort.SelectionChanged += (s, e) => ShowResults();
		_view.SelectionChanged += (s, e) => ShowResults();
		AddBodySection(_top);
		AddBodySection(bar);
		AddBodySection(_message);
		// A fixed height keeps the map's WebView2 and the scroll viewers from growing with their
		// content.
		_results.Height = 460;
		AddBodySection(_results);
		var close = CzButtons.Secondary("Close");
		close.IsCancel = true;
		SetFooterButtons(close);
		// Data is loaded only after the window is shown, so the "Loading..." text is visible while
		// the requests run.
		Loaded += async (s, e) => await Reload();
	}

	private async Task Reload()
	{
		_message.Text = "Loading...";
		try
		{
			CloudMe me = await CloudClient.Current.RefreshAsync();
			_spaces = new();
			// Workspaces are fetched one at a time in order, one overview request for each owner
			// or manager workspace.
			foreach (CloudFarm space in me.Farms.Where(f => !f.Locked && (f.Role == "owner" || f.Role == "manager")))
				_spaces.Add(await CloudClient.Current.OverviewAsync(space.Id));
			foreach (CloudFarm space in me.Farms.Where(f => !f.Locked && f.Role != "owner" && f.Role != "manager"))
				_spaces.Add(new CloudOverview { Id = space.Id, Name = space.Name, Role = space.Role, Sites = space.Sites.Select(CloudOverviewSite.From).ToList() });
			// An error before this line leaves _spaces holding only the workspaces already read,
			// and the previous results stay on screen because nothing is redrawn.
			_message.Text = _spaces.Count == 0 ? "No farm yet: make your first one." : string.Empty;
		}
		catch (CloudException ex)
		{
			_message.Text = ex.Message;
			return;
		}
		// The previous workspace tag is saved before the items are cleared, so the same workspace
		// stays selected after a reload.
		string chosen = (_workspace.SelectedItem as ComboBoxItem)?.Tag as string;
		_workspace.Items.Clear();
		_workspace.Items.Add(new ComboBoxItem { Content = "All workspaces", Tag = string.Empty });
		foreach (CloudOverview space in _spaces)
			_workspace.Items.Add(new ComboBoxItem { Content = space.Name, Tag = space.Id });
		// Falls back to the one workspace when exactly one exists (index 1, after "All
		// workspaces"), otherwise to "All workspaces" at index 0.
		_workspace.SelectedItem = _workspace.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == chosen) ?? _workspace.Items[_spaces.Count == 1 ? 1 : 0];
		ShowTop();
		ShowResults();
		// Only the first workspace whose enforced entitlements need a choice gets a prompt;
		// ChooseActiveBody reloads afterwards, which prompts again if another still needs one.
		CloudOverview over = _spaces.FirstOrDefault(s => s.Entitlements?.NeedsChoice == true && s.Entitlements.Enforced);
		if (over != null)
			ChooseActive(over);
	}

	/// <summary>
	/// Null when no workspace id matches the selected tag, as under "All workspaces"; read again on
	/// every call, so it always follows the combo box.
	/// </summary>
	private CloudOverview Current => _spaces.FirstOrDefault(IsChosenWorkspace);

	private void ShowTop()
	{
		_top.Children.Clear();
		var row = new DockPanel();
		var add = CzButtons.Primary("+ New farm");
		add.Click += async (s, e) => await NewFarm();
		DockPanel.SetDock(add, Dock.Right);
		row.Children.Add(add);
		// Under "All workspaces" the Clients and Licence buttons act on the first workspace the
		// user owns or manages.
		CloudOverview manage = Current ?? _spaces.FirstOrDefault(x => x.Role == "owner" || x.Role == "manager");
		if (manage != null && (manage.Role == "owner" || manage.Role == "manager"))
		{
			var clients = CzButtons.Secondary("Clients");
			clients.Margin = new System.Windows.Thickness(0, 0, 8, 0);
			clients.Click += async (s, e) => { new ClientsWindow(manage.Id, manage.Name) { Owner = this }.ShowDialog(); await Reload(); };
			DockPanel.SetDock(clients, Dock.Right);
			row.Children.Add(clients);
			var licences = CzButtons.Secondary("Licence and seats");
			licences.Margin = new System.Windows.Thickness(0, 0, 8, 0);
			licences.Click += async (s, e) => { new LicenceWindow(this, manage.Id, manage.Name, manage.Role).ShowDialog(); await Reload(); };
			DockPanel.SetDock(licences, Dock.Right);
			row.Children.Add(licences);
		}
		// The plan summary needs entitlements, so it shows only for the chosen workspace or the
		// single loaded one, and only if that workspace was fetched as owner or manager.
		CloudEntitlements current = (Current ?? (_spaces.Count == 1 ? _spaces[0] : null))?.Entitlements;
		if (current != null)
		{
			// With a limit, usage is counted in slots rather than farms, since one site can take
			// several places; for example 5 slots against a limit of 6 reads "5 / 6 active farms".
			string farms = current.Limits?.MaxActiveFarms is int a ? $"{current.Usage.Slots} / {a} active farms" : $"{current.Usage.ActiveFarms} active farms";
			string seats = current.Limits?.MaxMobileAccounts is int m ? $"{current.Usage.MobileAccounts} / {m} mobile accounts" : $"{current.Usage.MobileAccounts} mobile accounts";
			// Only the first ten characters of TrialUntil are shown.
			string licence = PlanName(current.Plan) + (current.TrialUntil != null ? " (trial until " + current.TrialUntil.Substring(0, 10) + ")" : string.Empty);
			row.Children.Add(ShellUi.Text($"{licence} · {farms} · {seats}", 14, weight: System.Windows.FontWeights.SemiBold));
		}
		else if (_spaces.Count > 0)
			row.Children.Add(ShellUi.Text($"{_spaces.Sum(s => s.Sites.Count(x => x.Status != "archived"))} active farms", 14, weight: System.Windows.FontWeights.SemiBold));
		_top.Children.Add(row);
	}

	/// <summary>
	/// Any plan not listed, null included, is shown as "Enterprise plan".
	/// </summary>
	private static string PlanName(string plan) => plan switch
	{
		"free" => "Free plan", "grower" => "Grower plan", "pro" => "Pro plan", _ => "Enterprise plan"
	};

	private IEnumerable<(CloudOverview Space, CloudOverviewSite Site)> Filtered()
	{
		string text = _search.Text?.Trim() ?? string.Empty;
		string status = (_status.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
		// The query is lazy; ShowResults materialises it once per redraw, and Current is re-read
		// for each workspace tested.
		var rows = _spaces.Where(s => Current == null || s.Id == Current.Id).SelectMany(s => s.Sites.Select(x => (Space: s, Site: x)))
			.Where(p => status == "all" || (status == "current" ? p.Site.StatusOrDraft != "archived" : p.Site.StatusOrDraft == status))
			.Where(p => text.Length == 0 || p.Site.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0
				|| p.Space.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0 || p.Site.Crops.Any(c => c.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0));
		return ((_sort.SelectedItem as ComboBoxItem)?.Tag as string) switch
		{
			"activity" => rows.OrderByDescending(p => p.Site.LastActivity ?? string.Empty),
			"area" => rows.OrderByDescending(p => p.Site.AreaHa ?? 0),
			"late" => rows.OrderByDescending(p => p.Site.LateTasks),
			_ => rows.OrderBy(p => p.Site.Name, StringComparer.CurrentCultureIgnoreCase)
		};
	}

	private void ShowResults()
	{
		var list = Filtered().ToList();
		// Index 2 is the map, 0 the cards and anything else the table.
		if (_view.SelectedIndex == 2) { ShowMap(list); return; }
		if (_map is not null) _map.Visibility = System.Windows.Visibility.Collapsed;
		if (list.Count == 0)
		{
			// The line is left blank when no workspace is loaded, because _message already
			// explains that case.
			_results.Content = ShellUi.Text(_spaces.Count == 0 ? string.Empty : "No farm matches.", 14, tone: "CZ.Brush.InkMuted");
			return;
		}
		_results.Content = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Content = _view.SelectedIndex == 0 ? Cards(list) : Table(list)
		};
	}

	/// <summary>
	/// Joins the positive area and up to three crops with " · ", skipping empty parts; a site with
	/// no area and no crops gives an empty string.
	/// </summary>
	private static string Facts(CloudOverviewSite x) => string.Join(" · ", new[]
		{
			x.AreaHa is double a && a > 0 ? Units.Text(x.AreaHa, "ha") : null,
			x.Crops.Count > 0 ? string.Join(", ", x.Crops.Take(3)) : null
		}.Where(s => !string.IsNullOrEmpty(s)));

	/// <summary>
	/// For example 4 open and 1 late task with recorded activity gives "4 open tasks · 1 late ·
	/// active " plus the first ten characters of LastActivity.
	/// </summary>
	private static string Work(CloudOverviewSite x) => string.Join(" · ", new[]
		{
			x.OpenTasks > 0 ? $"{x.OpenTasks} open tasks" : "No open task",
			x.LateTasks > 0 ? $"{x.LateTasks} late" : null,
			x.LastActivity != null ? "active " + x.LastActivity.Substring(0, Math.Min(10, x.LastActivity.Length)) : null
		}.Where(s => !string.IsNullOrEmpty(s)));

	private UIElement Cards(List<(CloudOverview Space, CloudOverviewSite Site)> list)
	{
		var panel = new System.Windows.Controls.WrapPanel();
		foreach ((CloudOverview space, CloudOverviewSite x) in list)
		{
			var stack = new StackPanel();
			var head = new DockPanel();
			// Status uses StatusOrDraft, so a site with no status counts as a draft here.
			var status = ShellUi.Chip(StatusLabel(x), x.StatusOrDraft == "archived" ? "neutral" : x.StatusOrDraft == "draft" ? "warn" : "ok");
			DockPanel.SetDock(status, Dock.Right);
			head.Children.Add(status);
			head.Children.Add(ShellUi.Text(x.Name, 15, weight: System.Windows.FontWeights.SemiBold));
			stack.Children.Add(head);
			// The workspace name is shown only when several workspaces are loaded, where it tells
			// otherwise alike site names apart.
			if (_spaces.Count > 1)
				stack.Children.Add(ShellUi.Text(space.Name, 12, tone: "CZ.Brush.InkMuted"));
			stack.Children.Add(ShellUi.Text(Facts(x), 13, tone: "CZ.Brush.InkMuted", wrap: true));
			if (x.OwnerName != null)
			{
				var owner = new DockPanel() { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
				if (x.PayStatus != null)
				{
					// A paused service takes precedence over any pay status; any status other than
					// overdue or due is labelled Paid, but only "paid" itself gets the ok tone.
					var pay = ShellUi.Chip(x.Paused ? "Service paused" : x.PayStatus == "overdue" ? "Overdue" : x.PayStatus == "due" ? "Due" : "Paid",
						x.PayStatus == "overdue" || x.Paused ? "warn" : x.PayStatus == "paid" ? "ok" : "neutral");
					DockPanel.SetDock(pay, Dock.Right);
					owner.Children.Add(pay);
				}
				owner.Children.Add(ShellUi.Text(x.OwnerName, 13, weight: System.Windows.FontWeights.SemiBold));
				stack.Children.Add(owner);
			}
			// Warns when one site uses more than one of the plan's farm places.
			if (x.Slots > 1)
				stack.Children.Add(ShellUi.Text($"This farm uses {x.Slots} farm places", 12, weight: System.Windows.FontWeights.SemiBold, tone: "CZ.Brush.Warning700", wrap: true));
			var work = ShellUi.Text(Work(x), 13, tone: x.LateTasks > 0 ? "CZ.Brush.Danger600" : "CZ.Brush.Ink", wrap: true);
			work.Margin = new System.Windows.Thickness(0, 6, 0, 8);
			stack.Children.Add(work);
			stack.Children.Add(Actions(space, x));
			var card = new Border { Width = 340, Margin = new System.Windows.Thickness(0, 0, 12, 12), Padding = new System.Windows.Thickness(14),
				CornerRadius = new System.Windows.CornerRadius(12), BorderThickness = new System.Windows.Thickness(1), Child = stack };
			card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
			card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
			panel.Children.Add(card);
		}
		return panel;
	}

	private UIElement Table(List<(CloudOverview Space, CloudOverviewSite Site)> list)
	{
		var panel = new StackPanel();
		foreach ((CloudOverview space, CloudOverviewSite x) in list)
		{
			var row = new DockPanel() { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
			var actions = Actions(space, x);
			DockPanel.SetDock(actions, Dock.Right);
			row.Children.Add(actions);
			var info = new StackPanel();
			info.Children.Add(ShellUi.Text(x.Name + (_spaces.Count > 1 ? " · " + space.Name : string.Empty), 14, weight: System.Windows.FontWeights.SemiBold));
			// Facts can be empty, so empty parts are dropped before joining to avoid a stray
			// separator.
			info.Children.Add(ShellUi.Text(string.Join(" · ", new[] { StatusLabel(x), Facts(x), Work(x) }.Where(s => s.Length > 0)), 12, tone: "CZ.Brush.InkMuted"));
			row.Children.Add(info);
			var line = new System.Windows.Controls.Border { BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
				Padding = new System.Windows.Thickness(0, 6, 0, 6), Child = row };
			line.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
			panel.Children.Add(line);
		}
		return panel;
	}

	private static string StatusLabel(CloudOverviewSite x) => x.StatusOrDraft == "archived" ? "Archived" : x.StatusOrDraft == "draft" ? "Draft" : "Active";

	private UIElement Actions(CloudOverview space, CloudOverviewSite x)
	{
		var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
		// Uses the raw Status, unlike the chips: archived reads View, a site with a saved project
		// reads Open, and a site without one reads Start.
		var open = CzButtons.App(x.Status == "archived" ? "View" : x.ProjectVersion > 0 ? "Open" : "Start");
		open.Height = 30;
		// A site with no project can only be started by an owner or manager and never while
		// archived; any saved project can be opened by every role.
		open.IsEnabled = x.ProjectVersion > 0 || (x.Status != "archived" && (space.Role == "owner" || space.Role == "manager"));
		open.Click += (s, e) => Choose(space, x);
		panel.Children.Add(open);
		// The More menu is offered only to owners and managers; it is rebuilt on each click, so
		// its items match the site's state at that moment.
		if (space.Role == "owner" || space.Role == "manager")
		{
			var more = CzButtons.App("...");
			more.Height = 30;
			more.Margin = new System.Windows.Thickness(6, 0, 0, 0);
			more.ToolTip = "More";
			more.Click += (s, e) =>
			{
				var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = more };
				// Each menu action runs, then reloads the lists; a CloudException from the action
				// or the reload goes to Refused instead of escaping the click handler.
				void Add(string header, Func<Task> act)
				{
					var item = new MenuItem { Header = header };
					item.Click += async (_, _) =>
					{
						try
						{
							await act();
							await Reload();
						}
						catch (CloudException ex) { Refused(ex); }
					};
					menu.Items.Add(item);
				}
				// A cancelled or blank name sends no request, but the list still reloads.
				Add("Rename", async () => { string name = Prompt.Ask(this, "Rename", "The farm's name", x.Name); if (!string.IsNullOrWhiteSpace(name)) await CloudClient.Current.RenameSiteAsync(x.Id, name.Trim()); });
				if (x.Status == "archived")
				{
					Add("Restore", () => CloudClient.Current.SetSiteStatusAsync(x.Id, "active"));
					// Only owners may delete, and only archived sites can be deleted.
					if (space.Role == "owner")
						Add("Delete", async () => { if (CzAsk.Confirm(this, "Delete", "Delete \"" + x.Name + "\" and its records? This cannot be undone.", "Delete", "Keep")) await CloudClient.Current.DeleteSiteAsync(x.Id); });
				}
				else
				{
					Add("Duplicate as a template", () => CloudClient.Current.DuplicateSiteAsync(x.Id, x.Name + " (copy)"));
					Add("Archive", async () => { if (CzAsk.Confirm(this, "Archive", "Archive \"" + x.Name + "\"? It stays readable and can be exported or restored, but it can't be changed, and workers no longer see it.", "Archive", "Keep", false)) await CloudClient.Current.SetSiteStatusAsync(x.Id, "archived"); });
				}
				// Export is offered only when the site has a saved project to download.
				if (x.ProjectVersion > 0)
					Add("Export the project file", () => Export(x));
				Add("Set the client", () => SetClient(space, x));
				menu.IsOpen = true;
			};
			panel.Children.Add(more);
		}
		return panel;
	}

	/// <summary>Pick the client a farm belongs to, so that client can follow it on their phone once invited.</summary>
	private async Task SetClient(CloudOverview space, CloudOverviewSite x)
	{
		// Runs through the menu helper, so a failed request is reported by Refused and the list
		// reloads after a save.
		List<CloudOwner> owners = await CloudClient.Current.OwnersAsync(space.Id);
		if (owners.Count == 0)
		{
			CzAsk.Tell(this, "Set the client", "Add the client first: use the Clients button at the top.");
			return;
		}
		var form = new ManageForm(this, "Set the client", "Who owns \"" + x.Name + "\"? They can follow it on their phone once invited.", "Save");
		// The empty id stands for "no client" and is sent as null; the current owner, or the empty
		// choice, is preselected.
		Func<string> who = form.Choice("Client", new[] { (string.Empty, "Own farm (no client)") }.Concat(owners.Select(o => (o.Id, o.FullName))), x.OwnerId ?? string.Empty, false);
		if (form.ShowDialog() == true)
			await CloudClient.Current.LinkOwnerAsync(x.Id, string.IsNullOrEmpty(who()) ? null : who());
	}

	private async Task Export(CloudOverviewSite x)
	{
		var dialog = new SaveFileDialog { FileName = x.Name + ".welrovia", Filter = "WelroVia project|*.welrovia", AddExtension = true };
		// The file name is asked for before the download, so cancelling sends no request.
		if (dialog.ShowDialog(this) != true) return;
		string project = (await CloudClient.Current.GetProjectAsync(x.Id)).Json;
		try
		{
			// Only IO and access errors from writing are shown here; a download error goes on to
			// the menu helper's CloudException handler.
			File.WriteAllText(dialog.FileName, project);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			CzAsk.Tell(this, "Export the project file", ex.Message);
			return;
		}
		CzToast.Show("Saved: " + Path.GetFileName(dialog.FileName));
	}

	private void Refused(CloudException ex)
	{
		// A "plan_limit" refusal gets a plain notice; every other code opens the error dialog with
		// the exception.
		if (ex.Code == "plan_limit")
			CzAsk.Tell(this, "Your plan is full", ex.Message);
		else
			CzAsk.Error(this, "My Farms", ex.Message, ex);
	}

	private async Task NewFarm()
	{
		// The new site goes to the chosen workspace, otherwise to the first one the user owns or
		// manages.
		CloudOverview first = Current ?? _spaces.FirstOrDefault(s => s.Role == "owner" || s.Role == "manager");
		try
		{
			// With no workspace to manage, the user first names one and accepts the terms;
			// cancelling either step stops before anything is created.
			if (first == null)
			{
				string who = Prompt.Ask(this, "Your workspace", "The name of your business or farm", CloudClient.Current.Me?.User?.Display ?? "My farms");
				if (string.IsNullOrWhiteSpace(who)) return;
				if (!TermsWindow.AcceptForWorkspace(this)) return;
				CloudFarm space = await CloudClient.Current.CreateFarmAsync(who.Trim(), true);
				// Builds a minimal overview holding the new workspace's id and role so the site
				// below can be created in it.
				first = new CloudOverview { Id = space.Id, Name = space.Name, Role = "owner" };
			}
			string name = Prompt.Ask(this, "New farm", "The farm's name", string.Empty);
			if (string.IsNullOrWhiteSpace(name)) return;
			// Reload runs after the site is created so the new site appears with a Start button.
			await CloudClient.Current.CreateSiteAsync(first.Id, name.Trim());
			await Reload();
			CzToast.Show("Farm added. Choose Start to begin its plan.");
		}
		catch (CloudException ex) { Refused(ex); }
	}

	private void Choose(CloudOverview space, CloudOverviewSite x)
	{
		ChosenFarm = new CloudFarm { Id = space.Id, Name = space.Name, Role = space.Role };
		// Carries over only the fields the caller needs to open the site.
		ChosenSite = new CloudSite { Id = x.Id, Name = x.Name, FarmId = space.Id, Status = x.Status, ProjectVersion = x.ProjectVersion };
		// Records the choice in MyFarmsHistory before the window closes.
		MyFarmsHistory.Add(x.Id, x.Name, space.Id, space.Name, space.Role);
		// Setting DialogResult closes the modal window, and ShowDialog returns true to the caller.
		DialogResult = true;
	}

	/// <summary>A plan has lost farm places: the owner picks, every other farm stays readable.</summary>
	private void ChooseActive(CloudOverview space)
	{
		// The limit is read without a fallback here, while ChooseActiveBody treats a missing limit
		// as unlimited.
		var dialog = new Chooser("Your " + PlanName(space.Entitlements.Plan) + " has room for " + space.Entitlements.Limits.MaxActiveFarms + " farm places. The farms you don't choose are archived: still there, readable and exportable, but not editable. No data is deleted.") { Owner = this };
		ChooseActiveBody(dialog, space);
		dialog.ShowDialog();
	}

	private void ChooseActiveBody(Chooser dialog, CloudOverview space)
	{
		var boxes = new List<(CheckBox Box, CloudOverviewSite Site)>();
		var total = ShellUi.Text(string.Empty, 14, weight: System.Windows.FontWeights.SemiBold);
		// A missing limit becomes int.MaxValue, so any selection is allowed.
		int max = space.Entitlements.Limits.MaxActiveFarms ?? int.MaxValue;
		var ok = CzButtons.Primary("Keep these active");
		void Refresh()
		{
			// Sums slots, not checked boxes: with a limit of 3, checking sites of 1 and 2 places
			// gives "3 / 3" and enables the button, and checking one more 1-place site gives 4 and
			// disables it.
			int used = boxes.Where(b => b.Box.IsChecked == true).Sum(b => b.Site.Slots);
			total.Text = used + " / " + max + " farm places";
			ok.IsEnabled = used <= max;
		}
		var list = new StackPanel();
		// Only sites not archived are offered, and every box starts unchecked, so the count starts
		// at 0.
		foreach (CloudOverviewSite x in space.Sites.Where(s => s.Status != "archived"))
		{
			var box = new CheckBox { Content = x.Name + (x.Slots > 1 ? $" ({x.Slots} places)" : string.Empty), Margin = new System.Windows.Thickness(0, 4, 0, 4) };
			box.Click += (_, _) => Refresh();
			boxes.Add((box, x));
			list.Children.Add(box);
		}
		dialog.AddBody(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		dialog.AddBody(total);
		ok.Click += async (_, _) =>
		{
			try
			{
				// Sends the checked site ids, closes the chooser, then reloads; a refused request
				// keeps the chooser open and shows the reason.
				await CloudClient.Current.ChooseActiveAsync(space.Id, boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Site.Id).ToList());
				dialog.DialogResult = true;
				await Reload();
			}
			catch (CloudException ex) { Refused(ex); }
		};
		dialog.SetFooter(ok);
		// Called once here so the total and the button state are set before any box is clicked.
		Refresh();
	}

	/// <summary>
	/// Exposes the protected body and footer setters of the base dialog to ChooseActiveBody.
	/// </summary>
	private sealed class Chooser : CzDialogWindow
	{
		public Chooser(string text) : base("Choose your active farms", text, CzDialogSize.Medium) { }
		public void AddBody(UIElement e) => AddBodySection(e);
		public void SetFooter(Button b) => SetFooterButtons(b);
	}

	private void ShowMap(List<(CloudOverview Space, CloudOverviewSite Site)> list)
	{
		// Only sites with both latitude and longitude get a pin; they are sent with their id,
		// lateness, archive state and Facts text.
		var pins = list.Where(p => p.Site.Latitude is not null && p.Site.Longitude is not null).Select(p =>
			new { id = p.Site.Id, name = p.Site.Name, lat = p.Site.Latitude.Value, lon = p.Site.Longitude.Value, late = p.Site.LateTasks, archived = p.Site.Status == "archived", text = Facts(p.Site) }).ToList();
		// A Leaflet page: missing tiles are retried from the parent zoom up to five levels,
		// scaling the image by 2 to the power of the level and shifting it; one level up, tile x 5
		// loads parent x 2 at double size, offset by one tile width. Tiles are one pixel larger to
		// hide seams, tooltip text is escaped, pins are coloured for archived, late or other, and
		// a click posts the site id back.
		const string html = @"<!doctype html><html><head><meta charset='utf-8'><link rel='stylesheet' href='https://unpkg.com/leaflet@1.9.4/dist/leaflet.css' integrity='sha384-sHL9NAb7lN7rfvG5lfHpm643Xkcjzp4jFvuavGOndn6pjVqS6ny56CAt3nsEVT4H' crossorigin='anonymous'><style>html,body,#m{height:100%;margin:0}</style></head><body><div id='m'></div>
<script src='https://unpkg.com/leaflet@1.9.4/dist/leaflet.js' integrity='sha384-cxOPjt7s7Iz04uaHJceBmS+qpjv2JkIHNVcuOrM+YHwZOmJGBXI00mdUXEq65HTH' crossorigin='anonymous'></script><script>
var pins=__PINS__,czImg=__TILES__,m=L.map('m');
new (L.TileLayer.extend({_initTile:function(t){L.GridLayer.prototype._initTile.call(this,t);var z=this.getTileSize();t.style.width=(z.x+1)+'px';t.style.height=(z.y+1)+'px';},createTile:function(c,done){var d=document.createElement('div'),i=document.createElement('img'),s=this.getTileSize().x,up=0;d.style.overflow='hidden';i.alt='';i.style.position='absolute';i.style.maxWidth='none';function go(){var k=Math.pow(2,up);i.style.width=i.style.height=(s*k+1)+'px';i.style.left=(-(c.x%k)*s)+'px';i.style.top=(-(c.y%k)*s)+'px';i.src=czImg.replace('{z}',c.z-up).replace('{y}',Math.floor(c.y/k)).replace('{x}',Math.floor(c.x/k));}i.onload=function(){done(null,d);};i.onerror=function(){if(up<5&&c.z-up>1){up++;go();}else{done(new Error('no image'),d);}};d.appendChild(i);go();return d;}}))('',{maxZoom:21,maxNativeZoom:19,attribution:'Esri, Maxar, Earthstar Geographics'}).addTo(m);
function esc(t){return String(t).replace(/[&<>]/g,function(c){return{'&':'&amp;','<':'&lt;','>':'&gt;'}[c]})}
var b=[];pins.forEach(function(p){var c=p.archived?'#9aa3ac':p.late>0?'#e53935':'#43a047';b.push([p.lat,p.lon]);
L.circleMarker([p.lat,p.lon],{radius:9,color:'#fff',weight:2,fillColor:c,fillOpacity:1}).bindTooltip('<b>'+esc(p.name)+'</b><br>'+esc(p.text)).on('click',function(){chrome.webview.postMessage(p.id)}).addTo(m)});
if(b.length>1)m.fitBounds(b,{padding:[40,40],maxZoom:15});else if(b.length==1)m.setView(b[0],15);else m.setView([30,10],3);
</script></body></html>";
		var pins2 = pins;
		// Escaping "</" in the JSON keeps a site name such as "</script>" from ending the inline
		// script; the tile URL template is placed into the page the same way.
		string page = html.Replace("__PINS__", JsonSerializer.Serialize(pins2).Replace("</", "<\\/")).Replace("__TILES__", JsonSerializer.Serialize(MapTiles.Current.Imagery));
		if (_map is null)
		{
			_map = new Microsoft.Web.WebView2.Wpf.WebView2();
			_map.NavigationCompleted += (s, e) => { };
		}
		_map.Visibility = System.Windows.Visibility.Visible;
		_results.Content = _map;
		// Navigation is started without awaiting; NavigateMap reports its own errors in the
		// message line.
		_ = NavigateMap(page);
	}

	private async Task NavigateMap(string html)
	{
		try
		{
			// The browser core is created once with the shared environment from MainWindow, and
			// later redraws reuse it.
			if (_map.CoreWebView2 == null)
			{
				await _map.EnsureCoreWebView2Async(MainWindow.BrowserEnvironment);
				if (!_mapHooked)
				{
					_mapHooked = true;
					// A pin click sends a site id; the first workspace holding that id supplies
					// the farm passed to Choose.
					_map.CoreWebView2.WebMessageReceived += (s, e) => { string id = e.TryGetWebMessageAsString(); foreach (var d in _spaces) { var opened = d.Sites.FirstOrDefault(y => y.Id == id); if (opened != null) { Choose(d, opened); break; } } };
				}
			}
			_map.CoreWebView2.NavigateToString(html);
		}
		catch (Exception ex)
		{
			// Any failure to start the browser or load the page is shown in the message line
			// rather than thrown.
			_message.Text = "The map could not open: " + ex.Message;
		}
	}

	/// <summary>
	/// Compares the workspace id with the selected item's tag; the "All workspaces" item carries an
	/// empty tag.
	/// </summary>
	private bool IsChosenWorkspace(CloudOverview s) => s.Id == (_workspace.SelectedItem as ComboBoxItem)?.Tag as string;
}
