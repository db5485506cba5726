namespace TalroVia.Presentation.Views;

/// <summary>
/// Asks for <c>BrarivanTableRowState.Warning</c>'s red stripe: what is wrong with a row, drawn where the
/// untouched edge already marks a row somebody has started with.
/// </summary>
public interface IBrarivanTableRowWarning
{
    /// <summary>
    /// True asks for the Warning stripe on this row.
    /// </summary>
    bool IsWarned { get; }
}
