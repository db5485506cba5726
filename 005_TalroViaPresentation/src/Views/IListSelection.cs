using System.ComponentModel;

namespace TalroVia.Presentation.Views;

/// <summary>
/// What a page's <c>Selection</c> can say about itself — how much is chosen, whether anything may be
/// at all, and what <c>Esc</c> does about it.
/// </summary>
/// <remarks>
/// A snapshot of the screens that share the shape: ticked staff, and the catalogue until today. Held under
/// the name every one of them already used.
/// </remarks>
public interface IListSelection : INotifyPropertyChanged
{
    /// <summary>How many rows are chosen, everywhere, not how many are on screen.</summary>
    int SelectedCount { get; }

    /// <summary>Off while the whole list is behind a dialog, where nothing stays chosen for a view the list has gone from.</summary>
    bool CanSelect { get; }

    /// <summary>
    /// Chooses every row everywhere, so SelectedCount becomes the full count.
    /// </summary>
    void SelectAll();
    /// <summary>
    /// Clears the choice entirely, leaving SelectedCount at zero.
    /// </summary>
    void Deselect();
}
