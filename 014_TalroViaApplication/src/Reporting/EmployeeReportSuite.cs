using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The read for the employee report screen: the verdict, every number the
/// identity carries through the range-and-register pair, and the session's
/// display currency. For the four concern reports the first half is the same
/// staff-and-register grid as the other read paths; Approvals and Sign-ins add
/// the event subject and keep an explicit total. One of the lists is the one the
/// screen draws, selected by <see cref="Report"/>; <see cref="RowCount"/> is that
/// list's length.
/// <para>
/// A refused read carries no rows at all.
/// </para>
/// </summary>
[EditionFeature(Feature.DetailedReports)]
public sealed record EmployeeReportSuite(EmployeeReportVerdict Verdict,
    EmployeeReport Report,
    ReportRange Range,
    Guid? PinnedTo,
    bool Truncated,
    DateTimeOffset GeneratedAtUtc,
    Currency Currency)
{
    /// <summary>
    /// An answered read. Rows not supplied remain empty.
    /// </summary>
    public IReadOnlyList<StaffRegister> Registers { get; init; } = [];
    /// <summary>
    /// Every list starts empty rather than null, so RowCount and the screen read a count of 0 on a
    /// refused read without a null check.
    /// </summary>
    public IReadOnlyList<StaffSalesRow> SalesRows { get; init; } = [];
    /// <summary>
    /// The Others and Total rows stay null unless the answered read sets them; a refusal never
    /// does, so null means not supplied.
    /// </summary>
    public StaffSalesRow? SalesOthers { get; init; }
    public StaffSalesRow? SalesTotal { get; init; }
    public IReadOnlyList<StaffDiscountRow> DiscountRows { get; init; } = [];
    public StaffDiscountRow? DiscountOthers { get; init; }
    public StaffDiscountRow? DiscountTotal { get; init; }
    public IReadOnlyList<StaffReturnRow> ReturnRows { get; init; } = [];
    public StaffReturnRow? ReturnOthers { get; init; }
    public StaffReturnRow? ReturnTotal { get; init; }
    public IReadOnlyList<StaffVoidRow> VoidRows { get; init; } = [];
    public StaffVoidRow? VoidOthers { get; init; }
    public StaffVoidRow? VoidTotal { get; init; }
    /// <summary>
    /// Null whenever the read did not supply a latest void, including every refusal.
    /// </summary>
    public LatestVoid? Latest { get; init; }
    public IReadOnlyList<ApprovalEntryRow> ApprovalRows { get; init; } = [];
    /// <summary>
    /// These totals have no initializer, so a refused read leaves them at their default.
    /// </summary>
    public ApprovalCounts ApprovalTotals { get; init; }
    public IReadOnlyList<SignInRow> SignInRows { get; init; } = [];
    public SignInCounts SignInTotals { get; init; }

    /// <summary>The rows the screen draws for the selected report.</summary>
    public int RowCount => Report switch
    {
        EmployeeReport.SalesByStaff => SalesRows.Count,
        EmployeeReport.Discounts => DiscountRows.Count,
        EmployeeReport.Returns => ReturnRows.Count,
        EmployeeReport.Voids => VoidRows.Count,
        EmployeeReport.Approvals => ApprovalRows.Count,
        EmployeeReport.SignIns => SignInRows.Count,
        _ => 0,
    };

    /// <summary>A refusal, carrying the filter back and nothing else.</summary>
    public static EmployeeReportSuite Refused(EmployeeReport report, ReportRange range, Currency currency)
        => new(EmployeeReportVerdict.OthersRefused, report, range, PinnedTo: null, Truncated: false,
            GeneratedAtUtc: default, currency);
}

/// <summary>
/// Which report, and how many concern rows it may make.
/// </summary>
[EditionFeature(Feature.DetailedReports)]
public readonly record struct EmployeeReportRequest(ReportFilter Filter, EmployeeReport Report, int RowLimit)
{
    /// <summary>
    /// The limit For applies; a caller wanting another cap builds the request through the
    /// constructor.
    /// </summary>
    public const int ShippedRowLimit = 500;

    /// <summary>
    /// The parameters come report first, filter second, which is the reverse of the constructor's
    /// order.
    /// </summary>
    public static EmployeeReportRequest For(EmployeeReport report, ReportFilter filter)
        => new(filter, report, ShippedRowLimit);

    /// <summary>
    /// This passes the filter's range through, so it always matches Filter.Range.
    /// </summary>
    public ReportRange Range => Filter.Range;
}
