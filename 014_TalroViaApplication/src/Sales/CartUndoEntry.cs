using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The base of every cart undo record: bound to the one cart it was recorded on, and refusing to run
/// against any other.
/// </summary>
public abstract class CartUndoEntry : ICartUndoEntry
{
    protected CartUndoEntry(SalesCart cart)
    {
        ArgumentNullException.ThrowIfNull(cart);
        this.Owner = cart;
    }

    /// <summary>The kind of mutation this entry records.</summary>
    public abstract SalesUndoAction Action { get; }

    /// <summary>The cart this entry was recorded on.</summary>
    protected SalesCart Owner { get; }

    /// <inheritdoc/>
    public bool Undo(ISalesCart cart)
    {
        // The cart is checked before anything runs, so a mismatched cart throws and the other cart
        // is never touched.
        this.Require(cart);
        return this.Reverse();
    }

    /// <inheritdoc/>
    public bool Redo(ISalesCart cart)
    {
        this.Require(cart);
        return this.Reapply();
    }

    /// <summary>
    /// Only reached once Require has confirmed the cart is Owner, so overrides may use Owner
    /// without further checks.
    /// </summary>
    protected abstract bool Reverse();

    protected abstract bool Reapply();

    /// <summary>Whether the cart changed under the gesture.</summary>
    protected static bool Applied(CartOperationResult result) => result.Changed;

    /// <summary>Whether the line is gone afterwards - removed now, or already not there.</summary>
    protected static bool Removed(CartOperationResult result)
        => Applied(result) || result.Outcome == CartOperationOutcome.RefusedNoSuchLine;

    /// <summary>
    /// Identity, not equality, decides ownership: a second cart in the same state is still refused,
    /// so an entry only ever acts on the cart it was recorded against.
    /// </summary>
    private void Require(ISalesCart cart)
    {
        ArgumentNullException.ThrowIfNull(cart);
        if (!ReferenceEquals(cart, this.Owner))
        {
            // Thrown instead of returning false, so the caller cannot treat a cross-cart call as a
            // merely refused step.
            throw new ArgumentException(
                "This undo entry belongs to a different cart. Applying it here would move a line between two cashiers' sales with nothing to say it had happened (POS-386).",
                nameof(cart));
        }
    }
}

/// <summary>Adding a line. Undo removes it again; redo re-adds it at the end of the cart.</summary>
public sealed class AddLineUndoEntry(SalesCart cart, CartLineInput line) : CartUndoEntry(cart)
{
    /// <summary>
    /// Undo counts a line that is already gone as removed, so repeating the undo still reports
    /// true. Redo appends at the current Lines.Count, which is not the original position if other
    /// lines were added since.
    /// </summary>
    private readonly CartLineInput line = line ?? throw new ArgumentNullException(nameof(line));

    /// <inheritdoc/>
    public override SalesUndoAction Action => SalesUndoAction.AddLine;

    /// <inheritdoc/>
    protected override bool Reverse() => Removed(this.Owner.RemoveLine(this.line.Id, mayDropBillDiscount: false));

    /// <inheritdoc/>
    protected override bool Reapply() => Applied(this.Owner.ReinsertLine(this.line, this.Owner.Lines.Count));
}

/// <summary>Removing a line. Undo re-inserts the recorded line at the recorded position; redo removes it
/// again.</summary>
public sealed class RemoveLineUndoEntry(SalesCart cart, CartLineInput line, int index) : CartUndoEntry(cart)
{
    private readonly CartLineInput line = line ?? throw new ArgumentNullException(nameof(line));
    /// <summary>
    /// The index is the line's position when it was removed. Undo reinserts at that index even if
    /// the cart has grown or shrunk since.
    /// </summary>
    private readonly int index = index;

    /// <inheritdoc/>
    public override SalesUndoAction Action => SalesUndoAction.RemoveLine;

    /// <inheritdoc/>
    protected override bool Reverse() => Applied(this.Owner.ReinsertLine(this.line, this.index));

    /// <inheritdoc/>
    protected override bool Reapply() => Removed(this.Owner.RemoveLine(this.line.Id, mayDropBillDiscount: false));
}

/// <summary>SET-PRICE. Each direction passes its stored approver back for the cart to verify.</summary>
public sealed class ChangePriceUndoEntry(
    SalesCart cart,
    long lineId,
    Money before,
    Money after,
    Guid? beforeApprover = null,
    Guid? afterApprover = null) : CartUndoEntry(cart)
{
    /// <summary>
    /// Undo sends the before price with beforeApprover and redo sends the after price with
    /// afterApprover, so each direction is checked against the approver that authorised that price.
    /// </summary>
    private readonly long lineId = lineId;
    private readonly Money before = before;
    private readonly Money after = after;
    private readonly Guid? beforeApprover = beforeApprover;
    private readonly Guid? afterApprover = afterApprover;

    /// <inheritdoc/>
    public override SalesUndoAction Action => SalesUndoAction.ChangePrice;

    /// <inheritdoc/>
    protected override bool Reverse() => Applied(this.Owner.SetLinePrice(this.lineId, this.before, this.beforeApprover));

    /// <inheritdoc/>
    protected override bool Reapply() => Applied(this.Owner.SetLinePrice(this.lineId, this.after, this.afterApprover));
}

/// <summary>SET-LINE-DISCOUNT. The `none` discount is just `ManualDiscount.None` - the reverse call
/// installs it like any other.</summary>
public sealed class ApplyDiscountUndoEntry : CartUndoEntry
{
    private readonly long lineId;
    private readonly ManualDiscount before;
    private readonly ManualDiscount after;
    private readonly Guid? beforeApprover;
    private readonly Guid? afterApprover;

    /// <summary>SET-LINE-DISCOUNT. The `none` discount is just `ManualDiscount.None` - the reverse call
    /// installs it like any other.</summary>
    public ApplyDiscountUndoEntry(
        SalesCart cart,
        long lineId,
        ManualDiscount before,
        ManualDiscount after,
        Guid? beforeApprover = null,
        Guid? afterApprover = null) : base(cart)
    {
        // With no approver, Put sets the discount under the cashier's own authority. With one,
        // authority is withheld and the cart must accept the approver instead.
        this.lineId = lineId;
        this.before = before;
        this.after = after;
        this.beforeApprover = beforeApprover;
        this.afterApprover = afterApprover;
    }

    /// <inheritdoc/>
    public override SalesUndoAction Action => SalesUndoAction.ApplyDiscount;

    /// <inheritdoc/>
    protected override bool Reverse() => Applied(this.Put(this.before, this.beforeApprover));

    /// <inheritdoc/>
    protected override bool Reapply() => Applied(this.Put(this.after, this.afterApprover));

    /// <summary>A stored approver is passed back for the cart to verify; without one the edit counts as
    /// within the cashier's own authority.</summary>
    private CartOperationResult Put(ManualDiscount discount, Guid? approver) => approver is { } id
        ? this.Owner.SetLineDiscount(this.lineId, discount, belowMinimumApprovedBy: id)
        : this.Owner.SetLineDiscount(this.lineId, discount, belowMinimumApprovedBy: null);
}

/// <summary>SET-INVOICE-DISCOUNT - the cart's invoice gesture has no approver or ceiling parameter.</summary>
public sealed class ApplyInvoiceDiscountUndoEntry(SalesCart cart, ManualDiscount before, ManualDiscount after)
    : CartUndoEntry(cart)
{
    /// <summary>
    /// Both values go straight back to SetInvoiceDiscount, so the cart applies no approval check to
    /// either direction.
    /// </summary>
    private readonly ManualDiscount before = before;
    private readonly ManualDiscount after = after;

    /// <inheritdoc/>
    public override SalesUndoAction Action => SalesUndoAction.ApplyInvoiceDiscount;

    /// <inheritdoc/>
    protected override bool Reverse() => Applied(this.Owner.SetInvoiceDiscount(this.before));

    /// <inheritdoc/>
    protected override bool Reapply() => Applied(this.Owner.SetInvoiceDiscount(this.after));
}

/// <summary>SET-QUANTITY, without an approver. A reverse or reapply the cart refuses returns false with
/// nothing changed.</summary>
public sealed class ChangeQuantityUndoEntry(SalesCart cart, long lineId, decimal before, decimal after)
    : CartUndoEntry(cart)
{
    /// <summary>
    /// Both directions pass no approver and withinAuthority false, so a quantity the cart requires
    /// approval for cannot be restored through this entry.
    /// </summary>
    private readonly long lineId = lineId;
    private readonly decimal before = before;
    private readonly decimal after = after;

    /// <inheritdoc/>
    public override SalesUndoAction Action => SalesUndoAction.ChangeQuantity;

    /// <inheritdoc/>
    protected override bool Reverse() => Applied(this.Owner.SetQuantity(this.lineId, this.before, negativeStockApprovedBy: null));

    /// <inheritdoc/>
    protected override bool Reapply() => Applied(this.Owner.SetQuantity(this.lineId, this.after, negativeStockApprovedBy: null));
}
