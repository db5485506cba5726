using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// What one integrity pass exposes beyond its bare count: the per-kind totals
/// and a sample of the findings.
/// </summary>
/// <param name="Totals">Every category's count.</param>
/// <param name="Findings">A sample of the findings.</param>
/// <param name="AccountsBelowZero">Accounts whose balance is below zero, or null when not checked.</param>
public sealed record BooksIntegrityReport(
    BooksCheckTrigger Trigger,
    BooksExamined Examined,
    bool InventoryCompared,
    long ReceiptsWaitingForBill,
    IReadOnlyDictionary<BooksDiscrepancy, int> Totals,
    IReadOnlyList<BooksFinding> Findings,
    IReadOnlyList<BooksAccountBelowZero>? AccountsBelowZero = null)
{
    /// <summary>No discrepancy of any kind was found.</summary>
    public bool IsClean => Totals.Values.All(static count => count == 0);

    /// <summary>Every discrepancy noticed this pass (across all kinds).</summary>
    public int TotalFindings => Totals.Values.Sum();
}

/// <summary>The owner's approval of one waiting card settlement, with the amount received.</summary>
public readonly record struct ApproveCardSettlement(Guid SettlementUid, Money? Received);

/// <summary>The owner's skip of one waiting card settlement.</summary>
public readonly record struct SkipCardSettlement(Guid SettlementUid);

/// <summary>Waiting card settlements plus recently posted ones.</summary>
public sealed record CardSettlementList(
    IReadOnlyList<CardSettlementRecord> Waiting,
    IReadOnlyList<CardSettlementRecord> Recent);

/// <summary>
/// Posts the owner's approval of a waiting card settlement with the received
/// amount the owner typed, routed through the settlement poster.
/// </summary>
public sealed class ApproveCardSettlementOperation(
    CardSettlementPoster poster,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : GuardedOperation<ApproveCardSettlement, CardSettlementOutcome>(audit, branchUid, registerUid, branchRole)
{
    private readonly CardSettlementPoster poster = poster ?? throw new ArgumentNullException(nameof(poster));

    /// <summary>
    /// Approving and skipping share one permission, so anyone who may post a settlement may also
    /// keep it out of the books.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.FinanceTransfer;
    /// <summary>
    /// Coordinator-only origination applies to approval and skip alike; viewing uses None, since it
    /// changes nothing.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>Refused while locked.</summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.CardSettlement;

    protected override Task<CardSettlementOutcome> ExecuteAsync(
        UserActor actor, ApproveCardSettlement request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The received amount may be null; how that case is handled rests with the poster, not
        // with this operation.
        return poster.PostAsync(
            request.SettlementUid, request.Received, actor.UserUid, cancellationToken);
    }
}

/// <summary>
/// The owner's "skip this row" — the settlement is marked skipped and does not
/// enter the books.
/// </summary>
public sealed class SkipCardSettlementOperation(
    ICardSettlementStore settlements,
    Func<DateOnly> businessDay,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : GuardedOperation<SkipCardSettlement, CardSettlementOutcome>(audit, branchUid, registerUid, branchRole)
{
    private readonly ICardSettlementStore settlements = settlements ?? throw new ArgumentNullException(nameof(settlements));
    /// <summary>
    /// The business day is read at skip time, not at construction, so a long-lived operation stamps
    /// the current day.
    /// </summary>
    private readonly Func<DateOnly> businessDay = businessDay ?? throw new ArgumentNullException(nameof(businessDay));

    protected override PermissionKey RequiredPermission => Permissions.FinanceTransfer;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.CardSettlement;

    protected override async Task<CardSettlementOutcome> ExecuteAsync(
        UserActor actor, SkipCardSettlement request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var record = settlements.Find(request.SettlementUid);
        // An unknown uid ends here with no audit entry and no store change; the empty uid and text
        // carry no meaning for this verdict.
        if (record is null) return new CardSettlementOutcome(CardSettlementVerdict.Unknown, Guid.Empty, string.Empty);
        // Skip returns false when the row is no longer waiting, so a second skip of the same
        // settlement reports NotWaiting and writes no audit entry.
        if (!settlements.Skip(record.Uid, actor.UserUid, businessDay()))
            return new CardSettlementOutcome(CardSettlementVerdict.NotWaiting, Guid.Empty, string.Empty);
        // The audit runs only after the store accepted the skip, so every audit entry matches a
        // row that really moved from waiting to skipped.
        await AuditAsync(
            actor, AuditAction.CardSettlementSkipped, AuditEntityType.CardSettlement, record.Uid,
            AuditValue.FromText(FormattableString.Invariant($"{record.CardAccountName}: sales of day {record.SaleDay.DayNumber}; status=waiting")),
            AuditValue.FromText(FormattableString.Invariant($"gross={record.Gross.ScaledUnits}; fee={record.Fee.ScaledUnits}; status=skipped")),
            cancellationToken).ConfigureAwait(false);
        // A successful skip reports Applied with no posted uid, since nothing entered the books.
        return new CardSettlementOutcome(CardSettlementVerdict.Applied, Guid.Empty, string.Empty);
    }
}

/// <summary>
/// Owner's view: what is still waiting to land and what was just posted.
/// </summary>
public sealed class ViewCardSettlementsOperation(
    ICardSettlementStore settlements,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<int, CardSettlementList>(
        audit, branchUid, registerUid, branchRole: null)
{
    private readonly ICardSettlementStore settlements = settlements ?? throw new ArgumentNullException(nameof(settlements));

    protected override PermissionKey RequiredPermission => Permissions.FinanceView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.CardSettlement;

    protected override Task<CardSettlementList> ExecuteAsync(
        UserActor actor, int request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The store calls are synchronous, so cancellation is checked once, before either list is
        // read.
        cancellationToken.ThrowIfCancellationRequested();
        // A request of zero or below still yields one recent row; 0 and -5 both become 1, while 20
        // stays 20.
        var recentTake = Math.Max(1, request);
        // Waiting and recent are read by two separate calls, so a row that changes between them
        // may appear in both lists or in neither.
        return Task.FromResult(new CardSettlementList(
            settlements.Waiting(),
            settlements.Recent(recentTake)));
    }
}
