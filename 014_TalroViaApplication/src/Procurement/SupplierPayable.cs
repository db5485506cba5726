namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>
/// What the business owes **one** supplier right now, aged as of a moment the caller supplied
/// (<see cref="SupplierPayableQuery.AsOfUtc"/>) — not over the whole company, and not the
/// supplier's whole invoice history.
/// </summary>
/// <remarks>
/// **"Late" means a due date that has passed and a bill still unpaid** against it, not a bill
/// merely old: a same-day purchase whose due date is later today is on time, and must not
/// count as late the moment it is booked.
/// </remarks>
/// <param name="OpenBills">The open bills, oldest owed first, at most the operation's bound.</param>
/// <param name="Truncated">Whether more open bills exist than are listed.</param>
/// <param name="Owed">The outstanding total of the listed bills.</param>
/// <param name="Late">The outstanding total of the listed bills past their due date.</param>
/// <param name="DueThisWeek">The outstanding total of the listed bills due within a week or without a due date.</param>
/// <param name="SupplierOwesYou">The supplier's advance held on account; <c>null</c> when not read.</param>
/// <param name="Credit">The credit held on account that covers what is owed; <c>null</c> when not read or when the list is truncated.</param>
[EditionFeature(Feature.Procurement)]
public sealed record SupplierPayable(
    IReadOnlyList<BillBalance> OpenBills,
    bool Truncated,
    Money Owed,
    Money Late,
    Money DueThisWeek,
    Money? SupplierOwesYou = null,
    Money? Credit = null)
{
    /// <summary>
    /// **What the business actually owes this supplier — net of a credit held on account**:
    /// `Owed - Credit` when a credit is present and does not exceed what is owed, otherwise `Owed`.
    /// </summary>
    public Money Payable => Credit is { } credit && Owed >= credit ? Owed - credit : Owed;
}
