using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The money figures the staff-pay reports print, over a local range.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IStaffPayMoneyReader
{
    /// <summary>The wage lines a report is built from, newest first</summary>
    IReadOnlyList<WageLine> WageLines(DateOnly from, DateOnly last, int limit);

    /// <summary>
    /// The hand-typed salary entries in a local range, newest first, bounded the way <see cref="WageLines" /> is.
    /// </summary>
    IReadOnlyList<HandTypedSalary> HandTypedSalaries(DateOnly from, DateOnly last, int limit);

    /// <summary>The range's own totals, computed in full regardless of how many rows were asked for</summary>
    WageTotals Totals(DateOnly from, DateOnly last);

    /// <summary>The ordinary-payslip slice of <see cref="WageLines"/>, newest first</summary>
    IReadOnlyList<WageLine> StandingPayslips(DateOnly from, DateOnly last, int limit);

    /// <summary>The count and shared total of the ordinary payslips in a local range</summary>
    (int Count, Money Total) StandingPayslipTotals(DateOnly from, DateOnly last);

    /// <summary>
    /// Whether a document category is one a store has chosen to treat as its salaries category.
    /// </summary>
    bool IsSalariesCategory(Guid categoryUid);

    /// <summary>Everything the pay register prints for a period, over the range's own days</summary>
    PayRegisterFigures PayRegister(DateOnly from, DateOnly last);

    /// <summary>
    /// The advances and loans outstanding as of one day.
    /// </summary>
    AdvanceLoanFigures AdvancesAndLoans(DateOnly asAt);
}

/// <summary>Reads the staff-pay ledger: balances, loans, payslips and the documents behind them</summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayLedgerReader
{
    /// <summary>
    /// One person's balances. AllBalances returns every person's, keyed by staff uid.
    /// </summary>
    PayBalances BalancesOf(Guid staffUid);

    IReadOnlyDictionary<Guid, PayBalances> AllBalances();

    Money AgreedInstalment(Guid staffUid);

    IReadOnlyList<LoanStanding> OutstandingLoans(Guid staffUid);

    /// <summary>
    /// The staff uids whose opening balances have been entered. EnterOpening refuses a second entry
    /// with OpeningAlreadyEntered.
    /// </summary>
    IReadOnlySet<Guid> OpeningEntered();

    FinalPayRecord FinalPayOf(Guid staffUid);

    /// <summary>
    /// Looks up a final pay by the request key it was written under, so a repeated request can be
    /// answered from what was recorded.
    /// </summary>
    Guid? FinalPayOfRequest(Guid requestKey);

    IReadOnlyList<HeldAdvance> HeldAdvances(Guid staffUid, Money held);

    IReadOnlyDictionary<DateOnly, DayChange> DayChanges(Guid staffUid, IReadOnlyList<DateOnly> days);

    IReadOnlyList<StandingPayslip> StandingPayslips(Guid staffUid);

    IReadOnlyList<PeriodShare> EarlierShares(Guid staffUid);

    int BasisRowsThrough(Guid staffUid, DateOnly day);

    (Guid, string)? PayslipOfRequest(Guid requestKey);

    PayslipDetail Payslip(Guid payslipUid);

    IReadOnlyList<PayslipRecord> Payslips(PayRegisterQuery query);

    IReadOnlyList<StaffPaymentRecord> Payments(PayRegisterQuery query);

    IReadOnlyList<StaffAdvanceRecord> Advances(PayRegisterQuery query);

    IReadOnlyList<StaffLoanRecord> Loans(PayRegisterQuery query);

    IReadOnlyList<PayStatementLine> Statement(Guid staffUid);

    /// <summary>
    /// Each source pairs a number with a document uid.
    /// </summary>
    IReadOnlyList<PayDocumentRef> DocumentsOf(IReadOnlyList<(int, Guid)> sources);
}

/// <summary>Reads which days have already been paid for by a payslip</summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayslipCoverageReader
{
    /// <summary>
    /// The answer is null when no payslip has covered any of this person's days.
    /// </summary>
    DateOnly? PaidThrough(Guid staffUid);

    IReadOnlyList<PaidDay> PaidDays(Guid staffUid, DateOnly from, DateOnly last);
}

/// <summary>The kind of a wage line</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum WageLineKind
{
    /// <summary>
    /// Hand-typed salaries are not wage lines. WageRowKind adds HandTyped for the report rows that
    /// combine both.
    /// </summary>
    Payslip = 1,
    PayslipVoid = 2
}

/// <summary>The kind of a row in a wages report</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum WageRowKind
{
    /// <summary>
    /// Payslip and PayslipVoid keep the same numbers as WageLineKind, so the two stay aligned.
    /// </summary>
    Payslip = 1,
    PayslipVoid = 2,
    HandTyped = 3
}

/// <summary>The kind of an entry in a person's pay statement</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum PayEntryType
{
    /// <summary>
    /// Numbered from 1, with nothing at 0. A new entry type takes 13.
    /// </summary>
    Payslip = 1,
    AdvanceRecovered = 2,
    LoanInstalment = 3,
    Payment = 4,
    AdvanceGiven = 5,
    LoanGiven = 6,
    LoanRepaid = 7,
    AdvanceWrittenOff = 8,
    LoanWrittenOff = 9,
    OpeningBalances = 10,
    PayslipVoided = 11,
    PaidPayReclassified = 12
}

/// <summary>Where a payslip line came from</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum PayslipLineOrigin
{
    /// <summary>
    /// Numbered from 1. Correction, Addition and Deduction are lines entered on top of what was
    /// calculated.
    /// </summary>
    Calculated = 1,
    Correction = 2,
    Addition = 3,
    Deduction = 4,
    Commission = 5
}
