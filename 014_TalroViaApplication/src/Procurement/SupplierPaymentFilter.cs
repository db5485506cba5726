namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;

/// <summary>
/// Which supplier payments to list.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed record SupplierPaymentFilter
{
    /// <summary>The bound when none is given — never "all", which an adversarial caller simply omits.</summary>
    public const int MaximumLimit = 200;

    /// <summary>Initializes the filter; every criterion optional.</summary>
    public SupplierPaymentFilter()
    {
        // Empty strings, not null, mean "any method" and "no term", so readers can test for
        // emptiness without a null check.
        this.Method = string.Empty;
        this.Term = string.Empty;
        // Defaults to the maximum so that a filter built without a limit is still bounded; a
        // caller may set a smaller or a larger value, because init does not clamp it.
        this.Limit = MaximumLimit;
    }

    /// <summary>The supplier whose payments to list, or <c>null</c> for all.</summary>
    public Guid? SupplierUid { get; init; }

    /// <summary>The payment method to match; empty for any.</summary>
    public string Method { get; init; }

    /// <summary>The first day to include, or <c>null</c>.</summary>
    public DateOnly? From { get; init; }

    /// <summary>The last day to include, or <c>null</c>.</summary>
    public DateOnly? To { get; init; }

    /// <summary>The search term; empty for none.</summary>
    public string Term { get; init; }

    /// <summary>The most rows to return.</summary>
    public int Limit { get; init; }
}
