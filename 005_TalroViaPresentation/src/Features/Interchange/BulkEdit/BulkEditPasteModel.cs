using System.ComponentModel;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>A destination a paste column can be mapped to: its spec and its title.</summary>
[EditionFeature(Feature.BulkEditAndInterchange)]
public sealed record BulkEditPasteMapChoice(int Spec, string Title);

/// <summary>
/// One of a paste preview's source columns and its destination. Changing the
/// destination has the preview recompute per-row validity.
/// </summary>
[EditionFeature(Feature.BulkEditAndInterchange)]
public sealed class BulkEditPasteColumn : INotifyPropertyChanged
{
    private readonly BulkEditPasteModel owner;
    private IReadOnlyList<BulkEditPasteMapChoice> options;
    private BulkEditPasteMapChoice selected;

    internal BulkEditPasteColumn(BulkEditPasteModel owner,
        int index,
        IReadOnlyList<BulkEditPasteMapChoice> options,
        BulkEditPasteMapChoice selected)
    {
        this.owner = owner;
        Index = index;
        this.options = options;
        this.selected = selected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The clipboard's 0-based column index.</summary>
    public int Index { get; }

    public IReadOnlyList<BulkEditPasteMapChoice> Options => options;

    /// <summary>The destination; setting it to <c>null</c> is ignored.</summary>
    public BulkEditPasteMapChoice? Selected
    {
        get => selected;
        set
        {
            // Null is ignored because a list control may briefly push null while its items are
            // swapped. Re-selecting the current choice is also a no-op, so the preview does not
            // recompute needlessly.
            if (value is null || value == selected) return;
            selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            // The change is announced before the owner recomputes validity, so bindings already
            // show the new destination when the preview is refreshed.
            owner.Recompute();
        }
    }

    /// <summary>Replace the options and the destination, announcing only what changed.</summary>
    internal void Reset(IReadOnlyList<BulkEditPasteMapChoice> nextOptions, BulkEditPasteMapChoice nextSelected)
    {
        // Options are compared by reference. A new list with equal contents still raises a change,
        // while the same list instance raises none.
        if (!ReferenceEquals(options, nextOptions))
        {
            options = nextOptions;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Options)));
        }
        // Reset never calls owner.Recompute, unlike the Selected setter. The caller resetting many
        // columns must recompute once itself.
        if (selected != nextSelected)
        {
            selected = nextSelected;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }
}
