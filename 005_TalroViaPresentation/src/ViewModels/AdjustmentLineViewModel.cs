using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Inventory;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;
using TrackingKind = TalroVia.Presentation.Views.TrackingKind;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One product on a stock adjustment: what it is, how much of it to move, and which batch or serial
/// number leaves. Pure façade — it holds the editor's typing and its choices; the *facts* (who the product
/// is, what tracking it takes, the quantity on hand, its last purchase cost) arrive in an
/// Application.Inventory.AdjustmentLineFacts. Figures leave here already formatted.
/// A line picked from the catalogue library carries its own price and MRP boxes until it becomes a product.
/// </summary>
public sealed class AdjustmentLineViewModel : LocalisedViewModel
{
    private readonly Func<MovementReason?> reason;
    private readonly Action changed;
    private readonly bool batchesInBuild;
    private readonly bool serialsInBuild;
    private readonly PackStockLabels packLabels;
    private AdjustmentBatchOption selectedBatch;
    private IInputRule quantityRule;
    private LibraryPick libraryPick;    private string quantityText = string.Empty;
    private string refusal = string.Empty;

    /// <summary>
    /// Builds one product line from its facts. batchesInBuild and serialsInBuild are the window's
    /// feature flags, not the facts': a serial line arrives only when serial capture is in the build, a batch
    /// or expiry choice only when that capture is. reason yields the window's reason card pick.
    /// changed fires whenever anything must rebuild: the quantity, the pack, the batch choice or the
    /// chosen units changed.
    /// </summary>
    public AdjustmentLineViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        AdjustmentLineFacts facts,
        bool batchesInBuild,
        bool serialsInBuild,
        Func<MovementReason?> reason,
        Action changed,
        PackStockView packs = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(reason);
        ArgumentNullException.ThrowIfNull(changed);

        Localiser = localiser;
        Formatter = formatter;
        Facts = facts;
        this.batchesInBuild = batchesInBuild;
        this.serialsInBuild = serialsInBuild;
        this.reason = reason;
        this.changed = changed;
        // Without pack data, the plain labels still format on-hand and after figures, so the rest
        // of the line works unchanged.
        packLabels = packs is null
            ? PackStockLabels.Plain(formatter)
            : new PackStockLabels(packs, formatter);

        PriceBox = new InputField(
            InputRules.Money(formatter.Profile, allowZero: true),
            localiser);
        MrpBox = new InputField(
            InputRules.Money(formatter.Profile, allowZero: true),
            localiser);

        // The unit rows are built once from the facts. Ticking any of them runs OnUnitsChanged.
        foreach (AdjustmentSerialChoice unit in facts.Units)
        {
            Units.Add(new AdjustmentUnitOption(unit.SerialUid, unit.SerialNo, OnUnitsChanged));
        }

        // The pack ladder only applies where the quantity box does: a line that moves no stock has
        // no quantity, and a serial line does all of its moving through which units are ticked.
        if (packs is not null && facts.MovesStock && !IsSerialLine)
        {
            Packs = PackEntryPicker.For(
                packs,
                facts.ProductUid,
                new PackUnitWords(localiser, packs.Units)
            );
            if (Packs is not null)
            {
                // A pack switch changes what the typed number means, so every figure is recomputed
                // and the window is asked to rebuild.
                Packs.Changed += (_, _) =>
                {
                    ClearRefusal();
                    Refresh();
                    // Both head the unit now.
                    Notify(nameof(PriceLabel));
                    Notify(nameof(MrpLabel));
                    Notify(nameof(LibraryNote));
                    changed();
                };
            }
        }

        // The order matters here. Units and Packs must exist before Resolve, because Resolve
        // counts ticked units and reads the chosen pack. The batch options are then built from the
        // reason that is current at construction.
        Resolve();
        RebuildBatches(null);
    }

    public string TrackingText { get; private set; } = string.Empty;

    public string PackUnitLabel { get; private set; } = string.Empty;

    public string PackName { get; private set; } = string.Empty;

    public string BatchLabel { get; private set; } = string.Empty;

    public string AfterText { get; private set; } = string.Empty;

    public string CostEachText { get; private set; } = string.Empty;

    public string ValueText { get; private set; } = string.Empty;

    public string ChangeName { get; private set; } = string.Empty;

    public string RemoveName { get; private set; } = string.Empty;

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }

    /// <summary>The quantity rule for the quantity box: up to three decimals, negatives allowed.</summary>
    public IInputRule QuantityRule =>
        quantityRule ??= NumericRule.Quantity(Formatter.Profile, TalroVia.Core.Quantities.Unit.CreateBase("any", 3), true, true);

    public AdjustmentLineFacts Facts { get; private set; }

    /// <summary>True while the line was picked from the catalogue library and has not become a product.</summary>
    public bool IsLibrary => libraryPick is not null;

    public LibraryPick LibraryItem => libraryPick;

    /// <summary>A library line's own buying price. Required while the line is a library line; a zero
    /// is accepted by the box.</summary>
    public InputField PriceBox { get; private set; }

    /// <summary>A library line's own MRP. Optional.</summary>
    public InputField MrpBox { get; private set; }

    public string LibraryMark => libraryPick?.MarkText ?? string.Empty;

    /// <summary>The library item's note for the pack currently chosen. Empty on a product line.</summary>
    public string LibraryNote => libraryPick?.NoteFor(LibraryPackUnit) ?? string.Empty;

    /// <summary>The unit code of the chosen pack on a library line, or empty while the base unit is chosen.</summary>
    private string LibraryPackUnit =>
        libraryPick is not null && Packs is { IsBase: false } picker && picker.Level is { } level
            ? level.UnitCode
            : string.Empty;

    /// <summary>"Price" before a pack is chosen, then "Price per {unit}" — re-read as the cashier
    /// switches packs.</summary>
    public string PriceLabel =>
        LibraryPackUnit.Length <= 0
            ? Text(CatalogueLibraryBuyingStringKeys.HeadPrice)
            : Text(CatalogueLibraryBuyingStringKeys.HeadPricePer,
                ("unit", Packs!.Selected.Label.ToLower(CultureInfo.CurrentCulture)));

    /// <summary>"MRP" / "MRP per {unit}"; the same shape as PriceLabel.</summary>
    public string MrpLabel =>
        LibraryPackUnit.Length <= 0
            ? Text(CatalogueLibraryBuyingStringKeys.HeadMrp)
            : Text(CatalogueLibraryBuyingStringKeys.HeadMrpPer,
                ("unit", Packs!.Selected.Label.ToLower(CultureInfo.CurrentCulture)));

    /// <summary>True when this line would be refused for a missing purchase price.</summary>
    public bool LibraryLacksPrice =>
        libraryPick is not null && PriceBox.Text.Trim().Length == 0;

    /// <summary>
    /// Marks this row as a library line. The price box then judges a blank price as required, and any
    /// edit of the price or MRP box clears the refusal and asks for a rebuild.
    /// </summary>
    public void MarkLibrary(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        libraryPick = item;
        // The judgement also checks libraryPick, so once the line becomes a product a blank price
        // stops being reported as required.
        PriceBox.Judgement = () =>
            PriceBox.Text.Trim().Length == 0 && libraryPick is not null
                ? new InputJudgement(
                    InputSeverity.Required,
                    Text(CatalogueLibraryBuyingStringKeys.LineRequired)
                )
                : null;
        PriceBox.PropertyChanged += OnLibraryFigure;
        MrpBox.PropertyChanged += OnLibraryFigure;
        // The box is reassessed at once so an already blank price shows as required without
        // waiting for an edit.
        PriceBox.Reassess();
        Notify(nameof(IsLibrary));
        Notify(nameof(LibraryMark));
        Notify(nameof(LibraryNote));
        Notify(nameof(LibraryLacksPrice));
        changed();
    }

    private void OnLibraryFigure(object sender, PropertyChangedEventArgs e)
    {
        // Only text edits matter here. Other property changes on the box would otherwise cause
        // needless rebuilds.
        if (e.PropertyName != nameof(InputField.Text))
        {
            return;
        }

        ClearRefusal();
        Notify(nameof(LibraryLacksPrice));
        changed();
    }

    /// <summary>
    /// The library line has been put in the catalogue: it is a product now, keeping its quantity and
    /// every figure. The figure boxes keep their text.
    /// </summary>
    public void BecomeProduct(Guid productUid)
    {
        // Calling this on a product line does nothing, so a second call cannot overwrite the
        // product id.
        if (libraryPick is null)
        {
            return;
        }

        libraryPick = null;
        // Facts is a record, so the line takes a copy carrying the new product id. The quantity,
        // batch and figure boxes are left untouched.
        Facts = Facts with { ProductUid = productUid };
        Notify(nameof(Facts));
        Notify(nameof(IsLibrary));
        Notify(nameof(LibraryMark));
        Notify(nameof(LibraryNote));
        Notify(nameof(LibraryLacksPrice));
    }

    /// <summary>
    /// What the catalogue needs to make a product of this library line; null while the line is a product.
    /// A price or MRP that is blank or zero is passed as absent.
    /// </summary>
    public LibraryMakeLine ToLibraryMakeLine()
    {
        if (libraryPick is null)
        {
            return null;
        }

        Currency currency = Formatter.Profile.Currency;
        // A price that is unreadable, zero or negative is sent as absent rather than as zero.
        decimal? purchasePrice = IsLibrary
            && PriceBox.TryGetMoney(currency, out Money price)
            && price.ScaledUnits > 0L
                ? price.ToDecimal()
                : null;
        decimal? mrp = IsLibrary
            && MrpBox.TryGetMoney(currency, out Money m)
            && m.ScaledUnits > 0L
                ? m.ToDecimal()
                : null;

        return new LibraryMakeLine(
            libraryPick.ItemUid,
            purchasePrice,
            mrp,
            null,
            false,
            // The chosen pack is what these figures are per.
            LibraryPackUnit
        );
    }

    /// <summary>The product's catalogue name.</summary>
    public string ProductName => Facts.Name;

    /// <summary>The SKU line under the name; empty when the product has none.</summary>
    public string Detail => Facts.Sku;

    /// <summary>The product's own tracking discipline, as the Views-spelled value.</summary>
    public TrackingKind Tracking
    {
        get
        {
            return Facts.Tracking switch
            {
                Application.Inventory.TrackingKind.Expiry => TrackingKind.Expiry,
                Application.Inventory.TrackingKind.Batch => TrackingKind.Batch,
                Application.Inventory.TrackingKind.Serial => TrackingKind.Serial,
                _ => TrackingKind.None,
            };
        }
    }

    /// <summary>
    /// The quantity exactly as the cashier typed it. Every edit clears a refusal and asks for a rebuild.
    /// </summary>
    public string QuantityText
    {
        get => quantityText;
        set
        {
            string next = value ?? string.Empty;
            // Null is stored as empty, and an identical value returns early, so a rebind does not
            // clear the refusal or fire a rebuild.
            if (string.Equals(quantityText, next, StringComparison.Ordinal))
            {
                return;
            }

            quantityText = next;
            ClearRefusal();
            Refresh();
            changed();
        }
    }

    /// <summary>
    /// True when this line came into existence with the main product row. A one-way mark set wherever
    /// the main row is built.
    /// </summary>
    public bool CameWithMainProduct { get; private set; }

    public void MarkCameWithMainProduct() => CameWithMainProduct = true;

    /// <summary>
    /// True when a stock line has nothing entered yet: no quantity typed, a zero quantity, or a serial
    /// line with no units chosen. A line that moves no stock is never empty.
    /// </summary>
    public bool HasNothingEntered
    {
        get
        {
            if (!Facts.MovesStock)
            {
                return false;
            }

            if (!IsSerialLine)
            {
                // A blank box and a readable zero both count as nothing entered. Unreadable text
                // counts as something entered, so it still reaches TryBuild and gets refused.
                return quantityText.Trim().Length == 0
                    || (NumericInput.TryParse(quantityText, Formatter.Profile, out decimal qty) && qty == 0m);
            }

            return !Units.Any(unit => unit.IsChosen);
        }
    }

    /// <summary>The batch or expiry-date answer; one of Batches or null.</summary>
    public AdjustmentBatchOption SelectedBatch
    {
        get => selectedBatch;
        set
        {
            // Setting the same option again does nothing, which leaves an existing refusal in
            // place.
            if (Equals(selectedBatch, value))
            {
                return;
            }

            selectedBatch = value;
            ClearRefusal();
            Refresh();
            changed();
        }
    }

    public ObservableCollection<AdjustmentBatchOption> Batches { get; } = [];

    /// <summary>
    /// The units a serial line has in stock, one selectable row each.
    /// </summary>
    public ObservableCollection<AdjustmentUnitOption> Units { get; } = [];

    /// <summary>
    /// The product's pack ladder; null on a serial line or a line that moves no stock.
    /// </summary>
    public PackEntryPicker Packs { get; }

    public bool ShowsPacks => Packs is not null && ShowsQuantityBox;

    /// <summary>
    /// True when the chosen pack has a base-unit equivalent to show.
    /// </summary>
    public bool HasPackEquals => PackEqualsText.Length > 0;

    /// <summary>What the typed pack quantity comes to in the product's base unit; empty while the base
    /// unit is chosen or nothing readable is entered.</summary>
    public string PackEqualsText { get; private set; } = string.Empty;

    public bool MovesStock => Facts.MovesStock;

    /// <summary>A line that moves no stock: no batch, no serial, no quantity editor.</summary>
    public bool IsNotStocked => !Facts.MovesStock;

    /// <summary>
    /// A stock line of a serial-tracked product, when serial capture is in the build.
    /// </summary>
    public bool IsSerialLine =>
        serialsInBuild && Facts.Tracking == Application.Inventory.TrackingKind.Serial && Facts.MovesStock;

    /// <summary>The serial unit picker; hidden while the reason is an increase.</summary>
    public bool ShowsUnits => IsSerialLine && Direction != MovementDirection.Increase;

    /// <summary>True when a serial line's unit picker is shown but has no units to offer.</summary>
    public bool HasNoUnits => ShowsUnits && Units.Count == 0;

    /// <summary>Whether new serial numbers may be added; hidden while the reason is a decrease.</summary>
    public bool ShowsAddSerials => IsSerialLine && Direction != MovementDirection.Decrease;

    /// <summary>
    /// The quantity entry box: a serial line counts its chosen units instead, and a line that moves no
    /// stock has no quantity at all.
    /// </summary>
    public bool ShowsQuantityBox => Facts.MovesStock && !IsSerialLine;

    /// <summary>
    /// True while the line shows the batch panel: the build carries batches and this product tracks a
    /// batch or an expiry date.
    /// </summary>
    public bool ShowsBatches =>
        batchesInBuild
        && Facts.MovesStock
        && Facts.Tracking is Application.Inventory.TrackingKind.Batch or Application.Inventory.TrackingKind.Expiry;

    /// <summary>True when the batch panel is shown but offers no known batch.</summary>
    public bool HasNoBatches =>
        ShowsBatches
        && !Batches.Any(option => option.Uid is not null);

    /// <summary>The line's current change as a magnitude; the sign is carried by ChangeSign. Empty while
    /// nothing readable is entered.</summary>
    public string ChangeText { get; private set; } = string.Empty;

    /// <summary>The product's base unit code.</summary>
    public string Unit => Facts.BaseUnit.Code;

    /// <summary>The on-hand quantity, formatted.</summary>
    public string OnHandText { get; private set; } = string.Empty;

    /// <summary>The on-hand quantity in packs; empty when the product has no packs to show.</summary>
    public string OnHandPacks { get; private set; } = string.Empty;

    public bool HasOnHandPacks => OnHandPacks.Length > 0;

    /// <summary>The after-movement balance in packs; empty while there is no change or no packs to show.</summary>
    public string AfterPacks { get; private set; } = string.Empty;

    public bool HasAfterPacks => AfterPacks.Length > 0;

    /// <summary>The sign of the line's change.</summary>
    public QuantitySign ChangeSign { get; private set; }

    public bool IsAfterNegative { get; private set; }

    /// <summary>True when the product carries a purchase cost, so the line has a value at all.</summary>
    public bool ShowsCost => Facts.ShowsCost;

    /// <summary>The line's value sign, the same as the change's.</summary>
    public QuantitySign ValueSign { get; private set; }

    /// <summary>The line's signed value at the product's unit cost.</summary>
    public Money? Value { get; private set; }

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    /// <summary>
    /// The movement direction of the window's current reason card pick, or null while no reason is chosen.
    /// </summary>
    private MovementDirection? Direction =>
        reason() is { } chosen ? MovementReasons.DirectionOf(chosen) : null;

    /// <summary>
    /// Local refusal, sentence already localised. Keeps the figures.
    /// </summary>
    public void Refuse(string sentence)
    {
        // A null sentence clears the refusal, because IsRefused depends only on the length.
        refusal = sentence ?? string.Empty;
        Notify(nameof(Refusal));
        Notify(nameof(IsRefused));
    }

    /// <summary>
    /// The window's reason changed: the batch choices are rebuilt, keeping the chosen batch when it is
    /// still offered.
    /// </summary>
    public void ReasonChanged()
    {
        RebuildBatches(selectedBatch?.Uid);
        ClearRefusal();
        Refresh();
    }

    /// <summary>
    /// A batch was just created; select it only if offered.
    /// </summary>
    public void ChooseBatch(Guid batchUid) =>
        SelectedBatch = Batches.FirstOrDefault(option => option.Uid == batchUid) ?? SelectedBatch;

    /// <summary>A unit was just created; it becomes ticked.</summary>
    public void ChooseUnit(Guid serialUid)
    {
        // An id that is not among the units is ignored. Ticking a known unit goes through that
        // unit's own change callback.
        AdjustmentUnitOption unit = Units.FirstOrDefault(unit => unit.Uid == serialUid);
        if (unit is not null)
        {
            unit.IsChosen = true;
        }
    }

    /// <summary>
    /// The request this line becomes, or false with the localised sentence naming why it cannot.
    /// </summary>
    public bool TryBuild(out AdjustmentLineRequest line, out string sentence)
    {
        line = default;
        sentence = string.Empty;
        // A library line needs its purchase price before anything else.
        if (libraryPick is not null)
        {
            // The price is checked first, so a library line without a price is refused for that
            // reason even when its quantity is also wrong.
            var verdict = PriceBox.Check();
            if (verdict.Blocks)
            {
                sentence = Text(CatalogueLibraryBuyingStringKeys.LineNeedsPrice,
                    ("name", Facts.Name), ("document", Text(LibraryDocumentWords.Key(LibraryDocument.Adjustment))));
                return false;
            }
        }

        // A line that moves no stock declares a zero quantity in the product's base unit.
        if (!Facts.MovesStock)
        {
            // Lines that move no stock always build successfully, whatever is in the quantity box.
            line = new AdjustmentLineRequest(
                Facts.ProductUid,
                Quantity.Zero(Facts.BaseUnit),
                BatchUid: null,
                SerialUids: null
            );
            return true;
        }

        if (IsSerialLine)
        {
            // This check must come before the ticked-unit check. Under an increase the picker is
            // hidden, so its ticks cannot be seen or changed.
            if (Direction == MovementDirection.Increase)
            {
                // The picker is hidden then; a line that still arrives here is refused, never silently dropped.
                sentence = Text(AdjustmentsStringKeys.SerialIncreaseLine, ("product", Facts.Name));
                return false;
            }

            var ticked = Units.Where(unit => unit.IsChosen).Select(unit => unit.Uid).ToArray();
            if (ticked.Length == 0)
            {
                sentence = Text(AdjustmentsStringKeys.NoUnitsChosen, ("product", Facts.Name));
                return false;
            }

            // A serial line can only take units out here, so its quantity is minus the count of
            // ticked serials and the serial ids travel with it.
            line = new AdjustmentLineRequest(
                Facts.ProductUid,
                Quantity.FromDecimal(-ticked.Length, Facts.BaseUnit),
                null,
                ticked,
                false
            );
            return true;
        }

        Quantity? delta = TryDelta();
        if (delta is not { } quantity)
        {
            // The refusal names the unit the cashier actually typed in: the chosen pack's label,
            // or the base unit code when the base is chosen.
            sentence = Text(
                AdjustmentsStringKeys.Unreadable,
                ("product", Facts.Name),
                ("unit", Packs is { IsBase: false } picker ? picker.Selected.Label : Facts.BaseUnit.Code));
            return false;
        }

        line = new AdjustmentLineRequest(
            Facts.ProductUid,
            quantity,
            ShowsBatches ? selectedBatch?.Uid : null,
            null,
            false
        );
        return true;
    }

    protected override void Resolve()
    {
        TrackingText = Tracking switch
        {
            TrackingKind.Expiry => Localiser.Text(StockStringKeys.TrackingExpiry),
            TrackingKind.Batch => Localiser.Text(StockStringKeys.TrackingBatch),
            TrackingKind.Serial => Localiser.Text(StockStringKeys.TrackingSerial),
            _ => string.Empty,
        };
        // Expiry products call the choice an expiry date. Every other tracking kind uses the batch
        // wording.
        BatchLabel = Localiser.Text(
            Facts.Tracking == Application.Inventory.TrackingKind.Expiry
                ? AdjustmentsStringKeys.LineExpiryLabel
                : AdjustmentsStringKeys.LineBatchLabel);
        ChangeName = Text(AdjustmentsStringKeys.LineChangeName, ("product", Facts.Name));
        PackUnitLabel = Localiser.Text(AdjustmentsStringKeys.LinePackUnit);
        PackName = Text(AdjustmentsStringKeys.LinePackName, ("product", Facts.Name));
        RemoveName = Text(AdjustmentsStringKeys.LineRemoveName, ("product", Facts.Name));

        OnHandText = Formatter.Quantity(Facts.OnHand);
        OnHandPacks = packLabels.SecondaryOf(Facts.ProductUid, Facts.OnHand);
        CostEachText = Facts.UnitCost is { } cost ? Formatter.AmountPlain(cost) : string.Empty;

        // A serial line's change is the number of ticked units, always taken out. For example, 3
        // ticked units make -3. With none ticked there is no change at all, not a zero change.
        Quantity? delta = IsSerialLine
            ? Units.Count(unit => unit.IsChosen) is > 0 and var ticked
                ? Quantity.FromDecimal(-ticked, Facts.BaseUnit)
                : null
            : TryDelta();
        // The base-unit equivalent is shown only when a pack other than the base is chosen. With
        // the base unit chosen it would only repeat the typed figure.
        if (Packs is { IsBase: false } && delta is { } magnitudeOwner)
        {
            PackEqualsText = Text(AdjustmentsStringKeys.LinePackEquals,
                ("quantity", Formatter.Quantity(Magnitude(magnitudeOwner))));
        }
        else
        {
            PackEqualsText = string.Empty;
        }
        if (delta is { } quantity)
        {
            ChangeSign = SignedQuantityCell.SignOf(quantity.ToDecimal());
            // The number is the magnitude; the sign carries the direction.
            ChangeText = SignedFigures.Of(ChangeSign, Formatter.QuantityPlain(Magnitude(quantity)));

            // On-hand is held in the base unit, so the delta must be converted before it is added.
            // Otherwise 2 boxes would count as 2 units.
            Quantity after = Facts.OnHand + quantity.ToBase();
            AfterText = Formatter.Quantity(after);
            AfterPacks = packLabels.SecondaryOf(Facts.ProductUid, after);
            IsAfterNegative = after.IsNegative;

            // The line value is the unit cost times the base-unit magnitude, signed like the change.
            if (Facts.UnitCost is { } rate)
            {
                // The cost is per base unit, so it is multiplied by the base-unit magnitude, not
                // by the typed pack count. For example, a cost of 5.00 with a delta of -24 gives a
                // total of 120.00, carried as -120.00.
                Money total = Money.FromDecimal(rate.ToDecimal() * decimal.Abs(quantity.ToBase().ToDecimal()), rate.Currency);
                Money carried = quantity.IsNegative ? -total : total;
                Value = carried;
                ValueSign = ChangeSign;
                ValueText = SignedFigures.OfMoney(Formatter, carried);
            }
            else
            {
                Value = null;
                ValueSign = QuantitySign.Zero;
                ValueText = string.Empty;
            }
        }
        else
        {
            // With nothing readable entered, every derived figure is reset so that no stale after
            // balance or value from an earlier entry stays on screen.
            ChangeSign = QuantitySign.Zero;
            ChangeText = string.Empty;
            AfterText = string.Empty;
            AfterPacks = string.Empty;
            IsAfterNegative = false;
            Value = null;
            ValueSign = QuantitySign.Zero;
            ValueText = string.Empty;
        }
    }

    /// <summary>The quantity without its sign.</summary>
    private static Quantity Magnitude(Quantity quantity) => quantity.IsNegative ? -quantity : quantity;

    /// <summary>
    /// The typed delta in the product's base unit, signed by the reason's direction and converted from the
    /// chosen pack — or null when the entry is empty, zero, unreadable or cannot become a quantity.
    /// </summary>
    private Quantity? TryDelta()
    {
        // Zero is treated like unreadable input, so a typed 0 leaves the line with no change, no
        // after balance and no value.
        if (!NumericInput.TryParse(quantityText, Formatter.Profile, out decimal typed) || typed == 0m)
        {
            return null;
        }

        // The reason fixes the sign whatever the cashier typed, so -5 under an increase still adds
        // 5. With no reason chosen, the typed sign is kept as it stands.
        decimal signed = Direction switch
        {
            MovementDirection.Increase => decimal.Abs(typed),
            MovementDirection.Decrease => -decimal.Abs(typed),
            _ => typed,
        };
        // The ladder converts the magnitude; the sign is the reason's.
        if (Packs is { IsBase: false } ladder)
        {
            // The ladder is handed only the magnitude and the reason's sign is put back
            // afterwards. For example, 2 boxes of 12 under a decrease gives signed = -2, the
            // ladder turns 2 into 24, and the delta is -24. A pack amount the ladder cannot
            // convert makes the whole delta null.
            return ladder.TryToBase(decimal.Abs(signed), out Quantity onLadder)
                ? signed < 0m ? -onLadder : onLadder
                : null;
        }
        // Only this conversion can overflow. Catching it turns a number too wide for Quantity into
        // "unreadable" instead of a crash while typing.
        try
        {
            return Quantity.FromDecimal(signed, Facts.BaseUnit);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A magnitude wider than the quantity type is not a quantity at all.
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the batch panel's options, keeping the given batch selected when it is still offered.
    /// </summary>
    private void RebuildBatches(Guid? keep)
    {
        // Clearing first means the options never mix the old reason's list with the new one.
        Batches.Clear();
        if (!ShowsBatches)
        {
            selectedBatch = null;
            return;
        }

        // No reason chosen counts as a decrease here, so the panel starts by offering only batches
        // that still hold stock.
        bool decreases = Direction != MovementDirection.Increase;
        if (decreases && Facts.Tracking == Application.Inventory.TrackingKind.Expiry)
        {
            // An expiry product may leave earliest first without naming a batch.
            Batches.Add(new AdjustmentBatchOption(null, Localiser.Text(AdjustmentsStringKeys.LineEarliestFirst)));
        }
        foreach (AdjustmentBatchChoice choice in Facts.Batches)
        {
            // A take-back offers only batches that still hold stock here.
            if (decreases && choice.Here.ToDecimal() <= 0m)
            {
                continue;
            }

            Batches.Add(new AdjustmentBatchOption(choice.BatchUid, Label(choice)));
        }

        // The kept batch survives only while it is still offered. Failing that, an expiry product
        // that is being decreased falls back to the first option, which is the earliest-first
        // entry added above. Any other product is left with no choice.
        selectedBatch = Batches.FirstOrDefault(option => keep is not null && option.Uid == keep)
            ?? (decreases && Facts.Tracking == Application.Inventory.TrackingKind.Expiry
                ? Batches.FirstOrDefault()
                : null);
        // selectedBatch is set directly above, bypassing the setter, so the notification has to be
        // raised by hand.
        Notify(nameof(SelectedBatch));
    }

    /// <summary>
    /// The option label for a known batch: number, then expiry date, then the quantity it holds here.
    /// </summary>
    private string Label(AdjustmentBatchChoice choice)
    {
        string quantity = Formatter.Quantity(choice.Here);
        // There are four label shapes: expiry only, quantity only, batch with expiry, and batch
        // without expiry. An empty batch number counts as no batch number.
        return choice.BatchNo.Length == 0
            ? choice.ExpiresOn is { } date
                ? Text(AdjustmentsStringKeys.ExpiryChoice, ("date", Formatter.BusinessDate(date)), ("quantity", quantity))
                : quantity
            : choice.ExpiresOn is { } dated
                ? Text(
                    AdjustmentsStringKeys.BatchChoice,
                    ("batch", choice.BatchNo),
                    ("date", Formatter.BusinessDate(dated)),
                    ("quantity", quantity))
                : Text(
                    AdjustmentsStringKeys.BatchChoiceNoExpiry,
                    ("batch", choice.BatchNo),
                    ("quantity", quantity));
    }

    /// <summary>A unit was ticked or cleared.</summary>
    private void OnUnitsChanged()
    {
        ClearRefusal();
        Refresh();
        changed();
    }

    private void ClearRefusal()
    {
        // Only the field is reset. The callers go on to Refresh or rebuild straight after.
        if (refusal.Length > 0)
        {
            refusal = string.Empty;
        }
    }

    /// <summary>Localised text with named arguments.</summary>
    private string Text(ResourceKey key, params (string Name, string Value)[] arguments) =>
        Localiser.Text(key, arguments.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal));
}
