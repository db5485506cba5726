/*
 * Holds one bulk-edit starting point with a fixed title and an adjustable detail line for a
 * picker, and notifies bindings when the detail or the selection state changes.
 */
using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>One shaped starting point, as the starting-point picker lists it.</summary>
/// <remarks>Changes are raised only through the internal setters;
/// everything else binds read-only.</remarks>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditStartRow : INotifyPropertyChanged
{
    private bool isSelected;
    private string detail;

    internal BulkEditStartRow(BulkEditStart start, string title, string detail)
    {
        Start = start;
        Title = title;
        // Assigning the field rather than the property means construction raises no change
        // notification.
        this.detail = detail;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public BulkEditStart Start { get; }

    public string Title { get; }

    public string Detail
    {
        get => detail;
        internal set
        {
            // Equal strings return early, so re-applying the same detail raises no event.
            if (detail == value)
                return;
            detail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
        }
    }

    public bool IsSelected
    {
        get => isSelected;
        internal set
        {
            // Same guard: re-selecting an already selected row notifies nothing.
            if (isSelected == value)
                return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
