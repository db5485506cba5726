using TalroVia.Application.Sales;

namespace TalroVia.Application.Customers;

/// <summary>
/// One customer history return row plus the nested returned-line rows
/// — the returned lines under the row, disclosed
/// by navigation alone.
/// </summary>
public sealed record CustomerReturnRow(
    ReturnHistoryRow Row,
    CustomerReturnItems Items);

/// <summary>
/// One page of a customer's returns, parameters carried through so a page can be
/// asked without re-stating the filter.
///
/// <para>Carries <see cref="NarrowedToOwn"/> and <see cref="WindowStart"/> for
/// the same reason <see cref="CustomerSalesPage"/> does: an own-only clamp and a
/// clipped window are the operation's facts to state, not the screen's to infer.</para>
/// </summary>
public sealed record CustomerReturnsPage(
    IReadOnlyList<CustomerReturnRow> Rows,
    int TotalMatches,
    bool NarrowedToOwn,
    DateOnly? WindowStart)
{
    /// <summary>
    /// The walk-in answer, kept here rather than in the composition root
    /// ("one more customer history operation"): the walk-in owns
    /// no returns.
    /// </summary>
    public static CustomerReturnsPage Empty { get; } =
        new([], 0, false, null);
}
