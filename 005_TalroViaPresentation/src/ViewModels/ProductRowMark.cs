using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One ticked row's available action: whether its checkbox takes a tick (an
/// archived product does not), whether it is ticked, and what a tick means — the
/// two-way (TwoWay) binding of the checkbox is the tick mechanism: no marker text
/// is ever added into the name, so the action can never be wrong about which
/// product it acts on.
/// </summary>
public sealed class ProductRowMark : INotifyPropertyChanged
{
    private readonly Guid productUid;
    private readonly Action<Guid, bool> ticked;
    private bool isSelected;

    public ProductRowMark(Guid productUid, bool canSelect, bool isSelected, Action<Guid, bool> ticked)
    {
        ArgumentNullException.ThrowIfNull(ticked);
        this.productUid = productUid;
        CanSelect = canSelect;
        // An unselectable row never starts ticked, whatever tick state was passed in.
        this.isSelected = canSelect && isSelected;
        this.ticked = ticked;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the checkbox takes a tick — an archived product does not.</summary>
    public bool CanSelect { get; }

    /// <summary>The checkbox's state. Ticking through it reports the tick back;
    /// <see cref="Show" /> changes it without calling back.</summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Refusing an unchanged value keeps a two-way binding echo from reporting the same
            // tick twice.
            if (!CanSelect || isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // The change is raised before the callback, so the checkbox already shows the new
            // state when the owner reacts. The owner must update the ticked set without calling
            // back into this setter.
            ticked(productUid, value);
        }
    }

    /// <summary>Sets the mark without calling back — the ticked set changed through the
    /// tile strip, so the checkbox has to follow.</summary>
    internal void Show(bool value)
    {
        // It follows the same guard as the setter but never calls the callback. A change made from
        // the tile strip therefore cannot loop back into itself.
        if (!CanSelect || isSelected == value)
        {
            return;
        }

        isSelected = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
    }
}
