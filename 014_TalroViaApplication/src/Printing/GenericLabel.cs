/*
 * Queues a document for printing as a number of generic labels, records that in the audit log, and
 * reports the result. The request is checked first: without a document or a positive label count,
 * nothing is queued or audited. Otherwise the spooler queues the document once. A LabelsPrinted
 * audit event is then written, and the outcome carries the requested count and the ticket's target
 * and file names.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.Printing;

/// <summary>How an attempt to print generic labels was met.</summary>
[EditionFeature(Feature.Printing)]
public readonly record struct LabelRunOutcome(
    LabelRunVerdict Verdict,
    int Labels = 0,
    string TargetName = "",
    string FileName = "");

/// <summary>A request to print a document as a number of labels.</summary>
[EditionFeature(Feature.Printing)]
public readonly record struct LabelRun(ReceiptDocument Document, int Labels);

/// <summary>
/// The generic-label print as a guarded operation: permission, edition,
/// the lock question, and the record decided in one order for every
/// caller.
/// </summary>
[EditionFeature(Feature.Printing)]
public sealed class PrintLabelsOperation : GuardedOperation<LabelRun, LabelRunOutcome>
{
    private readonly IReceiptSpooler spooler;
    private readonly IAuditWriter audit;
    /// <summary>
    /// The branch and register ids go to the base constructor and are also kept here for the audit
    /// event that ExecuteAsync writes.
    /// </summary>
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public PrintLabelsOperation(
        IReceiptSpooler spooler,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(spooler);
        ArgumentNullException.ThrowIfNull(audit);
        this.spooler = spooler;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// These overrides are settings the base GuardedOperation reads: the permission required, the
    /// origination class, whether the lock blocks the run, and the entity type for refusals.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.LabelPrint;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<LabelRunOutcome> ExecuteAsync(
        UserActor actor,
        LabelRun request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        ReceiptDocument? document = request.Document;
        // For example, Labels = 0 returns RefusedNothingToPrint with zero labels and empty names.
        if (document is null || request.Labels <= 0)
        {
            return new LabelRunOutcome(LabelRunVerdict.RefusedNothingToPrint);
        }

        // The document is queued once whatever the label count, and the cash drawer is not opened.
        PrintTicket ticket = this.spooler.Enqueue(document, openDrawer: false);

        // The audit is written only after queuing succeeds, so a refused request never leaves a
        // LabelsPrinted record.
        await this.audit.WriteAsync(
            new AuditEvent
            {
                Action = AuditAction.LabelsPrinted,
                EntityType = AuditEntityType.Product,
                EntityUid = document.DocumentUid,
                ActorUid = actor.UserUid,
                BranchUid = this.branchUid,
                RegisterUid = this.registerUid,
                AfterValue = AuditValue.FromText(
                    FormattableString.Invariant($"labels={request.Labels} target={ticket.TargetName}")),
            },
            cancellationToken).ConfigureAwait(false);

        return new LabelRunOutcome(
            LabelRunVerdict.Queued,
            request.Labels,
            ticket.TargetName,
            ticket.FileName);
    }
}
