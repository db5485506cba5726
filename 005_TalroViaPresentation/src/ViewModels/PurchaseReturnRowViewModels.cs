using System.ComponentModel;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One line on a saved returns document, laid out for reading.</summary>
/// <param name="source">The loaded line.</param>
/// <param name="formatter">Counts and money.</param>
/// <param name="localiser">Wording.</param>
[EditionFeature(Feature.ReturnsToSuppliers)]
public sealed class PurchaseReturnDocumentLineViewModel
{
    internal PurchaseReturnDocumentLineViewModel(PurchaseReturnLineView source, IValueFormatter formatter,
        ILocaliser localiser, PackUnitNameSource? names = null)
    {
        ProductName = source.ProductName;
        SentBack = PackEntry.Written(localiser, formatter, source.Pack, source.Quantity, names);
        CostEach = formatter.AmountPlain(source.UnitCost);
        Worth = formatter.AmountPlain(source.LineTotal);
        IReadOnlyList<string>? devices = source.DeviceCodes;
        // A null or empty list leaves this empty, which hides the codes through HasDeviceCodes.
        DeviceCodes = devices is { Count: > 0 } ? string.Join("; ", devices) : string.Empty;
    }

    /// <summary>The codes of the units on this line, joined; empty when the line has none.</summary>
    public string DeviceCodes { get; }

    /// <summary>True when there are codes to show.</summary>
    public bool HasDeviceCodes => DeviceCodes.Length > 0;

    /// <inheritdoc cref="PurchaseReturnLineView.ProductName"/>
    public string ProductName { get; }

    /// <summary>What was sent back, worded in the pack the line carries.</summary>
    public string SentBack { get; }

    /// <summary>What came back, per one counted unit.</summary>
    public string CostEach { get; }

    /// <summary>What the whole line cost.</summary>
    public string Worth { get; }
}

/// <summary>One returnable line laid out for editing — what came from the receipt, what can be sent
/// back now, and the entries for the rest.</summary>
[EditionFeature(Feature.ReturnsToSuppliers)]
public sealed partial class ReturnLineRowViewModel : IProductLineRow, INotifyPropertyChanged, IProductLinePack,
    IProductLineLotPicker, IProductLineUnits, IProductLineDerivedQuantity
{
    private readonly IValueFormatter formatter;
    private readonly ILocaliser localiser;
    private readonly IReadOnlyList<PackChoice> choices;
    private readonly PackUnitNameSource? names;
    private PackChoice selected;
    private readonly Action changed;
    private readonly List<LotChoice> lotChoices;
    private LotChoice selectedLot;
    private readonly List<ReturnUnitChoice> unitChoices;
    private readonly IReadOnlyList<ReturnableLot> lots;
    private string problem = string.Empty;

    internal ReturnLineRowViewModel(ReturnableLine source, IValueFormatter formatter,
        ILocaliser localiser, Action changed, PackUnitNameSource? names = null,
        IReadOnlyList<ReturnableLot>? lots = null)
    {
        Source = source;
        this.formatter = formatter;
        this.localiser = localiser;
        this.names = names;
        this.changed = changed;
        lotChoices = LotChoicesOf(source, lots, formatter, localiser);
        this.lots = lots ?? [];
        // Starts on the batch the receipt line came from; with no match the first offered batch is
        // used, and with no batches at all the field is null despite its type, which ToLine allows
        // for.
        selectedLot = lotChoices.FirstOrDefault(each => each.BatchUid == source.BatchUid)
                      ?? (lotChoices.Count > 0 ? lotChoices[0] : null!);
        unitChoices = (source.Units ?? Array.Empty<ReturnableUnit>())
            .Select(each => new ReturnUnitChoice(each, UnitReason(each, localiser), OnUnitTicked)).ToList();
        WrittenPack pack = new(source.PackUnitCode, source.PackFactor, source.PackQuantity, source.OwnUnit);
        // Pack names are used only when the receipt line came in a named pack; otherwise the
        // choices are built from the bare units.
        IReadOnlyList<PackChoice> ch = names is not null && pack.IsPack && names(pack.UnitCode) is not null
            ? PackEntry.ChoicesOf(source.Returnable.Unit, source.OwnUnit,
                new ReceiptPackSet([], names(source.Returnable.Unit.Code), source.OwnUnit is null ? null : names(source.OwnUnit.Code), names),
                pack)
            : PackEntry.ChoicesOf(source.Returnable.Unit, source.OwnUnit, ReceiptPackSet.None);
        choices = ch;
        // With more than one choice the last one is taken as the starting entry unit; a single
        // choice is the counted unit itself.
        selected = choices.Count > 1 ? choices[^1] : choices[0];
        Quantity = new InputField(NumericRule.Quantity(formatter.Profile, selected.EntryUnit), localiser);
        // Only text changes count; other input-field notices, such as validation state, must not
        // trigger a recalculation of the whole document.
        Quantity.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(InputField.Text))
            {
                changed();
                Notify(nameof(PackNote));
                Notify(nameof(Unit));
            }
        };
        Cost = new InputField(NumericRule.Money(formatter.Profile), localiser);
        ProductName = source.ProductName;
        // Lines that have had nothing sent back yet show only what arrived; once part has gone
        // back, both the remaining amount and what arrived are shown.
        Detail = source.AlreadyReturned.IsZero && Cap.ToBase().ScaledUnits == source.Returnable.ToBase().ScaledUnits
            ? localiser.Text(PurchaseReturnsStringKeys.LineAllCanGo, new Dictionary<string, string>(StringComparer.Ordinal) { ["came"] = SaidInPack(source.Received) })
            : localiser.Text(PurchaseReturnsStringKeys.LinePartCanGo, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["returnable"] = SaidInPack(Cap), ["came"] = SaidInPack(source.Received),
            });
        Badge = source.CanReturn ? string.Empty : localiser.Text(PurchaseReturnsStringKeys.LineNothingLeft);
        CostText = formatter.AmountPlain(source.UnitCost);
        // Starts at zero in the line's own currency until the first worth is worked out.
        TotalText = formatter.AmountPlain(Zero());
        // Named for the row, so a screen reader says what the cell is.
        QuantityName = localiser.Text(PurchaseReturnsStringKeys.LineQuantityName,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = source.ProductName });
        CostName = string.Empty;
        RemoveName = string.Empty;
    }

    /// <summary>Raised when one of the shown values changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What the line came from.</summary>
    public ReturnableLine Source { get; }

    /// <inheritdoc />
    public string ProductName { get; }

    /// <summary>What arrived and what can go back, said in the pack the supplier sent the stock.</summary>
    public string Detail { get; }

    /// <summary>What can go back: what the bill still allows, and no more than the chosen batch still holds.</summary>
    internal Quantity Cap => lots.Where(each => each.BatchUid == selectedLot?.BatchUid).Select(each => (Quantity?)each.Remaining).FirstOrDefault() is { } held
        && held.ToBase().ScaledUnits < Source.Returnable.ToBase().ScaledUnits ? held : Source.Returnable;

    /// <summary>The note shown in place of <see cref="Detail"/> when nothing can come back.</summary>
    public string Badge { get; }

    /// <inheritdoc />
    public InputField Quantity { get; }

    /// <inheritdoc />
    public string Unit => UnitPlural.For(
        choices.Count > 1 ? selected.Abbreviation : Source.Returnable.Unit.Code,
        TryRead(out Quantity typed) && !typed.IsZero ? typed.ToDecimal() : 1m);

    /// <inheritdoc />
    public bool HasPacks => choices.Count > 1;

    /// <inheritdoc />
    public IReadOnlyList<PackChoice> PackChoices => choices;

    /// <inheritdoc />
    public PackChoice SelectedPackChoice
    {
        get => selected;
        set
        {
            // Rejects a choice from another row's list, so the entry rule and notes always follow
            // one of this row's own packs.
            if (value is null || ReferenceEquals(value, selected) || !choices.Contains(value)) return;
            selected = value;
            // The entry rule follows the pack so a pack count and a count of single units are read
            // by the rule for that unit.
            Quantity.Rule = NumericRule.Quantity(formatter.Profile, value.EntryUnit);
            Notify(nameof(SelectedPackChoice));
            Notify(nameof(Unit));
            Notify(nameof(PackNote));
            changed();
        }
    }

    /// <summary>True while the tile shows the serial column — only a line that tracked units has one.</summary>
    public bool HasUnits => Source.TracksUnits;

    /// <summary>The count is the number ticked, so it is not typed in on a line that tracks units.</summary>
    public bool QuantityIsDerived => Source.TracksUnits;

    /// <summary>The label the tile shows above the click-to-select button.</summary>
    public string UnitsLabel => localiser.Text(PurchaseReturnsStringKeys.UnitsLabel);

    /// <inheritdoc />
    public IReadOnlyList<ReturnUnitChoice> UnitChoices => unitChoices;

    /// <summary>The unit ids that account for the quantity, in the order the line lists them rather
    /// than the order they were ticked.</summary>
    internal IReadOnlyList<Guid> TickedUnits
    {
        get
        {
            // Filtered from the list in its own order, so the ids come out the same however the
            // ticks were clicked.
            return [.. unitChoices.Where(each => each.IsChecked).Select(each => each.SerialUid)];
        }
    }

    /// <summary>The quantity is whatever ticking produces, so changing a tick rewrites it rather than the other way around.</summary>
    private void OnUnitTicked()
    {
        // Ticking writes the count into the quantity box, so the ordinary text-changed path
        // recalculates the worth and the over-limit check; no ticks leaves the box empty rather
        // than showing 0.
        int ticked = unitChoices.Count(each => each.IsChecked);
        Quantity.Text = ticked == 0 ? string.Empty : ticked.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Notify(nameof(UnitsSummary));
    }

    /// <summary>How many units are ticked out of those that can go back.</summary>
    public string UnitsSummary => localiser.Text(PurchaseReturnsStringKeys.UnitsSummary, new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(unitChoices.Count(each => each.IsChecked)),
        ["total"] = formatter.Count(unitChoices.Count(each => each.CanReturn)),
    });

    /// <summary>Why a unit cannot be ticked, said beside it; empty when it can go back.</summary>
    private static string UnitReason(ReturnableUnit unit, ILocaliser localiser) => unit.CanReturn ? string.Empty
        : localiser.Text((SerialState)unit.State switch
        {
            SerialState.Sold => PurchaseReturnsStringKeys.UnitSold,
            SerialState.WrittenOff => PurchaseReturnsStringKeys.UnitWrittenOff,
            SerialState.ReturnedToSupplier => PurchaseReturnsStringKeys.UnitReturned,
            _ => PurchaseReturnsStringKeys.UnitUnavailable,
        });

    /// <summary>True when there are batches the line can come back against.</summary>
    public bool HasLotChoices => lotChoices.Count > 0;

    /// <summary>The caption over the batch picker.</summary>
    public string LotPickerLabel => localiser.Text(PurchaseReturnsStringKeys.LotPicker);

    /// <summary>The batches the line may come back against.</summary>
    public IReadOnlyList<LotChoice> LotChoices => lotChoices;

    /// <summary>The batch the line will be taken back out of.</summary>
    public LotChoice SelectedLotChoice
    {
        get => selectedLot;
        set
        {
            if (value is null || ReferenceEquals(value, selectedLot) || !lotChoices.Contains(value)) return;
            selectedLot = value;
            Notify(nameof(SelectedLotChoice));
            changed();
        }
    }

    private static List<LotChoice> LotChoicesOf(ReturnableLine source, IReadOnlyList<ReturnableLot>? lots, IValueFormatter formatter, ILocaliser localiser)
    {
        // Only lines that track batches get a picker, and only batches of the same product are
        // offered.
        if (!source.TracksLots || lots is null) return [];
        List<LotChoice> choices = [];
        foreach (ReturnableLot each in lots)
        {
            if (each.ProductUid != source.ProductUid) continue;
            Dictionary<string, string> values = new(StringComparer.Ordinal)
            {
                ["number"] = each.BatchNo.Length > 0 ? each.BatchNo : localiser.Text(PurchaseReturnsStringKeys.LotNoNumber),
                ["quantity"] = formatter.Quantity(each.Remaining),
            };
            if (each.ExpiresOn is { } by) values["date"] = formatter.BusinessDate(by);
            // Batches with no expiry use the wording that has no date in it.
            choices.Add(new(each.BatchUid, localiser.Text(each.ExpiresOn is null
                    ? PurchaseReturnsStringKeys.LotChoice : PurchaseReturnsStringKeys.LotChoiceEnds, values)));
        }
        return choices;
    }

    /// <inheritdoc />
    public string CostUnitText => string.Empty;

    /// <summary>Whatever the typed quantity is worth in the counted unit; empty when nothing has been
    /// typed yet, or when the line is entered in its own unit.</summary>
    public string PackNote => selected.IsOwn || !TryRead(out Quantity quantity) ? string.Empty
        : PackEntry.ToBase(quantity, selected) is { ScaledUnits: > 0 } baseQuantity
            ? PackEntry.Note(localiser, formatter, selected, quantity.ToDecimal(), baseQuantity, null,
                Source.OwnUnit, new ReceiptPackSet([], names?.Invoke(Source.Returnable.Unit.Code),
                    Source.OwnUnit is null ? null : names?.Invoke(Source.OwnUnit.Code), names))
            : string.Empty;

    /// <inheritdoc />
    public string PackName => localiser.Text(PurchasePackStringKeys.UnitName,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = Source.ProductName });

    /// <summary>The cost entry per counted unit.</summary>
    public InputField Cost { get; }

    /// <summary>The unit cost the line was received at, read-only.</summary>
    public string CostText { get; }

    /// <summary>What the typed quantity comes to, bare of any currency.</summary>
    public string TotalText { get; private set; }

    /// <inheritdoc />
    public string ExtraOneText => string.Empty;

    /// <inheritdoc />
    public string ExtraTwoText => string.Empty;

    /// <inheritdoc />
    public string QuantityName { get; }

    /// <inheritdoc />
    public string CostName { get; }

    /// <inheritdoc />
    public string RemoveName { get; }

    /// <inheritdoc />
    public string Problem => problem;

    /// <summary>What is entered for this line, in the counted unit; false while it cannot be read.</summary>
    internal bool TryReadBase(out Quantity quantity)
    {
        // Fails both when the text cannot be read and when the pack cannot convert it, and then
        // hands back zero in the counted unit so callers always get a usable value.
        if (TryRead(out Quantity read) && PackEntry.ToBase(read, selected) is { } baseQuantity)
        {
            quantity = baseQuantity;
            return true;
        }
        quantity = TalroVia.Core.Quantities.Quantity.Zero(Source.Returnable.Unit);
        return false;
    }

    /// <summary>What is typed for this line, in the unit it is entered in; false while blank or unreadable.</summary>
    internal bool TryRead(out Quantity quantity)
    {
        quantity = TalroVia.Core.Quantities.Quantity.Zero(selected.EntryUnit);
        return this.Quantity.Text.Trim().Length > 0 && this.Quantity.TryGetQuantity(selected.EntryUnit, out quantity);
    }

    /// <summary>A quantity worded by <see cref="PackEntry.Written"/> in the pack the stock came in,
    /// where it can be expressed in that pack; otherwise a plain quantity.</summary>
    private string SaidInPack(Quantity baseQuantity)
    {
        // The pack wording is used only when the amount divides evenly into packs; for example 24
        // units with a factor of 12 becomes 2 packs, but 25 units falls back to a plain quantity.
        if (Source.PackUnitCode is { } packCode
            && PackedLines.TryExpress(baseQuantity.ToBase().ScaledUnits, Source.PackFactor, out decimal packed)
            && PackEntry.Written(localiser, formatter, new WrittenPack(packCode, Source.PackFactor, packed, Source.OwnUnit), baseQuantity, names) is { } written)
            return written;

        return formatter.QuantityPlain(baseQuantity);
    }

    /// <summary>The completed line for this row at the quantity given, at the cost it was received at.</summary>
    internal PurchaseReturnLine ToLine(Quantity quantity) => new(
        Source.BillLineUid, Source.ProductUid, quantity, Source.UnitCost, null, selectedLot?.BatchUid, Source.TracksUnits ? TickedUnits : null);

    /// <summary>States what the line is worth once numbers exist.</summary>
    internal void ShowWorth(Money? worth)
    {
        // A null worth, meaning no numbers yet, is shown as zero in the line's currency rather
        // than blank.
        TotalText = formatter.AmountPlain(worth ?? Zero());
        Notify(nameof(TotalText));
    }

    /// <summary>Names what is wrong with an over-take, or clears it.</summary>
    internal void ShowCap(bool exceeds)
    {
        string next = exceeds
            ? localiser.Text(PurchaseReturnsStringKeys.LineExceeds,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["returnable"] = formatter.Quantity(Cap) })
            : string.Empty;
        // Raises a change only when the message actually differs, so repeated checks do not make
        // the view redraw.
        if (!string.Equals(problem, next, StringComparison.Ordinal))
        {
            problem = next;
            Notify(nameof(Problem));
        }
    }

    private Money Zero() => Money.Zero(Source.UnitCost.Currency);

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
