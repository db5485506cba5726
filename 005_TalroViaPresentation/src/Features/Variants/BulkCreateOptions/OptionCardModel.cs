using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Features.Interchange.BulkCreate;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Variants.BulkCreateOptions;

/// <summary>
/// One value inside a column — ticked or not. A chip can be a value the shop
/// already has or one this screen makes; that is all the card needs to know.
/// </summary>
/// <remarks>
/// A value is a NAME and a CODE. The name is what the customer reads —
/// "Blue", "内蓝". The code is what is written ON the sticker — "BLUE", "LBU", sometimes "C003".
/// Two different words, and they do not have to agree. Labelling from the name gives
/// a sticker that will not scan, because the lookup is done by the code.
/// </remarks>
[EditionFeature(Feature.ProductCatalogue)]
public sealed class OptionValueChip : System.ComponentModel.INotifyPropertyChanged
{
    private static readonly System.ComponentModel.PropertyChangedEventArgs TickedChanged = new(nameof(IsTicked));

    private readonly Action<OptionValueChip> changed;
    private bool isTicked;

    internal OptionValueChip(string name, string code, bool isNew, string newText, Action<OptionValueChip> changed)
    {
        Name = name;
        Code = code;
        IsNew = isNew;
        // The new-mark text is kept only for chips this screen made, so an existing value never
        // shows it whatever text is passed in.
        NewText = isNew ? newText : string.Empty;
        this.changed = changed;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public string Code { get; }
    public bool IsNew { get; }
    public string NewText { get; }
    public bool HasNewMark => IsNew;

    public bool IsTicked
    {
        get => isTicked;
        set
        {
            // Setting the current value again returns before any notification, so the owner is not
            // told of a tick that did not change.
            if (isTicked == value) return;
            isTicked = value;
            PropertyChanged?.Invoke(this, TickedChanged);
            // Only a user-driven tick reaches the card's callback. SetTicked below changes the
            // mark without it, for loading and resetting.
            changed(this);
        }
    }

    internal void SetTicked(bool value)
    {
        if (isTicked == value) return;
        isTicked = value;
        PropertyChanged?.Invoke(this, TickedChanged);
    }
}

/// <summary>
/// One column. Everything it shows comes from here: <see cref="Values"/> is what
/// <see cref="CountText"/> adds up and what <see cref="Ticked"/> filters —
/// <see cref="VisibleValues"/> is only the first nine of them plus any ticked ones,
/// unless the column is expanded.
/// </summary>
[EditionFeature(Feature.ProductCatalogue)]
public sealed class OptionCardModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>How many rows a column shows before the More toggle reveals the rest.</summary>
    private const int ShownValues = 9;

    private readonly BulkCreateOptionsPanelModel owner;
    /// <summary>
    /// This is the count of values that came from the product. Everything past this index was made
    /// on this screen, and Reset cuts back to exactly this many.
    /// </summary>
    private readonly int originalCount;
    private readonly List<OptionValueChip> values = [];
    /// <summary>
    /// Codes are compared ignoring case, so "blue" counts as taken when "BLUE" exists, and a
    /// suggested code never differs from another only by case.
    /// </summary>
    private readonly HashSet<string> takenCodes = new(StringComparer.OrdinalIgnoreCase);
    private bool isExpanded;
    private bool isAddingValue;
    private string newValueText = string.Empty;

    internal OptionCardModel(BulkCreateOptionsPanelModel owner, int order, BulkCreateOptionGroup source)
    {
        this.owner = owner;
        Order = order;
        Name = source.Attribute.Name;
        foreach (var value in source.Values)
        {
            values.Add(new OptionValueChip(value.Name, value.Code, false, string.Empty, OnTicked));
            takenCodes.Add(value.Code);
        }
        originalCount = values.Count;
        RebuildVisible();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public int Order { get; }

    public string Name { get; }

    public BatchCollection<OptionValueChip> VisibleValues { get; } = new();

    public IReadOnlyList<OptionValueChip> Values => values;

    public IReadOnlyList<OptionValueChip> Ticked => [.. values.Where(each => each.IsTicked)];

    public string CountText => owner.CardCount(Ticked.Count, values.Count);

    public string MoreText => HiddenCount > 0 ? owner.MoreText(HiddenCount) : string.Empty;

    public bool HasMore => HiddenCount > 0;

    /// <summary>
    /// While a value is being typed the add row is hidden, except when the column still has hidden
    /// values, where it stays shown.
    /// </summary>
    public bool ShowsAddRow => HasMore || !isAddingValue;

    public string AddValueText => owner.Words["add_value"];

    public string NewValuePlaceholder => owner.Words["new_value"];

    public string RemoveName => owner.RemoveAttributeName(Name);

    public bool CanAddValue => owner.CanAddValues;

    /// <summary>
    /// Whether the row is currently a field for typing a new value, rather than
    /// just the words that offer to add one.
    /// </summary>
    public bool IsAddingValue
    {
        get => isAddingValue;
        set
        {
            if (isAddingValue == value) return;
            isAddingValue = value;
            Raise(nameof(IsAddingValue));
            Raise(nameof(ShowsAddRow));
        }
    }

    public string NewValueText
    {
        get => newValueText;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(newValueText, next, StringComparison.Ordinal)) return;
            newValueText = next;
            Raise(nameof(NewValueText));
        }
    }

    /// <summary>
    /// The hidden count is the gap between all values and the visible ones. With nine shown and
    /// fourteen values, 5 are hidden. Ticked values beyond the ninth are counted as visible.
    /// </summary>
    private int HiddenCount => isExpanded ? 0 : Math.Max(0, values.Count - VisibleValues.Count);

    public void BeginAddValue()
    {
        if (!owner.CanAddValues) return;
        IsAddingValue = true;
    }

    public void CommitValue()
    {
        var typed = NewValueText.Trim();
        if (typed.Length == 0 || !owner.CanAddValues)
        {
            NewValueText = string.Empty;
            IsAddingValue = false;
            return;
        }
        // The name is matched trimmed and case-insensitively, so typing an existing value ticks it
        // instead of adding a duplicate.
        var exists = values.FirstOrDefault(each => string.Equals(each.Name.Trim(), typed, StringComparison.OrdinalIgnoreCase));
        if (exists is null)
        {
            // The suggested code avoids every code already taken in this column.
            var code = ImportValueCodes.SuggestFor(typed, "VAL", taken: takenCodes);
            exists = new OptionValueChip(typed, code, isNew: true, owner.NewMark, OnTicked);
            values.Add(exists);
        }
        NewValueText = string.Empty;
        IsAddingValue = false;
        // A value that is not on screen cannot be ticked — show everything the
        // customer has written before ticking it.
        isExpanded = true;
        RebuildVisible();
        // The chip is ticked after the rebuild so that it is already in VisibleValues. Ticking it
        // also fires OnTicked, which notifies the owner, and the owner is then told once more just
        // below.
        exists.IsTicked = true;
        owner.OnCardChanged(this);
    }

    public void ToggleMore()
    {
        isExpanded = !isExpanded;
        RebuildVisible();
        Raise(nameof(MoreText));
        Raise(nameof(HasMore));
        Raise(nameof(ShowsAddRow));
    }

    /// <summary>
    /// Put the card back to the attribute the product has: no customer-made
    /// values left in it and nothing ticked. Used when the customer leaves the
    /// options panel — an option he began and did not finish must not be saved.
    /// </summary>
    internal void Reset()
    {
        if (values.Count > originalCount)
        {
            // Codes of the chips being removed are released first, so the same codes can be
            // suggested again after the reset.
            foreach (var chip in values.Skip(originalCount)) takenCodes.Remove(chip.Code);
            values.RemoveRange(originalCount, values.Count - originalCount);
        }
        // SetTicked is used here so that resetting does not notify the owner once per chip.
        foreach (var chip in values) chip.SetTicked(false);
        isExpanded = false;
        // The backing fields are written directly, and the single Raise with an empty name inside
        // RebuildVisible refreshes every bound property at once.
        isAddingValue = false;
        newValueText = string.Empty;
        RebuildVisible();
    }

    /// <summary>
    /// Tick one value by name — for opening an existing product, which comes
    /// with its exact set ticked. <paramref name="createWhenMissing"/> adds the
    /// value as a new one when the card does not have it yet.
    /// </summary>
    internal OptionValueChip? Tick(string valueName, bool createWhenMissing)
    {
        var chip = values.FirstOrDefault(each =>
            string.Equals(each.Name.Trim(), valueName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (chip is null && createWhenMissing)
        {
            var code = ImportValueCodes.SuggestFor(valueName, "VAL", taken: takenCodes);
            // This path trims the value name but not the text handed to the code suggestion,
            // unlike CommitValue.
            chip = new OptionValueChip(valueName.Trim(), code, isNew: true, owner.NewMark, OnTicked);
            values.Add(chip);
        }
        // When the value is missing and creation is not asked for, nothing is ticked and null is
        // returned.
        chip?.SetTicked(true);
        return chip;
    }

    internal void RebuildVisible()
    {
        IEnumerable<OptionValueChip> shown = isExpanded
            ? values
            : values.Where((each, index) => index < ShownValues || each.IsTicked);
        VisibleValues.ReplaceAll(shown);
        Raise(string.Empty);
    }

    internal void Raise(string property) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));

    private void OnTicked(OptionValueChip chip)
    {
        Raise(nameof(CountText));
        owner.OnCardChanged(this);
    }
}

/// <summary>One option-grid tile — a new column or a value to add to one.</summary>
[EditionFeature(Feature.ProductCatalogue)]
public sealed record OptionAddChip(string Name, string Text, bool IsMore);
