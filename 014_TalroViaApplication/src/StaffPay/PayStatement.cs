using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// PaidThrough and EarnedSince are nullable; EarnedSinceHasHeldDays qualifies EarnedSince.
/// </summary>
[EditionFeature(Feature.Salary)]
public sealed record PayStatement(
    Guid StaffUid,
    string Name,
    string JobTitle,
    PayBalances Balances,
    Money AgreedInstalment,
    DateOnly? PaidThrough,
    Money? EarnedSince,
    bool EarnedSinceHasHeldDays,
    IReadOnlyList<PayStatementLine> Lines)
{
    /// <summary>
    /// Loan standing: what each loan still owes. Empty unless set.
    /// </summary>
    public IReadOnlyList<LoanStanding> Loans { get; init; } = Array.Empty<LoanStanding>();

    /// <summary>
    /// Null unless set.
    /// </summary>
    public FinalPayRecord? FinalPay { get; init; }
}
