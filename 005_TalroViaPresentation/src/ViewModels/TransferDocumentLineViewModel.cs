using System.Collections.ObjectModel;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>A batch the line may be drawn from.</summary>
[EditionFeature(Feature.StockMovementOperations)]
public sealed record TransferBatchOptionViewModel(Guid Uid, string Title);

/// <summary>A labelled value in the transfer totals strip.</summary>
[EditionFeature(Feature.StockMovementOperations)]
public sealed record TransferFactViewModel(string Label, string Value);

[EditionFeature(Feature.StockMovementOperations)]
public sealed partial class TransferDocumentLineViewModel
    : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// No sign is allowed, so a negative amount never parses.
    /// </summary>
    const System.Globalization.NumberStyles AmountStyles =
        System.Globalization.NumberStyles.AllowLeadingWhite
        | System.Globalization.NumberStyles.AllowTrailingWhite
        | System.Globalization.NumberStyles.AllowDecimalPoint
        | System.Globalization.NumberStyles.AllowThousands;

    string quantityText;
    string arrivedText = string.Empty;
    TransferBatchOptionViewModel selectedBatch;
    Func<Quantity, string> describe;

    public TransferDocumentLineViewModel(
        Guid lineUid,
        Guid productUid,
        string productName,
        Unit baseUnit,
        TrackingKind tracking,
        string trackingText,
        string quantityText)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        LineUid = lineUid;
        ProductUid = productUid;
        ProductName = productName;
        BaseUnit = baseUnit;
        Tracking = tracking;
        TrackingText = trackingText;
        this.quantityText = quantityText;
    }

    public event System.ComponentModel.PropertyChangedEventHandler
        PropertyChanged;

    public event EventHandler Edited;

    // ---- identity --------------------------------------------
    public Guid LineUid { get; }

    public Guid ProductUid { get; }

    public string ProductName { get; }

    public string PackName { get; set; } = string.Empty;

    public Unit BaseUnit { get; }

    public string UnitCode => BaseUnit.Code;

    public TrackingKind Tracking { get; }

    public string TrackingText { get; }

    /// <summary>True when the line is drawn from batches or
    /// serials, so the grid keeps a batch column.</summary>
    public bool TracksBatch =>
        Tracking is TrackingKind.Batch or TrackingKind.Serial;

    /// <summary>True when the line moves one serial-numbered unit.</summary>
    public bool IsSerialLine => Tracking == TrackingKind.Serial;

    // ---- editable ending quantity ----------------------------
    /// <summary>Stays raw text until commit, so a half-typed
    /// number doesn't throw on every keystroke. It reads and
    /// writes whichever field the pack picker is showing — the
    /// pack amount when one is in use, the base amount when it
    /// is not.</summary>
    public string QuantityText
    {
        get => quantityText;
        set
        {
            if (value == quantityText)
            {
                return;
            }

            // A null assignment is stored as empty text, so the getter never returns null after a
            // set, though the constructor may store null.
            quantityText = value ?? string.Empty;
            Raise(nameof(QuantityText));
            // The base equivalent is derived from this text, so it is raised whenever the text
            // changes.
            Raise(nameof(PackEquals));
            Raise(nameof(HasPackEquals));
            // Edited fires after the change notifications, so listeners see the new text already
            // in place.
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The line's pack entry, or null where the line has
    /// no pack to pick: a read-only row, or a line on a base unit
    /// of its own.</summary>
    public PackEntryPicker Pack { get; private set; }

    /// <summary>True while the pack control is showing — it only
    /// shows on a line being edited that has a pack to pick.</summary>
    public bool ShowsQuantityPack =>
        Pack != null && IsQuantityEditable;

    /// <summary>True while the arrived cell holds the pack
    /// control rather than the base amount.</summary>
    public bool ShowsArrivedPack =>
        Pack != null && IsArrivedEditable;

    /// <summary>What the typed amount comes to in base units,
    /// shown where the amount is being named in packs; empty
    /// where the pack amount is itself the base amount, or
    /// where the typed amount is no whole pack count.</summary>
    public string PackEquals
    {
        get
        {
            // No base equivalent is shown where no pack is set, where the pack is itself the base
            // unit, or before UsePack has supplied a formatter.
            if (Pack is not { IsBase: false } || describe == null)
            {
                return string.Empty;
            }

            // Null where neither column is editable, so a read-only row never shows an equivalent.
            var text = ActiveText();
            // Invariant culture with no sign or exponent allowed: "1,250.5" parses to 1250.5,
            // while "-3" and "1e2" fail and show nothing.
            if (text is not null
                && decimal.TryParse(
                    text,
                    AmountStyles,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var typed)
                && Pack.TryToBase(typed, out var baseQuantity))
            {
                return describe(baseQuantity);
            }

            return string.Empty;
        }
    }

    public bool HasPackEquals => PackEquals.Length > 0;

    /// <summary>Shows the pack control in the ending quantity cell
    /// and keeps the base amount beside it as the typed amount
    /// changes. Called only on a line being edited that has a
    /// pack to show.</summary>
    public void UsePack(PackEntryPicker picker, Func<Quantity, string> describeBase)
    {
        ArgumentNullException.ThrowIfNull(picker);
        ArgumentNullException.ThrowIfNull(describeBase);

        Pack = picker;
        describe = describeBase;
        // The handler is never detached, so calling UsePack twice on one line raises every
        // notification twice.
        picker.Changed += (_, _) =>
        {
            // The base amount of the typed pack amount changes
            // when the pack changes, though the typed amount did
            // not.
            Raise(nameof(PackEquals));
            Raise(nameof(HasPackEquals));
            Edited?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>Whichever entry the typing goes to — the ending
    /// quantity where the line edits it, what arrived where the
    /// line edits that.</summary>
    string ActiveText() => IsQuantityEditable
        ? quantityText
        : IsArrivedEditable ? arrivedText : null;

    /// <summary>The line's total on this source's books, in base
    /// units. Null where it is unknown, which is not the same as
    /// zero.</summary>
    public Quantity? SourceOnHand { get; set; }

    public bool IsOverStock { get; private set; }

    /// <summary>What is left at the source once the balance is
    /// drawn — rendered by the screen, because it carries the
    /// pack breakdown and the read-only value.</summary>
    public string LeftText { get; private set; } = string.Empty;

    public bool ShowsLeft => LeftText.Length > 0;

    public void SetLeft(string leftText, bool over)
    {
        // A null or empty text hides the left column through ShowsLeft.
        LeftText = leftText ?? string.Empty;
        IsOverStock = over;
        Raise(nameof(LeftText));
        Raise(nameof(IsOverStock));
        Raise(nameof(ShowsLeft));
    }

    /// <summary>The moving amount in base units, or null where no
    /// positive amount has been named. A serial line always moves
    /// exactly one.</summary>
    public Quantity? MovingBase()
    {
        if (IsSerialLine)
        {
            // A serial line moves exactly one unit whatever text is typed, so the quantity text is
            // never parsed here.
            return Quantity.FromDecimal(1m, BaseUnit).ToBase();
        }

        // Zero, negative or unparseable text all mean no moving amount, so the caller cannot tell
        // them apart from an empty cell.
        if (!decimal.TryParse(
                quantityText,
                AmountStyles,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value) || value <= 0m)
        {
            return null;
        }

        // Where a pack is in use the typed amount is a count of
        // packs, not of the base unit — translate it across, and
        // keep the line only where that is a whole amount of base
        // units.
        if (Pack is { IsBase: false })
        {
            // A pack count that does not come to a whole number of base units drops the line
            // rather than rounding it.
            return Pack.TryToBase(value, out var rendered)
                ? rendered.ToBase()
                : null;
        }

        // Quantity.FromDecimal can reject a value for the base unit, for instance a fraction in a
        // unit with no decimals; that reads as no amount named rather than an error.
        try
        {
            return Quantity.FromDecimal(value, BaseUnit).ToBase();
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public bool IsQuantityEditable { get; set; }

    public bool IsQuantityReadOnly => !IsQuantityEditable;

    // ---- the line's quantities in the sending document ------
    /// <summary>What was sent, in base units — the most a line
    /// may arrive at, before any shortfall is written off.</summary>
    public Quantity Outstanding { get; set; }

    public bool IsArrivedEditable { get; set; }

    public bool IsArrivedReadOnly => !IsArrivedEditable;

    /// <summary>What the trip moved, rendered by the screen in
    /// packs and base units.</summary>
    public string SentText { get; set; } = string.Empty;

    public string SentPacks { get; set; } = string.Empty;

    public bool HasSentPacks => SentPacks.Length > 0;

    /// <summary>What arrived, rendered by the screen in packs and
    /// base units — the amount typed into the arrived column.
    /// Stays raw text until commit, like the other quantities.
    /// Where a pack is in use the typed amount is a count of
    /// packs; the base amount it comes to sits beside it,
    /// uneditable.</summary>
    public string ArrivedText
    {
        get => arrivedText;
        set
        {
            if (value == arrivedText)
            {
                return;
            }

            arrivedText = value ?? string.Empty;
            Raise(nameof(ArrivedText));
            // The arrived text feeds PackEquals as well when the arrived column is the one being
            // edited.
            Raise(nameof(PackEquals));
            Raise(nameof(HasPackEquals));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public string ArrivedPacks { get; set; } = string.Empty;

    public bool HasArrivedPacks => ArrivedPacks.Length > 0;

    /// <summary>What arrived short, rendered by the screen — the
    /// difference drawn from the source but never delivered.</summary>
    public string MissingText { get; set; } = string.Empty;

    public string MissingPacks { get; set; } = string.Empty;

    public bool HasMissingPacks => MissingPacks.Length > 0;

    public string ValueText { get; set; } = string.Empty;

    // ---- the document's serial identity ---------------------
    /// <summary>The serial of a by-serial line — carried from
    /// the document because a source that will never be a
    /// destination resolves nothing.</summary>
    public string SerialNo { get; init; } = string.Empty;

    /// <summary>The document serial's own uid, carried through
    /// so a destination that takes it again recreates it rather
    /// than minting a new one. Null on a line with no serial
    /// identity of its own.</summary>
    public Guid? SerialUid { get; init; }

    public bool CanRemove { get; set; }

    // ---- batch -----------------------------------------------
    /// <summary>What the batch cell shows where no batch has
    /// been chosen.</summary>
    public string FixedBatchText { get; set; } = string.Empty;

    public ObservableCollection<TransferBatchOptionViewModel> Batches
    { get; } = [];

    public TransferBatchOptionViewModel SelectedBatch
    {
        get => selectedBatch;
        set
        {
            // A null selection is ignored, so once a batch is chosen the picker can never clear it
            // back to the fixed batch text.
            if (Equals(value, selectedBatch) || value == null)
            {
                return;
            }

            selectedBatch = value;
            Raise(nameof(SelectedBatch));
            Raise(nameof(BatchText));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>What the batch cell shows — the chosen batch, or
    /// for a serial line the serial, which is fixed.</summary>
    public string BatchText =>
        IsSerialLine ? SerialNo : selectedBatch?.Title ?? FixedBatchText;

    /// <summary>True where the line has more than one batch to
    /// draw from, so the cell is a picker rather than static
    /// text. Serial tracking always moves one unit.</summary>
    public bool CanChooseBatch { get; set; }

    /// <summary>
    /// A batched line with one fixed batch shows text instead of a picker; untracked lines show
    /// neither.
    /// </summary>
    public bool ShowsBatchText =>
        IsSerialLine
        || (TracksBatch && !CanChooseBatch);

    /// <summary>Where a batched line has exactly one batch to
    /// offer, the cell is a quiet padlock with the reason in
    /// its tooltip rather than a greyed picker, and no chevron.
    /// </summary>
    public bool ShowsBatchHint { get; set; }

    public Guid? BatchUid => selectedBatch?.Uid;

    /// <summary>
    /// Sets the batch without raising Edited, so loading a default choice does not count as a user
    /// edit. Unlike the setter, it accepts null.
    /// </summary>
    public void Preselect(TransferBatchOptionViewModel batch)
    {
        selectedBatch = batch;
        Raise(nameof(SelectedBatch));
        Raise(nameof(BatchText));
    }

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    public void RaiseAll()
    {
        PropertyChanged?.Invoke(
            this,
            new System.ComponentModel.PropertyChangedEventArgs(
                string.Empty));
    }

    void Raise(string name) =>
        PropertyChanged?.Invoke(
            this,
            new System.ComponentModel.PropertyChangedEventArgs(
                name));
}
