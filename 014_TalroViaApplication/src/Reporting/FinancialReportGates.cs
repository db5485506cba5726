/*
 * Turns the results of four inner statement operations into FinancialStatementReport values for
 * profit and loss, balance sheet, cash flow and trial balance. Each operation calls its inner
 * operation with a StatementRequest built by StatementFor from the filter's range and branch. An
 * Executed verdict becomes a Reported report, and any other verdict becomes a refusal through
 * Refused that carries the inner outcome's permission. Profit and loss also checks
 * ReportViewProfit itself, writing an audit entry before it refuses, and can make a second inner
 * call over a comparison range.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Общие помощники операций финансовой отчётности: запрос отчёта по фильтру
/// и ответ-отказ с указанием недостающего разрешения.
/// </summary>
[EditionFeature(Feature.FiscalPeriods)]
internal static class FinancialReportGates
{
    /// <summary>
    /// Запрос отчёта не использует сравнение с периодом; период для сравнения
    /// запрашивается отдельно.
    /// </summary>
    internal const ComparisonPeriod Comparison = ComparisonPeriod.None;

    /// <summary>
    /// Takes only the range and branch UID from the filter and fixes Comparison at None, so a
    /// comparison period needs its own request. The profit and loss operation does this by passing
    /// request.Filter.Over(baseline) through this helper a second time.
    /// </summary>
    internal static StatementRequest StatementFor(ReportFilter filter) =>
        new(filter.Range, filter.BranchUid, Comparison);

    /// <summary>
    /// Builds a refusal with verdict StatementRefused, the given permission, a null statement and
    /// default coverage. IsReported is therefore false, and callers should read Required rather
    /// than Statement.
    /// </summary>
    internal static FinancialStatementReport<TStatement> Refused<TStatement>(PermissionKey required)
        where TStatement : class
        => new(FinancialReportVerdict.StatementRefused, required, null!,
            default(StatementCoverage));
}

/// <summary>
/// Отчёт о прибылях и убытках. Помимо <see cref="Permissions.ReportViewFinancial"/>
/// требует <see cref="Permissions.ReportViewProfit"/>; при заданном периоде
/// сравнения добавляет отчёт за этот период.
/// </summary>
[EditionFeature(Feature.FiscalPeriods)]
public sealed class ViewProfitAndLossReportOperation
    : GuardedOperation<FinancialReportRequest, FinancialStatementReport<ProfitAndLoss>>
{
    /// <summary>
    /// Called once per request, or twice when the request carries CompareWith.
    /// </summary>
    private readonly ViewProfitAndLossOperation inner;

    public ViewProfitAndLossReportOperation(
        ViewProfitAndLossOperation inner,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(audit);
        this.inner = inner;
    }

    /// <summary>
    /// The permission this operation declares to its base. Successful reports also put this key in
    /// Required.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType => TalroVia.Core.Auditing.AuditEntityType.Report;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<FinancialStatementReport<ProfitAndLoss>> ExecuteAsync(
        UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // ReportViewProfit is checked here, in addition to the declared permission. When it is
        // missing, the refusal is audited with no entity id, an absent old value and the
        // permission's name as the new value, and the inner operation is never called.
        if (!actor.Permissions.Has(Permissions.ReportViewProfit))
        {
            await AuditAsync(
                    actor,
                    TalroVia.Core.Auditing.AuditAction.OperationRefused,
                    TalroVia.Core.Auditing.AuditEntityType.Report,
                    null,
                    TalroVia.Core.Auditing.AuditValue.Absent,
                    TalroVia.Core.Auditing.AuditValue.FromText(Permissions.ReportViewProfit.Name),
                    cancellationToken)
                .ConfigureAwait(false);

            return FinancialReportGates.Refused<ProfitAndLoss>(Permissions.ReportViewProfit);
        }

        var outcome = await inner
            .InvokeAsync(actor, FinancialReportGates.StatementFor(request.Filter), cancellationToken)
            .ConfigureAwait(false);

        // An inner refusal is passed on with the inner outcome's permission rather than
        // ReportViewProfit. The comparison call is skipped in that case.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return FinancialReportGates.Refused<ProfitAndLoss>(outcome.Permission);
        }

        ProfitAndLoss? prior = null;
        // The comparison runs only after the main statement succeeds. A refused comparison leaves
        // Prior null without refusing the whole report. For example, if the main call returns
        // Executed and the baseline call does not, the result has verdict Reported, a Statement
        // and Prior = null.
        if (request.CompareWith is { } baseline)
        {
            var prior_ = await inner
                .InvokeAsync(
                    actor,
                    FinancialReportGates.StatementFor(request.Filter.Over(baseline)),
                    cancellationToken)
                .ConfigureAwait(false);

            prior = prior_.Verdict == GuardVerdict.Executed ? prior_.Result.Statement : null;
        }

        // Statement and Coverage both come from the main inner result, and Prior is attached
        // through the init property.
        return new FinancialStatementReport<ProfitAndLoss>(
            FinancialReportVerdict.Reported,
            Permissions.ReportViewFinancial,
            outcome.Result.Statement,
            outcome.Result.Coverage)
        {
            Prior = prior,
        };
    }
}

/// <summary>
/// Отчёт о финансовом положении. Без сравнения с периодом: остаток — не скорость
/// изменения.
/// </summary>
[EditionFeature(Feature.FiscalPeriods)]
public sealed class ViewBalanceSheetReportOperation
    : GuardedOperation<FinancialReportRequest, FinancialStatementReport<BalanceSheet>>
{
    private readonly ViewBalanceSheetOperation inner;

    public ViewBalanceSheetReportOperation(
        ViewBalanceSheetOperation inner,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(audit);
        this.inner = inner;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType => TalroVia.Core.Auditing.AuditEntityType.Report;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<FinancialStatementReport<BalanceSheet>> ExecuteAsync(
        UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Makes one inner call only: request.CompareWith is not read here, so a comparison range
        // set on the request has no effect on this report.
        var outcome = await inner
            .InvokeAsync(actor, FinancialReportGates.StatementFor(request.Filter), cancellationToken)
            .ConfigureAwait(false);

        // Executed maps to Reported with the inner statement and coverage. Any other verdict maps
        // to a refusal naming the inner outcome's permission.
        return outcome.Verdict == GuardVerdict.Executed
            ? new FinancialStatementReport<BalanceSheet>(
                FinancialReportVerdict.Reported,
                Permissions.ReportViewFinancial,
                outcome.Result.Statement,
                outcome.Result.Coverage)
            : FinancialReportGates.Refused<BalanceSheet>(outcome.Permission);
    }
}

/// <summary>Отчёт о движении денежных средств.</summary>
[EditionFeature(Feature.FiscalPeriods)]
public sealed class ViewCashFlowReportOperation
    : GuardedOperation<FinancialReportRequest, FinancialStatementReport<CashFlow>>
{
    private readonly ViewCashFlowOperation inner;

    public ViewCashFlowReportOperation(
        ViewCashFlowOperation inner,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(audit);
        this.inner = inner;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType => TalroVia.Core.Auditing.AuditEntityType.Report;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<FinancialStatementReport<CashFlow>> ExecuteAsync(
        UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Makes one inner call over the filter's range and branch, and ignores CompareWith, just
        // like the balance sheet operation.
        var outcome = await inner
            .InvokeAsync(actor, FinancialReportGates.StatementFor(request.Filter), cancellationToken)
            .ConfigureAwait(false);

        // Uses the same verdict mapping as the balance sheet: Executed becomes Reported with the
        // inner statement and coverage, and anything else becomes a refusal.
        return outcome.Verdict == GuardVerdict.Executed
            ? new FinancialStatementReport<CashFlow>(
                FinancialReportVerdict.Reported,
                Permissions.ReportViewFinancial,
                outcome.Result.Statement,
                outcome.Result.Coverage)
            : FinancialReportGates.Refused<CashFlow>(outcome.Permission);
    }
}

/// <summary>Оборотно-сальдовая ведомость; покрытие строится из самой ведомости.</summary>
[EditionFeature(Feature.FiscalPeriods)]
public sealed class ViewTrialBalanceReportOperation
    : GuardedOperation<FinancialReportRequest, FinancialStatementReport<TrialBalance>>
{
    private readonly ViewTrialBalanceOperation inner;

    public ViewTrialBalanceReportOperation(
        ViewTrialBalanceOperation inner,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(audit);
        this.inner = inner;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewFinancial;

    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType => TalroVia.Core.Auditing.AuditEntityType.Report;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override async Task<FinancialStatementReport<TrialBalance>> ExecuteAsync(
        UserActor actor, FinancialReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var outcome = await inner
            .InvokeAsync(actor, FinancialReportGates.StatementFor(request.Filter), cancellationToken)
            .ConfigureAwait(false);

        // Refuses even when the verdict is Executed if Result is null. In that case the refusal
        // still names the permission from the outcome.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } trialBalance)
        {
            return FinancialReportGates.Refused<TrialBalance>(outcome.Permission);
        }

        // Here the inner result is the trial balance itself. Coverage is built from its Balances,
        // Difference and UnclassifiedCodes rather than taken from a coverage field on the outcome.
        return new FinancialStatementReport<TrialBalance>(
            FinancialReportVerdict.Reported,
            Permissions.ReportViewFinancial,
            trialBalance,
            new StatementCoverage(
                trialBalance.Balances,
                trialBalance.Difference,
                trialBalance.UnclassifiedCodes));
    }
}
