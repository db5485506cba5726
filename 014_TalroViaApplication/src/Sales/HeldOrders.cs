/*
 * Defines the value types that describe held orders and a service that groups the hold, resume and
 * discard operations over one shared held-order store. The constructor checks its required
 * dependencies for null, then gives each operation only the dependencies it takes. Only resume
 * gets the optional arbiter. The store is also exposed directly for queries.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public readonly record struct HeldOrderOwner(int DeviceOrdinal, long InstallEpoch)
{
    /// <summary>
    /// An epoch of zero or below counts as unknown.
    /// </summary>
    public bool EpochUnknown => InstallEpoch <= 0;

    /// <summary>
    /// The ordinal must always match, but the epoch is compared only when known. For example, owner
    /// (3, 0) is held by (3, 42), while owner (3, 7) is not.
    /// </summary>
    public bool IsHeldBy(int ordinal, long epoch)
        => DeviceOrdinal == ordinal && (EpochUnknown || InstallEpoch == epoch);
}

public sealed record HeldOrderSummary(
    Guid Uid,
    string Reference,
    string Name,
    string CustomerName,
    int LineCount,
    Money Total,
    Guid HeldByUid,
    DateTimeOffset HeldAtUtc,
    Guid? ClaimedByUid,
    FoodServiceOrderType? OrderType = null,
    HeldOrderOwner Owner = default,
    long ClaimFence = 0);

public readonly record struct HeldOrderReference(
    SequenceIssueVerdict Verdict,
    string Value)
{
    /// <summary>
    /// A refusal carries an empty Value next to the refusing verdict.
    /// </summary>
    public static HeldOrderReference Refused(SequenceIssueVerdict verdict)
        => new(verdict, string.Empty);
}

public readonly record struct HeldOrderOutcome(
    HeldOrderVerdict Verdict,
    HeldOrderSummary? Summary,
    Guid ClaimedByUid);

public readonly record struct NewHeldOrder(string? Name);
public readonly record struct ResumeHeldOrder(
    Guid Uid,
    Func<CartStateProjection, bool> Restore);
public readonly record struct DiscardHeldOrder(
    Guid Uid,
    string? Reason);

public sealed class HeldOrderService
{
    public HeldOrderService(
        IHeldOrderStore held,
        IIdGenerator ids,
        IClock clock,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Func<bool> nameRequired,
        IHeldOrderArbiter? arbiter = null)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(nameRequired);

        Hold = new HoldOrderOperation(
            held, ids, audit, branchUid, registerUid, nameRequired);
        // The arbiter passes through even when null.
        Resume = new ResumeHeldOrderOperation(
            held, clock, audit, branchUid, registerUid, arbiter);
        Discard = new DiscardHeldOrderOperation(
            held, audit, branchUid, registerUid);
        Orders = held;
    }

    public HoldOrderOperation Hold { get; }
    public ResumeHeldOrderOperation Resume { get; }
    public DiscardHeldOrderOperation Discard { get; }
    public IHeldOrderStore Orders { get; }
}
