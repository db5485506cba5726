namespace TalroVia.Presentation.Purchases;

using TalroVia.Application.Procurement;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

/// <summary>What the order says a line item is: what was asked for, what it
/// costs, and how the supplier sells it.</summary>
public sealed record ReceiptOrderBasis(
    Guid OrderLineUid,
    Quantity Ordered,
    Quantity AlreadyReceived,
    Money? OrderCost,
    WrittenPack Pack = default,
    Money? LineTotal = null)
{
    /// <summary>What is still owed on the line: the order, less what
    /// has been received against it.
    /// It is zero once it has all come, so a line whose supplier shorts
    /// on every drop is never offered what it has already had.</summary>
    public Quantity StillToCome =>
        AlreadyReceived >= Ordered
            ? Quantity.Zero(Ordered.Unit)
            : Ordered - AlreadyReceived;
}
