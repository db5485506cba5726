using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The recovery list's row: one product at one location whose <b>current</b>
/// on-hand quantity is negative (an operator must be shown the
/// list and must never have it mutated on their behalf).
/// </summary>
/// <remarks>
/// An item-wise fold (the query:item UNION shape) of the ORIGIN ledger over
/// the QOH quantity codec, n=1 width (the same AS the 169-A
/// valuation widening reads): folding the QOH TEXT column instead (the
/// pre-divergence sign test) reads "negative" for a magnitude-zero row
/// "0.0000" alone — "-0.0000" byte-for-byte — which the ledger's exact-zero
/// storage invariant forbids but which a hand-edited row or a prior codec
/// bug could still carry. Same test under both folds for every other value,
/// by construction (the codec satisfies codec:law:compare).
/// 
/// Carries the evidence, not just a verdict, because an operator must be able
/// to <em>act</em> on what they are shown:
/// <list type="bullet">
/// <item><description><see cref="WentNegativeAt"/> ANSWERS "when?" — null
/// rides the schema's own NULL-only-when-never-went-negative convention.</description></item>
/// <item><description><see cref="Causes"/> — the movements that drove the
/// running balance negative, with the time each crossed it.</description></item>
/// </list>
/// </remarks>
/// <param name="ProductUid">Which product.</param>
/// <param name="LocationUid">Which counter — negative stock is per location, never a product total.</param>
/// <param name="OnHand">The negative quantity ON HAND now.</param>
/// <param name="WentNegativeAt">
/// Movement time of the movement whose running balance went negative; null iff
/// the ledger ITEM's QOH has never gone negative — including a row that went
/// negative and was <see cref="IStockProductPositions.Correct"/>ed away, which
/// keeps its <c>qty_on_hand_changed</c> evidence and so can never answer
/// "when?" truthfully. The schema enforces the iff;
/// the migration proves the implication direction.
/// </param>
/// <param name="Causes">Movements that drove the running balance non-positive, with the time each crossed it.</param>
public sealed record NegativePosition(
    Guid ProductUid,
    Guid LocationUid,
    Quantity OnHand,
    DateTimeOffset? WentNegativeAt,
    IReadOnlyList<NegativeCause> Causes);
