using Avalonia;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>The reply when the user picks options — the qualified row numbers typed
/// (first..last, order as typed) and its title. <paramref name="Start"/> /
/// <paramref name="End"/> come from the text cell itself (its column's Start/End).</summary>
[EditionFeature(Feature.SheetView)]
public sealed record SheetSuggestions(int Start, int End, IReadOnlyList<string> Names, string Suffix);

/// <summary>An editor's value was applied to the model. When <see cref="Range"/> is
/// non-null it names the cells to enqueue (every target of a multi-cell / fill-down
/// edit); when null the single addressed cell is. <see cref="Untouched"/> flags a
/// Tab/Enter commit of the editor exactly as the cell opened (no keystrokes, empty
/// primary value).</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetEditCommittedEventArgs : EventArgs
{
    public SheetEditCommittedEventArgs(int row, int column, string text, SheetRange? range, bool untouched)
    {
        Row = row; Column = column; Text = text; Range = range; Untouched = untouched;
    }

    public int Row { get; }
    public int Column { get; }
    public string Text { get; }
    /// <summary>
    /// Null means only the cell at Row and Column is enqueued; when set, every cell of a multi-cell
    /// or fill-down edit is enqueued, not just the addressed one.
    /// </summary>
    public SheetRange? Range { get; }
    /// <summary>
    /// True only for a Tab or Enter commit with no keystrokes and an empty primary value, so the
    /// host can tell it apart from a deliberate clear.
    /// </summary>
    public bool Untouched { get; }
}

/// <summary>An F7-style lookup panel asked for its suggestions. The reply re-anchors the
/// panel on its text cell — the values cell may sit far off to the right.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetChoiceRequestedEventArgs : EventArgs
{
    public SheetChoiceRequestedEventArgs(int row, int column, Rect anchor, string typedText)
    {
        Row = row; Column = column; Anchor = anchor; TypedText = typedText;
    }

    public int Row { get; }
    public int Column { get; }
    /// <summary>
    /// The panel anchors on the text cell, since the values cell may sit well off to the right.
    /// </summary>
    public Rect Anchor { get; }
    /// <summary>The editor's text at F7 — lets the host rank suggestions by it.</summary>
    public string TypedText { get; }
}

/// <summary>A tick square was clicked (plain; ctrl/shift mean the row block flips).</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetTickToggledEventArgs : EventArgs
{
    public SheetTickToggledEventArgs(int row, int column)
    {
        Row = row; Column = column;
    }

    public int Row { get; }
    public int Column { get; }
}

/// <summary>F8 / Alt+Down on a relation cell — the host opens its lookup panel.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetCellActionEventArgs : EventArgs
{
    public SheetCellActionEventArgs(int row, int column, Rect anchor)
    {
        Row = row; Column = column; Anchor = anchor;
    }

    public int Row { get; }
    public int Column { get; }
    /// <summary>The cell's box in window coordinates.</summary>
    public Rect Anchor { get; }
}

/// <summary>Ctrl+Delete — a 2D range underneath the active cell.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetClearRequestedEventArgs : EventArgs
{
    public SheetClearRequestedEventArgs(SheetRange range) => Range = range;

    public SheetRange Range { get; }
}

/// <summary>The grid filled a range down / right — the mouse fill-handle, or
/// Ctrl+D / Ctrl+R — and asks the handler to write the model. <see cref="Source"/>
/// is the rectangle being filled from (range-values convention); <see cref="Target"/>
/// the whole rectangle after the fill.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetFillEventArgs : EventArgs
{
    public SheetFillEventArgs(SheetRange source, SheetRange target)
    {
        Source = source; Target = target;
    }

    /// <summary>
    /// The rectangle filled from, in the range-values convention; Target is the whole rectangle
    /// after the fill, so it includes Source.
    /// </summary>
    public SheetRange Source { get; }
    public SheetRange Target { get; }
}

/// <summary>A label cell's &lt;title&gt; glyph was clicked or swallowed by F8 / Alt+Down — expand or
/// collapse its sub-rows, exactly like F2.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetTitleToggleEventArgs : EventArgs
{
    public SheetTitleToggleEventArgs(int row) => Row = row;

    public int Row { get; }
}

/// <summary>The whole-row tick at a row's right edge was clicked — writes (or,
/// on a block, cascades through) the row's tick validators. Handlers who never
/// <see cref="SheetView.SetBlockState"/>-populate the column just see the `Ticked`
/// flag flip the square's disabled state; the event still fires so the host
/// orchestrates the validator cascade itself.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetRowTickEventArgs : EventArgs
{
    public SheetRowTickEventArgs(int row, bool ticked)
    {
        Row = row; Ticked = ticked;
    }

    public int Row { get; }
    /// <summary>
    /// On a block this value cascades through the row's tick validators; the event fires even when
    /// the host never populates the column.
    /// </summary>
    public bool Ticked { get; }
}

/// <summary>Block-select row ticking — the super-row ticks of every row from
/// <see cref="FirstRow"/> through <see cref="LastRow"/> set to <see cref="Ticked"/> in one
/// gesture. The host fans each row out onto its own row tick (the per-row cascade), the way
/// the built-in report's select-all tick does; the grid paints each square optimistically
/// until the host's ValidatorDisabledChanged reply lands.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetRowRangeTickEventArgs : EventArgs
{
    public SheetRowRangeTickEventArgs(int firstRow, int lastRow, bool ticked)
    {
        FirstRow = firstRow; LastRow = lastRow; Ticked = ticked;
    }

    /// <summary>
    /// The range is inclusive at both ends, and the host fans each row out onto its own row tick.
    /// </summary>
    public int FirstRow { get; }
    public int LastRow { get; }
    /// <summary>
    /// The grid paints squares with this state before the host replies, so a host that rejects a
    /// row must send the corrected state back.
    /// </summary>
    public bool Ticked { get; }
}

/// <summary>All-rows tick — ctrl+click or ctrl+space on a super cell ticks EVERY row.
/// The host fans out exactly as for a range.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetAllRowsTickEventArgs : EventArgs
{
    public SheetAllRowsTickEventArgs(bool ticked) => Ticked = ticked;

    public bool Ticked { get; }
}

/// <summary>Gesture-driven rearrange: a column header was dragged to a new index.
/// <see cref="From"/>/<see cref="To"/> are editor-visible indexes the way the rest of the
/// selection API speaks (0 = datum); the zero-width begin column never reports, and a
/// drop inside it resolves to index 0.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetColumnMovedEventArgs : EventArgs
{
    public SheetColumnMovedEventArgs(int from, int to)
    {
        From = from; To = to;
    }

    /// <summary>
    /// Editor-visible indexes where 0 is the datum column; the zero-width begin column never
    /// reports, and a drop inside it resolves to 0.
    /// </summary>
    public int From { get; }
    public int To { get; }
}

/// <summary>A column's width changed by drag — or by double-click auto-fit
/// — so a host can persist the grid's layout; the per-run loader pass never
/// raises this. <see cref="Column"/> is an editor-visible index the way the rest of the
/// selection API speaks; <see cref="Width"/> is the committed pixel width. A drag reports
/// its settled width once, on release, so persistence never writes the mouse delta by
/// delta.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetColumnResizedEventArgs : EventArgs
{
    public SheetColumnResizedEventArgs(int column, double width)
    {
        Column = column; Width = width;
    }

    public int Column { get; }
    /// <summary>
    /// The settled pixel width, raised once on release and never during the drag, and never by the
    /// per-run loader pass.
    /// </summary>
    public double Width { get; }
}

/// <summary>A header splitter was double-clicked — the built-in auto-fit ran
/// (header plus visible-run rows). No width rides; the new width arrives with
/// SheetColumnResizedEventArgs. <see cref="Column"/> is an editor-visible index.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetColumnAutoFitEventArgs : EventArgs
{
    public SheetColumnAutoFitEventArgs(int column) => Column = column;

    /// <summary>
    /// Carries no width; the fitted width arrives in a separate column-resized event.
    /// </summary>
    public int Column { get; }
}

/// <summary>Cancellable "an editor is about to open at this cell". Set
/// <see cref="Cancel"/> to keep the cell display-only.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetEditStartingEventArgs : EventArgs
{
    public SheetEditStartingEventArgs(int row, int column)
    {
        Row = row; Column = column;
    }

    public int Row { get; }
    public int Column { get; }
    /// <summary>
    /// Setting this to true keeps the cell display-only and stops the editor from opening.
    /// </summary>
    public bool Cancel { get; set; }
}

/// <summary>The grid's ACTIVE cell (the keyboard cursor the next Enter opens) moved
/// — additive to CellSelected, which stays the mouse signal. Row and column are
/// editor-visible (0 = the datum column); (0, 0) is the banner and means nothing active.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetActiveCellEventArgs : EventArgs
{
    public SheetActiveCellEventArgs(int row, int column)
    {
        Row = row; Column = column;
    }

    /// <summary>
    /// Editor-visible, with 0 as the datum column; (0, 0) is the banner and means no cell is
    /// active.
    /// </summary>
    public int Row { get; }
    public int Column { get; }
}

/// <summary>The grid's selection rectangle changed — fires on every change,
/// explicit or recomputed.</summary>
[EditionFeature(Feature.SheetView)]
public sealed class SheetSelectionEventArgs : EventArgs
{
    public SheetSelectionEventArgs(SheetRange range) => Range = range;

    /// <summary>
    /// Raised on every change, whether explicit or recomputed, so handlers may see the same range
    /// more than once.
    /// </summary>
    public SheetRange Range { get; }
}
