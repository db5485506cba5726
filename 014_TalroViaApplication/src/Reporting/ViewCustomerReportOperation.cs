using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Views one of the customer reports.
///
/// <para>A profile without the balance right is refused the balance-bearing reports outright, and the
/// overdue list discloses contacts only to a profile that also holds the personal-data right.</para>
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ViewCustomerReportOperation : GuardedOperation<CustomerReportRequest, CustomerReport>
{
    private readonly ICustomerReportSuiteStore reports;
    private readonly IAuditWriter audit;
    private readonly IClock clock;
    private readonly Func<CreditBreachPolicy> businessDefaultPolicy;
    private readonly Guid branchUid;
    private readonly Currency currency;

    public ViewCustomerReportOperation(
        ICustomerReportSuiteStore reports,
        IAuditWriter audit,
        IClock clock,
        Func<CreditBreachPolicy> businessDefaultPolicy,
        Guid branchUid,
        Func<Guid?> registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(businessDefaultPolicy);

        this.reports = reports;
        this.audit = audit;
        this.clock = clock;
        this.businessDefaultPolicy = businessDefaultPolicy;
        this.branchUid = branchUid;
        this.currency = currency;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override PermissionKey RequiredPermission => Permissions.ReportViewCustomer;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<CustomerReport> ExecuteAsync(
        UserActor actor, CustomerReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A zero or negative row limit falls back to 200, so a request that leaves the limit unset
        // still gets a bounded page rather than an unbounded read.
        var limit = request.RowLimit > 0 ? request.RowLimit : 200;

        // An unknown kind throws rather than returning an empty report, so a new kind must be
        // added to this switch before it can be served.
        return request.Kind switch
        {
            CustomerReportKind.ReceivablesAgeing => await AgeingAsync(actor, request, limit, cancellationToken).ConfigureAwait(false),
            CustomerReportKind.Payments => FromPayments(reports.ReadPayments(request.Filter, limit), request),
            CustomerReportKind.Purchases => From(reports.ReadPurchases(request.Filter, limit), request),
            CustomerReportKind.Profitability => await ProfitabilityAsync(actor, request, limit, cancellationToken).ConfigureAwait(false),
            CustomerReportKind.CreditExposure => From(reports.ReadExposure(request.Filter, request.AsAt, limit, businessDefaultPolicy()), request),
            CustomerReportKind.OverdueCustomers => await OverdueAsync(actor, request, limit, cancellationToken).ConfigureAwait(false),
            CustomerReportKind.NewCustomers => From(reports.ReadNewCustomers(request.Filter, limit), request),
            CustomerReportKind.Statement => await StatementAsync(actor, request, limit, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Kind, "No customer report is mapped for this kind."),
        };
    }

    /// <summary>
    /// Refuses the report, recording the refusal, when the actor lacks the balance right; returns null
    /// when the report may go ahead.
    /// </summary>
    private async Task<CustomerReport?> RefuseWithoutBalanceAsync(
        UserActor actor, CustomerReportRequest request, CancellationToken cancellationToken)
    {
        // Holding the right returns null, which callers read as "go ahead"; only the refusal path
        // writes an audit row here.
        if (actor.Permissions.Has(Permissions.CustomerViewBalance))
        {
            return null;
        }

        // The denial records the missing permission's name and no customer, so the refusal row
        // itself discloses no personal data.
        await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, null,
            AuditValue.Absent, AuditValue.FromText(Permissions.CustomerViewBalance.Name), cancellationToken).ConfigureAwait(false);
        return CustomerReport.Refused(CustomerReportVerdict.BalanceRefused, request.Kind, request.Range);
    }

    private async Task<CustomerReport> AgeingAsync(UserActor actor, CustomerReportRequest request, int limit, CancellationToken cancellationToken)
    {
        // Ageing, overdue and statements all pass this gate first; a refusal is already audited
        // inside it, so the caller returns it unchanged and reads nothing.
        if (await RefuseWithoutBalanceAsync(actor, request, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        // Read-and-count and the audit row ship together: a report of what was owed that leaves no trail
        // is how an undisclosed concession stays undisclosed.
        if (request.IsComparison)
        {
            return FromAgeing(reports.ReadAgeing(request.Filter, request.AsAt, limit), request);
        }

        return SensitiveReads.Record(
            audit,
            new SensitiveRead(SensitiveReadKind.PersonalData, actor.UserUid, branchUid, AuditEntityType.Report, null)
            {
                RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                // Person-free, per the overdue contract: the range is what makes two exports of the same
                // person's history distinguishable on the ledger.
                Reason = FormattableString.Invariant($"rpt-cus-001 {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"),
            },
            () => FromAgeing(reports.ReadAgeing(request.Filter, request.AsAt, limit), request));
    }

    private async Task<CustomerReport> OverdueAsync(UserActor actor, CustomerReportRequest request, int limit, CancellationToken cancellationToken)
    {
        if (await RefuseWithoutBalanceAsync(actor, request, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        // The tier is decided here, once: the late-population site receives a flag and does not get to
        // re-derive who sees what. The recording is cut to match what was read — a
        // list team that can act without the number still produces an artefact by which the gate can be
        // measured, which is the whole reason the overdue report exists.
        if (request.IsComparison)
        {
            // A comparison read never discloses contacts and writes no sensitive-read row,
            // whatever rights the actor holds; the flag passed to the store and the one stamped on
            // the report must stay equal.
            return FromOverdue(reports.ReadOverdue(request.Filter, request.AsAt, limit, includeContacts: false), request, contactsDisclosed: false);
        }

        // Holding the balance right but not the personal-data right still yields the overdue list,
        // read with contacts withheld and recorded as a personal-data view rather than a full
        // sensitive report.
        if (!actor.Permissions.Has(Permissions.CustomerViewPii))
        {
            // Recorded at what was actually read — a reader this report does not have — and person-free:
            // a refusal reason that named the customer would itself be the personal data the refusal
            // exists to withhold.
            return SensitiveReads.Record(
                audit,
                new SensitiveRead(SensitiveReadKind.PersonalData, actor.UserUid, branchUid, AuditEntityType.Report, null)
                {
                    RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                    Reason = FormattableString.Invariant($"rpt-cus-009 {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"),
                },
                () => FromOverdue(reports.ReadOverdue(request.Filter, request.AsAt, limit, includeContacts: false), request, contactsDisclosed: false));
        }

        // Only the holder of both rights reaches this branch: contacts are read and flagged as
        // disclosed, and the read is recorded as a full sensitive report whose reason ends in
        // "phones" to set it apart from the withheld form.
        return SensitiveReads.Record(
            audit,
            new SensitiveRead(SensitiveReadKind.PersonalData, actor.UserUid, branchUid, AuditEntityType.Report, null)
            {
                RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                Reason = FormattableString.Invariant($"rpt-cus-009 {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd} phones"),
            },
            () => FromOverdue(reports.ReadOverdue(request.Filter, request.AsAt, limit, includeContacts: true), request, contactsDisclosed: true));
    }

    private async Task<CustomerReport> ProfitabilityAsync(UserActor actor, CustomerReportRequest request, int limit, CancellationToken cancellationToken)
    {
        // Profitability is gated on the profit right, not the balance right, and once allowed it
        // is returned with no sensitive-read record.
        if (!actor.Permissions.Has(Permissions.ReportViewProfit))
        {
            await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, null,
                AuditValue.Absent, AuditValue.FromText(Permissions.ReportViewProfit.Name), cancellationToken).ConfigureAwait(false);
            // The verdict is ProfitRefused rather than BalanceRefused, so a caller can tell which
            // right was missing.
            return CustomerReport.Refused(CustomerReportVerdict.ProfitRefused, request.Kind, request.Range);
        }

        return From(reports.ReadProfitability(request.Filter, limit), request);
    }

    private async Task<CustomerReport> StatementAsync(UserActor actor, CustomerReportRequest request, int limit, CancellationToken cancellationToken)
    {
        if (await RefuseWithoutBalanceAsync(actor, request, cancellationToken).ConfigureAwait(false) is { } refused)
        {
            return refused;
        }

        // The in-app viewer gets a bounded page and records against the customer
        // asked for, when one was named.
        return SensitiveReads.Record(
            audit,
            new SensitiveRead(SensitiveReadKind.PersonalData, actor.UserUid, branchUid, AuditEntityType.Customer,
                request.Filter.CustomerUid is { } customerUid && customerUid != Guid.Empty ? customerUid : null)
            {
                RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                Reason = FormattableString.Invariant($"rpt-cus-002 {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"),
            },
            () => FromStatement(reports.ReadStatement(request.Filter, limit), request));
    }

    private CustomerReport FromStatement(CustomerStatementPage page, CustomerReportRequest request) =>
        new(CustomerReportVerdict.Reported, request.Kind, request.Range,
            [.. page.Listed], page.RowsFound, page.Closing, default, false, clock.Effective, currency)
        {
            Opening = page.Opening,
            Debits = page.Debits,
            Credits = page.Credits,
        };

    private CustomerReport FromAgeing(CustomerAgeingPage page, CustomerReportRequest request) =>
        // Shop-level only (`ageing.drilldown_denied`): the per-customer detail is the
        // customer-profile page's to answer, never this list's.
        new(CustomerReportVerdict.Reported, request.Kind, request.Range, page.Listed,
            page.RowsFound, page.Shop.Total, page.Shop, ContactsDisclosed: false, clock.Effective, currency)
        {
            LongestWait = page.Longest,
            OwedInAll = page.Shop.Total,
        };

    private CustomerReport FromOverdue(CustomerOverduePage page, CustomerReportRequest request, bool contactsDisclosed) =>
        new(CustomerReportVerdict.Reported, request.Kind, request.Range, [.. page.Listed],
            page.RowsFound, page.Overdue.Overdue, page.Overdue, contactsDisclosed, clock.Effective, currency)
        {
            LongestWait = page.Longest,
            OwedInAll = page.OwedInAll,
        };

    private CustomerReport FromPayments(CustomerPaymentsPage page, CustomerReportRequest request) =>
        new(CustomerReportVerdict.Reported, request.Kind, request.Range, [.. page.Listed],
            page.RowsFound, page.Total, default, false, clock.Effective, currency)
        {
            CreditGiven = page.CreditGiven,
            Biggest = page.Biggest,
        };

    private CustomerReport From<TRow>(CustomerReportPage<TRow> page, CustomerReportRequest request, bool contactsDisclosed = false)
        where TRow : CustomerReportRow =>
        new(CustomerReportVerdict.Reported, request.Kind, request.Range, [.. page.Listed],
            page.RowsFound, page.Total, default, contactsDisclosed, clock.Effective, currency);
}
