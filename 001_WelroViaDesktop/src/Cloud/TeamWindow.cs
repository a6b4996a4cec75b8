/*
 * Loads one farm from the cloud service and shows its members and pending invites, with controls
 * to invite, change a role, limit a person to some sites, remove, cancel an invite, leave, or hand
 * the farm over. Each change goes to CloudClient.Current. The farm it returns, or one fetched
 * again, replaces _farm, and Render rebuilds the whole list from that field. The farm is first
 * fetched when the window loads, so _farm stays null until then. Every CloudException is shown in
 * the message line instead of being rethrown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud
{
    /// <summary>Team of a farm: who works on it, what each one can do, and
    /// which sites each one sees. The owner can also hand the farm over from here.</summary>
    public sealed class TeamWindow : CzDialogWindow
    {
        private readonly string _farmId;
        private readonly StackPanel _list = new();
        private readonly TextBlock _message = CzText.Hint(string.Empty);
        /// <summary>
        /// Latest farm state from the server. It is null until the Loaded fetch succeeds, and every
        /// successful handler replaces it before calling Render.
        /// </summary>
        private CloudFarm _farm;
        /// <summary>
        /// Kept as a field because Render shows or hides it each time it runs, once the viewer's
        /// role is known.
        /// </summary>
        private readonly Button _leave = CzButtons.Secondary("Leave this farm");

        public TeamWindow(string farmId, string farmName)
            : base("Team - " + farmName,
                "Who works on this farm and what they can do. A person can be limited to some sites.",
                CzDialogSize.Medium)
        {
            _farmId = farmId;

            var scroll = new ScrollViewer { Content = _list, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            AddBodySection(scroll);

            var form = CzFormGrid.Create();
            var target = new TextBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            var role = new ComboBox { Height = 32, MinWidth = 380 };
            foreach (var r in RoleWords.Grantable) role.Items.Add(new ComboBoxItem { Content = RoleWords.Describe(r), Tag = r });
            // The Add handler casts SelectedItem without a null check, so a role must already be
            // selected; this preselects the second grantable entry.
            role.SelectedIndex = 1;
            CzFormGrid.AddControlRow(form, "Phone or email", target);
            CzFormGrid.AddControlRow(form, "Role", role);
            var add = CzButtons.Primary("Add to the team");
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Click += async (s, e) =>
            {
                // Only a blank box is rejected here. The phone or email format is left to the
                // server, whose refusal comes back as a CloudException.
                if (string.IsNullOrWhiteSpace(target.Text))
                {
                    _message.Text = "Give the phone number (with its country code) or the email address.";
                    return;
                }
                try
                {
                    // The server's updated farm replaces _farm, so the Render call below shows the
                    // new member or pending invite.
                    _farm = await CloudClient.Current.InviteAsync(_farmId, target.Text,
                        (string)((ComboBoxItem)role.SelectedItem).Tag, null);
                    // The box is cleared only after success, so a failed invite keeps the typed
                    // text for another try.
                    target.Text = string.Empty;
                    _message.Text = "Added. If they have no account yet, they get the farm when they first sign in with that phone or email.";
                    Render();
                }
                catch (CloudException ex) { _message.Text = ex.Message; }
            };
            var addPanel = new StackPanel();
            addPanel.Children.Add(form);
            addPanel.Children.Add(add);
            AddBodySection(CzGroup.Create("Add a person", addPanel));

            AddBodySection(_message);

            var close = CzButtons.Secondary("Close");
            close.IsCancel = true;
            // Hidden until Render knows the viewer's role; an owner never gets it.
            _leave.Visibility = Visibility.Collapsed;
            _leave.Click += async (s, e) =>
            {
                if (!CzAsk.Confirm(this, "Team", "Leave this farm? You will no longer see its sites. Sync and save first: work kept only on this computer stays behind.",
                    "Leave", "Stay", true)) return;
                try
                {
                    // The viewer's own id is used, and it is passed through even if Me or User is
                    // null. On success the window closes because the viewer has left this farm.
                    await CloudClient.Current.RemoveMemberAsync(_farmId, CloudClient.Current.Me?.User?.Id);
                    Close();
                }
                catch (CloudException ex) { _message.Text = ex.Message; }
            };
            SetFooterButtons(_leave, close);

            // The farm is fetched when the window is shown; if that fails, the list stays empty
            // and the error text is shown.
            Loaded += async (s, e) =>
            {
                try { _farm = await CloudClient.Current.FarmAsync(_farmId); Render(); }
                catch (CloudException ex) { _message.Text = ex.Message; }
            };
        }

        private void Render()
        {
            _list.Children.Clear();
            _leave.Visibility = _farm != null && _farm.Role != "owner" ? Visibility.Visible : Visibility.Collapsed;
            // With no member list the hint is shown and the method returns early, so pending
            // invites are not listed either.
            if (_farm?.Members == null)
            {
                _list.Children.Add(ShellUi.Text("Only the owner and the managers see the team.", 13, null, "CZ.Brush.InkMuted", true));
                return;
            }

            var mine = _farm.Role; // owner or manager: the server allowed this view

            foreach (var m in _farm.Members)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // Who can edit whom: the owner's row is never editable, the owner can edit every
                // other row, and a manager can edit only non-manager rows. For example, a manager
                // looking at another manager sees just a role chip.
                if (m.Role != "owner" && (mine == "owner" || (mine == "manager" && m.Role != "manager")))
                {
                    var role = new ComboBox { Width = 120, Height = 30 };
                    // The manager role is offered only when the viewer is the owner.
                    foreach (var r in RoleWords.Grantable.Where(r => mine == "owner" || r != "manager"))
                        role.Items.Add(new ComboBoxItem { Content = RoleWords.Title(r), Tag = r });
                    // The current role is selected before SelectionChanged is attached, so
                    // building the row does not send an update to the server.
                    role.SelectedItem = role.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == m.Role);
                    var member = m;
                    role.SelectionChanged += async (s, e) =>
                    {
                        try
                        {
                            // Sends the new role with null and false as the last two arguments,
                            // whereas SetSites sends a site list and true.
                            _farm = await CloudClient.Current.UpdateMemberAsync(_farmId, member.Id,
                                (string)((ComboBoxItem)role.SelectedItem).Tag, null, false);
                            Render();
                        }
                        catch (CloudException ex) { _message.Text = ex.Message; }
                    };
                    actions.Children.Add(role);

                    // A null Sites list means the person sees every site; otherwise the label
                    // gives the count, such as "3 site(s)".
                    var sites = new Button { Content = m.Sites == null ? "All sites" : $"{m.Sites.Count} site(s)", Height = 30, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Limit this person to some sites" };
                    sites.SetResourceReference(StyleProperty, "CZ.Button.App");
                    sites.Click += (s, e) => ChooseSites(member);
                    actions.Children.Add(sites);

                    var remove = new Button { Content = "Remove", Height = 30, Margin = new Thickness(6, 0, 0, 0) };
                    remove.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
                    remove.SetResourceReference(ForegroundProperty, "CZ.Brush.Danger600");
                    remove.Click += async (s, e) =>
                    {
                        // The person is named by the first of name, phone or email that is not
                        // null.
                        if (!CzAsk.Confirm(this, "Team", "Remove " + (member.Name ?? member.Phone ?? member.Email) + " from the farm?",
                            "Remove", "Keep", true)) return;
                        try
                        {
                            await CloudClient.Current.RemoveMemberAsync(_farmId, member.Id);
                            // The farm is fetched again after removal, since RemoveMemberAsync's
                            // result is not used here.
                            _farm = await CloudClient.Current.FarmAsync(_farmId);
                            Render();
                        }
                        catch (CloudException ex) { _message.Text = ex.Message; }
                    };
                    actions.Children.Add(remove);
                }
                else
                {
                    actions.Children.Add(ShellUi.Chip(RoleWords.Title(m.Role), "neutral"));
                }

                // Hand over: only the owner sees it, and never to themselves.
                if (mine == "owner" && m.Role != "owner")
                {
                    var heir = m;
                    var transfer = new Button { Content = "Make owner", Height = 30, Margin = new Thickness(6, 0, 0, 0) };
                    transfer.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
                    transfer.Click += async (s, e) =>
                    {
                        if (!CzAsk.Confirm(this, "Team", "Give this farm to " + (heir.Name ?? heir.Phone ?? heir.Email)
                            + "? They become the owner, and you stay as a manager until they remove you or you leave.",
                            "Make owner", "Keep", true)) return;
                        // Render then reads the new Role, so the Make owner buttons go away, and
                        // Leave appears if the viewer is no longer owner.
                        try { _farm = await CloudClient.Current.TransferFarmAsync(_farmId, heir.Id); Render(); }
                        catch (CloudException ex) { _message.Text = ex.Message; }
                    };
                    actions.Children.Add(transfer);
                }

                // Actions are docked right and added before the name panel, because the last child
                // of a DockPanel fills the space left over.
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);

                var who = new StackPanel();
                who.Children.Add(ShellUi.Text(m.Name ?? "(no name yet)", 14, FontWeights.SemiBold, "CZ.Brush.Ink"));
                who.Children.Add(ShellUi.Text(m.Phone ?? m.Email, 12, null, "CZ.Brush.InkMuted"));
                row.Children.Add(who);
                _list.Children.Add(row);
            }

            // A null invite list is treated as empty.
            foreach (var inv in _farm.Invites ?? new List<CloudInvite>())
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                var cancel = new Button { Content = "Cancel", Height = 30 };
                cancel.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
                var invite = inv;
                cancel.Click += async (s, e) =>
                {
                    try { _farm = await CloudClient.Current.CancelInviteAsync(_farmId, invite.Id); Render(); }
                    catch (CloudException ex) { _message.Text = ex.Message; }
                };
                DockPanel.SetDock(cancel, Dock.Right);
                row.Children.Add(cancel);
                row.Children.Add(ShellUi.Text(inv.Target + " · " + RoleWords.Title(inv.Role) + " · waiting for the first sign-in",
                    13, null, "CZ.Brush.InkMuted"));
                _list.Children.Add(row);
            }
        }

        /// <summary>
        /// A menu opens at the mouse. Each click sends one change at once, and the rebuilt list
        /// reflects the server's answer.
        /// </summary>
        private void ChooseSites(CloudMember member)
        {
            // Pick sites: a popup with one checkbox per site. "All" is the
            // default and unlimited.
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            // Checked when the member has no limit. Clicking it sends null, which clears any site
            // limit.
            var all = new MenuItem { Header = "All sites (now and later)", IsCheckable = true, IsChecked = member.Sites == null };
            all.Click += async (s, e) => await SetSites(member, null);
            menu.Items.Add(all);
            menu.Items.Add(new Separator());
            // _farm is loaded here, because the Sites button only exists after Render has drawn
            // members from it.
            foreach (var site in _farm.Sites)
            {
                var item = new MenuItem { Header = site.Name, IsCheckable = true, IsChecked = member.Sites != null && member.Sites.Contains(site.Id), StaysOpenOnClick = false };
                var id = site.Id;
                item.Click += async (s, e) =>
                {
                    // The member's list is copied, not changed in place, and the clicked site is
                    // toggled in the copy. If the result is empty it is sent as null, meaning all
                    // sites: with Sites = [a], clicking a leaves an empty list, so all sites are
                    // restored.
                    var set = member.Sites == null ? new List<string>() : new List<string>(member.Sites);
                    if (set.Contains(id)) set.Remove(id); else set.Add(id);
                    await SetSites(member, set.Count == 0 ? null : set);
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Keeps the member's current role and sends only the new site list.
        /// </summary>
        private async Task SetSites(CloudMember member, List<string> sites)
        {
            try
            {
                _farm = await CloudClient.Current.UpdateMemberAsync(_farmId, member.Id, member.Role, sites, true);
                Render();
            }
            catch (CloudException ex) { _message.Text = ex.Message; }
        }

    }
}
