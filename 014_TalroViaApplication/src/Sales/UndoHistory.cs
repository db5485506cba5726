using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>
/// The cart's undo history: what Undo and Redo pop, and what <see cref="Clear"/> wipes
/// after the sale is saved.
/// </summary>
/// <remarks>
/// <para>
/// Both stacks live here while a sale is in progress. Pushing a new step empties the
/// redo stack — once the cashier changes direction, the undone steps cannot come back.
/// A step undone is a step that cannot be replayed out of order: a quantity change on a
/// line that no longer exists makes no sense.
/// </para>
/// <para>
/// The stack holds twenty steps, the depth the product owner set.
/// </para>
/// <para>
/// When a push would take the stack past that depth, the OLDEST step is discarded.
/// The cashier cannot undo a line they added half an hour ago; they can undo the one
/// they added two seconds ago, and this is built for them, not the auditor.
/// </para>
/// </remarks>
public sealed class UndoHistory
{
    /// <summary>The deepest the undo stack may grow.</summary>
    public const int MinimumDepth = 20;

    private readonly List<ICartUndoEntry> undoable = [];
    private readonly List<ICartUndoEntry> redoable = [];

    /// <summary>How many edits can currently be undone.</summary>
    public int Depth => undoable.Count;

    /// <summary>How many undone edits can currently be redone.</summary>
    public int RedoDepth => redoable.Count;

    /// <summary>The <see cref="SalesUndoAction"/> the next Undo would reverse, or <c>null</c>.</summary>
    public SalesUndoAction? NextUndo =>
        undoable.Count == 0 ? default(SalesUndoAction?) : undoable[^1].Action;

    /// <summary>Records a step just taken, emptying the redo stack.</summary>
    public void Push(ICartUndoEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        undoable.Add(entry);
        // Redo is emptied on every push, since an undone step replayed after a new edit could act
        // on lines that have changed.
        redoable.Clear();

        // Past twenty, the oldest step goes, not the newest: the 21st push drops index 0, so the
        // last twenty edits stay undoable. Count is at most 21 here, so one removal suffices.
        if (undoable.Count > MinimumDepth)
        {
            undoable.RemoveAt(0);
        }
    }

    /// <summary>
    /// Takes back the last step. A refusal is not an error — the action simply did
    /// not happen and the answer is plain.
    /// </summary>
    public UndoResult Undo(ISalesCart cart)
    {
        ArgumentNullException.ThrowIfNull(cart);

        if (cart.IsFinalised)
        {
            // A finalised cart refuses before the stacks are touched, so nothing is popped;
            // the default action only fills the field, as there is no entry to name.
            return new UndoResult(UndoOutcome.RefusedFinalised, default(SalesUndoAction));
        }

        if (undoable.Count == 0)
        {
            return new UndoResult(UndoOutcome.NothingToDo, default(SalesUndoAction));
        }

        var entry = undoable[^1];
        // The entry is popped before it is tried, so a step that cannot be undone is gone from
        // both stacks and Undo cannot keep failing on it.
        undoable.RemoveAt(undoable.Count - 1);

        // On refusal the entry is not moved to redo; the result still names its action so the
        // cashier sees what could not be reversed.
        if (!entry.Undo(cart))
        {
            return new UndoResult(UndoOutcome.RefusedNoLongerPossible, entry.Action);
        }

        redoable.Add(entry);
        return new UndoResult(UndoOutcome.Applied, entry.Action);
    }

    /// <summary>Puts back the last undone step.</summary>
    public UndoResult Redo(ISalesCart cart)
    {
        ArgumentNullException.ThrowIfNull(cart);

        if (cart.IsFinalised)
        {
            return new UndoResult(UndoOutcome.RefusedFinalised, default(SalesUndoAction));
        }

        if (redoable.Count == 0)
        {
            return new UndoResult(UndoOutcome.NothingToDo, default(SalesUndoAction));
        }

        var entry = redoable[^1];
        // Popped before the attempt, like Undo: a failed redo drops the step rather than leaving
        // it to be retried.
        redoable.RemoveAt(redoable.Count - 1);

        if (!entry.Redo(cart))
        {
            return new UndoResult(UndoOutcome.RefusedNoLongerPossible, entry.Action);
        }

        // Adding straight to undoable skips Push, so redo keeps its remaining steps and the depth
        // cap is not applied.
        undoable.Add(entry);
        return new UndoResult(UndoOutcome.Applied, entry.Action);
    }

    /// <summary>Wipes both stacks. Only once a sale or return is safely on the books.</summary>
    public void Clear()
    {
        undoable.Clear();
        redoable.Clear();
    }
}
