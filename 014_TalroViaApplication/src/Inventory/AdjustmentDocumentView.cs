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
    // A document can be voided only when it is neither voided already nor itself a void.
    public bool IsVoidable => !IsVoided && !IsVoid;
}
