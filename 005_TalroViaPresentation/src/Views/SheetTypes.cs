using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>One column of the sheet: its header, group, width, alignment and editor.</summary>
[EditionFeature(Feature.Pos)]
public sealed record SheetColumn(string Header, string Group, double Width,
    SheetAlign Align, SheetEditor Editor, bool HeaderLocked,
    bool CapitaliseWords = false);

/// <summary>
/// A short text and tone shown against a row; RowBadge returns null where a row has none.
/// </summary>
[EditionFeature(Feature.Pos)]
public readonly record struct SheetBadge(string Text, SheetBadgeTone Tone);

/// <summary>One cell.</summary>
[EditionFeature(Feature.Pos)]
public readonly record struct SheetCell(string Text, SheetCellFlags Flags, string? Suffix = null);

/// <summary>An inclusive rectangle; either corner may be given first. A single
/// cell is 1x1.</summary>
[EditionFeature(Feature.Pos)]
public readonly record struct SheetRange(int Row1, int Column1, int Row2, int Column2)
{
    /// <summary>
    /// Top, Bottom, Left and Right normalise the corners, so a range dragged up or left reads the
    /// same as one dragged down or right.
    /// </summary>
    public int Top => Math.Min(Row1, Row2);
    public int Bottom => Math.Max(Row1, Row2);
    public int Left => Math.Min(Column1, Column2);
    public int Right => Math.Max(Column1, Column2);
    /// <summary>
    /// Inclusive on both ends, hence the plus one: rows 2 to 5 give a count of 4, and a single cell
    /// gives 1.
    /// </summary>
    public int RowCount => Bottom - Top + 1;
    public int ColumnCount => Right - Left + 1;

    public static SheetRange Single(int row, int column) => new(row, column, row, column);

    /// <summary>
    /// Works on the normalised edges, so the order the corners were given in never changes the
    /// answer.
    /// </summary>
    public bool Contains(int row, int column) =>
        row >= Top && row <= Bottom && column >= Left && column <= Right;
}

/// <summary>What the sheet needs to know, and nothing it does not.</summary>
[EditionFeature(Feature.Pos)]
public interface ISheetSource
{
    /// <summary>
    /// Invalidated and Reset are separate events, so a source can ask for a repaint or signal a
    /// wholesale change.
    /// </summary>
    event EventHandler? Invalidated;
    event EventHandler? Reset;

    int RowCount { get; }
    IReadOnlyList<SheetColumn> Columns { get; }
    int FrozenColumns { get; }
    string TitleHeader { get; }

    SheetRowKind RowKind(int row);
    string RowTitle(int row);
    SheetBadge? RowBadge(int row);
    bool RowTicked(int row);
    bool TitleLocked(int row);
    SheetCell Cell(int row, int column);

    /// <summary>The text an opened editor starts with. Default the cell's own text.</summary>
    string EditText(int row, int column) => Cell(row, column).Text;

    /// <summary>True only where a written title would be refused and the widget
    /// must say why. Default false, so a source that never refuses paints
    /// nothing.</summary>
    bool TitleRefused(int row) => false;

    /// <summary>Whether titles are capitalised word by word. Default off.</summary>
    bool TitleCapitalisesWords => false;

    /// <summary>Appends one row and reports whether it could. Default false.</summary>
    bool TryAddRow() => false;
}
