using System.Collections.ObjectModel;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One filter question's group — the "All" chip plus one chip per value. <see cref="IsAll"/>
/// holds while no value is on.
/// </summary>
[EditionFeature(Feature.SalesCore)]
public sealed class VariantFilterGroupViewModel : LocalisedViewModel
{
    private readonly Action<VariantFilterGroupViewModel> allChosen;
    private string allLabel = string.Empty;

    public ObservableCollection<VariantFilterChipViewModel> Chips
    {
        get;
    } = new();

    public VariantFilterGroupViewModel(
        Guid attributeUid, string name, Action<VariantFilterGroupViewModel> allChosen)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(allChosen);

        AttributeUid = attributeUid;
        Name = name;
        this.allChosen = allChosen;
    }

    public Guid AttributeUid
    {
        get;
    }

    public string Name
    {
        get;
    }

    public string AllLabel => allLabel;

    /// <summary>True when no value in this group is on; setting it true clears the group.</summary>
    public bool IsAll
    {
        // Derived from the chips rather than stored, so it cannot disagree with them.
        get => !Chips.Any(static each => each.IsOn);
        set
        {
            // Setting false does nothing but notify: a group leaves All only when a value chip is
            // switched on.
            if (value)
            {
                allChosen(this);
            }

            // Notified even when unchanged, so a toggle bound to this reverts to the derived
            // value.
            Notify(nameof(IsAll));
        }
    }

    internal void NotifyAll()
    {
        Notify(nameof(IsAll));
    }

    internal void SetAllLabel(string label)
    {
        // Ordinal comparison skips a notification when a re-resolve yields the same label.
        if (string.Equals(allLabel, label, StringComparison.Ordinal))
        {
            return;
        }

        allLabel = label;
        Notify(nameof(AllLabel));
    }

    protected override void Resolve()
    {
    }
}
