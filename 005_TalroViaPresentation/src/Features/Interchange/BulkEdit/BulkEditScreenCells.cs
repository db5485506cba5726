using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// A grid cell that was requested, by row and column.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditCellRequestedEventArgs : EventArgs
{
    public BulkEditCellRequestedEventArgs(int row, int column)
    {
        Row = row;
        Column = column;
    }

    public int Row { get; }

    public int Column { get; }
}

/// <summary>
/// The projection's cell: what the operator typed, and what it would become.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
internal sealed class BulkEditCellState
{
    /// <summary>
    /// A cell counts as refused by its verdict alone, whatever Raw or After hold.
    /// </summary>
    public bool IsRefused =>
        Verdict.Kind == BulkEditVerdictKind.Refused;

    /// <summary>The after-value, or null where there is none.</summary>
    public BulkEditValue? After { get; init; }

    /// <summary>
    /// What the cell holds: exactly the characters keyed, not the value's formatted text.
    /// </summary>
    public string? Raw { get; init; }

    /// <summary>
    /// The verdict is settable after init, so it can be re-judged without rebuilding the cell.
    /// </summary>
    public BulkEditVerdict Verdict { get; set; }

    public bool Filled { get; init; }
}
