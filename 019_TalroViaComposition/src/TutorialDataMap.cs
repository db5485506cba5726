namespace TalroVia.Composition;

// Data Forge's view of a tutorial. A plain record with the same top-level shape as the
// JSON: Customers / Suppliers / Sales / Returns / CustomerPayments / Purchases.
//
// RECORDS, NOT CLASSES. Line collections default to a fresh empty instance
// (`new List<…>()`), so `new TutorialSale()` alone is a sound row.

/// <summary>One customer on the TUTORIAL's customers array.</summary>
public sealed record TutorialCustomer
{
    public string Name { get; init; } = string.Empty;
    public string? Phone { get; init; }
    public decimal CreditLimit { get; init; }
    public int CreditDays { get; init; }
}

/// <summary>One supplier on the TUTORIAL's suppliers array.</summary>
public sealed record TutorialSupplier
{
    public string Name { get; init; } = string.Empty;
    public string? Phone { get; init; }
    public int TermsDays { get; init; }
}

/// <summary>One line — SALE lines use <see cref="Qty"/>, PURCHASE lines use <see cref="Cost"/>.</summary>
public sealed record TutorialLine
{
    public string Product { get; init; } = string.Empty;
    public decimal Qty { get; init; }
    /// <summary>
    /// A sale line leaves Cost at zero and a purchase line leaves Qty at zero, so one record serves
    /// both arrays.
    /// </summary>
    public decimal Cost { get; init; }
}

/// <summary>One tender on a paid sale.</summary>
public sealed record TutorialTender
{
    public string Method { get; init; } = string.Empty;
    /// <summary>
    /// Null leaves the tender amount unstated, which differs from an explicit zero.
    /// </summary>
    public decimal? Amount { get; init; }
    public string? Reference { get; init; }
}

/// <summary>One sale on the sales array.</summary>
public sealed record TutorialSale
{
    public string Ref { get; init; } = string.Empty;
    public string? Customer { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a sale built with no lines iterates safely instead of throwing
    /// on null.
    /// </summary>
    public List<TutorialLine> Lines { get; init; } = [];
    /// <summary>
    /// Null rather than empty means the sale carries no tenders at all; unlike Lines, it has no
    /// default instance, so readers must check for null before iterating.
    /// </summary>
    public List<TutorialTender>? Pay { get; init; }
}

/// <summary>One return on the returns array, naming the sale it undoes.</summary>
public sealed record TutorialReturn
{
    /// <summary>
    /// Holds the Ref of the sale being undone and is matched by string, so it must equal that
    /// sale's Ref exactly.
    /// </summary>
    public string Sale { get; init; } = string.Empty;
    public List<TutorialLine> Lines { get; init; } = [];
    public string? Reason { get; init; }
}

/// <summary>One standalone customer payment.</summary>
public sealed record TutorialCustomerPayment
{
    public string Customer { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string? Into { get; init; }
}

/// <summary>One purchase (supplier bill) on the purchases array.</summary>
public sealed record TutorialPurchase
{
    public string Supplier { get; init; } = string.Empty;
    public string? BillNumber { get; init; }
    public List<TutorialLine> Lines { get; init; } = [];
    /// <summary>
    /// Zero means the bill is recorded as entirely unpaid.
    /// </summary>
    public decimal Paid { get; init; }
    public string? PaidFrom { get; init; }
}
