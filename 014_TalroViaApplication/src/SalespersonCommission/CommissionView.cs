using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales.SalespersonCommission;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>
/// Read-only views of a salesperson's commission: the totals per staff member
/// and the single entries behind them.
///
/// <para>
/// An entry repeats two numbers: the sale's <c>Number</c> and the payslip's
/// <c>Number</c>. A page can then show what the sale and the payslip were
/// without opening either of them.
/// </para>
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record CommissionStaffFigures(
    Guid StaffUid,
    long EarnedE4,
    long ReturnedE4,
    long SettledE4,
    IReadOnlyList<string> PayslipNumbers,
    long WaitingE4,
    int WaitingCount)
{
    /// <summary>Held, and the day that holds it to.</summary>
    public long HeldE4 { get; init; }
    /// <summary>
    /// Number of entries behind HeldE4, kept next to the total so a page can show both.
    /// </summary>
    public int HeldCount { get; init; }
    public DateOnly? HeldUntil { get; init; }

    /// <summary>Cleared but not yet paid - what the next payslip ends up carrying.</summary>
    public long PayableE4 { get; init; }
    /// <summary>
    /// Entries making up PayableE4.
    /// </summary>
    public int PayableCount { get; init; }

    /// <summary>Taken back from a spent payslip - advanced once, not yet earned again.</summary>
    public long NotRecoveredE4 { get; init; }
    /// <summary>
    /// Entries making up NotRecoveredE4.
    /// </summary>
    public int NotRecoveredCount { get; init; }

    /// <summary>
    /// When the staff member left, if they did; null while still employed.
    /// </summary>
    public DateOnly? LeftOn { get; init; }
}

/// <summary>
/// One commission entry, with the sale and payslip numbers copied in so a list can show them
/// without loading either record.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record CommissionEntryLine(
    Guid Uid,
    CommissionEntryKind Kind,
    Guid SaleUid,
    string SaleNumber,
    DateOnly Day,
    Money Base,
    int RateBp,
    Money Amount,
    Guid PayslipUid,
    string PayslipNumber,
    bool IsAmount = false)
{
    /// <summary>
    /// Settled means the entry carries a payslip; an unset PayslipUid (all zero) means no payslip
    /// yet, so PayslipNumber is not a real payslip either.
    /// </summary>
    public bool IsSettled => PayslipUid != default;
}
