namespace TalroVia.Presentation.Views;

/// <summary>
/// What a screen's own toolbar contributes where it holds a <see cref="BrarivanTable"/> — the screen
/// still owns its select-all job and <c>Esc</c>.
/// </summary>
public interface ITableSelection : IListSelection
{
    /// <summary>Every row on the page, not every row on the shop.</summary>
    void SelectThisPage();
}
