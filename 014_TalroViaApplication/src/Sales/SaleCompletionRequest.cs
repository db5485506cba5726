using TalroVia.Application.Sales;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Undo is optional; a null value means the completion carries no undo history.
/// </summary>
public sealed record SaleCompletionRequest(SaleDraft Draft, ISalesCart Cart, UndoHistory? Undo = null);

/// <summary>
/// The receipt half of a committed sale, surfaced — never destructive. The sale
/// is already booked and may not be undone by a failed handoff, so the outcome is
/// carried in its own envelope: <see cref="Enqueued"/>/<see cref="JobUid"/> turn
/// on a successful queue admission (never a fabricated id), while
/// <see cref="Failure"/> names the one cause worth a shown sentence —
/// the source's own admitted failure ("Refresh the branch first", "This PC is not
/// registered for this store"), surfaced verbatim. A handoff with neither leaves
/// the screen to say only that no printed receipt is guaranteed.
/// </summary>
public readonly record struct SaleReceiptHandoff(
    bool Enqueued,
    Guid JobUid,
    string? TargetName,
    bool DrawerRequested,
    int UnrepresentableCharacters,
    Exception? Failure);
