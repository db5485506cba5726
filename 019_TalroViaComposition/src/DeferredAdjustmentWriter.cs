using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Core.Auditing;

namespace TalroVia.Composition;

/// <summary>
/// Resolves the adjustment writer on first use, for a consumer built before composition
/// has assembled it.
///
/// The serial intake is one of those consumers: handing it this deferral means the writer
/// is read at the first call rather than during composition.
/// </summary>
/// <remarks>
/// Every member forwards to the resolved writer, including
/// <see cref="AuditsWithinTransaction"/>, so the deferral reports the same as the writer
/// it stands for.
/// </remarks>
internal sealed class DeferredAdjustmentWriter : IAdjustmentWriter, IWritesAuditWithinTransaction
{
    private readonly Func<IAdjustmentWriter> resolve;

    public DeferredAdjustmentWriter(Func<IAdjustmentWriter> resolve)
    {
        // A null delegate is not rejected here; it fails with a NullReferenceException at first
        // use.
        this.resolve = resolve;
    }

    /// <summary>
    /// Reading this resolves the writer, so it throws if asked before composition has supplied one.
    /// </summary>
    public bool AuditsWithinTransaction =>
        Writer is IWritesAuditWithinTransaction inTransaction && inTransaction.AuditsWithinTransaction;

    /// <summary>
    /// The delegate is called on every member access, not cached, so each call sees whatever writer
    /// is current.
    /// </summary>
    private IAdjustmentWriter Writer =>
        resolve() ?? throw new InvalidOperationException(
            "The adjustment writer was read before ApplicationHost composed it. The serial " +
            "intake reaches the writer through this deferral precisely so that it is read at the " +
            "first call and never during composition.");

    public Task<TalroVia.Domain.Inventory.AdjustmentOutcome> ApplyAsync(Guid actorUid, Guid? registerUid, TalroVia.Domain.Inventory.NewAdjustment request, CancellationToken cancellationToken = default)
        => Writer.ApplyAsync(actorUid, registerUid, request, cancellationToken);

    public Task<TalroVia.Domain.Inventory.AdjustmentOutcome> VoidAsync(Guid actorUid, Guid? registerUid, AdjustmentVoidRequest request, CancellationToken cancellationToken = default)
        => Writer.VoidAsync(actorUid, registerUid, request, cancellationToken);

    public Task<SerialIntakeWrite> RegisterSerialsAsync(Guid actorUid, Guid? registerUid, SerialIntakePlan plan, CancellationToken cancellationToken = default)
        => Writer.RegisterSerialsAsync(actorUid, registerUid, plan, cancellationToken);

    public SerialIntakeWrite FindIntake(Guid clientKey) => Writer.FindIntake(clientKey);
}
