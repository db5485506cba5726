/*
 * Undoes a cart clear by restoring the snapshot taken before it, and redoes it by clearing the
 * cart again; both report success unconditionally.
 */
namespace TalroVia.Application.Sales;

public sealed class ClearCartUndoEntry : ICartUndoEntry
{
	private readonly CartSnapshot before;

	public ClearCartUndoEntry(CartSnapshot before)
	{
		ArgumentNullException.ThrowIfNull(before);

		this.before = before;
	}

	public SalesUndoAction Action => SalesUndoAction.ClearCart;

	public bool Undo(ISalesCart cart)
	{
		ArgumentNullException.ThrowIfNull(cart);
		cart.Restore(before);

		return true;
	}

	/// <summary>
	/// Counts the lines in the stored snapshot, not the cart's current lines.
	/// </summary>
	public int RestoredLineCount => before.LineCount;

	public bool Redo(ISalesCart cart)
	{
		ArgumentNullException.ThrowIfNull(cart);
		cart.Clear();

		return true;
	}
}
