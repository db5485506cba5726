using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// How customer money stands — which receivables are past due and how
/// far, and whether a recent stretch of takings was carrying a particular
/// payment form. Rows are returned only where the kind carries them.
/// </summary>
[EditionFeature(Feature.FullReports)]
public readonly record struct CustomerReport(
    CustomerReportVerdict Verdict,
    CustomerReportKind Kind,
    ReportRange Range,
    IReadOnlyList<CustomerReportRow>? Rows,
    /// <summary>Total matching rows, before the response cap.</summary>
    int RowsFound,
    Money Total,
    BillAgeing Ageing,
    bool ContactsDisclosed,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// Time owing for the receivables that are past due; null where the
    /// kind does not carry it or nothing is past due.
    /// </summary>
    public CustomerWait? LongestWait { get; init; }

    /// <summary>
    /// What the open receivables owe, paid in part included. Zero where
    /// the kind does not carry the figure.
    /// </summary>
    public Money OwedInAll { get; init; }

    /// <summary>
    /// What the receivables grew by in the range. Zero where the kind does
    /// not carry the figure.
    /// </summary>
    public Money CreditGiven { get; init; }

    /// <summary>
    /// The biggest payment in the range; null where the kind does not carry
    /// it or nothing was taken.
    /// </summary>
    public CustomerPaymentPeak? Biggest { get; init; }

    /// <summary>
    /// Balance at the start of the range, before the Debits and Credits below.
    /// </summary>
    public Money Opening { get; init; }
    /// <summary>Debits in the range — approvals granted to go over the line.</summary>
    public Money Debits { get; init; }
    /// <summary>Credits in the range — repayments; the whole split, deposit included.</summary>
    public Money Credits { get; init; }

    /// <summary>
    /// The rows as returned — empty where no rows were supplied.
    /// </summary>
    public IReadOnlyList<CustomerReportRow> Listed => Rows ?? Array.Empty<CustomerReportRow>();
    /// <summary>
    /// True only when the cap cut rows off, e.g. RowsFound 250 with 100 listed; a null Rows counts
    /// as zero listed, so any match at all reads as truncated.
    /// </summary>
    public bool Truncated => RowsFound > Listed.Count;
    /// <summary>
    /// Only these two kinds are treated as carrying ageing, whatever Ageing holds on other kinds.
    /// </summary>
    public bool CarriesAgeing => Kind is CustomerReportKind.ReceivablesAgeing or CustomerReportKind.OverdueCustomers;
    /// <summary>Nothing matched to show (a refused profit read is not this).</summary>
    public bool NothingHappened => Verdict != CustomerReportVerdict.ProfitRefused && RowsFound == 0;

    /// <summary>
    /// Every figure left at its default: no rows, RowsFound 0, Total, Ageing, GeneratedAtUtc and
    /// Currency all default, contacts not disclosed. The init-only figures stay default too, so
    /// Biggest and LongestWait are null.
    /// </summary>
    public static CustomerReport Refused(CustomerReportVerdict verdict, CustomerReportKind kind, ReportRange range)
        => new(verdict, kind, range, Array.Empty<CustomerReportRow>(), 0,
            default, default, false, default, default);
}
