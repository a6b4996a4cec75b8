// Stand-in for the WelroVia cloud server: what it keeps, in memory only, and the client books it
// works out (invoices from agreements, payments paying the oldest invoices first). Nothing here
// outlives the process.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace WelroViaCloud;

sealed class User
{
    public string Id { get; } = Cloud.NewId();
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Display => Name ?? Phone ?? Email;
    public bool Is(string target) => target == Phone || target == Email;
}

sealed class Member
{
    public string UserId { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>Null: every site.</summary>
    public List<string>? Sites { get; set; }
}

sealed class Invite
{
    public string Id { get; } = Cloud.NewId();
    public string Target { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string>? Sites { get; set; }
}

/// <summary>A stored item sent by the program or a phone (record, task, work, person, stock item,
/// move), kept as its JSON with the moment it last changed.</summary>
sealed class Item
{
    public JsonObject Json { get; set; } = new();
    public DateTime At { get; set; }
}

sealed class Farm
{
    public string Id { get; } = Cloud.NewId();
    public string Name { get; set; } = "";
    public List<Member> Members { get; } = new();
    public List<Invite> Invites { get; } = new();
    public string? Template { get; set; }
    public List<Owner> Owners { get; } = new();
    public List<Agreement> Agreements { get; } = new();
    public List<Invoice> Invoices { get; } = new();
    public List<Payment> Payments { get; } = new();
    public string? BrandName { get; set; }
    public string? BrandContact { get; set; }
    public string? BrandLogo { get; set; }
    public Dictionary<string, Item> People { get; } = new();
    public Dictionary<string, Item> Stock { get; } = new();
    public List<Item> Moves { get; } = new();
    public int InvoiceNumbers { get; set; }
    public int ReceiptNumbers { get; set; }
}

sealed class Site
{
    public string Id { get; } = Cloud.NewId();
    public string FarmId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "active";
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int Version { get; set; }
    public string? Project { get; set; }
    public DateTime? ProjectAt { get; set; }
    public string? OwnerId { get; set; }
    public int Slots { get; set; } = 1;
    public string? Established { get; set; }
    public bool HealthFailed { get; set; }
    public Dictionary<string, Item> Records { get; } = new();
    public Dictionary<string, Item> Tasks { get; } = new();
    public Dictionary<string, Item> Work { get; } = new();
    public List<Photo> Photos { get; } = new();
    public List<Report> Reports { get; } = new();
    public Dictionary<string, TraceLot> Lots { get; } = new();
    public List<SensorKey> Keys { get; } = new();
    public List<Reading> Readings { get; } = new();
    /// <summary>(user, device) → last seen.</summary>
    public Dictionary<(string User, string Device), DateTime> Presence { get; } = new();
}

sealed class Photo
{
    public string Id { get; set; } = "";
    public int? PlantId { get; set; }
    public string? RecordId { get; set; }
    public string? Caption { get; set; }
    public string? TakenAt { get; set; }
    public string? Author { get; set; }
    public string ContentType { get; set; } = "image/jpeg";
    public byte[] Bytes { get; set; } = [];
}

sealed class Report
{
    public string Id { get; } = Cloud.NewId();
    public string Title { get; set; } = "";
    public string? Kind { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SharedAt { get; set; }
    public string? ShareNote { get; set; }
    public byte[] Pdf { get; set; } = [];
}

sealed class TraceLot
{
    public JsonObject Json { get; set; } = new();
    public int Views { get; set; }
}

sealed class SensorKey
{
    public string Id { get; } = Cloud.NewId();
    public string Name { get; set; } = "";
    public string Key { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    public DateTime? LastUsedAt { get; set; }
    public int Readings { get; set; }
    public bool Revoked { get; set; }
}

sealed class Reading
{
    public long Rev { get; set; }
    public string? Source { get; set; }
    public string? Device { get; set; }
    public string? Kind { get; set; }
    public double? DepthCm { get; set; }
    public string? T { get; set; }
    public double Value { get; set; }
}

sealed class Owner
{
    public string Id { get; } = Cloud.NewId();
    public string FullName { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Language { get; set; }
    public string? Address { get; set; }
    public string? TaxId { get; set; }
    public string? Notes { get; set; }
    public bool Invited { get; set; }
    public DateTime? PausedAt { get; set; }
    public string? PauseNote { get; set; }
    public List<(string Text, DateTime At, string? By)> Activity { get; } = new();
}

sealed class Agreement
{
    public string Id { get; } = Cloud.NewId();
    public string OwnerId { get; set; } = "";
    public string Type { get; set; } = "monthly";
    public double Amount { get; set; }
    public string Currency { get; set; } = "TND";
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public double BillingDay { get; set; } = 1;
    public string? Services { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>The periods ("2026-03", "2026") already invoiced.</summary>
    public HashSet<string> Billed { get; } = new();
}

sealed class Invoice
{
    public string Id { get; } = Cloud.NewId();
    public string Number { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Currency { get; set; } = "TND";
    /// <summary>draft, sent or void as set; paid, partially_paid and overdue are worked out.</summary>
    public string State { get; set; } = "sent";
    public string IssueDate { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string? Note { get; set; }
    public List<(string Desc, double Qty, double UnitPrice)> Lines { get; } = new();
    public double Total => Lines.Sum(l => l.Qty * l.UnitPrice);
    public double Paid { get; set; }
    public double Due => Math.Max(0, Total - Paid);
    public bool Counts => State is not ("void" or "draft");

    public string Status(DateTime today) =>
        !Counts ? State
        : Due <= 0.0005 ? "paid"
        : Cloud.Date(DueDate) < today ? "overdue"
        : Paid > 0 ? "partially_paid"
        : "sent";
}

sealed class Payment
{
    public string Id { get; } = Cloud.NewId();
    public string Number { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public double Amount { get; set; }
    public string Currency { get; set; } = "TND";
    public string Date { get; set; } = "";
    public string? Method { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }
    public List<(string Invoice, double Amount)> Allocations { get; } = new();
    public double Credit { get; set; }
}

/// <summary>Everything the stand-in keeps, with the rules that are its own work.</summary>
sealed class Cloud
{
    public List<User> Users { get; } = new();
    public Dictionary<string, string> Sessions { get; } = new();
    public Dictionary<string, (string Code, DateTime Until)> Codes { get; } = new();
    public List<Farm> Farms { get; } = new();
    public List<Site> Sites { get; } = new();
    public long SensorRev { get; set; }

    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
    public static string Iso(DateTime t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    public static string Day(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static DateTime Date(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;

    public static string? RoleOf(Farm f, User u) => f.Members.FirstOrDefault(m => m.UserId == u.Id)?.Role;
    public static bool Manages(string? role) => role is "owner" or "manager";
    public static bool Writes(string? role) => role is "owner" or "manager" or "supervisor" or "worker";

    public bool Sees(User u, Site s)
    {
        var m = Farm(s.FarmId)?.Members.FirstOrDefault(x => x.UserId == u.Id);
        return m != null && (Manages(m.Role) || m.Sites == null || m.Sites.Contains(s.Id));
    }

    public Farm? Farm(string id) => Farms.FirstOrDefault(f => f.Id == id);
    public Site? Site(string id) => Sites.FirstOrDefault(s => s.Id == id);
    public User? UserById(string? id) => Users.FirstOrDefault(u => u.Id == id);

    /// <summary>A signed-in user takes up the farms they were added to before they had an account.</summary>
    public void TakeInvites(User u)
    {
        foreach (var f in Farms)
            foreach (var i in f.Invites.Where(i => u.Is(i.Target)).ToList())
            {
                f.Invites.Remove(i);
                if (RoleOf(f, u) == null) f.Members.Add(new Member { UserId = u.Id, Role = i.Role, Sites = i.Sites });
            }
    }

    // ------------------------------------------------------------------ the client books

    /// <summary>
    /// Brings a farm's books up to date: the invoices its running agreements owe by today, then
    /// every payment laid on the oldest open invoices of its client and currency, what is left
    /// kept as credit.
    /// </summary>
    public void Bill(Farm f, DateTime today)
    {
        foreach (var a in f.Agreements.Where(a => a.Active && a.Amount > 0 && a.StartDate != null))
        {
            // Per hectare needs the farms' areas, which this stand-in does not know: those bill
            // nothing here, like the agreements billed by hand.
            var step = a.Type switch { "monthly" => 1, "yearly" => 12, _ => 0 };
            if (step == 0) continue;
            var start = Date(a.StartDate);
            var end = a.EndDate != null ? Date(a.EndDate) : DateTime.MaxValue;
            for (var month = new DateTime(start.Year, start.Month, 1); ; month = month.AddMonths(step))
            {
                var day = (int)Math.Clamp(a.BillingDay, 1, DateTime.DaysInMonth(month.Year, month.Month));
                var issue = new DateTime(month.Year, month.Month, day);
                if (issue < start) issue = start;
                if (issue > today || issue > end) break;
                var period = step == 1 ? month.ToString("yyyy-MM", CultureInfo.InvariantCulture) : month.Year.ToString(CultureInfo.InvariantCulture);
                if (!a.Billed.Add(period)) continue;
                var inv = NewInvoice(f, a.OwnerId, a.Currency, Day(issue), Day(issue.AddDays(15)), "sent");
                inv.Lines.Add(((step == 1 ? "Service " : "Service year ") + period, 1, a.Amount));
            }
        }

        foreach (var i in f.Invoices) i.Paid = 0;
        foreach (var p in f.Payments) { p.Allocations.Clear(); p.Credit = 0; }
        foreach (var p in f.Payments.OrderBy(p => p.Date, StringComparer.Ordinal).ThenBy(p => p.Number, StringComparer.Ordinal))
        {
            var left = p.Amount;
            foreach (var i in f.Invoices.Where(i => i.Counts && i.OwnerId == p.OwnerId && i.Currency == p.Currency && i.Due > 0)
                         .OrderBy(i => i.IssueDate, StringComparer.Ordinal).ThenBy(i => i.Number, StringComparer.Ordinal))
            {
                if (left <= 0) break;
                var take = Math.Min(left, i.Due);
                i.Paid += take;
                left -= take;
                p.Allocations.Add((i.Number, Math.Round(take, 3)));
            }
            p.Credit = Math.Round(left, 3);
        }
    }

    public Invoice NewInvoice(Farm f, string ownerId, string currency, string issue, string due, string state)
    {
        var inv = new Invoice
        {
            Number = "F-" + (++f.InvoiceNumbers).ToString("0000", CultureInfo.InvariantCulture),
            OwnerId = ownerId, Currency = currency, IssueDate = issue, DueDate = due, State = state,
        };
        f.Invoices.Add(inv);
        return inv;
    }

    /// <summary>One line per currency: invoiced, paid, still due, overdue, and unused credit.</summary>
    public static List<object> Balances(Farm f, string ownerId, DateTime today)
    {
        var invoices = f.Invoices.Where(i => i.OwnerId == ownerId && i.Counts).ToList();
        var payments = f.Payments.Where(p => p.OwnerId == ownerId).ToList();
        return invoices.Select(i => i.Currency).Concat(payments.Select(p => p.Currency)).Distinct()
            .Select(c => (object)new
            {
                Currency = c,
                Invoiced = invoices.Where(i => i.Currency == c).Sum(i => i.Total),
                Paid = invoices.Where(i => i.Currency == c).Sum(i => i.Paid),
                Outstanding = invoices.Where(i => i.Currency == c).Sum(i => i.Due),
                Overdue = invoices.Where(i => i.Currency == c && i.Status(today) == "overdue").Sum(i => i.Due),
                Credit = payments.Where(p => p.Currency == c).Sum(p => p.Credit),
            }).ToList();
    }
}
