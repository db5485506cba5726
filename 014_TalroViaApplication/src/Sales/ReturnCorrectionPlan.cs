using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Everything needed to correct a return by voiding it and recording its replacement, so the two land
/// together and the original's reversal is computed from its own cost layers.
/// </summary>
/// <remarks>
/// Re-stocking is a separate plan because it is not reversed with the sale: once the goods may have
/// been sold on, undoing credit-back means adjusting stock out again — a fresh, reasoned act.
/// </remarks>
public sealed record ReturnCorrectionPlan(
    ReturnDocument Original,
    string Reason,
    Guid UserUid,
    Guid ApproverUid,
    IReadOnlyList<StockMovementRequest> Reversal,
    ReturnDocument Replacement,
    IReadOnlyList<ReturnSettlement> Settlement,
    IReadOnlyList<ReturnRestock> Restock,
    ReturnWriteContext Context);

/// <summary>The original return was already replaced by a concurrent correction.</summary>
public sealed class ReturnCorrectionConflictException : InvalidOperationException
{
    /// <summary>
    /// Both constructors use the same message, so the wrapping form only adds the underlying store
    /// failure.
    /// </summary>
    public ReturnCorrectionConflictException() : base("The return was already replaced by another correction.") { }
    public ReturnCorrectionConflictException(Exception inner) : base("The return was already replaced by another correction.", inner) { }
}

/// <summary>
/// The store-side facts about a return that a verdict needs and that <see cref="ReturnDocument"/> does
/// not carry — whether it is part of an exchange, whether it issued store credit, and whether something
/// has already replaced it.
/// </summary>
/// <remarks>
/// Reading them is a query, and a query that runs while the clerk reviews the cart means a correction
/// cannot be given a consistent answer without doing the same query again. So the correction screen asks
/// once and sends the answer with the request.
/// </remarks>
public sealed record StoredReturnFacts(Guid SessionUid, bool IsExchange, bool IssuedStoreCredit,
    Guid ReplacedByReturnUid)
{
    /// <summary>
    /// Set through init, apart from the positional members, so a caller can leave it at its
    /// default.
    /// </summary>
    public Guid VoidedByUid { get; init; }
}
