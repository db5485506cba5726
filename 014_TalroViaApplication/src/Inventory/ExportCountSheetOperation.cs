using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Writes one frozen snapshot of a count as the row-per-product file the counter walks with.
/// Gated by <c>inventory.count.enter</c> — a read-adjacent permission — and blocked while the session
/// is locked. Export is <see cref="OriginationClass.None"/>: the file is a copy of an existing record,
/// never demand.</summary>
[EditionFeature(Feature.StockCount)]
public sealed class ExportCountSheetOperation
    : GuardedOperation<Guid, CountExportOutcome>
{
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public ExportCountSheetOperation(
        IStockCountStore counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryCountEnter;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<CountExportOutcome> ExecuteAsync(
        UserActor actor,
        Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An unknown count is refused before anything is read or written, so no audit record is
        // written for it here.
        StockCount? count = counts.Find(request);
        if (count is null)
        {
            return CountExportOutcome.Refused(CountExportVerdict.UnknownCount);
        }

        // Disclosure is decided here, against the ACTOR's permission, not against anything the caller
        // passed. The store would otherwise have to trust its caller.
        bool disclosed = actor.Permissions.Has(Permissions.InventoryCountReview);
        // The store shapes the sheet to the flag it is given, and the file is written from
        // export.Disclosed rather than the local flag, so file and audit always agree with what
        // the store returned.
        CountSheetExport export = counts.SheetForExport(request, disclosed);
        // A count with no lines yields no file at all, so a counter never walks with an empty
        // sheet.
        if (export.Sheet.Count == 0)
        {
            return CountExportOutcome.Refused(CountExportVerdict.NothingToCount);
        }

        string text = CountSheetFile.Write(export.Sheet, export.Disclosed);

        // The audit record is written after the file text is built but before it is returned. If
        // the write throws, the caller never receives the sheet.
        await audit.WriteAsync(
            new AuditEvent
            {
                Action = AuditAction.DataExported,
                EntityType = AuditEntityType.StockCount,
                EntityUid = count.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant(
                    $"export {count.DocumentNumber} lines={export.Sheet.Count} expected={export.Disclosed}")),
            },
            cancellationToken).ConfigureAwait(false);

        // The line count and disclosure flag go back with the text, so the caller can report them
        // without re-reading the file.
        return new CountExportOutcome(
            CountExportVerdict.Exported, text, export.Sheet.Count, export.Disclosed);
    }
}
