namespace TalroVia.Application.Procurement;

/// <summary>Which supplier masters the purchasing pickers show.</summary>
/// <remarks><see cref="IncludeArchived"/> stays out of the ordinary picker.</remarks>
public readonly record struct SupplierQuery(string Term, bool IncludeArchived, int Limit)
{
    /// <summary>Whether the answer should include active customer-sellers as well.</summary>
    public bool IncludeCustomerSellers { get; init; }

    /// <summary>Asks for the customer-eligible population: the suppliers on offer plus any
    /// active customer-seller.</summary>
    public SupplierQuery WithCustomerSellers() => this with { IncludeCustomerSellers = true };

    /// <summary>The picker's default: what may be bought from, nothing archived.</summary>
    public static SupplierQuery Active(int limit) => new(string.Empty, false, limit);

    /// <summary>Everyone — the master list, an admin's first reach for an archive.</summary>
    public static SupplierQuery All(int limit) => new(string.Empty, true, limit);

    /// <summary>Active supplier-masters matching a word (the general resolver).</summary>
    public static SupplierQuery Matching(string term, int limit) =>
        new(term ?? string.Empty, false, limit);
}
