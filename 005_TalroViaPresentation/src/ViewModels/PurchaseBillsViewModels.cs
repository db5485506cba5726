using System.ComponentModel;
using TalroVia.Application.Input;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One goods receipt waiting to be billed.</summary>
[EditionFeature(Feature.BillInvoices)]
public sealed class WaitingReceiptRowViewModel
{
    internal WaitingReceiptRowViewModel(GoodsReceiptRow source, IValueFormatter formatter, ILocaliser localiser)
    {
        Uid = source.ReceiptUid;
        Number = source.DocumentNumber;
        When = formatter.DateAndTime(source.ReceivedAtUtc);
        Supplier = source.SupplierName;
        Reference = source.DeliveryReference;
        WhatCame = source.FirstProductName;
        // Only the first product is named. The remaining count is shown as "and more", e.g. 3
        // lines give 2 more, and a single line leaves More empty.
        HasMore = source.LineCount > 1;
        More = HasMore
            ? localiser.Plural(PurchaseBillsStringKeys.WaitingAndMore, source.LineCount - 1, PurchaseBillWords.Count(formatter, source.LineCount - 1))
            : string.Empty;
        Worth = formatter.AmountPlain(source.Total);
    }

    public Guid Uid { get; }
    public string Number { get; }
    public string When { get; }
    public string Supplier { get; }
    public string Reference { get; }
    public string WhatCame { get; }
    public bool HasMore { get; }
    public string More { get; }
    public string Worth { get; }
}

/// <summary>One supplier the shop owes, and how overdue it is.</summary>
[EditionFeature(Feature.BillInvoices)]
public sealed class BillsToPayRowViewModel
{
    internal BillsToPayRowViewModel(SupplierDueRow source, IValueFormatter formatter, ILocaliser localiser)
    {
        SupplierUid = source.SupplierUid;
        Name = source.SupplierName;
        // The combined contact text is used only when both phone and city are known, otherwise
        // whichever one is present. When both are empty Contact is empty and HasContact is false.
        Contact = source.Phone.Length > 0 && source.City.Length > 0
            ? localiser.Text(PurchaseBillsStringKeys.ToPayContact, new Dictionary<string, string>
            {
                ["phone"] = source.Phone,
                ["city"] = source.City,
            })
            : source.Phone.Length > 0 ? source.Phone : source.City;
        Bills = formatter.Count(source.BillCount);

        string zero = localiser.Text(PurchaseBillsStringKeys.Zero);
        // Buckets at zero or below show the localised zero word instead of a formatted amount,
        // while Owe is always formatted.
        Late = source.Due.Late.ScaledUnits > 0 ? formatter.AmountPlain(source.Due.Late) : zero;
        Week = source.Due.DueThisWeek.ScaledUnits > 0 ? formatter.AmountPlain(source.Due.DueThisWeek) : zero;
        Later = source.Due.DueLater.ScaledUnits > 0 ? formatter.AmountPlain(source.Due.DueLater) : zero;
        Owe = formatter.AmountPlain(source.Due.YouOwe);
        HasLate = source.Due.Late.ScaledUnits > 0;
        HasWeek = source.Due.DueThisWeek.ScaledUnits > 0;

        PayName = localiser.Text(PurchaseBillsStringKeys.ToPayPayName, PurchaseBillWords.Named("supplier", source.SupplierName));
    }

    public Guid SupplierUid { get; }
    public string Name { get; }
    public string Contact { get; }
    public bool HasContact => Contact.Length > 0;
    public string Bills { get; }
    public string Late { get; }
    public string Week { get; }
    public string Later { get; }
    public string Owe { get; }
    public bool HasLate { get; }
    public bool HasWeek { get; }
    public string PayName { get; }
}

/// <summary>A goods receipt a prepared bill draws on.</summary>
[EditionFeature(Feature.BillInvoices)]
public sealed record BillReceiptLinkViewModel(Guid Uid, string Number, string Detail);

/// <summary>One payment against a bill.</summary>
[EditionFeature(Feature.BillInvoices)]
public sealed record BillPaymentRowViewModel(Guid Uid, string Number, string When, string Amount, string VoidedText)
{
    public bool IsVoided => VoidedText.Length > 0;
}

/// <summary>
/// One line of a bill shown in full: the product, how much was bought, what the supplier
/// charged, the price the goods were receipted at, and what that cost.
/// </summary>
[EditionFeature(Feature.BillInvoices)]
public sealed class BillDocumentLineViewModel
{
    /// <param name="showsCost">Whether this viewer is entitled to read what the goods cost.</param>
    internal BillDocumentLineViewModel(PurchaseBillLineView source, string receiptNumber, bool showsCost,
        IValueFormatter formatter, ILocaliser localiser, PackUnitNameSource? names = null)
    {
        ProductName = source.ProductName;
        ReceiptNumber = receiptNumber;
        Quantity = PackEntry.Written(localiser, formatter, source.Pack, source.Quantity, names);

        // When a viewer may not see cost, every cost field keeps its empty default and Differs
        // stays false.
        if (!showsCost)
            return;

        // Cost each is worked from the line total with the discount added back, so the per-pack
        // figure is the price before discount. When no pack text can be written it falls back to
        // the plain unit cost.
        CostEach = PackEntry.CostEachWritten(localiser, formatter, source.Pack, source.LineTotal + source.Discount, names, source.Quantity)
                   ?? formatter.AmountPlain(source.UnitCost);
        Total = formatter.AmountPlain(source.LineTotal);

        Money diff = source.Difference;

        // The receipt note and difference appear only when there is a nonzero gap and a receipt
        // price to compare against.
        if (diff.ScaledUnits == 0 || source.ReceiptUnitCost is not { } receiptPrice)
            return;

        Differs = true;
        ReceiptNote = localiser.Text(PurchaseBillsStringKeys.LineReceiptPrice, PurchaseBillWords.Named("amount", formatter.AmountPlain(receiptPrice)));
        // The sign picks the plus or minus wording, and a negative gap is negated so the amount
        // always reads as positive, e.g. -2.50 shows as the minus text with 2.50.
        Difference = diff.ScaledUnits > 0
            ? localiser.Text(PurchaseBillsStringKeys.DiffPlus, PurchaseBillWords.Named("amount", formatter.AmountPlain(diff)))
            : localiser.Text(PurchaseBillsStringKeys.DiffMinus, PurchaseBillWords.Named("amount", formatter.AmountPlain(-diff)));
    }

    public string ProductName { get; }
    public string ReceiptNumber { get; }
    public bool HasReceipt => ReceiptNumber.Length > 0;
    public string Quantity { get; }
    public string CostEach { get; } = string.Empty;
    public bool Differs { get; }
    public string ReceiptNote { get; } = string.Empty;
    public string Difference { get; } = string.Empty;
    public string Total { get; } = string.Empty;
}

/// <summary>One receipt a supplier invoice could be billed against.</summary>
[EditionFeature(Feature.BillInvoices)]
public sealed class MatchChoiceViewModel
{
    internal MatchChoiceViewModel(GoodsReceiptRow source, IValueFormatter formatter, ILocaliser localiser)
    {
        Uid = source.ReceiptUid;
        Number = source.DocumentNumber;
        Detail = localiser.Text(PurchaseBillsStringKeys.MatchDetail, new Dictionary<string, string>
        {
            ["date"] = formatter.DateAndTime(source.ReceivedAtUtc),
            ["lines"] = localiser.Plural(PurchaseBillsStringKeys.LinesWord, source.LineCount, PurchaseBillWords.Count(formatter, source.LineCount)),
        });
        // Unlike the waiting-receipt row, this uses Amount rather than AmountPlain.
        Worth = formatter.Amount(source.Total);
        AddName = localiser.Text(PurchaseBillsStringKeys.MatchAddName, PurchaseBillWords.Named("number", source.DocumentNumber));
    }

    public Guid Uid { get; }
    public string Number { get; }
    public string Detail { get; }
    public string Worth { get; }
    public string AddName { get; }
}

/// <summary>One line of the supplier's invoice, priced against what was received.</summary>
[EditionFeature(Feature.BillInvoices)]
public sealed class EnterBillLineViewModel : INotifyPropertyChanged
{
    private readonly IValueFormatter formatter;
    private readonly ILocaliser localiser;
    private readonly WrittenPack pack;
    private bool differs;
    private readonly string packUnit = string.Empty;
    /// <summary>Set when the bill price is typed per pack rather than per unit.</summary>
    private readonly bool perPack;
    private string difference = string.Empty;
    private string problem = string.Empty;

    internal EnterBillLineViewModel(PricedBillLine source, IValueFormatter formatter, ILocaliser localiser, PackUnitNameSource? names = null)
    {
        this.formatter = formatter;
        this.localiser = localiser;

        Source = source.Receipt;
        ProductName = source.Receipt.ProductName;
        ReceiptNumber = source.Receipt.ReceiptNumber;
        pack = new WrittenPack(source.Receipt.PackUnitCode, source.Receipt.PackFactor, source.Receipt.PackQuantity,
            source.Receipt.OwnUnit);
        QuantityText = PackEntry.Written(localiser, formatter, pack, source.Receipt.Quantity, names);
        ReceiptPrice = formatter.AmountPlain(source.Receipt.ReceiptUnitCost);
        PriceName = localiser.Text(PurchaseBillsStringKeys.EnterPriceName, PurchaseBillWords.Named("product", source.Receipt.ProductName));

        // Money input is checked against the formatter's number profile, so the value entered must
        // match how amounts are written.
        Price = new InputField(InputRules.Money(formatter.Profile), localiser);
        Price.Text = formatter.Editable(source.BillUnitPrice);

        // For packed goods both prices are restated per pack rather than per unit, and the bill
        // price becomes the bill line total divided by the pack count, e.g. a total of 120.00 over
        // 4 packs is entered as 30.00. This runs only when a cost-each text could be written, and
        // otherwise the per-unit prices set above stay.
        if (pack.IsPack
            && PackEntry.CostEachWritten(localiser, formatter, pack, source.Receipt.ReceiptLineTotal, names) is { } costEach)
        {
            packUnit = PackEntry.CostUnitWritten(localiser, pack, names) ?? string.Empty;
            perPack = true;
            ReceiptPrice = costEach;
            // Count is taken as present here because IsPack was checked in the same condition.
            Price.Text = formatter.Editable(source.BillLineTotal.Divide(pack.Count!.Value));
        }
        // A line counted in the product's own unit (a kilogram of 1,000 g, a dozen) is priced per that unit as it
        // was received, so no cost per gram beyond the currency's places has to be typed.
        else if (!pack.IsPack && source.Receipt.OwnUnit is { FactorToBase: > 1 } own
            && source.Receipt.Quantity.ToBase().ToDecimal() / own.FactorToBase is var owned
            && decimal.Round(owned, own.DecimalPlaces) == owned && owned > 0)
        {
            pack = new WrittenPack(own.Code, own.FactorToBase, owned, own);
            packUnit = PackEntry.CostUnit(localiser, names?.Invoke(own.Code)?.Name ?? own.Code);
            perPack = true;
            QuantityText = formatter.Quantity(TalroVia.Core.Quantities.Quantity.FromDecimal(owned, own));
            ReceiptPrice = formatter.AmountPlain(source.Receipt.ReceiptLineTotal.Divide(owned, RoundingMode.HalfUp)) + " " + packUnit;
            Price.Text = formatter.Editable(source.BillLineTotal.Divide(owned, RoundingMode.HalfUp));
        }

        // This fills Difference and Differs from the starting prices, so the row opens already
        // showing any gap.
        Apply(source);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The receipt line this prices.</summary>
    public BillableReceiptLine Source { get; }

    public string ProductName { get; }
    public string ReceiptNumber { get; }
    public string QuantityText { get; }
    public string ReceiptPrice { get; }
    public InputField Price { get; }
    public string PriceUnit => packUnit;
    public string PriceName { get; }

    /// <summary>Blank until the typed bill price differs from the receipt's.</summary>
    public string Difference => difference;

    public bool Differs => differs;

    /// <summary>A short note against the field when the typed price will not do.</summary>
    public string Problem => problem;

    internal void Apply(PricedBillLine priced)
    {
        string shown = priced.Differs
            ? priced.Difference.ScaledUnits > 0
                ? localiser.Text(PurchaseBillsStringKeys.DiffPlus, PurchaseBillWords.Named("amount", formatter.AmountPlain(priced.Difference)))
                : localiser.Text(PurchaseBillsStringKeys.DiffMinus, PurchaseBillWords.Named("amount", formatter.AmountPlain(-priced.Difference)))
            : string.Empty;

        // Change notices are raised only when the text or the flag really changes. Comparing the
        // text as well covers a difference that moves from one amount to another while Differs
        // stays true.
        if (!string.Equals(shown, difference, StringComparison.Ordinal) || priced.Differs != differs)
        {
            difference = shown;
            differs = priced.Differs;
            Notify(nameof(Difference));
            Notify(nameof(Differs));
        }
    }

    /// <summary>
    /// The typed price as the bill's price for this line: a per-pack price becomes the line total (price times
    /// packs) with the unit cost that total implies; a per-unit price goes as it is. False when the text is not
    /// a non-negative amount.
    /// </summary>
    internal bool TryPrice(Currency currency, out BillLinePrice price)
    {
        price = default;
        if (!Price.TryGetMoney(currency, out Money typed) || typed.IsNegative)
            return false;
        if (perPack)
        {
            Money total = typed.Multiply(pack.Count!.Value);
            price = new BillLinePrice(Source.ReceiptLineUid, WrittenLineTotals.DerivedUnitCost(total, Source.Quantity), total);
        }
        else
        {
            price = new BillLinePrice(Source.ReceiptLineUid, typed);
        }
        return true;
    }

    /// <summary>
    /// This line priced at <paramref name="price"/> by the ledger's rule: a written total wins, an unchanged unit
    /// cost keeps the receipt's total, any other unit cost is multiplied through the base quantity.
    /// </summary>
    internal PricedBillLine PricedAt(BillLinePrice price)
    {
        Money total = price.LineTotal
            ?? (price.UnitPrice == Source.ReceiptUnitCost
                ? Source.ReceiptLineTotal
                : price.UnitPrice.Multiply(Source.Quantity.ToBase().ToDecimal()));
        return new PricedBillLine(Source, price.UnitPrice, total);
    }

    internal void ShowProblem(bool refused)
    {
        // The note is one fixed text, so a refused price shows the same words whatever was typed.
        string shown = refused ? localiser.Text(PurchaseBillsStringKeys.EnterLineProblem) : string.Empty;

        // As in Apply, nothing is raised when the note is unchanged.
        if (!string.Equals(problem, shown, StringComparison.Ordinal))
        {
            problem = shown;
            Notify(nameof(Problem));
        }
    }

    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
