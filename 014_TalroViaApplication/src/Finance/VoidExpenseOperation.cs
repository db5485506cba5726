/*
 * Voids one expense after requiring a non-blank reason, then makes sure the void is audited once.
 * When the store implements IWritesAuditWithinTransaction and reports AuditsWithinTransaction, a
 * callback built from VoidedAudit travels inside the write so the store can record the event
 * itself. Otherwise the event is written afterwards through the audit writer. Only an applied
 * outcome is audited. The class keeps its own copies of the audit writer, branch and register
 * because VoidedAudit fills them into the event.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Void an expense, naming the reason.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed record VoidExpense(Guid ExpenseUid, string Reason);

/// <summary>Marks a recorded expense void.</summary>
[EditionFeature(Feature.ExpenseTracking)]
public sealed class VoidExpenseOperation
    : GuardedOperation<VoidExpense, ExpenseVoidOutcome>
{
    private readonly IExpenseStore expenses;
    private readonly IAuditWriter audit;
    /// <summary>
    /// The currency is used only to build the refusal outcome for a blank reason.
    /// </summary>
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public VoidExpenseOperation(
        IExpenseStore expenses, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(audit);

        this.expenses = expenses;
        this.audit = audit;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.ExpenseVoid;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Expense;

    protected override async Task<ExpenseVoidOutcome> ExecuteAsync(
        UserActor actor, VoidExpense request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A null or whitespace-only reason, such as "   ", trims to length 0 and is refused before
        // the store is touched. The trimmed text is what gets stored and audited.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return ExpenseVoidOutcome.Refused(ExpenseVoidVerdict.ReasonRequired, currency);
        }

        var writtenWithin = expenses is IWritesAuditWithinTransaction w && w.AuditsWithinTransaction;
        var write = new VoidExpenseWrite(request.ExpenseUid, reason, actor.UserUid)
        {
            AuditWithin = writtenWithin
                ? written => VoidedAudit(actor, request.ExpenseUid, reason, written)
                : null,
        };

        var outcome = await expenses.VoidAsync(write, cancellationToken).ConfigureAwait(false);
        // Outcomes that were not applied come back unchanged, and this class writes no audit event
        // for them.
        if (!outcome.Applied)
        {
            return outcome;
        }

        // This skip prevents a second audit row when the store already wrote one inside its
        // transaction.
        if (!writtenWithin)
        {
            // The before value is outcome.Amount and the after value is the text "voided: "
            // followed by the reason.
            await audit.WriteAsync(VoidedAudit(actor, request.ExpenseUid, reason, outcome), cancellationToken).ConfigureAwait(false);
        }

        return outcome;
    }

    /// <summary>The audit row names the actor, so the question "who reversed this money" has one answer.</summary>
    private AuditEvent VoidedAudit(UserActor actor, Guid expenseUid, string reason, ExpenseVoidOutcome outcome)
        => new()
        {
            Action = AuditAction.ExpenseVoided,
            EntityType = AuditEntityType.Expense,
            EntityUid = expenseUid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.FromMoney(outcome.Amount),
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"voided: {reason}")),
            Reason = reason,
        };
}
