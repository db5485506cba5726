namespace TalroVia.Application.Reporting;

using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>A sales document that credits receivables.</summary>
[EditionFeature(Feature.PartyAccounts)]
public readonly record struct ReceivableDocument(
    Guid EntryUid,
    Guid CustomerUid,
    DateOnly RecordedOn,
    DateOnly? DueDate,
    Money Charged);

/// <summary>A standing credit position a customer already holds.</summary>
[EditionFeature(Feature.PartyAccounts)]
public readonly record struct CustomerCreditPosition(Guid CustomerUid, Money Credited);

/// <summary>A payables age, bucketed to date, against the ledger's own payables balance.</summary>
/// <param name="Verdict">Whether the statement was produced at all.</param>
/// <param name="Required">The permission the reader requires.</param>
/// <param name="AsOfUtc">The instant aged.</param>
/// <param name="Buckets">The buckets, in order.</param>
/// <param name="BucketTotal">Their sum.</param>
/// <param name="LedgerTotal">The ledger's own payables balance.</param>
/// <param name="Truncated">Whether the row budget was reached.</param>
[EditionFeature(Feature.PartyAccounts)]
public sealed record PartyAgeingReport(
    FinancialReportVerdict Verdict,
    PermissionKey Required,
    DateTimeOffset AsOfUtc,
    IReadOnlyList<AgeingBucket> Buckets,
    Money BucketTotal,
    Money LedgerTotal,
    bool Truncated)
{
    /// <summary>The refusal for a caller who does not hold the grant.</summary>
    public static PartyAgeingReport Refused(PermissionKey required) =>
        new(FinancialReportVerdict.StatementRefused, required, default, Array.Empty<AgeingBucket>(), default, default, false);

    /// <summary>Gets the buckets, in order. Null-safety lives here, in the accessor.</summary>
    public IReadOnlyList<AgeingBucket> Rows => Buckets ?? [];

    /// <summary>Gets the difference between the ledger's balance and the sum of the buckets.</summary>
    public Money Difference => LedgerTotal - BucketTotal;

    /// <summary>Gets a value indicating whether a reader may state the age as conserved.</summary>
    public bool Reconciles => Difference.IsZero;

    /// <summary>Gets a value indicating whether there is nothing outstanding to review.</summary>
    public bool NothingOutstanding =>
        Verdict == FinancialReportVerdict.Reported && LedgerTotal.IsZero;

    /// <summary>Gets the number of supplier rows aged.</summary>
    public int Parties { get; init; }

    /// <summary>Gets the number of documents aged.</summary>
    public int Documents => Rows.Sum(bucket => bucket.Count);
}

/// <summary>
/// The operation behind <c>ViewPayablesReport</c>.
/// </summary>
[EditionFeature(Feature.PartyAccounts)]
public sealed class ViewPayablesReportOperation : FinancialReportOperation<PartyAgeingReport>
{
    /// <inheritdoc/>
    protected override TalroVia.Application.Security.OriginationClass Originates =>
        TalroVia.Application.Security.OriginationClass.None;

    /// <summary>Gets a value indicating whether a locked till refuses the asking.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <summary>Initializes a new instance of the <see cref="ViewPayablesReportOperation"/> class.</summary>
    /// <param name="inner">The ageing this report stands on.</param>
    /// <param name="reports">The standing-balance files, for the ledger's own payables figure.</param>
    /// <param name="clock">The time source, for the instant outstanding is assessed at.</param>
    /// <param name="audit">The audit sink the asking is made durable through.</param>
    /// <param name="branchUid">The branch the asking is about.</param>
    /// <param name="registerUid">The register being driven, if any.</param>
    public ViewPayablesReportOperation(
        ViewPayablesAgeingOperation inner,
        IFinancialReportSuiteStore reports,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Each dependency is checked here so a missing one fails at construction rather than
        // midway through a report.
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);

        this.inner = inner;
        this.reports = reports;
        this.clock = clock;
    }

    /// <summary>The ageing this report stands on, asked as the caller.</summary>
    private readonly ViewPayablesAgeingOperation inner;

    /// <summary>The standing balances it is accountable to.</summary>
    private readonly IFinancialReportSuiteStore reports;

    /// <summary>When outstanding is assessed at.</summary>
    private readonly IClock clock;

    /// <inheritdoc/>
    protected override async Task<PartyAgeingReport> ExecuteAsync(
        TalroVia.Application.Security.UserActor actor,
        FinancialReportRequest request,
        CancellationToken cancellationToken)
    {
        // A null actor is rejected before the clock or the ageing is consulted.
        ArgumentNullException.ThrowIfNull(actor);

        // The instant is taken once and used both for the ageing query and for AsOfUtc, so the
        // stated date always matches the date the buckets were aged to.
        var asOf = clock.Effective;

        // The ageing runs as the same actor, so its own permission check applies to this caller;
        // the row limit from the request bounds how many rows it returns, and Truncated reports
        // when that bound was reached.
        var result = await inner
            .InvokeAsync(actor, AgeingQuery.AsOf(asOf, request.EffectiveRowLimit), cancellationToken)
            .ConfigureAwait(false);
        // Any verdict other than Executed yields a refusal carrying the permission the inner
        // ageing reported, so the caller learns which grant was missing; no ledger figure is read
        // for a refused caller.
        if (result.Verdict is not GuardVerdict.Executed)
        {
            return PartyAgeingReport.Refused(result.Permission);
        }

        // The ledger balance is read independently of the ageing, so a mismatch surfaces through
        // Difference and Reconciles rather than being hidden; if the ledger holds 500 and the
        // buckets sum to 480, Difference is 20 and Reconciles is false.
        return new PartyAgeingReport(
            FinancialReportVerdict.Reported,
            Permissions.ReportViewFinancial,
            asOf,
            result.Result.Rows,
            result.Result.Total,
            reports.ReadPayablesOutstanding(),
            result.Result.Truncated);
    }
}
