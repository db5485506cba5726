using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One product in a purchase order being edited: what was asked for, and what it will cost now.
///
/// A line saved as a pack comes back in that pack. Nothing swaps a cost the operator typed out from under them
/// when the unit changes; only an untouched cost box follows the unit it is about. The base unit is the fallback
/// when the saved pack is not one this product carries.
/// </summary>
public sealed partial class PurchaseOrderLineViewModel : IProductLineRow, INotifyPropertyChanged, IProductLinePack, IProductLineRun
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Currency currency;
    private readonly bool showsCost;
    private readonly Action changed;
    private readonly Money? hiddenCost;
    private readonly IReadOnlyList<PackChoice> choices;
    private readonly ReceiptPackSet? packs;
    private readonly Unit? productUnit;
    private readonly Money? productCost;
    private PackChoice selected;
    private PurchaseLineFacts? supplierFacts;
    private LibraryPick? libraryPick;
    private string extraOne = string.Empty;
    private string extraTwo = string.Empty;
    private string problem = string.Empty;
    private string defaultCostText = string.Empty;

    public PurchaseOrderLineViewModel(ILocaliser localiser, IValueFormatter formatter, Currency currency,
        Guid productUid, string productName, string detail, Unit unit, Quantity? quantity, Money? cost,
        bool showsCost, PurchaseLineFacts? facts, Action changed, ReceiptPackSet? packs = null,
        Unit? productUnit = null, WrittenPack written = default, Money? writtenTotal = null, Money? productCost = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(changed);
        this.localiser = localiser;
        this.formatter = formatter;
        this.currency = currency;
        this.showsCost = showsCost;
        this.changed = changed;
        ProductUid = productUid;
        ProductName = productName ?? string.Empty;
        Detail = detail ?? string.Empty;
        BaseUnit = unit;
        this.packs = packs;
        this.productUnit = productUnit;
        this.productCost = productCost;
        choices = PackEntry.ChoicesOf(unit, productUnit, packs, written);
        // A line saved as a pack is typed back as that pack — the count and the cost per pack exactly as
        // they were written, which never survived the conversion back to base units. One saved before the record
        // carried that fact reads as units.
        selected = written.IsPack
            ? PackEntry.FindChoice(choices, written.UnitCode, written.Factor) ?? choices[0]
            : choices[0];
        // The count box is built with the chosen unit's rule, so a pack row reads its text in pack
        // units from the start. Only a pack row restores the saved count; a base-unit row shows
        // the quantity in base units.
        Quantity = new InputField(
            InputRules.Quantity(formatter.Profile, selected.EntryUnit),
            localiser)
        {
            Text = written.IsPack && !selected.IsOwn
                ? formatter.Editable(Core.Quantities.Quantity.FromDecimal(written.Count!.Value, selected.EntryUnit))
                : quantity is { } q ? formatter.Editable(PackEntry.InEntryUnit(q, selected)) : string.Empty
        };
        // A pack row's cost box shows the written total split over the written count, so a total
        // of 24.00 saved for 4 packs comes back as 6.00 per pack. A row counted in the product's own
        // unit (a kilogram of 1,000 g) shows what one of it costs. Otherwise the cost the line
        // arrived with is shown as it stands.
        Money? pressed = written.IsPack && !selected.IsOwn && writtenTotal is { } total
            ? total.Divide(written.Count!.Value)
            : selected is { IsOwn: true, RootFactor: > 1 } && cost is { } each
                ? writtenTotal is { } paid && quantity is { } ordered
                    ? PackEntry.CostPerOwnUnit(paid, ordered, selected.RootFactor)
                    : PackEntry.Gathered(each, selected.RootFactor)
                : cost;
        Cost = new InputField(
            InputRules.Money(formatter.Profile, allowNegative: false, maximum: null),
            localiser)
        {
            Text = showsCost && pressed is { } c ? formatter.Editable(c) : string.Empty
        };
        // Remembering the starting text lets a later unit change tell an untouched box from one
        // the operator typed into.
        defaultCostText = Cost.Text;
        // When costs are not shown the field stays blank; the cost the line arrived with is kept aside instead,
        // so the record's cost is not lost just because no money is shown.
        hiddenCost = showsCost ? null : cost;
        problem = WithdrawnText();
        Quantity.PropertyChanged += OnFieldChanged;
        Cost.PropertyChanged += OnFieldChanged;
        if (facts is not null)
        {
            ApplyFacts(facts);
        }
    }

    /// <summary>What the supplier's record of this product says, read for the unit in hand.</summary>
    public string? SupplierNote => SupplierLineNote.For(localiser, formatter, supplierFacts, showsCost, selected.RootFactor);

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductUid { get; private set; }

    public bool IsLibrary => libraryPick is not null;

    /// <summary>The library item behind this line; null for a real product line.</summary>
    public LibraryPick? LibraryItem => libraryPick;

    /// <summary>The library note for the unit in hand. Empty for a real product line.</summary>
    public string Note => libraryPick?.NoteFor(selected.UnitCode) ?? string.Empty;

    /// <summary>
    /// True exactly when a library item is behind the line, matching IsLibrary.
    /// </summary>
    public bool NoteIsPositive => libraryPick is not null;

    /// <summary>Marks this line as standing for a library item.</summary>
    public void MarkLibrary(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        libraryPick = item;
        Raise(nameof(Badge));
        Raise(nameof(Note));
        Raise(nameof(NoteIsPositive));
        Raise(nameof(IsLibrary));
    }

    /// <summary>The operator chose to order the real product for this library item after all: the line drops its
    /// library marking and points at the product, keeping what was typed.</summary>
    public void BecomeProduct(Guid productUid)
    {
        // A product line ignores the call, keeping its product uid.
        if (libraryPick is null)
        {
            return;
        }

        libraryPick = null;
        ProductUid = productUid;
        Raise(nameof(ProductUid));
        Raise(nameof(Badge));
        Raise(nameof(Note));
        Raise(nameof(NoteIsPositive));
        Raise(nameof(IsLibrary));
    }

    /// <summary>What saving this line against its library item takes — the cost keyed for the unit in hand, when one
    /// was keyed, and the code of that unit. Null for a product line.</summary>
    public LibraryMakeLine? ToLibraryMakeLine()
    {
        if (libraryPick is null)
        {
            return null;
        }

        decimal? cost = null;
        // A cost of zero or less, or one that cannot be read, gives no quote rather than a zero
        // one.
        if (showsCost && Cost.TryGetMoney(currency, out var money) && money.ScaledUnits > 0L)
        {
            // A pack cost, or one keyed per the product's own unit, is passed on as keyed; a base-unit
            // cost is first scaled by the product's own factor.
            if (!selected.IsOwn || selected.RootFactor > 1)
            {
                cost = money.ToDecimal();
            }
            else
            {
                // A factor that shakes out of scale falls back to no quote at all rather than one that cannot be
                // made good.
                try
                {
                    // For example, 2.50 per base unit with an own factor of 12 is quoted as 30.00.
                    cost = money.Multiply(PackEntry.OwnFactor(productUnit)).ToDecimal();
                }
                catch (OverflowException)
                {
                    cost = null;
                }
            }
        }

        return new LibraryMakeLine(
            libraryPick.ItemUid, null, null, cost, true,
            selected.IsOwn ? string.Empty : selected.UnitCode ?? string.Empty,
            null, null);
    }

    /// <summary>The unit the order buys; sets the decimal precision of the quantity.</summary>
    public Unit BaseUnit { get; }

    public string ProductName { get; }

    public string Detail { get; }

    /// <summary>
    /// The mark printed beside the line's name — blank for a product, the library item's mark for a library suggestion.
    /// </summary>
    public string Badge => libraryPick?.MarkText ?? string.Empty;

    /// <summary>The quantity as the operator typed it, in the units chosen beside the field.</summary>
    public InputField Quantity { get; }

    /// <summary>The unit beside the quantity — the pack's own name when the row is typed in packs, the base unit otherwise.</summary>
    public string Unit =>
        Domain.Catalog.UnitPlural.For(HasPacks || selected.RootFactor > 1 ? selected.Abbreviation : BaseUnit.Code,
            TypedCount ?? 1m);

    /// <summary>Whether the product has a pack larger than its base unit, so offering them is worth a control.</summary>
    public bool HasPacks => choices.Count > 1;

    /// <summary>The units the row can be typed in — the base unit, then each pack.</summary>
    public IReadOnlyList<PackChoice> PackChoices => choices;

    /// <summary>Which unit the row is being typed in. Choosing another unit refills a cost box the operator has not
    /// typed into.</summary>
    public PackChoice SelectedPackChoice
    {
        get => selected;
        set
        {
            // A null from the binding is ignored so the row keeps its unit.
            if (value is not null)
            {
                ChangeUnit(value);
            }
        }
    }

    /// <summary>What the cost box is for — the pack the cost applies to, or a reminder that a cost is still to be
    /// confirmed while the box is blank.</summary>
    public string CostUnitText => showsCost
        ? (Cost.Text.Trim().Length == 0
            ? localiser.Text(PurchaseOrdersStringKeys.CostToConfirm)
            : (HasPacks ? PackEntry.CostUnit(localiser, selected) : string.Empty))
        : string.Empty;

    /// <summary>How many base units the packs being typed amount to; empty while the row is typed in the base unit or
    /// nothing has been typed yet.</summary>
    public string PackNote
    {
        get
        {
            return !selected.IsOwn
                && TypedCount is { } count
                && TypedQuantity is { } quantity
                ? PackEntry.Note(localiser, formatter, selected, count, quantity, showsCost ? PackTotal : null, productUnit, packs)
                : string.Empty;
        }
    }

    /// <summary>Accessibility only: says which product a generic control on this line acts on.</summary>
    public string PackName => localiser.Text(PurchasePackStringKeys.UnitName, Named(ProductName));

    /// <summary>The cost for one unit of this line's product, exactly as keyed; present but left blank while
    /// showing the cost is turned off.</summary>
    public InputField Cost { get; }

    /// <summary>
    /// Reads the row as an order line: a positive count in the unit being typed, posted in base units; the cost
    /// keyed (per pack on a pack row, or per own unit on a kilogram or dozen row, whose total is kept as written), none when the box is blank, or the quoted
    /// cost while costs are hidden. False while the count or a keyed cost does not read.
    /// </summary>
    public bool TryRead(out TalroVia.Domain.Procurement.PurchaseOrderLine line)
    {
        line = default;
        if (!Quantity.TryGetQuantity(selected.EntryUnit, out var typed) || typed.ToDecimal() <= 0m
            || PackEntry.ToBase(typed, selected) is not { } posted)
        {
            return false;
        }

        Money? unitCost = hiddenCost;
        Money? writtenTotal = null;
        if (showsCost)
        {
            unitCost = null;
            if (Cost.Text.Trim().Length > 0)
            {
                if (!Cost.TryGetMoney(currency, out var keyed) || keyed.IsNegative)
                {
                    return false;
                }

                if (selected.RootFactor == 1)
                {
                    unitCost = keyed;
                }
                else
                {
                    writtenTotal = keyed.Multiply(typed.ToDecimal());
                    unitCost = PackEntry.DerivedCost(writtenTotal.Value, posted);
                }
            }
        }

        line = new TalroVia.Domain.Procurement.PurchaseOrderLine(
            ProductUid,
            posted,
            unitCost,
            writtenTotal,
            selected.IsOwn ? null : selected.UnitCode,
            selected.IsOwn ? 1 : selected.RootFactor,
            selected.IsOwn ? null : typed.ToDecimal());
        return true;
    }

    /// <summary>Whether no cost is known for this line — left blank at entry, or never quoted at all.</summary>
    public bool HasNoCost =>
        showsCost ? Cost.Text.Trim().Length == 0 : hiddenCost == null;

    /// <summary>The line total once the quantity and cost are both keyed; blank until then, and whenever
    /// showing the cost is turned off.</summary>
    public string TotalText =>
        showsCost && TryRead(out var line) && line.LineTotal is { } total
            ? formatter.AmountPlain(total)
            : string.Empty;

    /// <summary>The cost keyed per pack times the number of packs typed; null while the row is typed in the base unit,
    /// or the cost or count is not yet readable.</summary>
    public Money? PackTotal =>
        !selected.IsOwn && showsCost && Cost.TryGetMoney(currency, out var perUnit) && TypedCount is { } count
            ? perUnit.Multiply(count)
            : null;

    /// <summary>The count as the operator typed it, before any multiplying out into the base unit.</summary>
    public decimal? TypedCount =>
        Quantity.TryGetQuantity(selected.EntryUnit, out var quantity)
            ? quantity.ToDecimal()
            : null;

    public void AddOne() => AddCount(1m);

    /// <summary>Adjusts the count in whichever unit is being typed — recounting more or fewer of it.</summary>
    public void AddCount(decimal count)
    {
        // A count that cannot be read yet is taken as zero, so adding one to a blank box gives 1.
        var total = (TypedCount ?? 0m) + count;
        Quantity.Text = formatter.Editable(Core.Quantities.Quantity.FromDecimal(total, selected.EntryUnit));
    }

    /// <summary>Points the row at another unit, fills its cost box with the given cost or, failing that, the default
    /// cost for that unit, and sets the count.</summary>
    public void SetPack(PackChoice choice, decimal? count, Money? packCost = null)
    {
        ArgumentNullException.ThrowIfNull(choice);
        selected = choice;
        // The rule is swapped before the text is set, so the new count is read in the new unit.
        Quantity.Rule = InputRules.Quantity(formatter.Profile, choice.EntryUnit);
        // The default is stored even while costs are hidden, keeping a later untouched-box check
        // consistent; only the shown box is overwritten.
        defaultCostText = DefaultCostText(choice, packCost);
        if (showsCost)
        {
            Cost.Text = defaultCostText;
        }
        // A null count clears the box rather than keeping the old count, which would now be in a
        // different unit.
        Quantity.Text = count is { } n
            ? formatter.Editable(Core.Quantities.Quantity.FromDecimal(n, choice.EntryUnit))
            : string.Empty;
        problem = WithdrawnText();
        RaisePack();
        Raise(nameof(Problem));
        // Unlike a unit change from the picker, this overwrites the cost box even if the operator
        // typed into it.
        changed();
    }

    public string ExtraOneText => extraOne;

    public string ExtraTwoText => extraTwo;

    public string QuantityName => localiser.Text(PurchaseOrdersStringKeys.QuantityName, Named(ProductName));

    /// <summary>Accessibility only: names the cost box per product.</summary>
    public string CostName => localiser.Text(PurchaseOrdersStringKeys.CostName, Named(ProductName));

    /// <summary>Accessibility only: names the remove-from-order entry per product.</summary>
    public string RemoveName => localiser.Text(PurchaseOrdersStringKeys.RemoveName, Named(ProductName));

    /// <summary>What the row says is wrong with it — an impossible quantity, or a withdrawn unit; empty once both are
    /// fine.</summary>
    public string Problem => problem;

    /// <summary>Whether the line was one of the package's own products rather than one asked for.</summary>
    public bool CameWithMainProduct { get; private set; }

    /// <summary>Marks this line as having come with the package's own products rather than having been asked for.</summary>
    public void MarkCameWithMainProduct() => CameWithMainProduct = true;

    /// <summary>No quantity has been keyed at all, or it came out as zero.</summary>
    public bool HasNoQuantity =>
        Quantity.Text.Trim().Length == 0
        || (Quantity.TryGetQuantity(selected.EntryUnit, out var quantity) && quantity.ScaledUnits == 0);

    /// <summary>The quantity as typed, converted into base units. Null for a row half-typed or not yet typed at all.</summary>
    public Quantity? TypedQuantity =>
        Quantity.TryGetQuantity(selected.EntryUnit, out var quantity) && quantity.ScaledUnits > 0
            ? PackEntry.ToBase(quantity, selected)
            : null;

    /// <summary>Fills in what the supplier says about this product.</summary>
    public void ApplyFacts(PurchaseLineFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        supplierFacts = facts;
        Raise(nameof(SupplierNote));
        extraOne = formatter.QuantityPlain(facts.OnHand);
        // Nothing on order shows as a dash rather than a zero.
        extraTwo = facts.OnOrder.IsZero ? DashText : formatter.QuantityPlain(facts.OnOrder);
        Raise(nameof(ExtraOneText));
        Raise(nameof(ExtraTwoText));
    }

    /// <summary>Rewrites the row's problem line.</summary>
    public void SetProblem(string sentence)
    {
        problem = sentence ?? string.Empty;
        Raise(nameof(Problem));
    }

    private static string DashText => "—";

    /// <summary>Why the selected unit should not be ordered, or empty when it is fine. A withdrawn unit
    /// stays in the chain, but should not be ordered in any more.</summary>
    private string WithdrawnText() =>
        selected.IsWithdrawn
            ? localiser.Text(PurchasePackStringKeys.Withdrawn, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = ProductName,
                ["unit"] = selected.Name
            })
            : string.Empty;

    private void ChangeUnit(PackChoice choice)
    {
        // Choosing the unit already in hand, or one not offered for this product, changes nothing
        // and raises no events.
        if (ReferenceEquals(choice, selected) || !choices.Contains(choice))
        {
            return;
        }

        // The cost carries with the unit only when the operator has not typed their own — switching units must
        // not throw a figure they wrote away, but an untouched box should follow the unit it is about.
        var followsUnit = string.Equals(Cost.Text, defaultCostText, StringComparison.Ordinal) || Cost.Text.Length == 0;
        selected = choice;
        Quantity.Rule = InputRules.Quantity(formatter.Profile, choice.EntryUnit);
        // The cost box follows the unit the operator has chosen.
        var defaultCost = DefaultCostText(choice, null);
        defaultCostText = defaultCost;
        if (showsCost && followsUnit)
        {
            Cost.Text = defaultCost;
        }
        // The withdrawn warning is recomputed for the new unit, replacing any other problem the
        // row carried.
        problem = WithdrawnText();
        RaisePack();
        Raise(nameof(Problem));
        changed();
    }

    /// <summary>The cost entry pre-filled for a unit — the given cost first, else the default cost for that
    /// unit from the product record and the supplier's agreed price; an empty field when none is known.</summary>
    private string DefaultCostText(PackChoice choice, Money? given)
    {
        if (!showsCost)
        {
            return string.Empty;
        }

        // The explicitly given cost wins; only without one is the default looked up from the
        // product cost, the own factor and the supplier's agreed price.
        var from = given
            ?? PackEntry.DefaultCost(choice, null, null, null, productCost, PackEntry.OwnFactor(productUnit),
                supplierFacts?.Agreed);
        return from is { } money ? formatter.Editable(money) : string.Empty;
    }

    /// <summary>Everything that reads the unit or the count both — the unit word, the breakdown beside the quantity,
    /// the cost field's in-box unit, and the row's running total.</summary>
    private void RaisePack()
    {
        // SupplierNote is raised here because it is read through the selected unit's root factor.
        Raise(nameof(SupplierNote));
        Raise(nameof(SelectedPackChoice));
        Raise(nameof(Unit));
        Raise(nameof(CostUnitText));
        Raise(nameof(PackNote));
        Raise(nameof(TotalText));
    }

    private static Dictionary<string, string> Named(string product) =>
        new(StringComparer.Ordinal)
        {
            ["product"] = product
        };

    /// <summary>
    /// Both input fields share this handler and tell each other apart by sender.
    /// </summary>
    private void OnFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text))
        {
            return;
        }

        // A problem is cleared as soon as the operator sets about it; the page decides what is overdue, not this row.
        if (problem.Length > 0)
        {
            problem = WithdrawnText();
            Raise(nameof(Problem));
        }
        Raise(nameof(TotalText));
        Raise(nameof(PackNote));
        // The unit word beside the quantity follows the count typed.
        if (ReferenceEquals(sender, Quantity))
        {
            Raise(nameof(Unit));
        }
        else
        {
            Raise(nameof(CostUnitText));
            Raise(nameof(HasNoCost));
        }
        // The page is told of every text edit in either box, after the row's own properties are
        // raised.
        changed();
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
