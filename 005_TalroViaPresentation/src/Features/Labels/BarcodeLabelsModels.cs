using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Domain.Sales;
using LabelFormatDefinition = TalroVia.Application.Printing.LabelFormat;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>One selectable label-sheet option in the planner.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsPlainCard(
    Receipts.LabelPlainOption Option,
    string Name,
    string PerPage,
    string Grid,
    string Tag)
{
    public bool IsBest => Option.IsBest;

    public bool HasTag => Tag.Length > 0;
}

/// <summary>One selectable receipt in the batch column.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsBatchChoice(Guid Uid, string Text);

/// <summary>One price-unit choice in the level column.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsLevelChoice(
    Guid PackUid,
    string Text,
    string Reason,
    bool IsEnabled,
    Receipts.LabelLevel Level)
{
    public bool HasReason => Reason.Length > 0;
}

/// <summary>One product in the print list.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class BarcodeLabelsPrintRow : System.ComponentModel.INotifyPropertyChanged
{
    private int copies;
    private bool isSelected;
    private bool skuAsBarcode;
    private bool canUseSku;
    private BarcodeLabelsBatchChoice selectedBatch;

    public const int MinimumCopies = 1;
    public const int MaximumCopies = 9999;

    internal BarcodeLabelsPrintRow(
        Guid productUid,
        string name,
        string variant,
        string barcode,
        string price,
        int copies,
        Receipts.DesignedLabelRequest request,
        IReadOnlyList<BarcodeLabelsBatchChoice> batchChoices,
        BarcodeLabelsBatchChoice selectedBatch,
        IReadOnlyList<BarcodeLabelsLevelChoice>? levelChoices = null,
        BarcodeLabelsLevelChoice? selectedLevel = null,
        LinePromotion? promotion = null,
        Receipts.LabelDevice? device = null,
        LabelCopiesOrigin copiesOrigin = LabelCopiesOrigin.Default)
    {
        CopiesOrigin = copiesOrigin;
        ProductUid = productUid;
        Promotion = promotion;
        Device = device;
        Name = name;
        Variant = variant;
        this.barcode = barcode;
        this.price = price;
        this.levelChoices = levelChoices ?? Array.Empty<BarcodeLabelsLevelChoice>();
        this.selectedLevel = selectedLevel;
        this.copies = copies;
        Request = request;
        BatchChoices = batchChoices;
        this.selectedBatch = selectedBatch;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    internal event EventHandler? Changed;

    public Guid ProductUid { get; }
    public LinePromotion? Promotion { get; }
    public Receipts.LabelDevice? Device { get; }
    public string Name { get; }
    public string Variant { get; }
    public bool HasVariant => Variant.Length > 0;
    string barcode;
    string price;
    public string Barcode => barcode;
    public string Price => price;

    IReadOnlyList<BarcodeLabelsLevelChoice> levelChoices = Array.Empty<BarcodeLabelsLevelChoice>();
    BarcodeLabelsLevelChoice? selectedLevel;

    public IReadOnlyList<BarcodeLabelsLevelChoice> LevelChoices => levelChoices;
    public bool HasLevelChoice => levelChoices.Count > 0;
    /// <summary>
    /// Guid.Empty stands for "no price unit chosen". TakesStockCopies reads it that way.
    /// </summary>
    public Guid PackUid => selectedLevel?.PackUid ?? Guid.Empty;
    public Receipts.LabelLevel? Level => selectedLevel?.Level;

    public BarcodeLabelsLevelChoice? SelectedLevel
    {
        get => selectedLevel;
        set
        {
            // Null, the current choice and disabled choices are all ignored, so a disabled price
            // unit can never become selected through the binding. Only a real change raises
            // Changed, which makes the window recalculate.
            if (value is null || Equals(value, selectedLevel) || !value.IsEnabled)
            {
                return;
            }
            selectedLevel = value;
            Raise(nameof(SelectedLevel));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Replaces the barcode, price and price-unit choices of the row.</summary>
    internal void ShowLevels(
        string barcode,
        string price,
        IReadOnlyList<BarcodeLabelsLevelChoice> choices,
        BarcodeLabelsLevelChoice? selected)
    {
        // Raises no notifications. Bindings see the new barcode, price and choices only after a
        // later notification such as RaiseAll.
        this.barcode = barcode;
        this.price = price;
        levelChoices = choices;
        selectedLevel = selected;
    }

    /// <summary>The fitted request. Mutable: replaced when the row is fitted again.</summary>
    internal Receipts.DesignedLabelRequest Request { get; set; }

    public Guid DesignUid => Request.Design.Uid;
    /// <summary>
    /// Empty when the subject has no batch.
    /// </summary>
    public string BatchNumber => Request.Subject.Batch?.BatchNo ?? string.Empty;

    /// <summary>
    /// False when the design has no Design; only the weight-label format counts as weighed.
    /// </summary>
    public bool IsWeighed => Request.Design.Design?.Format == LabelFormatDefinition.WeighedItem;
    public string WeightText
    {
        get => weightText;
        set
        {
            // Null is stored as empty, so bindings never see a null weight.
            var text = value ?? string.Empty;
            if (text == weightText)
            {
                return;
            }
            weightText = text;
            // Typing only updates the text. The window recalculates when CommitWeight raises
            // Changed.
            Raise(nameof(WeightText));
        }
    }

    public IInputRule? WeightRule { get; internal set; }

    /// <summary>Commits the typed weight: raises <see cref="Changed"/> so the window
    /// recalculates.</summary>
    internal void CommitWeight() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>Other receipts this product is on, fitted to this row's label sheet. Empty when
    /// the product has only one receipt.</summary>
    public IReadOnlyList<BarcodeLabelsBatchChoice> BatchChoices { get; }

    public bool HasBatchChoice => BatchChoices.Count > 0;

    /// <summary>Whether the table has a batch column at all; a row without a batch choice then
    /// shows a placeholder.</summary>
    public bool BatchColumnShown { get; internal set; }

    /// <summary>
    /// Shown only when the table has a batch column and this row has nothing to choose.
    /// </summary>
    public bool ShowsBatchPlaceholder => BatchColumnShown && !HasBatchChoice;

    public BarcodeLabelsBatchChoice? SelectedBatch
    {
        get => selectedBatch;
        set
        {
            // Null and the current choice are ignored. Any other receipt raises Changed so the row
            // is fitted again.
            if (value is null || Equals(value, selectedBatch))
            {
                return;
            }
            selectedBatch = value;
            Raise(nameof(SelectedBatch));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary><see cref="Guid.Empty"/> when no batch is selected; the chosen receipt
    /// otherwise.</summary>
    public Guid BatchUid => selectedBatch?.Uid ?? Guid.Empty;

    public int Copies
    {
        get => copies;
        set
        {
            // Out-of-range input is pulled into 1..9999, e.g. 0 becomes 1 and 12000 becomes 9999.
            // If the clamped value equals the current count, the origin stays as it was.
            var clamped = Math.Clamp(value, MinimumCopies, MaximumCopies);
            if (clamped == copies)
            {
                return;
            }
            copies = clamped;
            // The cashier decides this count from here on; nothing recalculates it.
            CopiesOrigin = LabelCopiesOrigin.Typed;
            // CanDecrease and CanIncrease depend on copies, so they are re-raised with it.
            Raise(nameof(Copies));
            Raise(nameof(CanDecrease));
            Raise(nameof(CanIncrease));
            Raise(nameof(CopiesText));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>What decides this row's copy count.</summary>
    internal LabelCopiesOrigin CopiesOrigin { get; private set; }

    /// <summary>Whether the basket debits stock for this row: the product's own row, with no
    /// pack, batch, device or promotion.</summary>
    internal bool TakesStockCopies =>
        CopiesOrigin is LabelCopiesOrigin.Default or LabelCopiesOrigin.FromStock or LabelCopiesOrigin.BatchPieces
        && PackUid == Guid.Empty && BatchUid == Guid.Empty
        && Device is null && !Promotion.HasValue;

    public bool CanDecrease => copies > MinimumCopies;
    public bool CanIncrease => copies < MaximumCopies;

    /// <summary>Whether the cashier ticked this product to print.</summary>
    public bool IsSelected
    {
        get => isSelected;
        internal set
        {
            if (value == isSelected)
            {
                return;
            }
            isSelected = value;
            Raise(nameof(IsSelected));
        }
    }

    /// <summary>Whether the cell label draws the SKU as its barcode.</summary>
    public bool SkuAsBarcode
    {
        get => skuAsBarcode;
        internal set
        {
            if (value == skuAsBarcode)
            {
                return;
            }
            skuAsBarcode = value;
            Raise(nameof(SkuAsBarcode));
        }
    }

    public bool Fits
    {
        get => fits;
        internal set
        {
            if (value == fits)
            {
                return;
            }
            fits = value;
            // HasWarning reads fits, so it is raised alongside.
            Raise(nameof(Fits));
            Raise(nameof(HasWarning));
        }
    }

    bool fits = true;

    /// <summary>
    /// Both conditions are needed. A fitting row with stale warning text shows nothing, and a
    /// non-fitting row without text shows no warning.
    /// </summary>
    public bool HasWarning => !fits && warning.Length > 0;

    public string Warning
    {
        get => warning;
        internal set
        {
            // Notifies even when the text is unchanged.
            warning = value;
            Raise(nameof(Warning));
            Raise(nameof(HasWarning));
        }
    }

    string warning = string.Empty;

    /// <summary>A note about what the row will print. Unlike <see cref="Warning"/> the cashier
    /// need do nothing.</summary>
    public string SkuNote
    {
        get => skuNote;
        internal set
        {
            skuNote = value;
            Raise(nameof(SkuNote));
            Raise(nameof(HasSkuNote));
        }
    }

    public bool HasSkuNote => skuNote.Length > 0;

    string skuNote = string.Empty;

    /// <summary>Whether swapping this row's barcode for its SKU is available.</summary>
    public bool CanUseSku
    {
        get => canUseSku;
        internal set
        {
            canUseSku = value;
            Raise(nameof(CanUseSku));
            Raise(nameof(OffersSkuFix));
        }
    }

    /// <summary>Offered when the row does not fit, carries a warning and the SKU fix
    /// applies.</summary>
    public bool OffersSkuFix => !fits && warning.Length > 0 && SkuFixApplies;

    internal bool SkuFixApplies { get; set; }

    /// <summary>Name, variant and price joined into one line.</summary>
    public string RowName => string.Join(", ",
        new[] { Name, Variant, Price }.Where(part => part.Length > 0));

    /// <summary>Labels filled in by the page.</summary>
    public string LevelName { get; internal set; } = string.Empty;
    public bool OffersDesignFix { get; internal set; } = true;

    string weightText = string.Empty;
    public string WeightName { get; internal set; } = string.Empty;
    public string WeightLabel { get; internal set; } = string.Empty;
    /// <summary>The count box's text; a typed whole number becomes the row's count, as +/− would set it.</summary>
    public string CopiesText
    {
        get;
        set
        {
            field = value ?? string.Empty;
            if (int.TryParse(new string(field.Where(char.IsAsciiDigit).ToArray()), out int typed))
                Copies = typed;
        }
    } = string.Empty;
    public string CopiesName { get; internal set; } = string.Empty;
    public string FewerName { get; internal set; } = string.Empty;
    public string MoreName { get; internal set; } = string.Empty;
    public string RemoveName { get; internal set; } = string.Empty;
    public string BatchName { get; internal set; } = string.Empty;
    public string UseSkuLabel { get; internal set; } = string.Empty;
    public string ChooseBiggerLabel { get; internal set; } = string.Empty;

    /// <summary>Re-notifies every property.</summary>
    internal void RaiseAll() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));

    /// <summary>Puts the count back as a typed value without raising
    /// <see cref="Changed"/>.</summary>
    internal void SetCopiesQuietly(int value)
    {
        // The origin becomes Typed even when the clamped count equals the current one and nothing
        // else changes.
        CopiesOrigin = LabelCopiesOrigin.Typed;
        SetCopiesWithoutOrigin(value);
    }

    /// <summary>The planner's own write, for the capacity count.</summary>
    internal void ApplyStockCopies(int value, LabelCopiesOrigin origin)
    {
        // Remember the count and origin the row had before it was first taken from stock.
        if (origin == LabelCopiesOrigin.FromStock && CopiesOrigin != LabelCopiesOrigin.FromStock)
        {
            // The snapshot is taken only on the first move into FromStock. Repeated stock writes
            // keep the count and origin from before stock took over, not an earlier stock value.
            copiesBeforeStock = (copies, CopiesOrigin);
        }

        CopiesOrigin = origin;
        SetCopiesWithoutOrigin(value);
    }

    /// <summary>The count this row had before its count was taken from stock.</summary>
    (int Count, LabelCopiesOrigin Origin)? copiesBeforeStock;

    internal void RestoreCopiesBeforeStock()
    {
        // Without a snapshot this falls back to one copy with the Default origin. The snapshot is
        // cleared, so a second restore in a row also gets that fallback.
        var (count, origin) = copiesBeforeStock ?? (MinimumCopies, LabelCopiesOrigin.Default);
        copiesBeforeStock = null;
        CopiesOrigin = origin;
        SetCopiesWithoutOrigin(count);
    }

    /// <summary>
    /// Clamps like Copies but leaves CopiesOrigin alone. It also does not raise CopiesText or
    /// Changed, so planner writes do not trigger another recalculation.
    /// </summary>
    void SetCopiesWithoutOrigin(int value)
    {
        var clamped = Math.Clamp(value, MinimumCopies, MaximumCopies);
        if (clamped == copies)
        {
            return;
        }
        copies = clamped;
        Raise(nameof(Copies));
        Raise(nameof(CanDecrease));
        Raise(nameof(CanIncrease));
    }

    void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

/// <summary>What the workstation hands the basket when it knows the printer.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record BarcodeLabelsPrinterFacts(
    bool HasPrinter,
    string Name,
    PrinterLanguage Language,
    int DotsPerInch,
    PrintTargetKind Target,
    bool ReportsStatus)
{
    /// <summary>
    /// A shared instance for when no printer is known, with HasPrinter false and empty Name.
    /// </summary>
    public static BarcodeLabelsPrinterFacts None { get; } = new(false, string.Empty, PrinterLanguage.Tspl, 203, PrintTargetKind.EscPosWindowsQueue, false);
}
