/*
 * Two read-only guarded operations over the batch trace store: one looks up the consignments
 * matching a box or batch number, and the other reads the full back-trace of one batch by its
 * identifier. Each subclasses GuardedOperation and only declares its settings to the base:
 * InventoryView permission, no origination class, blocked while locked, and Report as the refused
 * entity type. Each then answers synchronously from the store and wraps the result in a completed
 * task. Both pass the audit writer, branch and optional register straight to the base constructor.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The consignments one box or batch reference names.
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public sealed class FindConsignmentsOperation :
    GuardedOperation<string, IReadOnlyList<BatchTraceCandidate>>
{
    /// <summary>
    /// Checked non-null in the constructor, so ExecuteAsync calls it without a guard.
    /// </summary>
    private readonly IBatchTraceStore traces;

    /// <inheritdoc cref="FindConsignmentsOperation"/>
    public FindConsignmentsOperation(
        IBatchTraceStore traces,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid = null)
        : base(audit, branchUid, registerUid)
    {
        // Throws before the field is assigned, so a missing store fails at construction rather
        // than at the first lookup.
        ArgumentNullException.ThrowIfNull(traces);
        this.traces = traces;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <inheritdoc />
    protected override Task<IReadOnlyList<BatchTraceCandidate>> ExecuteAsync(
        UserActor actor,
        string request,
        CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<BatchTraceCandidate>>(
            this.traces.FindByNumber(request ?? string.Empty));
}

/// <summary>
/// The back-trace of one batch, by its identifier.
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public sealed class TraceBatchOperation : GuardedOperation<Guid, BatchTrace>
{
    /// <summary>
    /// The same store type as the search operation, read here by batch identifier rather than by
    /// number.
    /// </summary>
    private readonly IBatchTraceStore traces;

    /// <inheritdoc cref="TraceBatchOperation"/>
    public TraceBatchOperation(
        IBatchTraceStore traces,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid = null)
        : base(audit, branchUid, registerUid)
    {
        // Same guard as the search operation: a null store is rejected before any request can
        // reach ExecuteAsync.
        ArgumentNullException.ThrowIfNull(traces);
        this.traces = traces;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <inheritdoc />
    protected override Task<BatchTrace> ExecuteAsync(
        UserActor actor,
        Guid request,
        CancellationToken cancellationToken) =>
        Task.FromResult(this.traces.Read(request));
}
