namespace TalroVia.Application.Sales;

/// <summary>
/// What <see cref="UndoHistory.Undo"/> and <see cref="UndoHistory.Redo"/> report.
/// </summary>
/// <remarks>
/// An <see cref="UndoOutcome.Applied"/> result also names what was REVERSED, so the
/// cashier's words can say "remove item" against a removal and "edit item" against an
/// edit — the two are told apart, and saying so is how
/// they stop pressing Undo hoping for the wrong one.
/// </remarks>
public readonly record struct UndoResult(UndoOutcome Outcome, SalesUndoAction Action);
