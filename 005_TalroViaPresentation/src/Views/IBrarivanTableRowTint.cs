namespace TalroVia.Presentation.Views;

/// <summary>
/// Declares a <c>BrarivanTable</c> row for what it is rather than letting it pretend otherwise, for each half
/// of that
/// decision it has been adopted.
/// </summary>
public interface IBrarivanTableRowTint
{
    /// <remarks>
    /// Also what hands the tint's colour to the only marker the cell can carry: a cell is GPU-drawn inside
    /// a shared canvas, so the glyph colour is decided where the drawing pass reads it, not by the cell.
    /// </remarks>
    bool IsTinted { get; }
}
