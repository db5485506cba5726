using TalroVia.Application.Sales;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Customers;

/// <summary>
/// One row of the Sales tab: the generic <see cref="SaleListRow"/> extended with
/// the columns the visual contract demands on top of it (its product names, the
/// deposit still held on it) and the customer-specific fact (payment state).
///
/// <para>This is a composition, not a flag on the shared row: the same row shape
/// serves the whole app and must not grow a nullable column for one screen.
/// <see cref="Row"/> is the list page's own row, unmodified.</para>
/// </summary>
public sealed record CustomerSaleRow(SaleListRow Row, CustomerSaleFacts Facts);

/// <summary>
/// One page of the Sales tab, plus the two provenance facts required of
/// a history the holder may see in narrower form than it asked for:
///
/// <list type="bullet">
///   <item><see cref="NarrowedToOwn"/> — the rows were clamped to the holder's own
///   from a request for all-terminal history. Distinct from the tab being
///   unavailable, and says so: Sales with no recent sale, versus Returns not held.</item>
///   <item><see cref="WindowStart"/> — the start of the history window the query
///   actually searched, or <c>null</c> when it searched all of it. A customer who
///   is sure of a date and finds nothing needs to know the search did not cover
///   that date.</item>
/// </list>
/// </summary>
public sealed record CustomerSalesPage(
    IReadOnlyList<CustomerSaleRow> Rows,
    int TotalMatches,
    bool NarrowedToOwn,
    DateOnly? WindowStart)
{
    /// <summary>
    /// The walk-in answer, kept here ("one more customer history
    /// operation") for the same reason the inventory history's is on the
    /// operation that owns it: the walk-in owns nothing to ask about.
    /// </summary>
    public static CustomerSalesPage Empty { get; } =
        new([], 0, false, null);
}
