using System.Collections.ObjectModel;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One attribute's block on the Variants tab: its name, who has it, its values
/// as a picker, and the add affordance. Notifies <c>changed</c> when the clerk
/// flips a switch or a tick, so the tab can regenerate.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class VariantAttributeViewModel : LocalisedViewModel
{
    private VariantValueMaker? valueMaker;
    private string newValueText = string.Empty;
    private string labelCodeProblem = string.Empty;

    private string countText = string.Empty;

    public VariantAttributeViewModel(
        ProductAttribute attribute,
        IReadOnlyList<ProductAttributeValue> values,
        Action changed)
    {
        ArgumentNullException.ThrowIfNull(attribute);
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(changed);

        Attribute = attribute;
        this.changed = changed;
        Values = new ObservableCollection<VariantValueViewModel>(
            from each in values
            select new VariantValueViewModel(each, OnValueTicked));

        Resolve();
    }

    public ProductAttribute Attribute { get; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>The attribute's whole value list, ticked or not.</summary>
    public ObservableCollection<VariantValueViewModel> Values { get; }

    private readonly Action changed;

    private bool isOnProduct;

    // A newly ticked value puts the attribute on the product, which notifies
    // the tab itself; otherwise the tick is passed on as is.
    private void OnValueTicked()
    {
        // Only the first new tick on an attribute that is off switches it on; the IsOnProduct
        // setter calls changed itself, so returning here avoids notifying the tab twice.
        if (!isOnProduct && Values.Any(each => each.IsNewlyChosen))
        {
            IsOnProduct = true;
            return;
        }

        changed();
    }

    /// <summary>
    /// Whether variants — the existing ones plus the ones this step adds —
    /// vary on this attribute. Off means the attribute simply does not
    /// participate, so unticked values are not an error.
    /// </summary>
    public bool IsOnProduct
    {
        get => isOnProduct;
        set
        {
            if (isOnProduct == value)
            {
                return;
            }

            isOnProduct = value;
            Notify(nameof(IsOnProduct));
            Notify(nameof(CanTakeOff));
            changed();
        }
    }

    /// <summary>
    /// Any locked value pins the attribute to the product, so it cannot be switched off.
    /// </summary>
    public bool CanTakeOff => !IsLocked;

    /// <summary>The value ids the clerk ticked, in the attribute's own order.</summary>
    public IReadOnlyList<Guid> Chosen
    {
        get
        {
            var chosen = new List<Guid>();
            chosen.AddRange(from each in Values where each.IsChosen select each.Value.Uid);
            // Built from Values in their collection order, so the ids follow the attribute's
            // order, not the order of ticking.
            return chosen.AsReadOnly();
        }
    }

    public bool IsLocked => Values.Any(each => each.IsLocked);

    /// <summary>Whether the clerk has opened the box for typing a new value.</summary>
    private bool isAddingValue;
    public bool IsAddingValue
    {
        get => isAddingValue;
        set
        {
            if (isAddingValue == value)
            {
                return;
            }

            isAddingValue = value;
            Notify(nameof(IsAddingValue));
            Notify(nameof(ShowsValueBox));
        }
    }

    public bool ShowsValueBox => canAddValue;

    // Empty until the tab hands over its words, and while nothing is typed.
    public string HelperText
    {
        get
        {
            // Matching ignores surrounding spaces and case, so " red" typed beside an existing
            // "Red" selects it rather than offering to create it.
            var typed = newValueText.Trim();
            VariantTabWords? words = Words;

            if (typed.Length == 0 || words is null)
            {
                return string.Empty;
            }

            var matched = FindMatch(typed);

            return matched is null ? words.CreateHint(typed) : words.SelectHint(matched.Name);
        }
    }

    public bool ShowsHelper => ShowsValueBox && HelperText.Length > 0;


    internal VariantValueViewModel? FindMatch(string typed)
        => Values.FirstOrDefault(each => string.Equals(each.Name.Trim(), typed, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Set by the tab's <c>Sync</c> — it owns the words and decides whether a
    /// value box shows at all.
    /// </summary>
    public VariantTabWords? Words { get; private set; }

    private bool canAddValue;

    internal void SetWords(VariantTabWords words, bool canAdd, VariantValueMaker maker)
    {
        valueMaker = maker;
        // Compared by reference, so handing over the same words object again raises no
        // notifications.
        if (!ReferenceEquals(Words, words))
        {
            Words = words;
            Notify(nameof(Words));
            Notify(nameof(HelperText));
        }

        if (canAddValue != canAdd)
        {
            canAddValue = canAdd;
            Notify(nameof(ShowsValueBox));
            Notify(nameof(ShowsHelper));
        }
    }

    /// <summary>
    /// The value box's own input. Holds the text; consulted live so the
    /// helper flips between its two hints as the clerk types.
    /// </summary>
    public string NewValueText
    {
        get => newValueText;
        set
        {
            var text = value ?? string.Empty;
            if (string.Equals(newValueText, text, StringComparison.Ordinal))
            {
                return;
            }

            newValueText = text;
            // Any edit to the text drops the previous label code problem, since it described the
            // old text.
            labelCodeProblem = string.Empty;
            Notify(nameof(NewValueText));
            Notify(nameof(HelperText));
            Notify(nameof(ShowsHelper));
            Notify(nameof(LabelCodeProblem));
            Notify(nameof(HasLabelCodeProblem));
        }
    }


    /// <summary>
    /// The problem with the new value's label code, empty when there is none.
    /// Cleared whenever the typed text changes.
    /// </summary>
    public string LabelCodeProblem => labelCodeProblem;

    public bool HasLabelCodeProblem => labelCodeProblem.Length > 0;

    internal void SetLabelCodeProblem(string problem)
    {
        labelCodeProblem = problem;
        Notify(nameof(LabelCodeProblem));
        Notify(nameof(HasLabelCodeProblem));
    }


    /// <summary>
    /// Before SetWords has supplied a maker, committing adds nothing and reports false.
    /// </summary>
    public Task<bool> CommitNewValueAsync()
        => valueMaker is null ? Task.FromResult(false) : valueMaker.AddAsync(this);

    /// <summary>Closes the box without adding — the X button and Escape.</summary>
    internal void CancelNewValue()
    {
        IsAddingValue = false;
        NewValueText = string.Empty;
    }

    /// <summary>
    /// Empties the text without closing the box, so the value box keeps its
    /// focus.
    /// </summary>
    internal void ClearNewValue()
    {
        // Writes the fields directly instead of going through NewValueText, so the box stays open
        // and the setter's same-text check is skipped; blanking always notifies.
        newValueText = string.Empty;
        labelCodeProblem = string.Empty;
        Notify(nameof(NewValueText));
        Notify(nameof(HelperText));
        Notify(nameof(ShowsHelper));
        Notify(nameof(LabelCodeProblem));
        Notify(nameof(HasLabelCodeProblem));
    }


    public string CountText => countText;

    internal void SetCountText(string text)
    {
        if (string.Equals(countText, text, StringComparison.Ordinal))
        {
            return;
        }

        countText = text;
        Notify(nameof(CountText));
    }

    /// <summary>
    /// Appends a freshly made value and ticks it. Ticking it through the
    /// normal path also notifies the tab.
    /// </summary>
    internal void AddMade(ProductAttributeValue value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // The row must be in Values before it is ticked: OnValueTicked searches Values for a newly
        // chosen value to put the attribute on the product.
        var row = new VariantValueViewModel(value, OnValueTicked);
        Values.Add(row);
        row.IsChosen = true;

        Notify(nameof(IsLocked));
        Notify(nameof(CanTakeOff));
    }

    /// <summary>
    /// Locks every value named in <paramref name="inUse"/> — an existing
    /// variant carries it — and unlocks the rest.
    /// </summary>
    internal void SetInUse(IReadOnlySet<Guid> inUse)
    {
        ArgumentNullException.ThrowIfNull(inUse);

        foreach (var value in Values)
        {
            // Reset runs before every Lock, so a value absent from inUse ends up unlocked and
            // unticked, not left as it was.
            value.Reset();

            if (inUse.Contains(value.Value.Uid))
            {
                value.Lock();
            }
        }

        // A lock implies the attribute is on the product.
        isOnProduct = IsLocked;

        // Closed, blank: a newly loaded product should never show the last
        // product's abandoned input.
        isAddingValue = false;
        newValueText = string.Empty;
        labelCodeProblem = string.Empty;

        Notify(nameof(IsOnProduct));
        Notify(nameof(IsLocked));
        Notify(nameof(CanTakeOff));
        Notify(nameof(IsAddingValue));
        Notify(nameof(ShowsValueBox));
        Notify(nameof(NewValueText));
        Notify(nameof(HelperText));
        Notify(nameof(ShowsHelper));
    }

    protected override void Resolve()
    {
        Name = Attribute.Name;

        foreach (var value in Values)
        {
            value.Refresh();
        }
    }
}
