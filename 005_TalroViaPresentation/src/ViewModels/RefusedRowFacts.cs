namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The words and identity of one row that could not be posted, arriving as data so the rows it
/// names are selectable and each line carries only words already shown on screen.
/// </summary>
/// <param name="Key">The row's product.</param>
/// <param name="ProductName">The name as the manager knows the item.</param>
/// <param name="Lead">The headline cause, short enough to scan down a list without losing its verb.</param>
/// <param name="Detail">The longer reason.</param>
/// <param name="ActionLabel">The one verb the manager can use to fix the row; empty when there is none.</param>
/// <param name="RemoveLabel">The word for letting the row go.</param>
public sealed record RefusedRowFacts(
    int Key, string ProductName, string Lead, string Detail, string ActionLabel, string RemoveLabel)
{
    /// <summary>
    /// An empty ActionLabel is the sign that the row has no fix, so the view can hide the action
    /// rather than show a blank button.
    /// </summary>
    public bool HasAction => ActionLabel.Length > 0;
}
