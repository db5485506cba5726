/*
 * Builds two read-only finance reports for one branch: the cheque register and the day-by-day cash
 * report. Both operations hand the audit writer and the branch and register ids to the shared base
 * and keep one store for reading. Each ExecuteAsync checks FinanceView first and, on refusal,
 * returns the record's Refused factory without reading the store. Otherwise it reads the store
 * with the request's filter and effective row limit, and wraps the returned tuple in a Reported
 * record.
 */
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The cheque register: the cheques taken for one branch over the range, read-only and gated
/// on <see cref="Permissions.FinanceView"/>.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ViewChequeRegisterOperation : FinancialReportOperation<ChequeRegister>
{
    private readonly IFinancialReportSuiteStore reports;

    public ViewChequeRegisterOperation(
        IFinancialReportSuiteStore reports,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        // The base constructor has already received audit by the time this check runs.
        ArgumentNullException.ThrowIfNull(audit);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<ChequeRegister> ExecuteAsync(
        UserActor actor,
        FinancialReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The first decision is the permission: the key never reaches the store.
        if (!await PermittedAsync(actor, Permissions.FinanceView, cancellationToken).ConfigureAwait(false))
        {
            // A refusal carries an empty cheque list, a zero total, zero taken and Truncated
            // false, so NoneTaken stays false and a refusal never reads as an empty range.
            return ChequeRegister.Refused(Permissions.FinanceView, request.Range);
        }

        // Taken counts the rows read even when the row limit truncated the list, so it can differ
        // from the number of cheques shown.
        var (cheques, total, taken, truncated) = reports.ReadChequeRegister(
            request.Filter,
            request.EffectiveRowLimit);
        // Required is set to FinanceView here as well, not only under refusal.
        return new ChequeRegister(
            FinancialReportVerdict.Reported,
            Permissions.FinanceView,
            request.Range,
            cheques,
            total,
            taken,
            truncated);
    }
}

/// <summary>
/// Cash in and out across the range for one branch, day by day. Read-only, and gated
/// on <see cref="Permissions.FinanceView"/>.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ViewCashReportOperation : FinancialReportOperation<CashReport>
{
    private readonly IFinancialReportSuiteStore reports;

    public ViewCashReportOperation(
        IFinancialReportSuiteStore reports,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        this.reports = reports;
    }

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<CashReport> ExecuteAsync(
        UserActor actor,
        FinancialReportRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The first decision is the permission: the key never reaches the data layer.
        if (!await PermittedAsync(actor, Permissions.FinanceView, cancellationToken).ConfigureAwait(false))
        {
            // A refusal carries no days and zero figures, so NothingMoved is false and the refusal
            // is not mistaken for a quiet range.
            return CashReport.Refused(Permissions.FinanceView, request.Range);
        }

        // Both totals come from the store as they are; the record derives Net from them, so 500 in
        // and 120 out gives 380.
        var (days, totalIn, totalOut, movements, truncated) = reports.ReadCashReport(
            request.Filter,
            request.EffectiveRowLimit);
        return new CashReport(
            FinancialReportVerdict.Reported,
            Permissions.FinanceView,
            request.Range,
            days,
            totalIn,
            totalOut,
            movements,
            truncated);
    }
}
