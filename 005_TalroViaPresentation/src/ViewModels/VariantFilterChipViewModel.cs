using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One value chip for a filter question — a name and an on/off state; its group carries
/// the "All" chip's label.
/// </summary>
[EditionFeature(Feature.SalesCore)]
public sealed class VariantFilterChipViewModel : LocalisedViewModel
{
    private readonly Action<VariantFilterChipViewModel> toggled;
    private bool isOn;

    public VariantFilterChipViewModel(
        Guid attributeUid, Guid valueUid, string name, Action<VariantFilterChipViewModel> toggled)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(toggled);

        AttributeUid = attributeUid;
        ValueUid = valueUid;
        Name = name;
        this.toggled = toggled;
    }

    public Guid AttributeUid
    {
        get;
    }

    public Guid ValueUid
    {
        get;
    }

    public string Name
    {
        get;
    }

    public bool IsOn
    {
        get => isOn;
        set
        {
            // Returning early keeps a repeated set from calling the owner twice.
            if (isOn == value)
            {
                return;
            }

            isOn = value;
            // Notified before the owner hears, so the group's IsAll recomputes against the chip's
            // new state.
            Notify(nameof(IsOn));
            toggled(this);
        }
    }

    /// <summary>
    /// Sets the state without reporting it to the owner, so a caller adjusting chips
    /// does not re-enter itself.
    /// </summary>
    internal void SetSilently(bool on)
    {
        if (isOn == on)
        {
            return;
        }

        // Still notifies the view, only the owner callback is skipped.
        isOn = on;
        Notify(nameof(IsOn));
    }

    protected override void Resolve()
    {
    }
}
