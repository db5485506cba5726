using System.ComponentModel;

namespace TalroVia.Presentation.Views;

/// <summary>
/// What a screen exposes about its own selection, and the two things the bar
/// above a table may ask of it.
/// </summary>
public sealed class ListSelection : IListSelection, INotifyPropertyChanged
{
    private readonly Func<int> count;
    private readonly Func<bool> canSelect;
    private readonly Action selectAll;
    private readonly Action deselect;

    public ListSelection(
        Func<int> count, Func<bool>? canSelect, Action selectAll, Action deselect)
    {
        ArgumentNullException.ThrowIfNull(count);
        ArgumentNullException.ThrowIfNull(selectAll);
        ArgumentNullException.ThrowIfNull(deselect);

        this.count = count;
        // With no canSelect given, selecting is always allowed.
        this.canSelect = canSelect ?? (() => true);
        this.selectAll = selectAll;
        this.deselect = deselect;
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <inheritdoc/>
    public int SelectedCount => count();

    /// <inheritdoc/>
    public bool CanSelect => canSelect();

    /// <inheritdoc/>
    public void SelectAll() => selectAll();

    /// <inheritdoc/>
    public void Deselect() => deselect();

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> once for all properties.
    /// </summary>
    public void Changed() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
