using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

// Pattern      : read model. One stock-adjustment document as listed for review, with its
//                reversal links in both directions.
// Concurrency  : immutable.
// State        : stateless record.
// Depends on   : MovementReason.
public sealed partial record AdjustmentDocumentView(
    Guid Uid,
    string DocumentNumber,
    Guid LocationUid,
    MovementReason Reason,
    string Note,
    DateTimeOffset OccurredAtUtc,
    int LineCount,
    Guid? ReversesUid,
    Guid? ReversedByUid)
{
    /// <summary>A later document reversed this one.</summary>
    public bool IsVoided => ReversedByUid is not null;

    /// <summary>This document is itself the reversal of another.</summary>
    public bool IsVoid => ReversesUid is not null;

    // A document can be voided only when it is neither voided already nor itself a void.
    public bool IsVoidable => !IsVoided && !IsVoid;
}
