/*
 * Renders and edits the inventory and harvest pages of the management window. RenderStock groups
 * inventory items by category and shows each item's stock, lots and warnings, worked out through
 * ManagementEngine. Its rows open EditItem or AddPurchase. RenderHarvest groups harvests by year
 * and flags those dated before the allowed harvest date. The edit methods read ManageForm field
 * accessors only after ShowDialog returns true, then change _data or _production in place and call
 * Changed(). EditHarvest keeps at most one piece-work TimeEntry per harvest, tied to it by the
 * note "harvest:" plus the harvest Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow {
    // ------------------------------------------------------------------ stock ---------

    void RenderStock(StackPanel body) {
        // Passing null to EditItem opens the form for a new item.
        body.Children.Add(Toolbar("Products, fuel, spare parts, tools and machines. Stock goes down when a spray is saved; add purchases with their lot and expiry.",
            Small("Add an item", () => EditItem(null), primary: true)));
        // With no items the loop below adds nothing, so stockValue stays 0 and no total line is
        // shown.
        if (_data.Inventory.Count == 0) body.Children.Add(Empty("The inventory is empty."));
        var stockValue = 0d;
        foreach (var group in _data.Inventory
                     .GroupBy(i => i.Category)
                     .OrderBy(g => System.Array.IndexOf(InventoryCategories.All, g.Key))) {
            body.Children.Add(ShellUi.Section(InventoryCategories.Label(group.Key)));
            foreach (var item in group.OrderBy(i => i.Name)) {
                // This per-item copy is what the edit and purchase click handlers capture.
                var it = item;
                var stock = ManagementEngine.StockOf(_data, item.Id);
                // The value of every item is summed into one total, shown after the list only when
                // it is above zero.
                stockValue += ManagementEngine.StockValue(_data, item.Id);
                var lots = ManagementEngine.LotsOf(_data, item.Id);
                // Machines show the hour counter and service interval. Other items join only the
                // non-empty parts, for example "PHI 7 d · re-entry 24 h" when there is no
                // ingredient and no lot.
                var detail = item.Category == "machine"
                    ? N(item.MachineHours, "0") + " h" + (item.ServiceEveryHours > 0 ? " · service every " + N(item.ServiceEveryHours, "0") + " h" : string.Empty)
                    : string.Join(" · ", new[]
                    {
                        item.ActiveIngredient,
                        item.PhiDays.HasValue ? "PHI " + item.PhiDays + " d" : null,
                        item.ReentryHours.HasValue ? "re-entry " + item.ReentryHours + " h" : null,
                        lots.Count > 0 ? string.Join(", ", lots.Select(l =>
                            "lot " + (l.LotNo ?? "-") + ": " + N(l.Quantity) + (l.Expiry.HasValue ? " exp. " + ManagementDates.Of(l.Expiry.Value) : string.Empty))) : null
                    }.Where(x => !string.IsNullOrEmpty(x)));
                // A MinStock of 0 turns the alert off. With MinStock 5 and stock 3, the item is
                // low.
                var low = item.MinStock > 0 && stock < item.MinStock;
                // The quantity chip turns to warn for negative stock as well as low stock.
                var chips = new List<UIElement>
                {
                    ShellUi.Chip(N(stock) + " " + item.Unit, stock < 0 | low ? "warn" : "ok"),
                    Small("+ Purchase", () => AddPurchase(it))
                };
                // Inserted at index 0, so it comes before the quantity chip.
                if (item.OrganicAllowed == true) chips.Insert(0, ShellUi.Chip("organic", "ok"));
                // The feed chip appears only when the item is linked to a feed whose daily use is
                // known and positive.
                if (item.FeedId != null && FeedPerDay().TryGetValue(item.FeedId, out var perDay) && perDay > 0)
                {
                    var feedDays = LivestockFarm.DaysOfFeed(_data, item, perDay);
                    // Under 14 days of feed gives a warn chip. It is inserted last at index 0, so
                    // it comes before the organic chip.
                    chips.Insert(0, ShellUi.Chip($"{feedDays:0} days of feed", feedDays < 14 ? "warn" : "ok"));
                }
                // The row level is 2 when the item is low or negative and 0 otherwise.
                body.Children.Add(Row(item.Name, detail, chips, () => EditItem(it), low || stock < 0 ? 2 : 0));
            }
        }
        if (stockValue > 0) body.Children.Add(ShellUi.Text("Stock value: " + Money(stockValue), 13, weight: System.Windows.FontWeights.SemiBold));
    }

    /// <summary>
    /// A null item means a new item, created with defaults and added to the inventory only when
    /// saved.
    /// </summary>
    void EditItem(InventoryItem item)
    {
        var fresh = item == null;
        item ??= new InventoryItem { Category = "plant_protection", Unit = "kg" };
        var form = new ManageForm(this, fresh ? "New inventory item" : item.Name, "The label limits are checked on every spray.", "Save");
        var name = form.Text("Name", item.Name);
        var category = form.Choice("Category", InventoryCategories.All.Select(c => (c, InventoryCategories.Label(c))), item.Category);
        var unit = form.Text("Unit", item.Unit, "kg, L, unit...");
        var ingredient = form.Text("Active ingredient", item.ActiveIngredient);
        var phi = form.Number("Pre-harvest interval", item.PhiDays, "days");
        var reentry = form.Number("Re-entry interval", item.ReentryHours, "hours");
        var maxApps = form.Number("Applications per season", item.MaxApplicationsPerSeason, "at most");
        var maxDose = form.Number("Highest dose", item.MaxDosePerHa, "per ha");
        var n = form.Number("Nitrogen (N)", item.NPct, "% (fertiliser)");
        var p = form.Number("Phosphorus (P)", item.PPct, "% (fertiliser)");
        var k = form.Number("Potassium (K)", item.KPct, "% (fertiliser)");
        // The list is shown comma-joined and split back the same way on save.
        var crops = form.Text("Allowed crops", string.Join(", ", item.AllowedCrops), "comma separated, empty = not checked");
        var organic = form.Choice("Organic farming",
            new[] { ("unknown", "Not known"), ("yes", "Allowed"), ("no", "Not allowed") },
            item.OrganicAllowed == true ? "yes" : item.OrganicAllowed == false ? "no" : "unknown");
        // A MinStock of 0 (off) is shown as an empty field.
        var minStock = form.Number("Alert below", item.MinStock > 0 ? item.MinStock : null, "in stock");
        var machineHours = form.Number("Machine hours", item.MachineHours, "on the counter");
        var serviceEvery = form.Number("Service every", item.ServiceEveryHours, "hours");
        var lastService = form.Number("Last service at", item.LastServiceHours, "hours");
        // Only bought feeds are offered, since feeds with FromFarm set are left out.
        var feed = form.Choice("Animal feed: which feed",
            FeedLibrary.Default.Feeds.Where(x => !x.FromFarm).Select(x => (x.Id, x.Name)), item.FeedId, allowEmpty: true);
        var supplier = form.Text("Supplier", item.Supplier);
        var notes = form.Notes("Notes", item.Note);
        // Saving is blocked until the name is not blank.
        form.Validate(() => string.IsNullOrWhiteSpace(name()) ? "Give it a name." : null);
        if (!fresh)
        {
            var delete = CzButtons.Danger("Delete");
            var captured = item;
            delete.Click += (s, e) =>
            {
                // An item used by any treatment cannot be deleted, so spray records keep their
                // product.
                if (_data.Treatments.Any(t => t.Products.Any(p => p.ItemId == captured.Id)))
                {
                    CzToast.Show("Used in the spray diary: it stays (records must keep their product).", CzToastKind.Warning);
                    return;
                }
                _data.Inventory.Remove(captured);
                // The item's stock movements go with it, so no orphan movements stay behind.
                _data.Movements.RemoveAll(m => m.ItemId == captured.Id);
                // Setting DialogResult to false closes the dialog. ShowDialog then returns
                // non-true and the save steps below are skipped.
                form.DialogResult = false;
                Changed();
            };
            form.Row(string.Empty, delete);
        }
        // Cancel leaves the item untouched. Nothing is written before this point.
        if (form.ShowDialog() != true) return;
        item.Name = name();
        // Null answers fall back to "other" and "unit".
        item.Category = category() ?? "other";
        item.Unit = unit() ?? "unit";
        item.ActiveIngredient = ingredient();
        // Whole numbers come from Math.Round, which rounds halves to even: 7.5 gives 8 and 6.5
        // gives 6.
        item.PhiDays = phi() is { } phiDays ? (int?)System.Math.Round(phiDays) : null;
        item.ReentryHours = reentry() is { } reHours ? (int?)System.Math.Round(reHours) : null;
        item.MaxApplicationsPerSeason = maxApps() is { } apps ? (int?)System.Math.Round(apps) : null;
        item.MaxDosePerHa = maxDose();
        item.NPct = n();
        item.PPct = p();
        item.KPct = k();
        // "apple, , pear " becomes [apple, pear]. An empty field gives an empty list.
        item.AllowedCrops = (crops() ?? string.Empty).Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
        // "unknown" maps back to null, keeping the three-state value.
        item.OrganicAllowed = organic() == "yes" ? true : organic() == "no" ? false : (bool?)null;
        // An empty alert field stores 0, which turns the alert off.
        item.MinStock = minStock() ?? 0;
        item.MachineHours = machineHours();
        item.ServiceEveryHours = serviceEvery();
        item.LastServiceHours = lastService();
        item.Supplier = supplier();
        item.Note = notes();
        // The chosen feed is kept only for the animal_feed category. Any other category clears it.
        item.FeedId = item.Category == "animal_feed" ? feed() : null;
        // An existing item was edited in place, so only a new one needs adding.
        if (fresh) _data.Inventory.Add(item);
        Changed();
    }

    /// <summary>
    /// Every stock increase or count correction is recorded as a StockMovement for the item, never
    /// as a direct change to a stock figure.
    /// </summary>
    void AddPurchase(InventoryItem item)
    {
        var form = new ManageForm(this, "Purchase - " + item.Name,
            "Stock in, with the lot and its expiry for traceability.", "Add to stock");
        var date = form.Date("Date");
        var quantity = form.Number("Quantity", null, item.Unit, required: true);
        var lot = form.Text("Lot number");
        var expiry = form.Date("Expiry");
        var cost = form.Number("Unit cost", null, _data.Settings.Currency + " per " + item.Unit);
        var adjustment = form.Check("Kind", "Stock count correction (not a purchase)", false);
        if (form.ShowDialog() != true) return;
        // The quantity is required by the form. The fallback of 0 only covers a null read.
        _data.Movements.Add(new StockMovement
        {
            ItemId = item.Id,
            Date = date(),
            Quantity = quantity() ?? 0,
            LotNo = lot(),
            Expiry = expiry(),
            UnitCost = cost(),
            Reason = adjustment() ? "adjustment" : "purchase"
        });
        Changed();
    }

    // ---------------------------------------------------------------- harvests -------

    void RenderHarvest(StackPanel body)
    {
        // The toolbar offers recording a harvest, QR labels for a lot and stopping a public page.
        body.Children.Add(Toolbar("What was picked, where, by whom, with the lot written on the crates. The production forecast learns from these records.",
            Small("Record a harvest", () => EditHarvest(null), primary: true),
            Small("QR labels for a lot", () => PublishTrace()),
            Small("Stop a public page", () => UnpublishAsync())));
        // Harvests are sorted by their Date string, newest first.
        var harvests = _production.Harvests.OrderByDescending(h => h.Date).ToList();
        if (harvests.Count == 0) body.Children.Add(Empty("No harvest recorded."));
        // The year comes from the parsed date, else from ProductionEngine.YearOf, else 0.
        foreach (var year in harvests.GroupBy(h => ManagementDates.Parse(h.Date)?.Year ?? ProductionEngine.YearOf(h.Date) ?? 0))
        {
            // The year heading totals only records whose unit is kg.
            body.Children.Add(ShellUi.Section($"{year.Key} · {N(year.Where(h => h.Unit == "kg").Sum(h => h.Quantity), "#,0")} kg"));
            foreach (var h in year)
            {
                var hr = h;
                // The place is shown by zone name, else by plant label (or "tree" plus the Id),
                // else "farm".
                var placeName = h.ZoneId != null ? _site.ZoneName(h.ZoneId)
                                : h.InstanceId != null ? _state.Project.Plants.FirstOrDefault(p => p.Id == h.InstanceId)?.Label ?? "tree " + h.InstanceId : "farm";
                var allowed = ManagementEngine.HarvestAllowedFrom(_data, _site, h.ZoneId, h.InstanceId);
                // A harvest is flagged only when an allowed date exists, its own date parses, and
                // it is earlier.
                var tooEarly = allowed is { } ok && ManagementDates.Parse(h.Date) is { } when && when < ok;
                var detail = string.Join(" · ", new[]
                {
                    h.Date, placeName,
                    h.Crates is { } c ? N(c, "0") + " crates" : null,
                    _data.WorkerById(h.WorkerId)?.Name,
                    h.LotNo is { } lot ? "lot " + lot : null,
                    h.Quality
                }.Where(x => !string.IsNullOrEmpty(x)));
                var chips = new List<UIElement> { ShellUi.Chip(N(h.Quantity, "#,0.#") + " " + h.Unit, "ok") };
                if (tooEarly) chips.Insert(0, ShellUi.Chip("inside the pre-harvest interval", "warn"));
                // Rows harvested too early get level 3.
                body.Children.Add(Row(placeName, detail, chips, () => EditHarvest(hr), tooEarly ? 3 : 0));
            }
        }
    }

    /// <summary>
    /// A null record means a new harvest, dated today and given the next lot number.
    /// </summary>
    void EditHarvest(HarvestRecord h)
    {
        var fresh = h == null;
        h ??= new HarvestRecord { Date = ManagementDates.Of(System.DateTime.Today), Unit = "kg", LotNo = NextLot() };
        var form = new ManageForm(this, fresh ? "Record a harvest" : "Harvest",
            "By zone (or one tree). A picker paid by the piece gets the kg on their pay too.", "Save");
        // A date that does not parse is shown as an empty field.
        var date = form.Date("Date", ManagementDates.Parse(h.Date) != null ? h.Date : null);
        var zone = form.Choice("Zone", ZoneOptions(), h.ZoneId, allowEmpty: true);
        var quantity = form.Number("Quantity", h.Quantity > 0 ? h.Quantity : null, "kg (empty = from the crates)");
        var crates = form.Number("Crates", h.Crates, "of about " + N(_data.Settings.CrateKg, "0") + " kg");
        var worker = form.Choice("Picker", WorkerOptions(), h.WorkerId, allowEmpty: true);
        var lot = form.Text("Lot", h.LotNo, "written on the crates");
        var quality = form.Text("Quality", h.Quality, "grade, sound / damaged...");
        var price = form.Number("Price received", h.PriceReceived, _data.Settings.Currency + " per kg");
        var notes = form.Notes("Notes", h.Note);
        // At least one of kg or crates must be above zero.
        form.Validate(() => (quantity() ?? 0) > 0 || (crates() ?? 0) > 0 ? null : "Give the kg or the crates.");
        if (!fresh)
        {
            var delete = CzButtons.Danger("Delete");
            var captured = h;
            delete.Click += (s, e) =>
            {
                _production.Harvests.Remove(captured);
                // Deleting also drops the piece-work time entry linked to this harvest.
                _data.Time.RemoveAll(t => t.Note == "harvest:" + captured.Id);
                form.DialogResult = false;
                Changed();
            };
            form.Row(string.Empty, delete);
        }
        if (form.ShowDialog() != true) return;
        h.Date = date();
        h.ZoneId = zone();
        h.Crates = crates();
        // Given kg wins. Otherwise kg is crates times CrateKg, so 12 crates of 18 kg give 216.
        h.Quantity = quantity() ?? (crates() ?? 0) * _data.Settings.CrateKg;
        h.Unit = "kg";
        h.WorkerId = worker();
        h.LotNo = lot();
        h.Quality = quality();
        h.PriceReceived = price();
        h.Currency = _data.Settings.Currency;
        h.Note = notes();
        if (fresh)
        {
            _production.Harvests.Add(h);
            // Only new harvests are passed on to NoteHarvestTrees.
            _state.NoteHarvestTrees();
        }
        // A piece worker earns per kg: the harvest itself is the hours record.
        _data.Time.RemoveAll(t => t.Note == "harvest:" + h.Id);
        // The RemoveAll above lets a re-save replace the entry rather than add a second one.
        // Without a picker, no entry is left. Hours are fixed at 8.
        if (h.WorkerId != null)
            _data.Time.Add(new TimeEntry
            {
                WorkerId = h.WorkerId, Date = h.Date, Kg = h.Quantity, PayMode = "piece", Hours = 8,
                Note = "harvest:" + h.Id
            });
        var allowedFrom = ManagementEngine.HarvestAllowedFrom(_data, _site, h.ZoneId, h.InstanceId);
        // A harvest inside the pre-harvest interval is still saved. The toast only warns.
        if (allowedFrom is { } ok && ManagementDates.Parse(h.Date) is { } when && when < ok)
            CzToast.Show("Harvested before " + ManagementDates.Of(ok) + ": inside a treatment's pre-harvest interval.", CzToastKind.Warning);
        Changed();
    }

    /// <summary>
    /// A lot is "L" plus today's yyMMdd and "-" plus one more than the number of harvests already
    /// carrying that prefix. With two such lots, the next one ends in -3.
    /// </summary>
    string NextLot()
    {
        var prefix = "L" + System.DateTime.Today.ToString("yyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-";
        var n = _production.Harvests.Count(x =>
            x.LotNo != null && x.LotNo.StartsWith(prefix, System.StringComparison.Ordinal)) + 1;
        return prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
