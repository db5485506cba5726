using System.ComponentModel;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// One tab of the supplier table. Building every tab's list up front keeps every "open" door armed
/// and a status that moved out of a filter one click away; only the selected tab is drawn.
/// </summary>
public sealed class SupplierTab : INotifyPropertyChanged
{
    private SupplierTable table;

    /// <param name="key">What opens the tab's table, so the same tab survives every repaint.</param>
    /// <param name="title">The tab's name.</param>
    /// <param name="count">The tab's figure — its count of rows, not money.</param>
    /// <param name="table">The table the tab opens.</param>
    public SupplierTab(string key, string title, string count, SupplierTable table)
    {
        Key = key;
        Title = title;
        // Count must not be null: HasCount and AccessibleName read its Length, and an empty string
        // means the tab has no figure.
        Count = count;
        this.table = table;
    }

    /// <summary>What opens this tab's table.</summary>
    public string Key { get; }

    /// <summary>The tab's name.</summary>
    public string Title { get; }

    /// <summary>The tab's figure; empty when there is none.</summary>
    public string Count { get; }

    /// <summary>Whether the tab has a figure to set, so an empty one leaves no hole behind it.</summary>
    public bool HasCount => Count.Length > 0;

    /// <summary>The name an assistive technology reads, so the figure never stands alone as a number.</summary>
    public string AccessibleName =>
        Count.Length == 0 ? Title : Title + ", " + Count;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The tab's table, replaced whenever the view is rebuilt so its doors stay live.</summary>
    public SupplierTable Table
    {
        get => table;
        set
        {
            // Stored before the event fires, so a handler reading Table sees the new table.
            table = value;
            // Raised on every assignment, even when the same table is set again, so a bound view
            // redraws after each rebuild. The event names only Table, because no other property
            // changes after construction.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Table)));
        }
    }
}
