using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One value of an attribute, ticked or not, screen-shaped. Mutable — the tab
/// flips it as the clerk ticks.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class VariantValueViewModel : LocalisedViewModel
{
    private readonly Action changed;

    private bool isChosen;
    private bool isLocked;

    public VariantValueViewModel(ProductAttributeValue value, Action changed)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(changed);

        Value = value;
        this.changed = changed;

        Resolve();
    }

    public ProductAttributeValue Value { get; }

    public string Name { get; private set; } = string.Empty;

    public bool IsChosen
    {
        get => isChosen;
        set
        {
            // Unticking a locked value is ignored, so a value an existing variant carries can
            // never be dropped here; ticking it is still allowed.
            if (isChosen == value || (isLocked && !value))
            {
                return;
            }

            isChosen = value;
            Notify(nameof(IsChosen));
            Notify(nameof(IsNewlyChosen));
            changed();
        }
    }

    /// <summary>
    /// An existing variant already carries this value, so the clerk cannot
    /// take it off.
    /// </summary>
    public bool IsLocked => isLocked;

    /// <summary>
    /// Ticked but not carried by any existing variant — the clerk just added
    /// it to this product.
    /// </summary>
    public bool IsNewlyChosen => isChosen && !isLocked;

    public bool CanToggle => !isLocked;

    /// <summary>
    /// Locking also ticks the value, keeping the rule that a locked value is always chosen;
    /// IsNewlyChosen becomes false as a result.
    /// </summary>
    internal void Lock()
    {
        isLocked = true;
        isChosen = true;

        Notify(nameof(IsLocked));
        Notify(nameof(IsChosen));
        Notify(nameof(IsNewlyChosen));
        Notify(nameof(CanToggle));
    }

    /// <summary>
    /// Clears both flags so SetInUse can re-lock from scratch; a value left locked by the previous
    /// product would otherwise stay ticked.
    /// </summary>
    internal void Reset()
    {
        isLocked = false;
        isChosen = false;

        Notify(nameof(IsLocked));
        Notify(nameof(IsChosen));
        Notify(nameof(IsNewlyChosen));
        Notify(nameof(CanToggle));
    }

    protected override void Resolve()
    {
        Name = Value.Name;
    }
}
