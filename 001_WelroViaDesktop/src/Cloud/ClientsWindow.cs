/*
 * Shows a farm's clients in a two-pane dialog: the left column lists owners with what they owe,
 * and the right pane shows tabs for the selected owner or a farm-wide money summary. Most actions
 * run a cloud call through Run. On success, Run calls Reload, which refetches the owner list,
 * rebuilds the left column and refetches the selected owner's detail, so the screen is redrawn
 * from server data instead of being patched locally. _selected and _tab survive these rebuilds, so
 * the same client and tab come back. Invoices and receipts are built as HTML from the cached
 * branding, then converted to A4 PDF files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Cloud;

/// <summary>
/// The clients kept by a farm: what they pay, what they owe and what they may see on their phone.
/// WelroVia records payment and produces what the client can print; it never collects the money.
/// </summary>
public sealed class ClientsWindow : CzDialogWindow
{
    /// <summary>
    /// Farm id passed to every cloud call that is scoped to the farm.
    /// </summary>
    private readonly string _farmId;
    /// <summary>
    /// Used as the sender name in payment reminders when no branding has been loaded yet.
    /// </summary>
    private readonly string _farmName;
    /// <summary>
    /// Left column; ShowList clears and refills it on every redraw.
    /// </summary>
    private readonly StackPanel _list = new();
    /// <summary>
    /// Right pane; holds either the selected owner's tabs or the money summary from ShowMoney.
    /// </summary>
    private readonly ContentControl _detail = new();
    /// <summary>
    /// Shows load errors from Reload, ShowDetail, EditBranding, ShowMoney and the CSV export; a
    /// successful Reload clears it.
    /// </summary>
    private readonly TextBlock _message = CzText.Hint(string.Empty);
    /// <summary>
    /// The owner list from the last successful Reload; a failed reload keeps the previous list.
    /// </summary>
    private List<CloudOwner> _owners = new();
    /// <summary>
    /// Id of the highlighted owner. Null means nothing is selected yet, or the money summary is
    /// showing.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Index of the last detail tab the user chose, restored each time ShowDetail rebuilds the
    /// tabs.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Branding cached by Brand(); EditBranding sets it back to null so the next document refetches
    /// it.
    /// </summary>
    private CloudBranding? _brand;

    public ClientsWindow(string farmId, string farmName)
        : base("Clients", "The owners of the farms you manage, what they pay you, and what they see on their phone. WelroVia records these payments; it does not collect them.", CzDialogSize.Large)
    {
        // The fixed window size below overrides whatever the Large dialog size sets.
        _farmId = farmId;
        _farmName = farmName;
        Width = 1160;
        Height = 780;

        // The fixed height keeps the list and detail panes scrolling inside the dialog instead of
        // growing it.
        var grid = new Grid { Height = 560 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
        var add = CzButtons.App("+ New client");
        add.Margin = new Thickness(0, 0, 0, 8);
        // A null owner makes EditOwner open a blank form and save a new client.
        add.Click += (_, _) => EditOwner(null);
        // The button is docked to the top, so the scroll viewer added after it takes the rest of
        // the column.
        DockPanel.SetDock(add, Dock.Top);
        left.Children.Add(add);
        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        grid.Children.Add(left);
        Grid.SetColumn(_detail, 1);
        grid.Children.Add(_detail);

        AddBodySection(grid);
        AddBodySection(_message);

        var who = CzButtons.Secondary("Who owes");
        who.Click += async (_, _) => await ShowMoney();
        var mine = CzButtons.Secondary("My name on documents");
        mine.Click += async (_, _) => await EditBranding();
        var close = CzButtons.Secondary("Close");
        close.IsCancel = true;
        SetFooterButtons(who, mine, close);

        // Nothing is fetched until the window is loaded; this first Reload fills the list and
        // selects the first owner.
        Loaded += async (_, _) => await Reload();
    }

    /// <summary>
    /// Read on each use, so a later change to CloudClient.Current is picked up.
    /// </summary>
    private static CloudClient Cloud => CloudClient.Current;
    /// <summary>
    /// Setting this before the window loads opens that tab first, because ShowDetail clamps and
    /// applies _tab. For example, 1 opens Service and billing, and 9 is clamped to Activity.
    /// </summary>
    public int StartTab { set => _tab = value; }

    /// <summary>
    /// Runs a cloud action and then redraws from the server. When act throws a CloudException, the
    /// error dialog is shown and no reload happens. Many callers do not await the returned task, so
    /// other exceptions are not caught here.
    /// </summary>
    private async Task Run(Func<Task> act)
    {
        try { await act(); await Reload(); }
        catch (CloudException ex) { CzAsk.Error(this, "Clients", ex.Message, ex); }
    }

    private async Task Reload()
    {
        try { _owners = await Cloud.OwnersAsync(_farmId); _message.Text = string.Empty; }
        catch (CloudException ex) { _message.Text = ex.Message; return; }
        ShowList();
        // Falls back to the first owner only when nothing is selected, so a selection made earlier
        // or by EditOwner is kept.
        if (_selected == null && _owners.Count > 0) _selected = _owners[0].Id;
        await ShowDetail();
    }

    /// <summary>
    /// Lists only currencies with something outstanding, e.g. "120.000 TND · 40.00 EUR due". It
    /// returns "Nothing due" when no balance is positive, including when there are no balances at
    /// all.
    /// </summary>
    private static string BalanceText(CloudOwner o)
    {
        var parts = new List<string>();
        foreach (var b in o.Balances)
            if (b.Outstanding > 0) parts.Add(Money(b.Outstanding, b.Currency));
        return parts.Count == 0 ? "Nothing due" : string.Join(" · ", parts) + " due";
    }

    /// <summary>
    /// TND amounts get three decimals and every other currency gets two, always with invariant
    /// separators: 1234.5 TND becomes "1,234.500 TND" and 1234.5 EUR becomes "1,234.50 EUR".
    /// </summary>
    private static string Money(double v, string currency)
        => v.ToString(currency == "TND" ? "#,##0.000" : "#,##0.00", CultureInfo.InvariantCulture) + " " + currency;

    private void ShowList()
    {
        _list.Children.Clear();
        if (_owners.Count == 0)
        {
            _list.Children.Add(ShellUi.Text("No client yet.", 13, color: "CZ.Brush.InkMuted"));
            return;
        }
        foreach (var o in _owners)
        {
            var item = new StackPanel();
            item.Children.Add(ShellUi.Text(o.FullName, 14, FontWeights.SemiBold));
            // The balance line turns red when any currency has an overdue amount, even if other
            // currencies are clear.
            var overdue = o.Balances.Any(b => b.Overdue > 0);
            item.Children.Add(ShellUi.Text(BalanceText(o), 12, color: overdue ? "CZ.Brush.Danger600" : "CZ.Brush.InkMuted", wrap: true));
            if (o.PausedAt != null)
                item.Children.Add(ShellUi.Text("Service paused", 12, FontWeights.SemiBold, "CZ.Brush.Warning700"));
            var row = new Button
            {
                Content = item,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(10, 8, 10, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // The selected owner gets the solid style and the others the ghost style. Clicking a
            // row calls ShowList again, so the highlight moves.
            row.SetResourceReference(StyleProperty, o.Id == _selected ? "CZ.Button.App" : "CZ.Button.App.Ghost");
            // NaN lets the row grow with its text lines, while MinHeight keeps single-line rows at
            // least 56 high.
            row.Height = double.NaN;
            row.MinHeight = 56;
            // Picking a client always opens its Overview tab, because _tab is reset before the
            // detail is fetched.
            row.Click += async (_, _) => { _selected = o.Id; _tab = 0; ShowList(); await ShowDetail(); };
            _list.Children.Add(row);
        }
    }

    /// <summary>
    /// Fetches the full detail of the selected owner and replaces the right pane with four freshly
    /// built tabs. If the fetch fails, the error goes to the message line and the previous pane
    /// content stays.
    /// </summary>
    private async Task ShowDetail()
    {
        if (_selected == null)
        {
            _detail.Content = ShellUi.Text("Add your first client to follow what they pay you.", 14, color: "CZ.Brush.InkMuted");
            return;
        }
        CloudOwnerDetail o;
        try { o = await Cloud.OwnerAsync(_farmId, _selected); }
        catch (CloudException ex) { _message.Text = ex.Message; return; }

        var tabs = new TabControl { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), ItemContainerStyle = CzResultsSheet.SheetTabStyle() };
        // Each tab's content gets its own scroll viewer, so long billing lists scroll inside the
        // tab.
        void Add(string title, UIElement content)
        {
            tabs.Items.Add(new TabItem
            {
                Header = title,
                Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 10, 8, 0) }
            });
        }
        Add("Overview", OverviewTab(o));
        Add("Service and billing", BillingTab(o));
        Add("Shared reports", ReportsTab(o));
        Add("Activity", ActivityTab(o));
        // Restores the remembered tab after a rebuild. Math.Min keeps an out-of-range value, e.g.
        // 7, on the last tab, index 3.
        tabs.SelectedIndex = Math.Min(_tab, tabs.Items.Count - 1);
        // SelectionChanged is a routed event that can bubble up from selectors nested in the tab
        // content. Only changes raised by this TabControl itself update _tab.
        tabs.SelectionChanged += (s, e) => { if (ReferenceEquals(e.Source, tabs)) _tab = tabs.SelectedIndex; };
        _detail.Content = tabs;
    }

    /// <summary>
    /// Builds the compact 32-high action button used across the tabs. click is called without
    /// awaiting, so async work inside it runs in the background.
    /// </summary>
    private static Button Small(string text, Action click, bool primary = false)
    {
        var b = primary ? CzButtons.AppPrimary(text) : CzButtons.App(text);
        b.Height = 32;
        b.Margin = new Thickness(0, 0, 8, 8);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Builds one bordered line with a bold title, an optional muted detail and buttons on the
    /// right. The buttons are docked first, because a DockPanel lets its last child, here the text,
    /// fill the remaining width.
    /// </summary>
    private static UIElement Row(string title, string detail, params UIElement[] right)
    {
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var r in right) actions.Children.Add(r);
        DockPanel.SetDock(actions, Dock.Right);
        line.Children.Add(actions);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(ShellUi.Text(title, 14, FontWeights.SemiBold, wrap: true));
        if (!string.IsNullOrEmpty(detail)) text.Children.Add(ShellUi.Text(detail, 12.5, color: "CZ.Brush.InkMuted", wrap: true));
        line.Children.Add(text);
        var box = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 7, 0, 7), Child = line };
        box.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        return box;
    }

    private UIElement OverviewTab(CloudOwnerDetail o)
    {
        var panel = new StackPanel();
        var actions = new WrapPanel();
        actions.Children.Add(Small("Edit", () => EditOwner(o)));
        // The invite status strings "not_invited", "invited" and "active" drive the labels. Only
        // the first invitation gets the primary style.
        actions.Children.Add(Small(o.InviteStatus == "not_invited" ? "Invite to the phone app" : "Send the invitation again",
            () => Run(() => Invite(o)), primary: o.InviteStatus == "not_invited"));
        actions.Children.Add(Small(o.PausedAt == null ? "Pause the service" : "Resume the service", () => Run(() => TogglePause(o))));
        panel.Children.Add(actions);

        if (o.PausedAt != null)
            panel.Children.Add(CzInfoBar.Create(CzInfoBarKind.Warn, "Service paused",
                "New reports are not shared and the client's phone stays at the pause date. They keep what they already had, your field team goes on recording, and they can still see their balance."));

        // Empty contact fields are skipped so no stray separators appear. With none set, the line
        // is empty.
        var contact = string.Join(" · ", new[] { o.Phone, o.Email, o.Address }.Where(x => !string.IsNullOrEmpty(x)));
        panel.Children.Add(ShellUi.Text(contact, 13, color: "CZ.Brush.InkMuted", wrap: true));
        // Any status other than "active" or "invited" reads as not invited.
        panel.Children.Add(ShellUi.Text(
            o.InviteStatus == "active" ? "Phone app: active" : o.InviteStatus == "invited" ? "Phone app: invited" : "Phone app: not invited",
            13, color: "CZ.Brush.InkMuted"));

        // One line per currency, because amounts in different currencies are never added together.
        // Credit appears only when positive.
        foreach (var b in o.Balances)
            panel.Children.Add(Row(b.Currency,
                $"Invoiced {Money(b.Invoiced, b.Currency)} · paid {Money(b.Paid, b.Currency)} · due {Money(b.Outstanding, b.Currency)} · overdue {Money(b.Overdue, b.Currency)}"
                + (b.Credit > 0 ? $" · credit {Money(b.Credit, b.Currency)}" : string.Empty)));

        var farmsHeader = ShellUi.Section("Farms");
        farmsHeader.Margin = new Thickness(0, 14, 0, 4);
        panel.Children.Add(farmsHeader);
        if (o.Farms.Count == 0)
            panel.Children.Add(ShellUi.Text("No farm linked: in My Farms, use the ... button on a farm, then Set the client.", 13, color: "CZ.Brush.InkMuted", wrap: true));
        // The area appears only when it has a positive value, with up to two decimals (12.5 shows
        // as "12.5 ha"). A null or zero area leaves the detail empty.
        foreach (var farm in o.Farms)
            panel.Children.Add(Row(farm.Name, farm.AreaHa is > 0 ? farm.AreaHa.Value.ToString("#,##0.##", CultureInfo.InvariantCulture) + " ha" : string.Empty,
                Small("Stop managing", () => StopManaging(o, farm))));
        return panel;
    }

    private async Task Invite(CloudOwnerDetail o)
    {
        await Cloud.InviteOwnerAsync(_farmId, o.Id);
        // This runs inside Run, so the toast appears only when the call returned, and the reload
        // then updates the invite status label.
        CzToast.Show("Invitation sent. They sign in with the same email or phone.");
    }

    /// <summary>
    /// Resuming needs no confirmation and sends a null message. Pausing first asks for the message
    /// the client will see.
    /// </summary>
    private async Task TogglePause(CloudOwnerDetail o)
    {
        if (o.PausedAt != null)
        {
            await Cloud.PauseOwnerAsync(_farmId, o.Id, false, null);
            return;
        }
        // Overdue amounts per currency are quoted in the dialog, e.g. "Overdue: 120.000 TND, 40.00
        // EUR. ". Nothing is quoted when nothing is overdue.
        var debts = o.Balances.Where(b => b.Overdue > 0).Select(b => Money(b.Overdue, b.Currency)).ToList();
        var form = new ManageForm(this, "Pause the service",
            (debts.Count > 0 ? "Overdue: " + string.Join(", ", debts) + ". " : string.Empty) +
            "New reports stop and the client's phone stays at today. They keep what they already had and can still see their balance. Your team keeps recording.",
            "Pause");
        var message = form.Notes("Message the client sees", "Service paused until the invoices due are settled.");
        // If the dialog is cancelled, nothing is sent, but Run still reloads the owner.
        if (form.ShowDialog() == true)
            await Cloud.PauseOwnerAsync(_farmId, o.Id, true, message());
    }

    /// <summary>
    /// First confirms the move itself. When something is overdue, a second question decides whether
    /// the plan is released now; with nothing overdue, release is true without asking. Answering
    /// "Hold it back" still moves the farm, only with release false.
    /// </summary>
    private async Task StopManaging(CloudOwnerDetail o, CloudOwnerFarm farm)
    {
        var owed = o.Balances.Any(b => b.Overdue > 0);
        if (!CzAsk.Confirm(this, "Stop managing",
            $"\"{farm.Name}\" moves to {o.FullName}'s own account, with its records, tasks, photos and shared reports. You keep an archived copy of the plan, and your invoices stay in your books. You and your team lose access to the farm.",
            "Stop managing", "Keep", danger: true)) return;
        var release = !owed || CzAsk.Confirm(this, "Invoices are overdue",
            "Give them the plan anyway? If you don't, they get it once your books show nothing overdue.",
            "Give the plan", "Hold it back");
        // The toast sits inside the action, so it only shows after MoveOutAsync succeeds, and the
        // reload then drops the farm from the list.
        await Run(async () =>
        {
            await Cloud.MoveOutAsync(farm.Id, release);
            CzToast.Show("The farm has moved to your client's account.");
        });
    }

    private UIElement BillingTab(CloudOwnerDetail o)
    {
        var panel = new StackPanel();
        var actions = new WrapPanel();
        actions.Children.Add(Small("Record a payment", () => EditPayment(o), primary: true));
        actions.Children.Add(Small("New invoice", () => EditInvoice(o)));
        actions.Children.Add(Small("New agreement", () => EditAgreement(o, null)));
        panel.Children.Add(actions);

        var agreements = ShellUi.Section("Service agreements");
        panel.Children.Add(agreements);
        // Only the text claims that agreements create invoices; this window just lists and edits
        // them.
        if (o.Agreements.Count == 0) panel.Children.Add(ShellUi.Text("None yet. A monthly or yearly agreement makes its invoices by itself.", 13, color: "CZ.Brush.InkMuted", wrap: true));
        foreach (var a in o.Agreements)
            panel.Children.Add(Row(AgreementName(a.Type) + ": " + Money(a.Amount, a.Currency),
                "From " + a.StartDate + (a.EndDate != null ? " to " + a.EndDate : string.Empty) + (a.Active ? string.Empty : " · ended") +
                (string.IsNullOrEmpty(a.Services) ? string.Empty : " · " + a.Services),
                Small("Edit", () => EditAgreement(o, a))));

        var invoices = ShellUi.Section("Invoices");
        invoices.Margin = new Thickness(0, 14, 0, 4);
        panel.Children.Add(invoices);
        if (o.Invoices.Count == 0) panel.Children.Add(ShellUi.Text("None yet.", 13, color: "CZ.Brush.InkMuted"));
        foreach (var i in o.Invoices)
        {
            // The chip colour follows the raw status: "paid" is ok, "overdue" is warn, and every
            // other status is neutral.
            var line = new List<UIElement> { ShellUi.Chip(StatusName(i.Status), i.Status == "paid" ? "ok" : i.Status == "overdue" ? "warn" : "neutral") };
            var pdf = Small("PDF", () => InvoicePdf(o, i));
            pdf.Margin = new Thickness(8, 0, 0, 0);
            line.Add(pdf);
            // Only drafts can be issued, which moves them to "sent".
            if (i.Status == "draft")
            {
                var issue = Small("Issue", () => Run(() => Cloud.SetInvoiceStatusAsync(_farmId, i.Id, "sent")));
                issue.Margin = new Thickness(6, 0, 0, 0);
                line.Add(issue);
            }
            // Reminders are offered only for overdue invoices; see Remind.
            if (i.Status == "overdue")
            {
                var remind = Small("Remind", () => Remind(o, i));
                remind.Margin = new Thickness(6, 0, 0, 0);
                line.Add(remind);
            }
            // Paid and already cancelled invoices have no Cancel button. Cancelling sets the
            // status to "void".
            if (i.Status != "void" && i.Status != "paid")
            {
                var cancel = Small("Cancel", () =>
                {
                    if (CzAsk.Confirm(this, "Cancel invoice", "Cancel invoice " + i.Number + "? Anything paid on it becomes credit.", "Cancel invoice", "Keep", true))
                        Run(() => Cloud.SetInvoiceStatusAsync(_farmId, i.Id, "void"));
                });
                cancel.Margin = new Thickness(6, 0, 0, 0);
                line.Add(cancel);
            }
            panel.Children.Add(Row(i.Number + ": " + Money(i.Total, i.Currency),
                "Issued " + i.IssueDate + " · due " + i.DueDate + (i.Paid > 0 ? " · paid " + Money(i.Paid, i.Currency) : string.Empty), line.ToArray()));
        }

        var payments = ShellUi.Section("Payments");
        payments.Margin = new Thickness(0, 14, 0, 4);
        panel.Children.Add(payments);
        if (o.Payments.Count == 0) panel.Children.Add(ShellUi.Text("None yet.", 13, color: "CZ.Brush.InkMuted"));
        foreach (var p in o.Payments)
        {
            var receipt = Small("Receipt", () => ReceiptPdf(o, p));
            receipt.Margin = new Thickness(8, 0, 0, 0);
            var cancel = Small("Cancel", () =>
            {
                // Cancelling a payment deletes it through DeletePaymentAsync; the confirmation
                // text says its invoices become due again.
                if (CzAsk.Confirm(this, "Cancel payment", "Cancel payment " + p.Number + "? Its invoices become due again.", "Cancel payment", "Keep", true))
                    Run(() => Cloud.DeletePaymentAsync(_farmId, p.Id));
            });
            cancel.Margin = new Thickness(6, 0, 0, 0);
            // The method is shown through ClientDocuments.Word in English. Reference and credit
            // are added only when present.
            panel.Children.Add(Row(p.Number + ": " + Money(p.Amount, p.Currency),
                p.Date + " · " + ClientDocuments.Word(p.Method, "en") + (string.IsNullOrEmpty(p.Reference) ? string.Empty : " · " + p.Reference) +
                (p.Credit > 0 ? " · credit " + Money(p.Credit, p.Currency) : string.Empty), receipt, cancel));
        }
        return panel;
    }

    /// <summary>
    /// Any unknown type, including "one_off", is labelled One-off.
    /// </summary>
    private static string AgreementName(string type) => type switch
    {
        "monthly" => "Monthly",
        "yearly" => "Yearly",
        "per_hectare_year" => "Per hectare per year",
        "per_visit" => "Per visit",
        "per_season" => "Per season",
        _ => "One-off"
    };

    /// <summary>
    /// Any status not listed, such as "sent", reads as "To pay".
    /// </summary>
    private static string StatusName(string status) => status switch
    {
        "paid" => "Paid",
        "overdue" => "Overdue",
        "partially_paid" => "Partly paid",
        "draft" => "Draft",
        "void" => "Cancelled",
        _ => "To pay"
    };

    private UIElement ReportsTab(CloudOwnerDetail o)
    {
        var panel = new StackPanel();
        panel.Children.Add(ShellUi.Text("Reports you sent to the farm. Share one and your client sees it on their phone, with your note. You can take it back.",
            13, color: "CZ.Brush.InkMuted", wrap: true));
        if (o.Reports.Count == 0)
            panel.Children.Add(ShellUi.Text("No report on this client's farms yet: make one, then Send to the farm.", 13, color: "CZ.Brush.InkMuted", wrap: true));
        // A report with SharedAt set offers only Take back, which unshares it with a null note. An
        // unshared report offers Share, which first asks for a note.
        foreach (var report in o.Reports)
            panel.Children.Add(Row(report.Title, report.SiteName + " · " + report.CreatedAt + (report.ShareNote != null ? " · " + report.ShareNote : string.Empty),
                report.SharedAt != null
                    ? Small("Take back", () => Run(() => Cloud.ShareReportAsync(report.Id, false, null)))
                    : Small("Share with the client", () =>
                    {
                        var note = Prompt.Ask(this, "Share with the client", "A short note for them (optional)", string.Empty);
                        // A null answer means the prompt was cancelled and nothing is shared. An
                        // empty string shares the report without a note.
                        if (note != null) Run(() => Cloud.ShareReportAsync(report.Id, true, note));
                    }, primary: true)));
        return panel;
    }

    private static UIElement ActivityTab(CloudOwnerDetail o)
    {
        var panel = new StackPanel();
        if (o.Activity.Count == 0) panel.Children.Add(ShellUi.Text("Nothing yet.", 13, color: "CZ.Brush.InkMuted"));
        foreach (var a in o.Activity)
            panel.Children.Add(Row(a.Text, a.At + " · " + a.By));
        return panel;
    }

    /// <summary>
    /// Opens the client form prefilled from o, or blank when o is null. Each field returns a reader
    /// that is called only after the dialog closes. The saved owner's id becomes the selection, so
    /// the reload highlights a new client straight away.
    /// </summary>
    private void EditOwner(CloudOwnerDetail? o)
    {
        var form = new ManageForm(this, o == null ? "New client" : o.FullName, "The phone number is required; the tax number never is.", "Save");
        var name = form.Text("Full name", o?.FullName);
        var phone = form.Text("Phone (with country code)", o?.Phone);
        var email = form.Text("Email", o?.Email);
        // New clients default to "ar".
        var language = form.Choice("Language", new[] { ("ar", "العربية"), ("fr", "Français"), ("en", "English"), ("es", "Español") }, o?.Language ?? "ar");
        var address = form.Text("Address or region", o?.Address);
        var taxId = form.Text("Tax or ID number (optional)", o?.TaxId);
        var notes = form.Notes("Notes", o?.Notes);
        // Name and phone must be non-blank before the form accepts Save; every other field may
        // stay empty.
        form.Validate(() => string.IsNullOrWhiteSpace(name()) ? "Give the client's name." : string.IsNullOrWhiteSpace(phone()) ? "Give the phone number." : null);
        if (form.ShowDialog() != true) return;
        // Blank optional fields are sent as empty strings, not null.
        var body = new { full_name = name(), phone = phone(), email = email() ?? string.Empty, language = language(), address = address() ?? string.Empty, tax_id = taxId() ?? string.Empty, notes = notes() ?? string.Empty };
        // A null o?.Id makes SaveOwnerAsync create an owner instead of updating one.
        Run(async () => { var saved = await Cloud.SaveOwnerAsync(_farmId, o?.Id, body); _selected = saved.Id; });
    }

    /// <summary>
    /// Edits agreement a, or creates one for owner o when a is null. The type is a key from
    /// AgreementTypes, and the amount must be at least 0.01.
    /// </summary>
    private void EditAgreement(CloudOwnerDetail o, CloudAgreement? a)
    {
        var form = new ManageForm(this, a == null ? "New agreement" : "Agreement",
            "Monthly, yearly and per-hectare agreements make their invoices by themselves. For the others, make the invoice when the work is done.", "Save");
        var type = form.Choice("Kind", AgreementTypes, a?.Type ?? "monthly");
        var amount = form.Number("Amount", a?.Amount, min: 0.01);
        var currency = form.Text("Currency", a?.Currency ?? "TND");
        var start = form.Date("Start date", a?.StartDate ?? ManagementDates.Of(DateTime.Today));
        var end = form.Date("End date", a?.EndDate, allowEmpty: true);
        // The billing day is limited to 1 to 31 and defaults to 1, both here and in the body
        // below.
        var day = form.Number("Billing day of the month", a?.BillingDay ?? 1, min: 1, max: 31);
        var services = form.Notes("Included services", a?.Services);
        var active = form.Check("Status", "In force", a?.Active ?? true);
        if (form.ShowDialog() != true) return;
        // An empty end date is sent as null, meaning no end. The billing day is sent as a double.
        var body = new { owner_id = o.Id, type = type(), amount = amount(), currency = currency(), start_date = start(), end_date = end() is { Length: > 0 } e ? e : null, billing_day = (double)(day() ?? 1), services = services() ?? string.Empty, active = active() };
        Run(() => Cloud.SaveAgreementAsync(_farmId, a?.Id, body));
    }

    private void EditInvoice(CloudOwnerDetail o)
    {
        var form = new ManageForm(this, "New invoice", "A visit, a season or any other work.", "Issue the invoice");
        var text = form.Text("Description", string.Empty);
        var qty = form.Number("Quantity", 1);
        var unit = form.Number("Unit price", null, null, true);
        // The currency comes from the first agreement, then the first balance, then TND.
        var currency = form.Text("Currency", o.Agreements.FirstOrDefault()?.Currency ?? o.Balances.FirstOrDefault()?.Currency ?? "TND");
        var issued = form.Date("Date", ManagementDates.Of(DateTime.Today));
        // The due date defaults to 15 days after today.
        var due = form.Date("Due date", ManagementDates.Of(DateTime.Today.AddDays(15)));
        form.Validate(() => string.IsNullOrWhiteSpace(text()) ? "Write what it is for." : null);
        if (form.ShowDialog() != true) return;
        // The invoice is created as "sent", so it skips the draft step, with one line. An empty
        // quantity becomes 1 and an empty unit price becomes 0.
        var body = new { owner_id = o.Id, currency = currency(), status = "sent", issue_date = issued(), due_date = due(), lines = new[] { new { desc = text(), qty = qty() ?? 1, unit_price = unit() ?? 0 } } };
        Run(() => Cloud.CreateInvoiceAsync(_farmId, body));
    }

    /// <summary>
    /// Prefills the amount and currency from the first currency that has something outstanding.
    /// When nothing is due, the amount starts empty and the currency falls back to the first
    /// agreement, then TND.
    /// </summary>
    private void EditPayment(CloudOwnerDetail o)
    {
        var debt = o.Balances.FirstOrDefault(b => b.Outstanding > 0);
        var form = new ManageForm(this, "Record a payment", "It pays the oldest invoices first. Anything over stays as credit for the next one.", "Save");
        var amount = form.Number("Amount received", debt?.Outstanding, null, true);
        var currency = form.Text("Currency", debt?.Currency ?? o.Agreements.FirstOrDefault()?.Currency ?? "TND");
        var date = form.Date("Date", ManagementDates.Of(DateTime.Today));
        var how = form.Choice("How", new[] { ("cash", "Cash"), ("bank_transfer", "Bank transfer"), ("cheque", "Cheque"), ("mobile_money", "Mobile money"), ("other", "Other") }, "cash");
        var reference = form.Text("Reference", string.Empty);
        var notes = form.Notes("Note", string.Empty);
        if (form.ShowDialog() != true) return;
        // Only the amount and currency are sent, with no invoice chosen; this window does not
        // decide which invoices the payment settles.
        var body = new { owner_id = o.Id, amount = amount(), currency = currency(), date = date(), method = how(), reference = reference() ?? string.Empty, note = notes() ?? string.Empty };
        Run(() => Cloud.AddPaymentAsync(_farmId, body));
    }

    /// <summary>
    /// Keys and labels match AgreementName, so the chosen kind and its list label agree.
    /// </summary>
    private static readonly (string, string)[] AgreementTypes =
    {
        ("monthly", "Monthly"), ("yearly", "Yearly"), ("per_hectare_year", "Per hectare per year"),
        ("per_visit", "Per visit"), ("per_season", "Per season"), ("one_off", "One-off")
    };

    /// <summary>
    /// Opens a WhatsApp chat with a reminder text already filled in, written in the client's
    /// language by ClientDocuments.Reminder. The sender is the cached brand name if a document or
    /// branding has already been loaded, otherwise the farm name.
    /// </summary>
    private void Remind(CloudOwnerDetail o, CloudInvoice i)
    {
        var ar = ClientDocuments.Reminder(o.Language, o.FullName, i.Number, Money(i.Due, i.Currency), i.DueDate, _brand?.Name ?? _farmName);
        // Only digits are kept, so "+00 12-345" becomes "0012345". A null phone gives an empty
        // number.
        var digits = new string((o.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        // The text is percent-escaped so spaces and non-Latin letters survive in the link.
        Process.Start(new ProcessStartInfo("https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(ar)) { UseShellExecute = true });
    }

    /// <summary>
    /// Fetches the branding once and reuses it until EditBranding clears it.
    /// </summary>
    private async Task<CloudBranding> Brand() => _brand ??= await Cloud.BrandingAsync(_farmId);

    /// <summary>
    /// The header shared by invoices and receipts: the sender from the branding and the client's
    /// name, address and tax id.
    /// </summary>
    private ClientDocument Document(CloudOwnerDetail o, CloudBranding b) => new()
    {
        BrandName = b.Name,
        BrandContact = b.Contact,
        BrandLogo = b.Logo,
        ClientName = o.FullName,
        ClientAddress = o.Address,
        ClientTaxId = o.TaxId
    };

    /// <summary>
    /// Copies the invoice's totals, status and lines into a document, then renders it in the
    /// client's language. Only CloudException, from the branding fetch, is caught here.
    /// </summary>
    private async Task InvoicePdf(CloudOwnerDetail o, CloudInvoice i)
    {
        try
        {
            var c = Document(o, await Brand());
            c.Number = i.Number; c.Date = i.IssueDate; c.DueDate = i.DueDate; c.Currency = i.Currency;
            c.Total = i.Total; c.Paid = i.Paid; c.Status = i.Status; c.Note = i.Note;
            foreach (var l in i.Lines) c.Lines.Add(new DocumentLine { Text = l.Desc, Qty = l.Qty, UnitPrice = l.UnitPrice });
            await SavePdf(ClientDocuments.InvoiceHtml(c, o.Language), "Invoice " + i.Number);
        }
        catch (CloudException ex) { CzAsk.Error(this, "Invoice", ex.Message, ex); }
    }

    private async Task ReceiptPdf(CloudOwnerDetail o, CloudPayment p)
    {
        try
        {
            var c = Document(o, await Brand());
            c.Number = p.Number; c.Date = p.Date; c.Currency = p.Currency; c.Total = p.Amount;
            c.Method = p.Method; c.Reference = p.Reference; c.Credit = p.Credit; c.Note = p.Note;
            // Each allocation becomes a line with the invoice number and the amount of this
            // payment applied to it.
            foreach (var a in p.Allocations) c.PaidInvoices.Add((a.Number, a.Amount));
            await SavePdf(ClientDocuments.ReceiptHtml(c, o.Language), "Receipt " + p.Number);
        }
        catch (CloudException ex) { CzAsk.Error(this, "Receipt", ex.Message, ex); }
    }

    /// <summary>
    /// Lets the user choose the PDF path, writes the HTML beside it with the same name and a .html
    /// extension, and converts that page to an A4 PDF. A cancelled dialog does nothing.
    /// </summary>
    private async Task SavePdf(string html, string name)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = name + ".pdf",
            Filter = "PDF|*.pdf",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        var htmlPath = Path.ChangeExtension(dialog.FileName, ".html");
        // UTF-8 without a byte-order mark.
        File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
        var error = await ReportPdfExporter.ExportAsync(htmlPath, dialog.FileName, RevitLandscapePlugin.Core.Reporting.ReportPaper.A4);
        // A non-null result is an error message. The HTML file is then kept so the document is not
        // lost.
        if (error != null)
        {
            CzToast.Show("PDF not made (" + error + "); the HTML page is beside it.", CzToastKind.Error);
            return;
        }
        // Deleting the temporary HTML is best effort; an IOException only leaves the file behind.
        try { File.Delete(htmlPath); } catch (IOException) { }
        // Opens the finished PDF with the program the system associates with PDF files.
        Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// Edits the sender name, contact and logo shown on documents. The current logo is kept unless
    /// a new one is picked, and the cache is cleared before saving so the next document uses the
    /// new values.
    /// </summary>
    private async Task EditBranding()
    {
        CloudBranding b;
        try { b = await Brand(); }
        catch (CloudException ex) { _message.Text = ex.Message; return; }
        var form = new ManageForm(this, "My name on documents", "On your invoices and receipts.", "Save");
        var name = form.Text("Name", b.Name);
        var contact = form.Notes("Contact (phone, email, address)", b.Contact);
        // Captured by the picker below, so the chosen image replaces this value before the save
        // reads it.
        string? logo = b.Logo;
        var preview = ShellUi.Text(logo != null ? "Logo set" : "No logo", 13, color: "CZ.Brush.InkMuted");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var choose = Small("Choose a logo", () =>
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
            if (picker.ShowDialog(this) != true) return;
            var bytes = File.ReadAllBytes(picker.FileName);
            // Files over 280,000 bytes are refused and the previous logo stays.
            if (bytes.Length > 280_000)
            {
                CzToast.Show("Choose a logo under 280 KB.", CzToastKind.Warning);
                return;
            }
            // Stored as a data URI. A .png file is tagged png, and any other extension the picker
            // allows (.jpg or .jpeg) is tagged jpeg.
            logo = "data:image/" + (Path.GetExtension(picker.FileName).ToLowerInvariant() == ".png" ? "png" : "jpeg") + ";base64," + Convert.ToBase64String(bytes);
            preview.Text = "Logo set";
        });
        row.Children.Add(choose);
        row.Children.Add(preview);
        form.Row("Logo", row);
        if (form.ShowDialog() != true) return;
        // Cleared before saving so Brand() refetches. If the save fails, the next document simply
        // reloads the old branding.
        _brand = null;
        await Run(() => Cloud.SaveBrandingAsync(_farmId, new { name = name(), contact = contact() ?? string.Empty, logo }));
    }

    /// <summary>
    /// Replaces the right pane with the farm-wide summary of overdue invoices, aging buckets per
    /// currency and monthly income. Nothing is selected while it shows. A later Reload, for example
    /// after saving the branding, selects the first owner again and replaces this view.
    /// </summary>
    private async Task ShowMoney()
    {
        CloudBillingOverview m;
        try { m = await Cloud.BillingAsync(_farmId); }
        catch (CloudException ex) { _message.Text = ex.Message; return; }
        var panel = new StackPanel();
        panel.Children.Add(ShellUi.Section("Overdue"));
        if (m.Overdue.Count == 0) panel.Children.Add(ShellUi.Text("Nothing is overdue.", 13, color: "CZ.Brush.InkMuted"));
        foreach (var i in m.Overdue) panel.Children.Add(Row(i.Owner + ": " + Money(i.Due, i.Currency), $"Invoice {i.Number} · {i.DaysLate} days late"));
        // One line per currency, splitting what is owed into 0-30, 31-60 and over 60 days.
        foreach (var a in m.Aging) panel.Children.Add(Row(a.Currency, $"0-30 days {Money(a.D030, a.Currency)} · 31-60 days {Money(a.D3160, a.Currency)} · over 60 days {Money(a.D60Plus, a.Currency)}"));
        var income = ShellUi.Section("Income");
        income.Margin = new Thickness(0, 14, 0, 4);
        panel.Children.Add(income);
        if (m.Income.Count == 0) panel.Children.Add(ShellUi.Text("No payment recorded yet.", 13, color: "CZ.Brush.InkMuted"));
        foreach (var i in m.Income) panel.Children.Add(Row(i.Month + ": " + Money(i.Amount, i.Currency), i.Owner));
        var export = Small("Save as CSV", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "income.csv", Filter = "CSV|*.csv", AddExtension = true };
            if (dialog.ShowDialog(this) != true) return;
            // Client names are quoted with inner quotes doubled, so a name like A "B" C stays in
            // one column. Amounts use the invariant culture, so the decimal point is never a
            // comma.
            var csv = new StringBuilder("Month,Client,Amount,Currency\n");
            foreach (var i in m.Income)
                csv.Append($"{i.Month},\"{(i.Owner ?? string.Empty).Replace("\"", "\"\"")}\",{i.Amount.ToString(CultureInfo.InvariantCulture)},{i.Currency}\n");
            // Written with a UTF-8 byte-order mark so spreadsheet programs read accented and
            // Arabic names correctly. Only IO and access errors are reported, on the message line.
            try { File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { _message.Text = ex.Message; }
        });
        panel.Children.Add(export);
        // Clearing the selection before ShowList removes the highlight from every row.
        _selected = null;
        _detail.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ShowList();
    }
}
