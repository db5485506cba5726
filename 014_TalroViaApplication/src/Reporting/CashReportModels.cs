using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One branch's cash movement, day by day. Everything is gated on
/// <see cref="Permissions.FinanceView"/> first: cash is money, and a salesperson whose role
/// lacked the key is handed a refusal rather than a figure.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record CashReport
{
    /// <summary>
    /// Positional parameters keep the record's property names, so callers can name arguments to
    /// match the properties; each one is stored as given, with no check for null.
    /// </summary>
    public CashReport(
        FinancialReportVerdict Verdict,
        PermissionKey Required,
        ReportRange Range,
        IReadOnlyList<CashDayRow> Days,
        Money TotalIn,
        Money TotalOut,
        int Movements,
        bool Truncated)
    {
        this.Verdict = Verdict;
        this.Required = Required;
        this.Range = Range;
        this.Days = Days;
        this.TotalIn = TotalIn;
        this.TotalOut = TotalOut;
        this.Movements = Movements;
        this.Truncated = Truncated;
    }

    /// <summary>The shown verdict. A refusal carries no days and the zero figures.</summary>
    public FinancialReportVerdict Verdict { get; init; }

    /// <summary>Echoed under <see cref="FinancialReportVerdict.StatementRefused"/>.</summary>
    public PermissionKey Required { get; init; }

    /// <summary>
    /// The requested range is echoed on both verdicts, so a refusal still says which period was
    /// asked for.
    /// </summary>
    public ReportRange Range { get; init; }

    /// <summary>One line per business day.</summary>
    public IReadOnlyList<CashDayRow> Days { get; init; }

    /// <summary>Cash in. Refusal carries the zero figure.</summary>
    public Money TotalIn { get; init; }

    /// <summary>Cash out. Zero on refusal.</summary>
    public Money TotalOut { get; init; }

    /// <summary>How many movements were read in the range, truncated or not.</summary>
    public int Movements { get; init; }

    /// <summary><see langword="true"/> exactly when the store's row limit cut the range short.</summary>
    public bool Truncated { get; init; }

    /// <summary>Null-safe reading of <see cref="Days"/>, so a binder never throws on a null value.</summary>
    public IReadOnlyList<CashDayRow> Rows => Days ?? Array.Empty<CashDayRow>();

    /// <summary>Cash in less cash out: the drawer change across the range.</summary>
    public Money Net => TotalIn - TotalOut;

    /// <summary>
    /// Whether the range recorded no cash movement at all, a distinct state from zero. Tests
    /// <see cref="FinancialReportVerdict.Reported"/> and <see cref="Movements"/>.
    /// </summary>
    public bool NothingMoved => Verdict == FinancialReportVerdict.Reported && Movements == 0;

    /// <summary>
    /// The refusal shape: no days, zero totals, no movements and not truncated. Because Movements
    /// is zero but the verdict is not Reported, NothingMoved stays false, so a refusal never reads
    /// as an empty range.
    /// </summary>
    public static CashReport Refused(PermissionKey required, ReportRange range) =>
        new(
            FinancialReportVerdict.StatementRefused,
            required,
            range,
            Array.Empty<CashDayRow>(),
            default(Money),
            default(Money),
            0,
            false);
}

/// <summary>
/// One cheque on the register, tendered in a cheque-method payment.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record ChequeRow
{
    /// <summary>
    /// Cheque fields are stored as given; ChequeDate stays text, so nothing here parses or checks
    /// it.
    /// </summary>
    public ChequeRow(
        Guid PaymentUid,
        Guid SaleUid,
        string SaleNumber,
        DateOnly BusinessDay,
        string ChequeNumber,
        string BankName,
        string ChequeDate,
        Money Amount,
        string MethodName)
    {
        this.PaymentUid = PaymentUid;
        this.SaleUid = SaleUid;
        this.SaleNumber = SaleNumber;
        this.BusinessDay = BusinessDay;
        this.ChequeNumber = ChequeNumber;
        this.BankName = BankName;
        this.ChequeDate = ChequeDate;
        this.Amount = Amount;
        this.MethodName = MethodName;
    }

    public Guid PaymentUid { get; init; }

    public Guid SaleUid { get; init; }

    /// <summary>
    /// The sale's display number, carried next to SaleUid so the register can show it without
    /// another read.
    /// </summary>
    public string SaleNumber { get; init; }

    /// <summary>The business day the cheque was taken, to the day.</summary>
    public DateOnly BusinessDay { get; init; }

    public string ChequeNumber { get; init; }

    public string BankName { get; init; }

    /// <summary>The printed date, as the clerk wrote it.</summary>
    public string ChequeDate { get; init; }

    /// <summary>
    /// Each row's amount counts toward the register's Total.
    /// </summary>
    public Money Amount { get; init; }

    /// <summary>The name of the cheque method.</summary>
    public string MethodName { get; init; }
}

/// <summary>
/// Cheques taken in the range for one branch. Gated on <see cref="Permissions.FinanceView"/>.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed record ChequeRegister
{
    /// <summary>
    /// Taken counts rows read by the store, so it can differ from Cheques.Count when the row limit
    /// truncated the read.
    /// </summary>
    public ChequeRegister(
        FinancialReportVerdict Verdict,
        PermissionKey Required,
        ReportRange Range,
        IReadOnlyList<ChequeRow> Cheques,
        Money Total,
        int Taken,
        bool Truncated)
    {
        this.Verdict = Verdict;
        this.Required = Required;
        this.Range = Range;
        this.Cheques = Cheques;
        this.Total = Total;
        this.Taken = Taken;
        this.Truncated = Truncated;
    }

    /// <summary>
    /// Only Reported comes with real rows and figures; StatementRefused comes with empty ones.
    /// </summary>
    public FinancialReportVerdict Verdict { get; init; }

    /// <summary>Echoed under <see cref="FinancialReportVerdict.StatementRefused"/>.</summary>
    public PermissionKey Required { get; init; }

    public ReportRange Range { get; init; }

    public IReadOnlyList<ChequeRow> Cheques { get; init; }

    /// <summary>The sum of the taken cheques' amounts. Refusal carries the zero figure.</summary>
    public Money Total { get; init; }

    /// <summary>How many rows the store read in the range, truncated or not.</summary>
    public int Taken { get; init; }

    /// <summary><see langword="true"/> exactly when the store's row limit cut the range short.</summary>
    public bool Truncated { get; init; }

    /// <summary>Null-safe reading of <see cref="Cheques"/>, so a binder never throws on a null value.</summary>
    public IReadOnlyList<ChequeRow> Rows => Cheques ?? Array.Empty<ChequeRow>();

    /// <summary>
    /// A register carries no outgoing cheques; always <see langword="false"/>.
    /// </summary>
    public bool CoversOutgoing => false;

    /// <summary>Whether the range recorded no cheques at all, a distinct state from zero.</summary>
    public bool NoneTaken => Verdict == FinancialReportVerdict.Reported && Taken == 0;

    /// <summary>
    /// Mirrors CashReport.Refused: no rows, zero total, zero taken, not truncated, so NoneTaken
    /// stays false on a refusal.
    /// </summary>
    public static ChequeRegister Refused(PermissionKey required, ReportRange range) =>
        new(FinancialReportVerdict.StatementRefused, required, range, Array.Empty<ChequeRow>(), default(Money), 0, false);
}
