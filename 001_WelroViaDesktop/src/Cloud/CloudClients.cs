namespace WelroVia.Desktop.Cloud;

// The clients a farm manages for, what they owe and what they paid, as the cloud sends them.
// Amounts are per currency; dates are "yyyy-MM-dd".

/// <summary>A client (the owner of farms the workspace manages), as listed.</summary>
public class CloudOwner
{
    public string Id { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? PausedAt { get; set; }
    public List<CloudBalance> Balances { get; set; } = new();
}

/// <summary>One client with everything the Clients window shows.</summary>
public sealed class CloudOwnerDetail : CloudOwner
{
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Language { get; set; }
    public string? Address { get; set; }
    public string? TaxId { get; set; }
    public string? Notes { get; set; }
    /// <summary>"not_invited", "invited" or "active".</summary>
    public string? InviteStatus { get; set; }
    public List<CloudOwnerFarm> Farms { get; set; } = new();
    public List<CloudAgreement> Agreements { get; set; } = new();
    public List<CloudInvoice> Invoices { get; set; } = new();
    public List<CloudPayment> Payments { get; set; } = new();
    public List<CloudSharedReport> Reports { get; set; } = new();
    public List<CloudActivity> Activity { get; set; } = new();
}

public sealed class CloudBalance
{
    public string Currency { get; set; } = "";
    public double Invoiced { get; set; }
    public double Paid { get; set; }
    public double Outstanding { get; set; }
    public double Overdue { get; set; }
    public double Credit { get; set; }
}

public sealed class CloudOwnerFarm
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double? AreaHa { get; set; }
}

public sealed class CloudAgreement
{
    public string Id { get; set; } = "";
    /// <summary>monthly, yearly, per_hectare_year, per_visit, per_season or one_off.</summary>
    public string Type { get; set; } = "";
    public double Amount { get; set; }
    public string Currency { get; set; } = "";
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public double? BillingDay { get; set; }
    public string? Services { get; set; }
    public bool Active { get; set; }
}

public sealed class CloudInvoice
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string? IssueDate { get; set; }
    public string? DueDate { get; set; }
    public string Currency { get; set; } = "";
    public double Total { get; set; }
    public double Paid { get; set; }
    /// <summary>What is left to pay.</summary>
    public double Due { get; set; }
    /// <summary>draft, sent, partially_paid, paid, overdue or void.</summary>
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public List<CloudInvoiceLine> Lines { get; set; } = new();
}

public sealed class CloudInvoiceLine
{
    public string? Desc { get; set; }
    public double Qty { get; set; }
    public double UnitPrice { get; set; }
}

public sealed class CloudPayment
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string? Date { get; set; }
    public string Currency { get; set; } = "";
    public double Amount { get; set; }
    public string? Method { get; set; }
    public string? Reference { get; set; }
    /// <summary>What no invoice took, kept for the next one.</summary>
    public double Credit { get; set; }
    public string? Note { get; set; }
    public List<CloudAllocation> Allocations { get; set; } = new();
}

/// <summary>The part of a payment that went to one invoice.</summary>
public sealed class CloudAllocation
{
    public string Number { get; set; } = "";
    public double Amount { get; set; }
}

/// <summary>A report sent to one of the client's farms, shared with them or not.</summary>
public sealed class CloudSharedReport
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? SiteName { get; set; }
    public string? CreatedAt { get; set; }
    public string? SharedAt { get; set; }
    public string? ShareNote { get; set; }
}

public sealed class CloudActivity
{
    public string Text { get; set; } = "";
    public string? At { get; set; }
    public string? By { get; set; }
}

/// <summary>The name, contact and logo (a data URI) on the workspace's documents.</summary>
public sealed class CloudBranding
{
    public string? Name { get; set; }
    public string? Contact { get; set; }
    public string? Logo { get; set; }
}

/// <summary>Who owes what, by age, and what came in by month.</summary>
public sealed class CloudBillingOverview
{
    public List<CloudOverdueInvoice> Overdue { get; set; } = new();
    public List<CloudAging> Aging { get; set; } = new();
    public List<CloudIncome> Income { get; set; } = new();
}

public sealed class CloudOverdueInvoice
{
    public string? Owner { get; set; }
    public string Number { get; set; } = "";
    public string Currency { get; set; } = "";
    public double Due { get; set; }
    public int DaysLate { get; set; }
}

/// <summary>Unpaid amounts of one currency by how long past their due date.</summary>
public sealed class CloudAging
{
    public string Currency { get; set; } = "";
    public double D030 { get; set; }
    public double D3160 { get; set; }
    public double D60Plus { get; set; }
}

public sealed class CloudIncome
{
    /// <summary>"yyyy-MM".</summary>
    public string Month { get; set; } = "";
    public string? Owner { get; set; }
    public string Currency { get; set; } = "";
    public double Amount { get; set; }
}
