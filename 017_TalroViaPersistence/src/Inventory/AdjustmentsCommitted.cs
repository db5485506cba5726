using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// What committing a batch of adjustment documents came to: one outcome per document in batch
/// order, or the refusal that landed none of them, naming the document, its line and what was
/// available there.
/// </summary>
internal sealed record AdjustmentsCommitted(
    IReadOnlyList<AdjustmentOutcome> Outcomes,
    AdjustmentVerdict? Refused,
    int Document,
    int Line,
    Quantity? Available);
