/*
 * Lists the computers holding a farm's Windows seats, lets users free them, and for an owner adds
 * buttons that open checkout or the subscription page in the browser. The constructor builds the
 * layout once, and the seat list is filled from the server only after the window has loaded. Fill
 * runs again after each seat release and rebuilds every row from the server's fresh answer. Errors
 * and notices from any action go to one shared status line under the list.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud
{
    /// <summary>
    /// Who is using WelroVia on the farm's licence, and which computers
    /// hold its Windows seats. The owner can free seats, buy plans and
    /// add-ons on Paddle's payment page, and manage the subscription.
    /// </summary>
    public sealed class LicenceWindow : CzDialogWindow
    {
        private readonly string _farmId;
        /// <summary>
        /// Only the exact role "owner" gets the buy and portal buttons; a "manager" sees the seat
        /// list but no purchase controls.
        /// </summary>
        private readonly bool _owner;
        private readonly StackPanel _list = new();
        private readonly TextBlock _status = CzText.Hint(string.Empty);

        public LicenceWindow(Window owner, string farmId, string name, string role)
            : base("Licence and seats", name, CzDialogSize.Large)
        {
            Owner = owner;
            _farmId = farmId;
            _owner = role == "owner";

            AddBodySection(_list);
            if (_owner)
            {
                var buy = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                // Each pair is the item id sent to CheckoutAsync and its button label; each click
                // handler captures its own item, so every button buys what its label says.
                foreach (var (item, label) in new[] {
                    ("grower_annual", "Grower, a year"), ("pro_annual", "Pro, a year"),
                    ("grower_monthly", "Grower, a month"), ("pro_monthly", "Pro, a month"),
                    ("extra_seat", "+1 Windows seat"), ("extra_farm", "+1 farm") })
                {
                    var b = CzButtons.Secondary(label);
                    b.Margin = new Thickness(0, 0, 8, 8);
                    b.Click += async (_, _) => await Buy(item);
                    buy.Children.Add(b);
                }
                var portal = CzButtons.Secondary("Manage subscription");
                portal.Margin = new Thickness(0, 0, 8, 8);
                portal.ToolTip = Tr.T("Cancel, change the card or download invoices on Paddle's page.");
                portal.Click += async (_, _) =>
                {
                    try
                    {
                        // The portal URL comes from the server, and UseShellExecute lets Windows
                        // open it in the default browser; a failure in either the server call or
                        // the launch is shown in the status line instead of escaping the handler.
                        Process.Start(new ProcessStartInfo(
                            await CloudClient.Current.PortalAsync(_farmId)) { UseShellExecute = true });
                    }
                    catch (System.Exception ex) { _status.Text = ex.Message; }
                };
                buy.Children.Add(portal);
                AddBodySection(CzGroup.Create("Buy", buy));
            }
            AddBodySection(_status);

            var close = CzButtons.Secondary("Close");
            close.IsCancel = true;
            close.Click += (_, _) => Close();
            SetFooterButtons(close);

            // Filling on Loaded lets the dialog appear before the network call to list devices has
            // finished.
            Loaded += async (_, _) => await Fill();
        }

        private async Task Fill()
        {
            // Clearing first makes a repeat call after a release replace the rows instead of
            // adding to them; if the fetch fails, the list holds only the error text.
            _list.Children.Clear();
            CloudDevices st;
            try { st = await CloudClient.Current.DevicesAsync(_farmId); }
            catch (System.Exception ex)
            {
                _list.Children.Add(CzText.Body(ex.Message, wrap: true));
                return;
            }

            // When the plan has no seat limit the "of N" part is dropped: with 3 used of 5 the
            // header reads "3 of 5 Windows seats in use", with no limit just "3 Windows seats in
            // use".
            var head = st.Seats.HasValue
                ? Tr.F("{0} of {1} Windows seats in use", st.SeatsUsed, st.Seats.Value)
                : Tr.F("{0} Windows seats in use", st.SeatsUsed);
            _list.Children.Add(ShellUi.Text(head, 15, FontWeights.SemiBold, "CZ.Brush.Ink"));
            _list.Children.Add(CzText.Hint(Tr.T("Each person uses WelroVia on one computer at a time and can move it to another") +
                (st.MovesPerMonth.HasValue ? " " + Tr.F("{0} times a month", st.MovesPerMonth.Value) : "") + "." +
                (st.Enforced ? "" : " " + Tr.T("Limits are not applied yet (test period)."))));

            foreach (var device in st.Devices)
            {
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var button = CzButtons.Secondary(device.Mine ? "Free my seat" : "Free this seat");
                button.Click += async (_, _) =>
                {
                    if (!CzAsk.Confirm(this,
                            Tr.T("Free this seat?"),
                              Tr.F("{0} on {1} stops using this workspace's licence until they open WelroVia again (a seat must then be free).", device.Person, device.Name),
                            Tr.T("Free it"), Tr.T("Cancel"))) return;
                    try { await CloudClient.Current.ReleaseDeviceAsync(_farmId, device.Id); }
                    catch (System.Exception ex) { _status.Text = ex.Message; }
                    // Fill runs even when the release failed, so the rows always show what the
                    // server now reports while the error stays in the status line.
                    await Fill();
                };
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);

                var who = new StackPanel();
                who.Children.Add(ShellUi.Text(device.Person + (device.Mine ? " (" + Tr.T("you") + ")" : ""),
                    14, FontWeights.SemiBold, "CZ.Brush.Ink"));
                // A last-seen value longer than 16 characters is cut to its first 16, and Math.Min
                // keeps Substring in range for shorter ones, which are shown whole.
                who.Children.Add(CzText.Hint(device.Name + (string.IsNullOrEmpty(device.LastSeen) ? ""
                    : " · " + Tr.T("last seen") + " " + device.LastSeen.Substring(
                        0, System.Math.Min(16, device.LastSeen.Length)))));
                row.Children.Add(who);
                _list.Children.Add(row);
            }
        }

        private async Task Buy(string item)
        {
            // The terms of sale must be accepted before checkout.
            if (!Legal.TermsWindow.AcceptForWorkspace(this)) return;
            try
            {
                // This runs only once the terms are accepted; declining returns before any server
                // call and leaves the status line unchanged.
                var url = await CloudClient.Current.CheckoutAsync(_farmId, item);
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                _status.Text = Tr.T("Paddle's payment page is open in your browser. Your plan changes here as soon as the payment is done.");
            }
            catch (System.Exception ex) { _status.Text = ex.Message; }
        }
    }
}
