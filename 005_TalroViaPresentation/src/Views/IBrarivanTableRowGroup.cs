namespace TalroVia.Presentation.Views;

/// <summary>
/// A row's membership in its group, spoken in the vocabulary the shell's chrome already speaks, so the
/// chrome is told rather than guessing with its own wording.
/// </summary>
/// <remarks>
/// The contract is a getter and nothing else, because the pair is connected by the row announcing its own
/// change rather than the table asking what changed — the shape
/// <see cref="TalroVia.Presentation.ViewModels.GeneratedSearchResultRow"/> already uses for this exact pair, which
/// is why both this and <c>IBrarivanTableRowTint</c> exist.
/// </remarks>
public interface IBrarivanTableRowGroup
{
    /// <remarks>
    /// <c>Head</c> takes its child indent away, so the parent row reads as the group's name rather than as
    /// the first row of it; <c>Member</c> puts the indent back and hands the head a chevron.
    /// </remarks>
    BrarivanTableRowGroup RowGroup { get; }
}
