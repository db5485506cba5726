using System.ComponentModel;

namespace TalroVia.Presentation.Views;

/// <summary>One table's selection: how many it holds, whether it may take more, and the three ways to take them.
/// Built by a view that owns selection state and handed to every grid that shows a column for it; the grid shows
/// the chip bar when one is here and refreshes it when the count moves.</summary>
public sealed class TableSelection : ITableSelection
{
    private readonly Func<int> count;
    private readonly Func<bool> canSelect;
    private readonly Action selectPage;
    private readonly Action selectAll;
    private readonly Action deselect;

    public TableSelection(Func<int> count, Func<bool> canSelect,
        Action selectPage, Action selectAll, Action deselect)
    {
        // canSelect is left out on purpose: null is allowed and stands for a table that may always
        // take more.
        ArgumentNullException.ThrowIfNull(count);
        ArgumentNullException.ThrowIfNull(selectPage);
        ArgumentNullException.ThrowIfNull(selectAll);
        ArgumentNullException.ThrowIfNull(deselect);
        this.count = count;
        // With no rule given, selecting is always allowed.
        this.canSelect = canSelect ?? delegate { return true; };
        this.selectPage = selectPage;
        this.selectAll = selectAll;
        this.deselect = deselect;
    }

    /// <summary>
    /// Read live on every access, so the grid sees the owner's current count even between Changed
    /// calls.
    /// </summary>
    public int SelectedCount => count();

    public bool CanSelect => canSelect();

    public void SelectThisPage() => selectPage();

    public void SelectAll() => selectAll();

    public void Deselect() => deselect();

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells the grid the count moved. The owner calls this instead of reaching for the grid itself.</summary>
    public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
