using System;
using System.Collections.Generic;

using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

// STOCK transfers: commands the Transfer aggregate accepts. A command
// never carries a persisted entity — the orchestrator resolves the transfer and
// its lines first.

namespace TalroVia.Domain.Inventory;

/// <summary>Create a transfer between two locations.</summary>
[EditionFeature(Feature.StockTransfers)]
public sealed record NewTransfer(
    Guid SourceLocationUid,
    Guid DestinationLocationUid,
    string? Reference,
    string? Note,
    IReadOnlyList<TransferLineRequest> Lines)
{
    /// <summary>
    /// The positional Lines parameter is re-declared so a null list becomes an empty one; handlers
    /// always get a non-null list and never need a null check.
    /// </summary>
    public IReadOnlyList<TransferLineRequest> Lines { get; init; } = Lines ?? Array.Empty<TransferLineRequest>();

    /// <summary>
    /// Optional, set with an object initializer rather than the constructor; null means no approver
    /// is named at creation.
    /// </summary>
    public Guid? ApproverUid { get; init; }

    public Guid? ApprovalRuleUid { get; init; }
}

/// <summary>
/// Approve a pending transfer. Principalless — the command carries no identity.
/// </summary>
[EditionFeature(Feature.StockTransfers)]
public readonly record struct ApproveTransfer(Guid TransferUid, Guid? RuleUid);

/// <summary>Amend the editable document of a transfer not yet in transit (Pending/Approved).</summary>
[EditionFeature(Feature.StockTransfers)]
public sealed record AmendTransfer(Guid TransferUid, string? Reference, string? Note, IReadOnlyList<TransferLineRequest> Lines)
{
    /// <summary>
    /// Same null-to-empty rule as NewTransfer, so an amend that passes null gives an empty list,
    /// not null.
    /// </summary>
    public IReadOnlyList<TransferLineRequest> Lines { get; init; } = Lines ?? Array.Empty<TransferLineRequest>();
}

/// <summary>Cancel a transfer that has not yet shipped its stock.</summary>
[EditionFeature(Feature.StockTransfers)]
public readonly record struct CancelTransfer(Guid TransferUid, string? Reason);

/// <summary>Dispatch a prepared transfer: ship stock out of the source.</summary>
[EditionFeature(Feature.StockTransfers)]
public sealed record DispatchPreparedTransfer(Guid TransferUid, IReadOnlyList<TransferDispatchLine> Lines)
{
    /// <summary>
    /// A null dispatch list becomes empty, so a dispatch with no lines reaches the aggregate as
    /// zero lines rather than null.
    /// </summary>
    public IReadOnlyList<TransferDispatchLine> Lines { get; init; } = Lines ?? Array.Empty<TransferDispatchLine>();
}

/// <summary>One line to dispatch: the transfer line and how much actually shipped.</summary>
[EditionFeature(Feature.StockTransfers)]
public readonly record struct TransferDispatchLine(Guid LineUid, Quantity Dispatched, Guid? BatchUid = null);

/// <summary>One line to receive: how much actually arrived and how shortfall/overage is disposed.</summary>
[EditionFeature(Feature.StockTransfers)]
public readonly record struct TransferReceiptLine(Guid LineUid, Quantity Received, ShortfallDisposition Disposition, string? DiscrepancyReason);
