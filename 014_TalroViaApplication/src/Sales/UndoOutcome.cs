namespace TalroVia.Application.Sales;

/// <summary>How one undo step on the sale being built ended.</summary>
public enum UndoOutcome
{
    /// <summary>
    /// The undo step changed the sale being built.
    /// </summary>
    Applied = 1,
    NothingToDo = 2,
    /// <summary>
    /// The sale is finalised, so nothing on it can be undone.
    /// </summary>
    RefusedFinalised = 3,
    RefusedNoLongerPossible = 4,
}
