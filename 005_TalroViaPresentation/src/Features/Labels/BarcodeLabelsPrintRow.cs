/*
 * Holds the editable state of one product line: the constructor fixes the product data and its
 * level and batch lists, while the selections, weight text, copy text and notes change later. The
 * backed setters go through SetProperty and, only when the value actually changed, raise notices
 * for the derived flags that read the same field. For example, CopiesText refreshes CanDecrease
 * and CanIncrease. Text setters store null as an empty string, so the Length checks in the Has
 * flags never meet null. The plain auto-properties holding names and labels raise no change
 * notice.
 */
using System.Collections.Generic;
using TalroVia.Core.Input;


namespace TalroVia.Presentation.Features.Labels;

/// <summary>One product line on the Print tab: the chosen level, batch,
/// weight and number of copies.</summary>
public sealed class BarcodeLabelsPrintRow : ObservableObject
{
    /// <summary>
    /// Upper bound for CanIncrease: at 999 copies the flag turns false, while a higher typed number
    /// is still stored.
    /// </summary>
    private const int MaxCopies = 999;

    private bool _fits = true;
    private BarcodeLabelsLevelChoice? _selectedLevel;
    private BarcodeLabelsBatchChoice? _selectedBatch;
    private string _weightText = string.Empty;
    private IInputRule? _weightRule;
    /// <summary>
    /// The copy text and the parsed count start in step at one, so both buttons begin with correct
    /// states before any edit.
    /// </summary>
    private string _copiesText = "1";
    private int _copies = 1;
    private string _warning = string.Empty;
    private string _skuNote = string.Empty;
    private bool _offersDesignFix;
    private bool _canUseSku;

    public BarcodeLabelsPrintRow(
        string name,
        string barcode,
        string variant,
        string price,
        bool isWeighed,
        IReadOnlyList<BarcodeLabelsLevelChoice> levelChoices,
        IReadOnlyList<BarcodeLabelsBatchChoice> batchChoices)
    {
        Name = name;
        Barcode = barcode;
        Variant = variant;
        Price = price;
        IsWeighed = isWeighed;
        LevelChoices = levelChoices;
        BatchChoices = batchChoices;
    }

    public bool Fits
    {
        get => _fits;
        set => SetProperty(ref _fits, value);
    }

    /// <summary>
    /// With Name "Milk" and Variant "1 l" this gives "Milk, 1 l"; an empty variant gives just
    /// "Milk".
    /// </summary>
    public string RowName => HasVariant ? $"{Name}, {Variant}" : Name;

    public string Name { get; }

    public string Barcode { get; }

    public bool HasVariant => Variant.Length != 0;

    public string Variant { get; }

    /// <summary>
    /// A list with one choice or none counts as no choice, so there is nothing to pick.
    /// </summary>
    public bool HasLevelChoice => LevelChoices.Count > 1;

    public IReadOnlyList<BarcodeLabelsLevelChoice> LevelChoices { get; }

    public BarcodeLabelsLevelChoice? SelectedLevel
    {
        get => _selectedLevel;
        set => SetProperty(ref _selectedLevel, value);
    }

    public string LevelName { get; set; } = string.Empty;

    public bool IsWeighed { get; }

    public string WeightLabel { get; set; } = string.Empty;

    public string WeightText
    {
        get => _weightText;
        set => SetProperty(ref _weightText, value ?? string.Empty);
    }

    public IInputRule? WeightRule
    {
        get => _weightRule;
        set => SetProperty(ref _weightRule, value);
    }

    public string WeightName { get; set; } = string.Empty;

    public string Price { get; }

    public bool HasBatchChoice => BatchChoices.Count > 1;

    public IReadOnlyList<BarcodeLabelsBatchChoice> BatchChoices { get; }

    public BarcodeLabelsBatchChoice? SelectedBatch
    {
        get => _selectedBatch;
        // ShowsBatchPlaceholder reads the same field, so it is re-raised only after a real change.
        set { if (SetProperty(ref _selectedBatch, value)) OnPropertyChanged(nameof(ShowsBatchPlaceholder)); }
    }

    public string BatchName { get; set; } = string.Empty;

    /// <summary>
    /// With two or more batches and none picked, the placeholder shows; with one batch it never
    /// shows.
    /// </summary>
    public bool ShowsBatchPlaceholder => HasBatchChoice && _selectedBatch is null;

    public string CopiesText
    {
        get => _copiesText;
        set
        {
            // An unchanged text returns early, so the count is not reparsed and the flags are not
            // re-raised.
            if (!SetProperty(ref _copiesText, value ?? string.Empty)) return;
            // Empty, non-numeric or overflowing text becomes 0, giving CanDecrease false and
            // CanIncrease true; "1500" parses, so both flags are false.
            _copies = int.TryParse(_copiesText, out var copies) ? copies : 0;
            OnPropertyChanged(nameof(CanDecrease));
            OnPropertyChanged(nameof(CanIncrease));
        }
    }

    /// <summary>
    /// Text "1" gives false, so the count cannot be lowered below one with the button.
    /// </summary>
    public bool CanDecrease => _copies > 1;

    public bool CanIncrease => _copies < MaxCopies;

    public string FewerName { get; set; } = string.Empty;

    public string MoreName { get; set; } = string.Empty;

    public string CopiesName { get; set; } = string.Empty;

    public string RemoveName { get; set; } = string.Empty;

    public bool HasWarning => _warning.Length != 0;

    public string Warning
    {
        get => _warning;
        set { if (SetProperty(ref _warning, value ?? string.Empty)) OnPropertyChanged(nameof(HasWarning)); }
    }

    public string SkuNote
    {
        get => _skuNote;
        set
        {
            // HasSkuNote and OffersSkuFix both depend on this note, so both are raised after a
            // change.
            if (!SetProperty(ref _skuNote, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(HasSkuNote));
            OnPropertyChanged(nameof(OffersSkuFix));
        }
    }

    public bool HasSkuNote => _skuNote.Length != 0;

    /// <summary>
    /// Needs a note and permission together, which is why the setters of SkuNote and CanUseSku both
    /// raise it.
    /// </summary>
    public bool OffersSkuFix => HasSkuNote && _canUseSku;

    public bool OffersDesignFix
    {
        get => _offersDesignFix;
        set => SetProperty(ref _offersDesignFix, value);
    }

    public bool CanUseSku
    {
        get => _canUseSku;
        set { if (SetProperty(ref _canUseSku, value)) OnPropertyChanged(nameof(OffersSkuFix)); }
    }

    public string UseSkuLabel { get; set; } = string.Empty;

    public string ChooseBiggerLabel { get; set; } = string.Empty;
}

/// <summary>A price level a row can print with, and why it is offered.</summary>
public sealed record BarcodeLabelsLevelChoice(string Text, string Reason)
{
    /// <summary>
    /// An empty reason string means no reason is shown.
    /// </summary>
    public bool HasReason => Reason.Length != 0;
}

/// <summary>A batch a row can print with.</summary>
public sealed record BarcodeLabelsBatchChoice(string Text);
