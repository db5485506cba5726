using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// One row of the Pay register — one timekeeper, where money stands with them.
/// </summary>
[EditionFeature(Feature.StaffPayInstalmentTracking)]
public sealed partial record PayListRow(
    Guid StaffUid,
    string Name,
    string JobTitle,
    PayBasis Basis,
    DateOnly? PaidThrough,
    DateOnly? NextFrom,
    PayVerdict? Refusal,
    Money EarnedSince,
    int HeldDays,
    int UnmarkedDays,
    PayBalances Balances,
    Money Instalment)
{
    /// <summary>Whether the register can pay them: no refusal and no held days.</summary>
    public bool CanBePaid => Refusal is null && HeldDays == 0;

    /// <summary>
    /// The loans behind <see cref="Balances"/>' loan column; empty unless set.
    /// </summary>
    public IReadOnlyList<LoanStanding> Loans { get; init; } = [];

    /// <summary>
    /// When they left the business, or <c>null</c> while they are still with it.
    /// </summary>
    public DateOnly? LeftOn { get; init; }

    /// <summary>
    /// Commission the company still owes them after they have left, or <c>null</c>.
    /// </summary>
    public Money? CommissionOwedAfterLeaving { get; init; }
}
