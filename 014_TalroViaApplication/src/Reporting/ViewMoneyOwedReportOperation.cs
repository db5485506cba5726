/*
 * Builds the money owed report by reusing the receivables and payables operations rather than
 * reading ledgers itself. Each side passes through its own guard with the same actor and request.
 * The customer side is mandatory, and if it is refused the whole report is refused. The supplier
 * side and the money held come back null when the user lacks the grant or the supplier read does
 * not report. Difference yields a value only when both sides are present.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The guarded front door of the money owed report. Customer money to collect against supplier
/// money to pay, and the money held against both — each side its own operation and grant.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewMoneyOwedReportOperation : FinancialReportOperation<MoneyOwedReport>
{
    private readonly ViewReceivablesReportOperation receivables;
    private readonly ViewPayablesReportOperation payables;
    private readonly IFinancialStatementQuery query;
    private readonly Currency currency;
    
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    
    public ViewMoneyOwedReportOperation(ViewReceivablesReportOperation receivables, ViewPayablesReportOperation payables, IFinancialStatementQuery query, IAuditWriter audit, Guid branchUid, Guid? registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(receivables);
        ArgumentNullException.ThrowIfNull(payables);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(audit);
        this.receivables = receivables;
        this.payables = payables;
        this.query = query;
        this.currency = currency;
    }

    protected override async Task<MoneyOwedReport> ExecuteAsync(UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Goes through the receivables operation's own entry point so that its guard applies,
        // rather than querying directly.
        var customerOutcome = await receivables.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
        if (customerOutcome.Verdict != GuardVerdict.Executed || customerOutcome.Result is not { } customers)
        {
            // Carries the permission the receivables guard named, so the caller learns which grant
            // was missing.
            return MoneyOwedReport.Refused(customerOutcome.Permission);
        }
        
        if (customers.Verdict == FinancialReportVerdict.StatementRefused)
        {
            return MoneyOwedReport.Refused(customers.Required);
        }

        PartyAgeingReport? suppliers = null;
        // Without purchase.view the payables operation is never invoked and raises no refusal, so
        // suppliers stays null.
        if (actor.Permissions.Has(Permissions.PurchaseView))
        {
            var supplierOutcome = await payables.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
            // A refused or non-reported supplier read is folded to null rather than refusing the
            // report.
            suppliers = supplierOutcome.Verdict == GuardVerdict.Executed && supplierOutcome.Result is { Verdict: FinancialReportVerdict.Reported } report ? report : null;
        }

        // DateOnly.MaxValue takes postings of any date. The total covers asset accounts for the
        // request's branch in the configured currency.
        Money? held = actor.Permissions.Has(Permissions.FinanceView)
            ? query.AsAt(DateOnly.MaxValue, request.Filter.BranchUid).TotalOf(AccountType.Asset, currency)
            : null;
        return new MoneyOwedReport(FinancialReportVerdict.Reported, Permissions.ReportViewFinancial, customers, suppliers, held);
    }
}

/// <summary>The money owed envelope.</summary>
/// <remarks>Difference stands only when both sides are present.</remarks>
[EditionFeature(Feature.Reports)]
public sealed record MoneyOwedReport(FinancialReportVerdict Verdict, PermissionKey Required, PartyAgeingReport? Customers, PartyAgeingReport? Suppliers, Money? MoneyHeld)
{
    public static MoneyOwedReport Refused(PermissionKey required)
        => new(FinancialReportVerdict.StatementRefused, required, Customers: null, Suppliers: null, MoneyHeld: null);
    
    /// <summary>
    /// For example, customers 500 and suppliers 300 give 200. A negative value means more is owed
    /// to suppliers than is due from customers.
    /// </summary>
    public Money? Difference => Customers is { } customers && Suppliers is { } suppliers ? customers.BucketTotal - suppliers.BucketTotal : null;
}
