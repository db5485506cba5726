namespace TalroVia.Application.Sales;

/// <summary>
/// Ctrl+Z and Ctrl+Shift+Z as an action on the cart, so the keys and the cart menu call the
/// same thing rather than each naming its own reachable path.
/// </summary>
public interface ICartUndoEntry
{
    /// <summary>The action this entry stands for.</summary>
    SalesUndoAction Action { get; }

    /// <summary>
    /// Undo the most recent change on the given cart. False when there is nothing to take back,
    /// which the caller says rather than showing the same toast as if something had been taken back.
    /// </summary>
    bool Undo(ISalesCart cart);

    /// <summary>Redo the change the last <see cref="Undo"/> took back. False when there is none.</summary>
    bool Redo(ISalesCart cart);
}
