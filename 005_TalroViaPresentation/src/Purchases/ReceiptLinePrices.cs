using System.Windows.Input;
using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>The line's own price and MRP boxes, what they print, and the two consequences a
/// visible number carries into the sale: it must not exceed the ceiling, and not sit below cost.</summary>
public sealed class ReceiptLinePrices
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private ReceiptProductFacts facts;
    private readonly PurchasePriceContext context;
    private readonly bool showsCost;
    private readonly bool isDeviceLine;
    private readonly Func<Money?> lineCostOwn;
    private readonly Func<string> ownUnitText;
    private readonly Action<string> raise;
    private string initialPriceText;
    private string initialMrpText;

    // The library's holder. A line the library gave back is a catalogue record, not a buyer's.
    private bool libraryLine;
    private bool libraryNeedsPrice;
    private Func<string>? requiredWord;

    /// <summary>The lots the line's stock holds, or <c>null</c> before the host reads them: a
    /// tick with no count to draw is not drawn until one is.</summary>
    private IReadOnlyList<LotInStock>? lots;
    private bool lotTick;

    /// <summary>The line's edited prices, or <c>null</c> where the box reads clean.</summary>
    private Money? typedPrice;
    private Money? typedMrp;
    private bool priceNotAboveZero;
    private bool mrpNotAboveZero;

    private Money? hint;
    private bool belowCost;
    private bool lotsAsked;
    private Money? costOwn;
    private string hintText = string.Empty;
    private string hintUseText = string.Empty;
    private string noteText = string.Empty;
    private string problemText = string.Empty;
    private string belowCostText = string.Empty;
    private string markupText = string.Empty;
    private string lotTickText = string.Empty;

    /// <summary>The boxes for one line. <paramref name="showsCost"/> says whether the line's cost
    /// is weighed against its price; a <paramref name="isDeviceLine"/> line shows no prices.</summary>
    public ReceiptLinePrices(ILocaliser localiser, IValueFormatter formatter, ReceiptProductFacts facts,
        PurchasePriceContext context, bool showsCost, bool isDeviceLine, Func<Money?> lineCostOwn,
        Func<string> ownUnitText, Action<string> raise)
    {
        this.localiser = localiser;
        this.formatter = formatter;
        this.facts = facts;
        this.context = context;
        this.showsCost = showsCost;
        this.isDeviceLine = isDeviceLine;
        this.lineCostOwn = lineCostOwn;
        this.ownUnitText = ownUnitText;
        this.raise = raise;
        // The tick starts from the settings default; it reaches the saved change only while
        // ShowsLotTick holds.
        this.lotTick = context.Settings.SetLotMrp;

        // The structured rule accepts zero; positivity is judged over the parse, in Read.
        PriceBox = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser);
        MrpBox = new InputField(InputRules.Money(formatter.Profile, false, true, null, null, true, null), localiser);

        // A product's own price and MRP occupy the boxes at once.
        initialPriceText = DrawnFigure(facts.RetailPrice);
        initialMrpText = DrawnFigure(facts.Mrp);
        PriceBox.Text = initialPriceText;
        MrpBox.Text = initialMrpText;

        PriceBox.Judgement = PriceJudgement;
        MrpBox.Judgement = MrpJudgement;
        PriceBox.PropertyChanged += (_, e) => OnBoxChanged(e.PropertyName);
        MrpBox.PropertyChanged += (_, e) => OnBoxChanged(e.PropertyName);
        // The command is enabled only while a suggestion exists, and RaiseAll refreshes that state
        // after each recompute.
        UseHintCommand = new SetupPartCommand(UseHint, () => hint.HasValue);
    }

    public InputField PriceBox { get; }
    public InputField MrpBox { get; }
    public ICommand UseHintCommand { get; }

    /// <summary>Whether the line's prices belong on screen: where the settings show the boxes or
    /// the line is the library's, and never on a device line, a product without tax rates, or a
    /// product with variants.</summary>
    public bool PricesShown =>
        (context.Settings.ShowBoxes || libraryLine) && facts.TaxRates != null && !isDeviceLine
        && !facts.HasVariants;

    /// <summary>Whether the boxes may be edited: always on a library line, otherwise where the
    /// context allows editing here.</summary>
    public bool PricesEditable => PricesShown && (libraryLine || context.CanEditHere);

    /// <summary>Marks the line as the library's: whether it requires a price, and the word said
    /// when that price is missing.</summary>
    public void MarkLibrary(bool requiresPrice, Func<string> required)
    {
        libraryLine = true;
        libraryNeedsPrice = requiresPrice;
        requiredWord = required;
        Recompute();
    }

    /// <summary>The line becomes a real record. The boxes' first figures are <paramref name="made"/>'s
    /// from then on, and the suggestion is judged against those same figures.</summary>
    /// <param name="boxesFollowProduct">Also rewrite the boxes' own text to the record's
    /// figures.</param>
    public void BecomeProduct(ReceiptProductFacts made, bool boxesFollowProduct = false)
    {
        ArgumentNullException.ThrowIfNull(made);
        facts = made;
        libraryLine = false;
        libraryNeedsPrice = false;
        initialPriceText = DrawnFigure(made.RetailPrice);
        initialMrpText = DrawnFigure(made.Mrp);
        if (boxesFollowProduct)
        {
            PriceBox.Text = initialPriceText;
            MrpBox.Text = initialMrpText;
        }
        Recompute();
    }

    public string PriceUnitText => ownUnitText();
    public string PriceHintText => hintText;
    public string PriceUseText => hintUseText;
    public string PriceNoteText => noteText;
    public string PriceProblemText => problemText;
    public string BelowCostText => belowCostText;

    /// <summary>The markup line's reading: the old markup against the new.</summary>
    public string MarkupText => markupText;

    /// <summary>Whether the lot tick is offered: a lot- or expiry-tracked product, editable
    /// prices, an operator who may manage lots, a typed MRP and lots in stock.</summary>
    public bool ShowsLotTick =>
        context.BatchesInBuild
        && (facts.TracksLot || facts.TracksExpiry)
        && PricesEditable && context.CanManageLots
        && typedMrp != null && lots is { Count: > 0 };

    /// <summary>Whether the typed MRP also goes on the lots in stock.</summary>
    public bool LotTick
    {
        get => lotTick;
        set
        {
            if (lotTick == value) return;
            lotTick = value;
            raise(nameof(LotTick));
        }
    }

    public string LotTickText => lotTickText;

    public string LotTickDetail => localiser.Text(PurchasePriceStringKeys.LotTickDetail);

    /// <summary>The prices the line writes, or null where the boxes cannot be edited or read
    /// clean.</summary>
    public Money? TypedPrice => PricesEditable ? typedPrice : null;
    public Money? TypedMrp => PricesEditable ? typedMrp : null;

    /// <summary>Whether the host should be asked for the stock's lots, and the answer handed to
    /// <see cref="SetLotsInStock"/>. Asked once, and not on a library line.</summary>
    /// <summary>Whether the line carries a price edit for the save: editable boxes, not the
    /// library's, and a price or MRP typed.</summary>
    public bool HasChanges => PricesEditable && !libraryLine && (typedPrice != null || typedMrp != null);

    /// <summary>Whether the save must read the lots in stock first: the typed MRP goes on them too.</summary>
    public bool NeedsLotsBeforeSave => HasChanges && ShowsLotTick && lotTick;

    public bool WantsLotsInStock =>
        !lotsAsked && !libraryLine && lots == null && context.BatchesInBuild
        && (facts.TracksLot || facts.TracksExpiry) && PricesEditable && context.CanManageLots;

    public void MarkLotsAsked() => lotsAsked = true;

    /// <summary>Whether the effective price sits below the line's cost.</summary>
    public bool SellsBelowCost => belowCost;

    /// <summary>Hand over the lots of stock already on the shelf. Replaces any earlier answer.</summary>
    public void SetLotsInStock(IReadOnlyList<LotInStock> lotsInStock)
    {
        ArgumentNullException.ThrowIfNull(lotsInStock);
        lots = lotsInStock;
        Recompute();
    }

    /// <summary>The line's price edit, or null where the line was not edited, cannot be edited,
    /// or is the library's.</summary>
    public PurchasePriceChange? ToPriceChange(IReadOnlyList<LotInStock> lotsBefore)
    {
        ArgumentNullException.ThrowIfNull(lotsBefore);
        // A library line is a catalogue record and not a buyer's edit, so it never yields a price
        // change even when its boxes are edited.
        if (!PricesEditable || libraryLine || typedPrice == null && typedMrp == null) return null;
        return new PurchasePriceChange(facts.ProductUid, typedPrice, typedMrp,
            ShowsLotTick && lotTick, lotsBefore);
    }

    /// <summary>The line's cost and the price written at save, where that price sits below the
    /// cost. The figure written is the line's own price where applied and edited, otherwise the
    /// catalogue's.</summary>
    public (Money Cost, Money Price)? BelowCostAfterSave(bool priceApplied)
    {
        // A save that does not apply the line's price writes the catalogue figure, so the check is
        // made on that figure rather than on the typed one.
        var written = priceApplied ? typedPrice ?? facts.RetailPrice : facts.RetailPrice;
        if (!PricesShown || !showsCost || written is not { ScaledUnits: > 0 } price
            || lineCostOwn() is not { ScaledUnits: > 0 } cost)
            return null;
        // The comparison is done in decimal, so a cost of 50.00 against a price of 45.00 reports
        // both figures, while equal figures report nothing.
        var decimalPrice = price.ToDecimal();
        var decimalCost = cost.ToDecimal();
        return decimalCost > decimalPrice ? (cost, price) : null;
    }

    /// <summary>The first box the line refuses at its own save, or <c>null</c> where it accepts.
    /// The price box goes first.</summary>
    public LineBox? Check()
    {
        if (!PricesShown) return null;
        // A library line that requires a price refuses an empty box even though the input rule
        // itself accepts empty text.
        var price = PriceBox.Check().Blocks || (libraryNeedsPrice && PriceBox.Text.Trim().Length == 0);
        var mrp = MrpBox.Check().Blocks;
        // Only one box is reported, and the price box takes precedence when both refuse.
        return price ? LineBox.Price : mrp ? LineBox.Mrp : null;
    }

    /// <summary>Every line the drawer's rules owe both boxes, rebuilt from their inputs: the
    /// parsed edits, the catalogue figures, the cost, and the lots in stock.</summary>
    public void Recompute()
    {
        var currency = formatter.Profile.Currency;
        (typedPrice, priceNotAboveZero) = PricesEditable ? Read(PriceBox, facts.RetailPrice, currency) : (null, priceNotAboveZero);
        (typedMrp, mrpNotAboveZero) = PricesEditable ? Read(MrpBox, facts.Mrp, currency) : (null, mrpNotAboveZero);
        // Clearing both flags here keeps a box that turned read-only from still showing the "not
        // above zero" problem left by an earlier edit.
        if (!PricesEditable)
        {
            priceNotAboveZero = false;
            mrpNotAboveZero = false;
        }
        costOwn = PricesShown && showsCost ? lineCostOwn() : null;

        // Every derived text and flag is reset before the Work steps run, so a hint, note or
        // warning from an earlier edit never survives one that no longer earns it.
        hint = null;
        hintText = string.Empty;
        hintUseText = string.Empty;
        noteText = string.Empty;
        problemText = string.Empty;
        belowCostText = string.Empty;
        markupText = string.Empty;
        lotTickText = string.Empty;
        belowCost = false;

        if (PricesShown)
        {
            // Order matters: WorkHint reads belowCost, which WorkBelowCost sets, so the below-cost
            // check must run before the hint.
            WorkCeiling();
            WorkBelowCost();
            WorkHint();
            WorkMarkup();
            WorkLotTick();
        }

        // The judgements read problemText, belowCostText and the zero flags, so the boxes are
        // reassessed only after every one of those has been rebuilt.
        PriceBox.Reassess();
        MrpBox.Reassess();
        RaiseAll();
    }

    /// <summary>Writes the suggested price into the price box, in the box's editable form.</summary>
    private void UseHint()
    {
        if (hint is { } suggested) PriceBox.Text = formatter.Editable(suggested);
    }

    private void OnBoxChanged(string? property)
    {
        if (property != nameof(InputField.Text)) return;
        Recompute();
    }

    /// <summary>The figure a box's first draw names, in the editable form. Empty for no figure,
    /// or a nonpositive one.</summary>
    private string DrawnFigure(Money? figure) => figure is { ScaledUnits: > 0 } f ? formatter.Editable(f) : string.Empty;

    /// <summary>One box's figure as the structured parse reads it. An empty or unparsable text is
    /// no edit; a nonpositive figure is no edit and is flagged as not above zero; a figure equal
    /// to the line's current one is no edit either.</summary>
    private static (Money? Typed, bool NotAboveZero) Read(InputField box, Money? current, Currency currency)
    {
        var notAboveZero = false;
        if (box.Text.Trim().Length == 0 || !box.TryGetMoney(currency, out var parsed))
            return (null, notAboveZero);
        if (parsed.ScaledUnits <= 0)
        {
            notAboveZero = true;
            return (null, notAboveZero);
        }
        // A figure equal to the catalogue's is no edit, so retyping the standing price, say 120.00
        // over 120.00, leaves nothing for the line to write.
        return (current is { } c && c == parsed ? null : parsed, notAboveZero);
    }

    /// <summary>The MRP the ceiling warns at: the line's edit, else the standing figure, and no
    /// ceiling where that is not positive.</summary>
    private Money? EffectiveMrp => MrpCeiling.Positive(typedMrp ?? facts.Mrp);

    /// <summary>The price the line writes: the line's edit, else the standing default, and a
    /// nonpositive default is no price at all.</summary>
    private Money? EffectivePrice => typedPrice ?? (facts.RetailPrice is { ScaledUnits: > 0 } d ? d : null);

    /// <summary>The ceiling's read, only where one of the boxes was edited.</summary>
    private void WorkCeiling()
    {
        // With neither box edited, the standing figures stand as they were and the line raises no
        // ceiling problem of its own.
        if (typedPrice == null && typedMrp == null) return;
        if (EffectivePrice is { } price && EffectiveMrp is { } mrp && Exceeds(price, mrp))
            problemText = GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.ErrorAboveMrp,
                ("mrp", formatter.Amount(mrp)));
    }

    /// <summary>The same tax arithmetic <see cref="MrpCeiling.ExceedsAtSave"/> will re-run on the
    /// written prices, so the box's read is the save's.</summary>
    private bool Exceeds(Money price, Money mrp) =>
        MrpCeiling.ExceedsAtSave(price, facts.PriceIsTaxInclusive,
            facts.TaxRates ?? Array.Empty<TaxRate>(), mrp, default(RoundingMode));

    /// <summary>The line sells below its own cost, taken on the line's effective price.</summary>
    private void WorkBelowCost()
    {
        if (EffectivePrice is not { } price || costOwn is not { ScaledUnits: > 0 } cost) return;
        var decimalPrice = price.ToDecimal();
        var decimalCost = cost.ToDecimal();
        if (decimalCost <= decimalPrice) return;

        belowCost = true;
        var currency = price.Currency;
        // Where the difference does not convert to money, the whole cost stands in as the
        // shortfall shown.
        var loss = PurchasePriceMath.AsMoney(decimalCost - decimalPrice, currency) ?? cost;
        // An unedited line keeps the catalogue price, so the text says that price stays; an edited
        // one is told the typed price will be saved.
        var unedited = typedPrice == null;
        belowCostText = GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.BelowCost,
            ("difference", formatter.Amount(loss)));
        if (EffectiveMrp is { } mrp)
        {
            belowCostText += " " + GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.BelowCostMrp,
                ("mrp", formatter.Amount(mrp)));
            belowCostText += " " + (unedited
                ? GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.BelowCostStays, ("price", formatter.Amount(price)))
                : localiser.Text(PurchasePriceStringKeys.BelowCostSave));
        }
    }

    /// <summary>The price the old markup yields on the new cost, offered where the price box
    /// still reads its first figure and the cost changed. Where the suggestion would exceed the
    /// MRP, a note is shown instead, unless the line already sells below cost.</summary>
    private void WorkHint()
    {
        if (!PricesEditable) return;
        // The hint only makes sense while the buyer has not touched the price box: once the text
        // differs from the first figure drawn, the buyer's own figure wins and no suggestion is
        // offered.
        if (facts.RetailPrice is not { ScaledUnits: > 0 } old
            || facts.DefaultCost is not { ScaledUnits: > 0 } oldCost
            || costOwn is not { ScaledUnits: > 0 } cost || cost == oldCost
            || !string.Equals(PriceBox.Text.Trim(), initialPriceText, StringComparison.Ordinal))
            return;
        if (PurchasePriceMath.Hint(cost, old, oldCost, context.Settings.RoundStep) is not { } suggested)
            return;
        if (EffectiveMrp is { } mrp && Exceeds(suggested, mrp))
        {
            // Where the line already sells below cost, that warning covers the case, and a note
            // about the suggestion would only repeat it.
            if (belowCost) return;
            // The note says how much profit the old price still makes on the new cost. For
            // example, an old price of 100 against a new cost of 90 leaves 10. Where the old price
            // no longer covers the cost, the loss wording is used instead.
            noteText = PurchasePriceMath.AsMoney(old.ToDecimal() - cost.ToDecimal(), old.Currency)
                is { ScaledUnits: > 0 } profit
                ? GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.HintAboveMrp,
                    ("hint", formatter.Amount(suggested)), ("mrp", formatter.Amount(mrp)),
                    ("price", formatter.Amount(old)), ("profit", formatter.Amount(profit)))
                : GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.HintAboveMrpLoss,
                    ("hint", formatter.Amount(suggested)), ("mrp", formatter.Amount(mrp)));
            return;
        }

        // Only a suggestion within the ceiling is kept, so UseHintCommand can run only when that
        // suggestion can be applied as it stands.
        hint = suggested;
        hintText = GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.HintKeeps,
            ("price", formatter.Amount(suggested)));
        hintUseText = GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.HintUse,
            ("price", formatter.Amount(suggested)));
    }

    /// <summary>The markup check: the old price against the old cost, and the typed price
    /// against the new cost, where all of them are present.</summary>
    private void WorkMarkup()
    {
        // The markup line compares a typed price only: with no edit, the old and new figures would
        // come from the same catalogue price.
        if (typedPrice == null || facts.RetailPrice is not { ScaledUnits: > 0 } old
            || facts.DefaultCost is not { ScaledUnits: > 0 } oldCost
            || costOwn is not { ScaledUnits: > 0 } cost) return;
        if (PurchasePriceMath.MarkupPercent(old.ToDecimal(), oldCost) is not { } before
            || PurchasePriceMath.MarkupPercent(typedPrice.Value.ToDecimal(), cost) is not { } after) return;
        markupText = GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.Markup,
            ("old", formatter.Number(before, 1)), ("new", formatter.Number(after, 1)));
    }

    private void WorkLotTick()
    {
        if (!ShowsLotTick || typedMrp is not { } mrp || lots is not { Count: > 0 }) return;
        // The total is started in the first lot's unit. For example, lots of 4 and 6 sum to 10 in
        // that unit, and the unit word is made plural to agree with 10.
        var first = lots[0].Quantity;
        var total = Quantity.Zero(first.Unit);
        foreach (var l in lots) total += l.Quantity;
        // The product's short unit name is preferred; the unit code is used where there is none.
        var code = facts.BaseUnitShort is { Length: > 0 } s ? s : facts.BaseUnit.Code;
        lotTickText = localiser.Plural(PurchasePriceStringKeys.LotTick, lots.Count,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = formatter.QuantityPlain(total),
                ["unit"] = UnitPlural.For(code, total.ToDecimal()),
                ["count"] = formatter.Count(lots.Count),
                ["mrp"] = formatter.Amount(mrp),
            });
    }

    private InputJudgement? PriceJudgement()
    {
        if (!PricesShown) return null;
        // The judgement checks run from most to least pressing: a missing required price, then a
        // price not above zero, then the ceiling problem, then the below-cost caution, which is
        // only a warning.
        if (libraryNeedsPrice && PriceBox.Text.Trim().Length == 0)
            return new InputJudgement(InputSeverity.Problem, requiredWord?.Invoke() ?? string.Empty);
        if (priceNotAboveZero)
            return new InputJudgement(InputSeverity.Problem, localiser.Text(PurchasePriceStringKeys.ErrorAmount));
        if (problemText.Length > 0) return new InputJudgement(InputSeverity.Problem, problemText);
        return belowCostText.Length > 0 ? new InputJudgement(InputSeverity.Careful, belowCostText) : null;
    }

    private InputJudgement? MrpJudgement() =>
        PricesShown && mrpNotAboveZero ? new InputJudgement(InputSeverity.Problem,
            localiser.Text(PurchasePriceStringKeys.ErrorAmount)) : null;

    private void RaiseAll()
    {
        // "PricesHost" is raised by its literal name because no property of this class carries
        // that name.
        raise("PricesHost");
        raise(nameof(PricesShown));
        raise(nameof(PricesEditable));
        raise(nameof(PriceUnitText));
        raise(nameof(PriceHintText));
        raise(nameof(PriceUseText));
        raise(nameof(PriceNoteText));
        raise(nameof(PriceProblemText));
        raise(nameof(BelowCostText));
        raise(nameof(MarkupText));
        raise(nameof(ShowsLotTick));
        raise(nameof(LotTickText));
        raise(nameof(LotTickDetail));
        raise(nameof(LotTick));
        (UseHintCommand as SetupPartCommand)?.Raise();
    }
}
