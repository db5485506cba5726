using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>One movement in the back-trace, named rather than numbered.</summary>
[EditionFeature(Feature.InventoryTracking)]
public readonly record struct BatchMovement(
    DateOnly BusinessDay,
    MovementReason Reason,
    string LocationName,
    Quantity QuantityDelta,
    string DocumentNumber,
    string CustomerName);

/// <summary>Where a batch stands at one location.</summary>
[EditionFeature(Feature.InventoryTracking)]
public readonly record struct BatchRemaining(string LocationName, Quantity Quantity);

/// <summary>
/// One human correction to stock that touched this batch: who made it, who
/// approved it, why, and the facts it changed.
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public readonly record struct BatchOverrideEntry(
    BatchOverrideKind Kind,
    DateTimeOffset OccurredAtUtc,
    Guid ActorUid,
    Guid? ApproverUid,
    string Reason,
    BatchOverrideFacts Facts);

/// <summary>
/// Every movement that ever touched one batch, with where it remains now.
/// </summary>
[EditionFeature(Feature.InventoryTracking)]
public sealed record BatchTrace(
    BatchTraceCandidate Consignment,
    BatchOrigin Origin,
    IReadOnlyList<BatchMovement> Movements,
    IReadOnlyList<BatchRemaining> Remaining,
    IReadOnlyList<BatchOverrideEntry> Overrides);
