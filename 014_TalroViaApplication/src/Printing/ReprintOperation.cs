using TalroVia.Core.Capabilities;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Printing;

/// <summary>
/// Reprints issue a sequential copy number starting at 2 — copy 1 was issued when the document was
/// first printed. The free-copy limit counts prior reprints, not the total printed: once
/// <see cref="freeCopies"/> reprints already exist, each further copy is beyond the limit and must
/// also pass <c>sales.reprint.excess</c>.
///
/// <para>On a voided document the first reprint carries the void marker and every later one the
/// combined void-and-duplicate marker.</para>
/// </summary>
public sealed class ReprintOperation : GuardedOperation<ReprintRequest, ReprintOutcome>
{
    private readonly IReprintLog log;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly int freeCopies;

    public ReprintOperation(
        IReprintLog log, IIdGenerator ids, IClock clock, int freeCopies,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        this.log = log;
        this.ids = ids;
        this.clock = clock;
        this.freeCopies = freeCopies;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesReprint;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Sale;

    protected override Task<ReprintOutcome> ExecuteAsync(
        UserActor actor, ReprintRequest request, CancellationToken cancellationToken)
    {
        // The count is read before this copy is recorded, so it excludes the copy being made now.
        int priorCopies = log.CountFor(request.DocumentUid);
        // Copy 1 was the original print, so the first reprint (no prior reprints) is copy 2, and
        // with three prior reprints this one is copy 5.
        int copyNumber = priorCopies + 2;
        // With freeCopies 2, prior counts 0 and 1 are free and the third reprint (count 2) is
        // beyond the limit.
        bool beyond = priorCopies >= freeCopies;

        // Only copy 2 of a voided document gets the plain void marker; every later copy is
        // void-and-duplicate.
        ReceiptMarkerKind marker = request.IsVoided
            ? (copyNumber == 2 ? ReceiptMarkerKind.Void : ReceiptMarkerKind.VoidDuplicate)
            : ReceiptMarkerKind.Duplicate;

        // The same instant goes into both the log record and the outcome so the two always agree.
        var occurred = clock.Effective;
        log.Record(new ReprintRecord(ids.NewId(), request.DocumentUid, request.BusinessNumber,
            actor.UserUid, copyNumber, request.IsVoided, beyond, occurred));

        return Task.FromResult(new ReprintOutcome(copyNumber, marker, beyond, occurred));
    }
}
