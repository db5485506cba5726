using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One history page with its localised notice.
/// </summary>
public sealed record CustomerHistoryPageData(
    IReadOnlyList<CustomerHistoryRow> Rows,
    int Total,
    string? Notice);

/// <summary>
/// What the cross-module bridges hand the hosting View. Each bridge
/// returns whether it opened.
/// </summary>
public sealed record CustomerHistoryLinks(
    Func<Guid, bool>? OpenSale = null,
    Func<Guid, bool>? OpenReturn = null,
    Func<Guid, bool>? OpenBill = null,
    Func<Guid, bool>? OpenDevice = null);

/// <summary>
/// One history tab's search context — the customer is the fixed target,
/// the criteria narrow what is read.
/// </summary>
/// <param name="CustomerUid">The customer being read.</param>
/// <param name="Name">The customer's display name.</param>
/// <param name="SupplierUid">The related supplier, if any.</param>
/// <param name="From">The inclusive period start, or <see
/// langword="null"/> for an open start.</param>
/// <param name="To">The inclusive period end, or <see
/// langword="null"/> for an open end.</param>
/// <param name="Text">The search text, exactly as typed.</param>
/// <param name="Period">The period key, or <see langword="null"/> for
/// any period.</param>
public sealed record CustomerHistoryContext(
    Guid CustomerUid, string Name, Guid? SupplierUid, DateOnly? From, DateOnly? To, string Text, string? Period)
{
    /// <summary>Whether a search or a period narrows the read, so an empty answer means "nothing matches".</summary>
    public bool IsFiltered => Text.Trim().Length > 0 || IsDated;

    /// <summary>Whether a period or dates narrow the read.</summary>
    public bool IsDated => From is not null || To is not null || Period is not null;
}
