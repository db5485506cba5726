using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
namespace TalroVia.Application.StaffPay;

/// <summary>
/// A voided payslip: why it was voided, the amount reclassified by the void, and who voided it and
/// when. Reason and VoidedByName are plain strings, so an empty value is not rejected here. Like
/// the other records here it is gated behind the payroll edition feature, so code reading it must
/// run only where that feature is enabled.
/// </summary>
[EditionFeature(Feature.Payroll)]
public sealed record PayslipVoidRecord(
    Guid Uid,
    string Reason,
    Money Reclassified,
    string VoidedByName,
    DateTimeOffset VoidedAt);

/// <summary>A payslip's lines, its day ticks and its settling payment — the context around
/// the figures, for the "where did this number come from" view. The payment is none when
/// nothing went out.</summary>
[EditionFeature(Feature.Payroll)]
public sealed record PayslipDetail(
    PayslipRecord Payslip,
    IReadOnlyList<PayslipLineRecord> Lines,
    IReadOnlyList<PayslipDayRecord> Days,
    StaffPaymentRecord? Payment,
    PayBalances BalancesAfter,
    PayslipBasis? Basis = null,
    IReadOnlyDictionary<DateOnly, DayChange>? Changers = null,
    IReadOnlyList<HeldAdvance>? AdvancesTaken = null)
{
    /// <summary>The business days someone changed, with who changed each day and when.
    /// Empty when no changers were given.</summary>
    public IReadOnlyDictionary<DateOnly, DayChange> DayChangers => Changers ?? new Dictionary<DateOnly, DayChange>();

    /// <summary>Held advances taken into this slip. Empty when none were given.</summary>
    public IReadOnlyList<HeldAdvance> AdvanceDocuments => AdvancesTaken ?? Array.Empty<HeldAdvance>();
}

/// <summary>Who changed the job on a business day, and when.</summary>
[EditionFeature(Feature.Payroll)]
public sealed record DayChange(string ByName, DateOnly On);

/// <summary>One line of a staff member's money statement — an entry that actually moved:
/// what happened (entry type — accrue / advance / loan / settle / reversal), to which
/// document (type + uid + number), how much, who took it, when, which business day, and the
/// balances as they stood right after.</summary>
[EditionFeature(Feature.Payroll)]
public sealed record PayStatementLine(
    PayEntryType Entry,
    int DocumentType,
    Guid DocumentUid,
    string DocumentNumber,
    Money Amount,
    Money OwedDelta,
    Money AdvanceDelta,
    Money LoanDelta,
    string AccountName,
    string ByName,
    DateTimeOffset At,
    DateOnly BusinessDay,
    PayBalances After);
