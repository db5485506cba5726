using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;

namespace TalroVia.Domain.Inventory;

/// <summary>A transfer document moving stock from one location to another.</summary>
[EditionFeature(Feature.InventoryMultiLocation)]
public sealed record StockTransfer(
    System.Guid Uid,
    string DocumentNumber,
    System.Guid SourceLocationUid,
    System.Guid DestinationLocationUid,
    System.Guid? InTransitLocationUid,
    TransferStatus Status,
    string? Reference,
    string? Note,
    System.DateTimeOffset? DispatchedAt,
    System.DateTimeOffset? ReceivedAt,
    IReadOnlyList<TransferLine> Lines)
{
    // --- Approval workflow ---

    /// <summary>Who created the transfer.</summary>
    public System.Guid? RequestedByUid { get; init; }

    /// <summary>When the transfer was created.</summary>
    public System.DateTimeOffset? RequestedAt { get; init; }

    /// <summary>The person who approved it.</summary>
    public System.Guid? ApproverUid { get; init; }

    /// <summary>When it was approved.</summary>
    public System.DateTimeOffset? ApprovedAt { get; init; }

    /// <summary>The threshold rule the transfer was approved under, if a rule was in force.</summary>
    public System.Guid? ApprovalRuleUid { get; init; }

    // --- Who did each step ---

    /// <summary>The person who dispatched the transfer — moved its stock out.</summary>
    public System.Guid? DispatchedByUid { get; init; }

    /// <summary>The person who received it — moved its stock in.</summary>
    public System.Guid? ReceivedByUid { get; init; }

    /// <summary>The person who cancelled it.</summary>
    public System.Guid? CancelledByUid { get; init; }

    /// <summary>When it was cancelled.</summary>
    public System.DateTimeOffset? CancelledAt { get; init; }

    /// <summary>Why it was cancelled.</summary>
    public string? CancellationReason { get; init; }

    /// <summary>The transfer's lines. Defaults to an empty list when none is given
    /// so a freshly-composed draft is not null.</summary>
    public IReadOnlyList<TransferLine> Lines { get; init; } = Lines ?? System.Array.Empty<TransferLine>();

    /// <summary>
    /// Still has something to do for the operator: stock in transit waiting to be
    /// received, or a line whose shortfall has not been decided on.
    /// </summary>
    public bool IsOpen =>
        Status is TransferStatus.InTransit or TransferStatus.PartiallyReceived
        && Lines.Any(line => !line.Shortfall.IsZero || !line.IsReceived);

    /// <summary>Whether the transfer is still in a status before dispatch.</summary>
    public bool IsPending => TransferLifecycle.IsBeforeDispatch(Status);
}

/// <summary>One requested line, before the service has resolved stock on it.</summary>
[EditionFeature(Feature.InventoryMultiLocation)]
public readonly record struct TransferLineRequest(
    System.Guid ProductUid,
    TalroVia.Core.Quantities.Quantity Quantity,
    System.Guid? BatchUid = null,
    IReadOnlyList<System.Guid>? SerialUids = null);

/// <summary>A transfer to compose, not yet drawn from its source.</summary>
[EditionFeature(Feature.InventoryMultiLocation)]
public sealed record NewTransferDocument(
    System.Guid SourceLocationUid,
    System.Guid DestinationLocationUid,
    TransferOrigin Origin,
    string? Reference,
    string? Note,
    IReadOnlyList<TransferLineRequest> Lines)
{
    /// <summary>The requested lines. Defaults to an empty list when none is given
    /// so a freshly-composed draft is not null.</summary>
    public IReadOnlyList<TransferLineRequest> Lines { get; init; } = Lines ?? System.Array.Empty<TransferLineRequest>();
}
