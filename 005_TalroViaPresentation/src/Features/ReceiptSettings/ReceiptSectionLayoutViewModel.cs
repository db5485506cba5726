using System.ComponentModel;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>
/// One text the customer writes on the receipt, with its limit, its live counter and,
/// where it can grow, its printing size.
/// </summary>
[EditionFeature(Feature.CheckoutScreen)]
public sealed class ReceiptTextEntryViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Called after every real change to the text or the size, so the owning page can redraw the
    /// preview.
    /// </summary>
    private readonly Action<ReceiptTextEntryViewModel> changed;
    private string text;
    private int size;

    public ReceiptTextEntryViewModel(
        string text,
        int limit,
        Func<int, int, string> counter,
        Action<ReceiptTextEntryViewModel> changed,
        IReadOnlyList<string>? sizeNames = null,
        int size = 1)
    {
        this.text = text;
        this.Limit = limit;
        this.changed = changed;
        this.Counter = counter;
        this.SizeNames = sizeNames ?? [];
        // The starting size is clamped the same way as later edits, so an out-of-range value never
        // gets stored.
        this.size = ReceiptTextSizes.Clamp(size);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The sizes the text can get, smallest first; empty when it stays one size.
    /// </summary>
    public IReadOnlyList<string> SizeNames { get; }

    /// <summary>Whether there is a size to pick; a text that stays one size has none.</summary>
    public bool HasSize => SizeNames.Count > 0;

    /// <summary>The printing size, from 1 up.</summary>
    public int Size
    {
        get => size;
        set
        {
            // Compare after clamping: setting a size past the range that clamps to the current one
            // raises nothing and does not call the owner.
            var clamped = ReceiptTextSizes.Clamp(value);
            if (clamped == size)
            {
                return;
            }

            size = clamped;
            PropertyChanged?.Invoke(this, new(nameof(Size)));
            // The button index is derived from the size, so both have to be raised together or the
            // size bar falls out of step.
            PropertyChanged?.Invoke(this, new(nameof(SelectedSize)));
            changed(this);
        }
    }

    /// <summary>The size as a button index, so the bar of size buttons can bind to it.</summary>
    public int SelectedSize
    {
        // Size 1 is button 0; size 3 is button 2.
        get => size - 1;
        set => Size = value + 1;
    }

    /// <summary>The most the customer may write.</summary>
    public int Limit { get; }

    private Func<int, int, string> Counter { get; }

    /// <summary>What the customer writes.</summary>
    public string Text
    {
        get => text;
        set
        {
            // Ordinal comparison treats any change in case or accents as a real edit that reaches
            // the owner.
            if (string.Equals(text, value, StringComparison.Ordinal))
            {
                return;
            }

            // A null value becomes an empty string, so the trimmed count never sees null.
            text = value ?? string.Empty;
            // The counter runs off the text as you type.
            PropertyChanged?.Invoke(this, new(nameof(Text)));
            PropertyChanged?.Invoke(this, new(nameof(CountText)));
            changed(this);
        }
    }

    /// <summary>The counter text shown while the staff member types.</summary>
    public string CountText => Counter(text.Trim().Length, Limit);
}

/// <summary>
/// One section on the layout page: its name, its place, its summary and its tick.
/// </summary>
[EditionFeature(Feature.CheckoutScreen)]
public sealed class ReceiptSectionRowViewModel(
    ReceiptSection section,
    int number,
    string name,
    bool hasOptions,
    Action<ReceiptSectionRowViewModel, bool> ticked) : INotifyPropertyChanged
{
    private readonly Action<ReceiptSectionRowViewModel, bool> ticked = ticked;
    private bool isOpen;
    private bool isTicked;
    private bool isLocked;
    private bool hasTick;
    /// <summary>
    /// Kept mutable because the page renumbers rows through Place after a move.
    /// </summary>
    private int number = number;
    private bool isAvailable = true;
    private string summary = string.Empty;
    private string lockedText = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Which section this row is, so the page knows what to do with an edit.</summary>
    public ReceiptSection Section { get; } = section;

    /// <summary>The place the section prints in.</summary>
    public int Number => number;

    /// <summary>Whether the section is on the receipt at all.</summary>
    public bool IsAvailable => isAvailable;

    /// <summary>Where the section prints, and whether it prints at all.</summary>
    public void Place(int place, bool available)
    {
        number = place;
        // Both values are set before either notification, so a listener reading Number or
        // IsAvailable never sees a half-updated place.
        isAvailable = available;
        Notify(nameof(Number));
        Notify(nameof(IsAvailable));
    }

    public string Name { get; private set; } = name;

    /// <summary>Whether the section has options to open.</summary>
    public bool HasOptions { get; } = hasOptions;

    /// <summary>The small text under the name.</summary>
    public string Summary => summary;

    /// <summary>The text shown for a locked section.</summary>
    public string LockedText => lockedText;

    /// <summary>True for a section that cannot be changed.</summary>
    public bool IsLocked => isLocked;

    /// <summary>True when the section has a tick.</summary>
    public bool HasTick => hasTick;

    /// <summary>Whether the options panel can be opened.</summary>
    public bool CanOpen => HasOptions && !isLocked;

    /// <summary>Whether the line under the name shows.</summary>
    public bool ShowsSummary => !isLocked;

    /// <summary>True when the tick can be changed.</summary>
    public bool CanTick => hasTick && !isLocked;

    /// <summary>Whether the options panel under the row is shown.</summary>
    public bool IsOpen
    {
        // A stored open flag stays hidden while the row is locked or has no options, and shows
        // again once it can open.
        get => isOpen && CanOpen;
        set
        {
            if (isOpen == value)
            {
                return;
            }

            isOpen = value;
            Notify(nameof(IsOpen));
        }
    }

    /// <summary>The tick. True means the section prints.</summary>
    public bool IsTicked
    {
        get => isTicked;
        set
        {
            if (isTicked == value)
            {
                return;
            }

            isTicked = value;
            Notify(nameof(IsTicked));
            // The owner is told only on a real change by the user or the page, never by Show.
            ticked(this, value);
        }
    }

    /// <summary>Fills the row's words and state.</summary>
    public void Show(string name, string summaryText, bool locked, string lockedWords, bool tick, bool isOn)
    {
        Name = name;
        summary = summaryText;
        // Show writes the fields directly, so it never raises the tick callback and keeps the open
        // flag as it was.
        isLocked = locked;
        lockedText = lockedWords;
        hasTick = tick;
        isTicked = isOn;

        // The derived flags CanOpen, ShowsSummary, CanTick and IsOpen depend on lock and tick, so
        // they are raised with the fields they come from.
        foreach (var property in new[] { nameof(Name), nameof(Summary), nameof(IsLocked), nameof(LockedText), nameof(HasTick), nameof(IsTicked), nameof(CanOpen), nameof(ShowsSummary), nameof(CanTick), nameof(IsOpen) })
        {
            Notify(property);
        }
    }

    private void Notify(string property) => PropertyChanged?.Invoke(this, new(property));
}
