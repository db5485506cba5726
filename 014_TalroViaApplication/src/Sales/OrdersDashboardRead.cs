namespace TalroVia.Application.Sales;

using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;

/// <summary>
/// What a caller may ask of the Orders dashboard. <paramref name="Range"/> is a
/// range the caller has already resolved to dates. The
/// <paramref name="Comparison"/> is <see langword="null"/> when there is
/// nothing to compare against.
///
/// <paramref name="RegisterUid"/> seats the caller at a register; it is null
/// for the office.
/// </summary>
public sealed record OrdersDashboardRequest(
    ReportRange Range,
    ReportRange? Comparison,
    Guid? RegisterUid
);

/// <summary>
/// One register that was not counted in the read. <paramref name="RegisterUid"/>
/// may be null.
/// </summary>
public sealed record UncountedRegister(Guid? RegisterUid, string Name);

/// <summary>
/// How much of the numbers to trust, and from when -- the header's coverage
/// block.
///
/// <paramref name="AsOfUtc"/> is the instant the numbers run to.
/// <paramref name="MayQuoteTime"/> says whether a time may be quoted,
/// <paramref name="ClockDerived"/> whether the time was derived from the
/// clock, and <paramref name="Seeding"/> whether data is still being seeded.
/// <paramref name="Uncounted"/> lists the registers not counted.
/// </summary>
public sealed record DashboardCoverage(
    DateTimeOffset AsOfUtc,
    bool MayQuoteTime,
    bool ClockDerived,
    bool Seeding,
    IReadOnlyList<UncountedRegister> Uncounted
);

/// <summary>
/// What an Orders dashboard holds: sales and returns totals, the sale count,
/// the trend lines by day and by moment with their comparison series, the
/// payments, the return series and the last sale per register.
/// </summary>
public sealed record OrdersDashboardRead(
    Money Sales,
    int SaleCount,
    Money Returns,
    IReadOnlyList<DashboardDay> Days,
    IReadOnlyList<DashboardDay> PreviousDays,
    IReadOnlyList<DashboardMoment> Moments,
    IReadOnlyList<DashboardMoment> PreviousMoments,
    IReadOnlyList<DashboardPayment> Payments
)
{
    /// <summary>
    /// Defaults to an empty list, so callers can iterate this without a null check when a read sets
    /// no return days.
    /// </summary>
    public IReadOnlyList<ReturnDay> ReturnDays { get; init; } =
        [];

    /// <summary>
    /// Also empty by default; the return trend is read apart from the sale Moments and
    /// PreviousMoments, which stay positional.
    /// </summary>
    public IReadOnlyList<DashboardMoment> ReturnMoments { get; init; } =
        [];

    /// <summary>
    /// Keyed by register uid, so each register holds at most one last sale. It is empty rather than
    /// null when nothing is set, and a register with no sale simply has no entry.
    /// </summary>
    public IReadOnlyDictionary<Guid, DateTimeOffset>
        LastSaleByRegister
    { get; init; } =
        new Dictionary<Guid, DateTimeOffset>();
}

/// <summary>
/// The dashboard read together with how the request was handled:
/// <see cref="NarrowedToOwn"/> when the read was narrowed to the register's
/// own figures, <see cref="WindowStart"/> for the start of the window that
/// applied, and <see cref="ComparisonDropped"/> when the comparison was not
/// used.
/// </summary>
public sealed record OrdersDashboardResult(
    OrdersDashboardRead Read,
    bool NarrowedToOwn,
    DateOnly? WindowStart,
    bool ComparisonDropped
);
