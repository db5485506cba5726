using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// A wages read: the role test every read shares, then whether it stays audited.
///
/// Only Coordinators run this. The decision about the requester is made before the
/// read runs, so its result lands on <see cref="PayView{TResult}.Verdict"/> —
/// a plain value — rather than being thrown across the boundary.
///
/// The audit is recorded after the read has returned, which is the contract
/// <see cref="PayReadAudit"/> names.
/// </summary>
[EditionFeature(Feature.Salary)]
public abstract class PayReadOperation<TRequest, TResult>
    : GuardedOperation<TRequest, PayView<TResult>>
    where TResult : class
{
    private readonly BranchRoleSource branchRole;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;

    /// <summary>The read itself, run only for a Coordinator.</summary>
    protected abstract Task<PayView<TResult>> ReadAsync(
        UserActor actor,
        TRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// The base receives the same audit writer, branch and register source; the null passed as its
    /// last argument is left as the base defines it.
    /// </summary>
    protected PayReadOperation(
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource branchRole)
        : base(audit, branchUid, registerUid, null)
    {
        this.branchRole = branchRole;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// Why an outcome read is recorded, or null for one that is not sensitive.
    ///
    /// Returning null is how an ordinary wages screen opts out of the audit.
    /// </summary>
    protected virtual string? SensitiveReason => null;

    /// <summary>
    /// The staff member the read concerns, for an outcome read. The audit row is
    /// keyed to it.
    /// </summary>
    protected virtual Guid? SensitiveEntity(TRequest request) => null;

    /// <summary>
    /// Sealed so every derived read keeps the role test first and the audit after, with only
    /// ReadAsync to supply.
    /// </summary>
    protected sealed override async Task<PayView<TResult>> ExecuteAsync(
        UserActor actor,
        TRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Only a Coordinator reads wages. A Client gets a verdict this operation
        // returns — never a read, and never an exception.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            // A Client gets a NotCoordinator verdict with no result, so ReadAsync never runs and
            // no audit row is written.
            return new PayView<TResult>(PayReadVerdict.NotCoordinator, null);
        }

        PayView<TResult> view = await ReadAsync(actor, request, cancellationToken).ConfigureAwait(false);

        // The audit is recorded only for a read that succeeded, and after the read
        // has returned — a read that fails has no row.
        if (view.Verdict == PayReadVerdict.Read)
        {
            // SensitiveReason is read only after a successful read; a null reason skips the audit
            // entirely, and SensitiveEntity is then never called.
            string? reason = SensitiveReason;
            if (reason is not null)
            {
                // The register is read through the delegate at the moment of recording, so the row
                // carries the current register rather than one captured at construction.
                PayReadAudit.Record(audit, actor, branchUid, registerUid(), reason, SensitiveEntity(request));
            }
        }

        return view;
    }
}
