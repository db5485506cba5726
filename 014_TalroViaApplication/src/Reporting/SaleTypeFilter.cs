namespace TalroVia.Application.Reporting;

/// <summary>The sale types a report may be narrowed to.</summary>
#pragma warning disable CA1040
public enum SaleTypeFilter
{
    /// <summary>
    /// Numbered in the same order as the sale-type column keys.
    /// </summary>
    Retail = 1,
    Wholesale = 2,
    Credit = 3,
    DineIn = 4,
    Takeaway = 5,
    Delivery = 6,
}
#pragma warning restore CA1040
