using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>One stock line of a row: the Batch it concerns (null for none), Loaded is what it holds now and Delta what it adds, with the reason and any remembered pack counts.</summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed record BulkEditStockEntry(
    Guid? Batch,
    Quantity Loaded,
    Quantity Delta,
    MovementReason Reason,
    BulkEditPackMemory? Packs = null,
    bool ReasonPicked = false)
{
    /// <summary>
    /// Settable, unlike the positional values, so a verdict can be set on a line after it is made.
    /// </summary>
    public BulkEditVerdict Verdict { get; set; }
}

/// <summary>The pack counts and the loose units remembered for a stock line.</summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed record BulkEditPackMemory(IReadOnlyList<long> Counts, long LooseScaled);

// ---- edits and undo ----

/// <summary>One cell changing: the row, the column spec, the value, the typed text where there is one, the refusal the app gave (null while it was accepted) and whether the value was filled in rather than typed.</summary>
[EditionFeature(Feature.BulkEdit)]
internal readonly record struct BulkEditCellEdit(
    int Row,
    int Spec,
    BulkEditValue Value,
    string? Raw = null,
    BulkEditRefusalReason? Error = null,
    bool Filled = false);

/// <summary>What editing (or removing) cells made of.</summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed class BulkEditEditOutcome
{
    /// <summary>Cells that took the edit.</summary>
    public int Landed { get; set; }

    /// <summary>
    /// Counts apart from Landed; a cell that is locked is counted here.
    /// </summary>
    public int Locked { get; set; }

    /// <summary>
    /// Cells the app refused, counted apart from Landed.
    /// </summary>
    public int Refused { get; set; }

    /// <summary>
    /// A count of rows, not of cells.
    /// </summary>
    public int RowsLeft { get; set; }

    public int NoSource { get; set; }
}

/// <summary>One cell's state before and after a step of edits.</summary>
[EditionFeature(Feature.BulkEdit)]
internal readonly record struct BulkEditCellDelta(int Row, int Spec, BulkEditCellState Before, BulkEditCellState After);

/// <summary>A row's stock lines as they were and as they are now, so undo puts them back as they were.</summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed record BulkEditStockDelta(
    int Row,
    List<BulkEditStockEntry> Before,
    List<BulkEditStockEntry> After);

/// <summary>A value of a row's column as it was and as it is now, so undo puts it back.</summary>
[EditionFeature(Feature.BulkEdit)]
internal readonly record struct BulkEditLoadedDelta(
    int Row,
    BulkEditColumnKey Key,
    BulkEditValue Before,
    BulkEditValue After);

/// <summary>One step of edits, undone and redone as one: the cells it changed, the stock lines it replaced and the values it loaded, each as it was and as it now is.</summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed class BulkEditUndoStep
{
    /// <summary>
    /// Each entry keeps the cell's state before and after, so undo restores Before and redo
    /// restores After.
    /// </summary>
    public List<BulkEditCellDelta> Cells { get; } = new();

    /// <summary>
    /// Each entry holds a row's whole list of stock lines before and after, so undo swaps the list
    /// back as a whole rather than line by line.
    /// </summary>
    public List<BulkEditStockDelta> Stock { get; } = new();

    /// <summary>
    /// Loaded column values before and after the step, restored the same way as cells.
    /// </summary>
    public List<BulkEditLoadedDelta> Loaded { get; } = new();

    /// <summary>
    /// Empty only when all three lists are empty; a step that changed nothing in any of them is
    /// empty.
    /// </summary>
    public bool IsEmpty => Cells.Count == 0 && Stock.Count == 0 && Loaded.Count == 0;
}
