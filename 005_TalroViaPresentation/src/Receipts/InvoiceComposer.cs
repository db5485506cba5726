/*
 * Builds the page-sized invoice model for a finalised sale, unpaid bill or return receipt. Compose
 * is the only public entry point. It collects the seller header, the document facts and the buyer
 * details, then hands each printed section to a private helper: lines, payments, totals, returned
 * goods, vouchers and notices. Each helper returns a fresh list of label/value rows. All wording
 * goes through the localiser with named placeholders, and amounts go through the formatter and
 * SalesText.Amount. The class is static and keeps no state, so each call builds its own lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Customers;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Receipts;

// Turns a finalised document into the page-sized invoice the printer lays out.
[EditionFeature(Feature.Invoices)]
public static class InvoiceComposer
{
    /// <summary>
    /// Needs non-null localiser, formatter, document and seller. The optional flags only switch
    /// sections on or off. The warrantyOf and unitFactsOf lookups reach only the sold lines, never
    /// the returned ones.
    /// </summary>
    public static InvoiceDocument Compose(
        ILocaliser localiser, IValueFormatter formatter, FinalisedDocumentReceipt document, InvoiceSeller seller,
        InvoiceBuyer? buyer = null, string? band = null, bool showBatch = false, bool spellsTotal = false,
        Func<Guid, IReadOnlyDictionary<int, SoldWarranty>>? warrantyOf = null,
        Func<Guid, IReadOnlyDictionary<int, UnitFactsCopy>>? unitFactsOf = null,
        bool showMrpSavings = true, bool showDrugLicence = true, bool showTaxNumbers = true,
        Func<string, string>? unitName = null)
    {
        // Guards fail before any text is built. A null buyer is allowed and simply leaves the
        // bill-to details empty.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(seller);

        // The order of the Add calls below is the printed order: place, phone, contact, national
        // tax number, sales tax number, registration text, then drug licence lines.
        var sellerDetails = new List<string>();
        // Joined trims both parts and drops empty ones, so Address " 12 Mall Rd " with an empty
        // City gives "12 Mall Rd" with no trailing comma.
        var place = Joined(seller.Address, seller.City);
        if (place.Length > 0)
        {
            sellerDetails.Add(place);
        }
        var sellerPhone = seller.Phone.Trim();
        if (sellerPhone is { Length: > 0 })
        {
            sellerDetails.Add(Fill(localiser, PrintingStringKeys.Phone, "phone", sellerPhone));
        }
        var contact = Joined(seller.Email, seller.Website, "  ·  ");
        if (contact.Length > 0)
        {
            sellerDetails.Add(contact);
        }
        // Computed once because it feeds both the header and the tax-invoice test below. Turning
        // showTaxNumbers off empties it, which also stops the tax invoice title.
        var taxRegistration = showTaxNumbers
            ? ReceiptComposer.TaxRegistrationText(localiser, seller.TaxCountry)
            : string.Empty;
        if (showTaxNumbers && seller.NationalTaxNumber.Trim().Length > 0)
        {
            sellerDetails.Add(Fill(localiser, ReceiptDesignPrintingKeys.NationalTaxNumber, "number", seller.NationalTaxNumber.Trim()));
        }
        if (showTaxNumbers && seller.SalesTaxNumber.Trim().Length > 0)
        {
            sellerDetails.Add(Fill(localiser, ReceiptDesignPrintingKeys.SalesTaxNumber, "number", seller.SalesTaxNumber.Trim()));
        }
        if (taxRegistration.Length > 0)
        {
            sellerDetails.Add(taxRegistration);
        }
        // Adds however many licence lines ReceiptComposer returns, which may be none.
        if (showDrugLicence)
        {
            sellerDetails.AddRange(ReceiptComposer.DrugLicenceTexts(localiser, seller.DrugLicence));
        }

        // The first fact's label switches to the bill-number key for unpaid bills. Its value is
        // the business number in both cases.
        List<InvoiceField> facts =
        [
            new InvoiceField(
                localiser.Text(document.IsUnpaidBill ? PrintingStringKeys.LabelBillNumber : InvoiceStringKeys.FactNumber),
                document.BusinessNumber),
            new InvoiceField(localiser.Text(PrintingStringKeys.LabelDate), formatter.BusinessDate(document.BusinessDay)),
        ];
        // Time and cashier rows appear only when the document carries them, so the facts list
        // holds two to four rows.
        if (document.IssuedAt is { } issuedAt)
        {
            facts.Add(new InvoiceField(localiser.Text(PrintingStringKeys.LabelTime), formatter.TimeOf(issuedAt)));
        }
        if (document.CashierDisplayName is { Length: > 0 } cashier)
        {
            facts.Add(new InvoiceField(localiser.Text(PrintingStringKeys.LabelCashier), cashier));
        }

        // Buyer rows follow the order phone, address, tax number, and each is added only when its
        // trimmed value is non-empty.
        var billToDetails = new List<string>();
        if (buyer is not null)
        {
            var buyerPhone = buyer.Phone.Trim();
            if (buyerPhone is { Length: > 0 })
            {
                billToDetails.Add(Fill(localiser, PrintingStringKeys.Phone, "phone", buyerPhone));
            }
            var buyerAddress = buyer.Address.Trim();
            if (buyerAddress is { Length: > 0 })
            {
                billToDetails.Add(buyerAddress);
            }
            var buyerTaxNumber = buyer.Ntn.Trim();
            if (buyerTaxNumber is { Length: > 0 })
            {
                // With a seller tax country, the buyer's number is labelled with that country's
                // trimmed label. Without one, the generic NTN key is used with an "ntn"
                // placeholder.
                var country = seller.TaxCountry;
                billToDetails.Add(country is not null
                    ? localiser.Text(InvoiceStringKeys.CustomerTaxNumber, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["label"] = country.Label.Trim(),
                        ["number"] = buyerTaxNumber,
                    })
                    : Fill(localiser, InvoiceStringKeys.CustomerNtn, "ntn", buyerTaxNumber));
            }
        }

        // Sold lines receive the document, so device and warranty details can be looked up by line
        // position. Returned lines later pass null and get neither.
        var lines = Lines(localiser, formatter, document.Lines, showBatch, document, warrantyOf, unitFactsOf, showMrpSavings, unitName);
        var taxCountry = seller.TaxCountry;
        // All six conditions must hold. Short-circuiting keeps a null TaxCountry from being
        // dereferenced, and an empty taxRegistration (tax numbers hidden) rules out the tax
        // invoice.
        var isTaxInvoice = taxCountry is not null
            && taxCountry.IsTaxInvoiceCountry
            && ReceiptComposer.IsFinalisedSale(document)
            && taxRegistration.Length > 0
            && seller.Name.Trim().Length > 0
            && seller.Address.Trim().Length > 0;
        var isReturn = document.DocumentType == NumberedDocumentType.Return;
        var returned = document.Returned;
        var customerName = document.CustomerDisplayName;

        // Title precedence is return, then unpaid bill, then tax invoice, then plain invoice. An
        // empty customer name falls back to the walk-in label. Returned lines never show batch or
        // MRP savings. Voucher heading and rows are empty for returns, and the heading is also
        // empty when no credit was used. ItemCount counts lines, not quantities. AmountInWords is
        // null unless spellsTotal is set. Unpaid bills get no barcode.
        return new InvoiceDocument
        {
            DocumentUid = document.DocumentUid,
            BusinessNumber = document.BusinessNumber,
            Title = localiser.Text(isReturn
                ? InvoiceStringKeys.TitleReturn
                : document.IsUnpaidBill
                    ? InvoiceStringKeys.TitleUnpaidBill
                    : isTaxInvoice ? InvoiceStringKeys.TitleTaxInvoice : InvoiceStringKeys.Title),
            Band = band,
            SellerName = seller.Name,
            SellerDetails = sellerDetails,
            Logo = seller.Logo,
            Facts = facts,
            BillToHeading = localiser.Text(InvoiceStringKeys.BillTo),
            BillToName = customerName is { Length: > 0 } ? customerName : localiser.Text(PrintingStringKeys.LabelWalkIn),
            BillToDetails = billToDetails,
            PaymentsHeading = localiser.Text(isReturn ? PrintingStringKeys.Settled : InvoiceStringKeys.Payments),
            Payments = Payments(localiser, formatter, document),
            ReturnedHeading = returned is null ? string.Empty : localiser.Text(PrintingStringKeys.ReturnedItems),
            ReturnedAgainst = returned is { AgainstNumber: { Length: > 0 } againstNumber }
                ? Fill(localiser, PrintingStringKeys.ReturnedAgainst, "number", againstNumber)
                : string.Empty,
            ReturnedLines = returned is not null
                ? Lines(localiser, formatter, returned.Lines, false, null, null, null, false, unitName)
                : new List<InvoiceLine>(),
            ReturnedSummary = returned is not null
                ? ReturnedSummary(localiser, formatter, returned)
                : new List<InvoiceField>(),
            VoucherHeading = document.StoreCreditUses.Count == 0 || isReturn
                ? string.Empty
                : localiser.Text(PrintingStringKeys.VoucherUsedHeading),
            VoucherRows = isReturn ? new List<InvoiceField>() : VoucherRows(localiser, formatter, document),
            Columns = new InvoiceColumns(
                localiser.Text(InvoiceStringKeys.ColumnNumber),
                localiser.Text(PrintingStringKeys.ColumnItem),
                localiser.Text(InvoiceStringKeys.ColumnQuantity),
                localiser.Text(InvoiceStringKeys.ColumnUnitPrice),
                localiser.Text(PrintingStringKeys.ColumnAmount)),
            Lines = lines,
            ItemCount = Fill(localiser, InvoiceStringKeys.ItemCount, "count",
                document.Lines.Count.ToString(CultureInfo.InvariantCulture)),
            Totals = Totals(localiser, formatter, document, showMrpSavings, isTaxInvoice),
            AmountInWordsLabel = localiser.Text(InvoiceStringKeys.AmountInWords),
            AmountInWords = spellsTotal ? formatter.AmountInWords(document.Totals.Total) : null,
            Notices = Notices(localiser, document),
            BarcodeValue = document.IsUnpaidBill ? string.Empty : document.BusinessNumber,
            Footer = localiser.Text(InvoiceStringKeys.Footer),
            PageCaption = localiser.Text(InvoiceStringKeys.Page),
        };
    }

    /// <summary>
    /// Numbers rows from 1 in invariant digits, so index 0 prints as "1". Detail lines stack in
    /// this order: batch, promotion, MRP saving, device facts, warranty.
    /// </summary>
    private static List<InvoiceLine> Lines(
        ILocaliser localiser, IValueFormatter formatter, IReadOnlyList<FinalisedReceiptLine> source, bool showBatch,
        FinalisedDocumentReceipt? document,
        Func<Guid, IReadOnlyDictionary<int, SoldWarranty>>? warrantyOf,
        Func<Guid, IReadOnlyDictionary<int, UnitFactsCopy>>? unitFactsOf,
        bool showMrpSavings = false, Func<string, string>? unitName = null)
    {
        var result = new List<InvoiceLine>();
        for (var index = 0; index < source.Count; index++)
        {
            var line = source[index];
            List<string> details;
            // The batch line needs both showBatch and a non-empty batch number. It also starts the
            // details list that later steps append to.
            if (showBatch && line.BatchNo is { Length: > 0 } batch)
            {
                details = [FormattableString.Invariant($"{localiser.Text(PrintingStringKeys.LotNumber)} {batch}")];
            }
            else
            {
                details = [];
            }

            // A promotion detail needs a promotion name and a non-null, non-zero discount. A zero
            // discount prints nothing even when a name is set.
            if (line.PromotionName.Length > 0 && line.PromotionDiscount is { } promotion && !promotion.IsZero)
            {
                details.Add(localiser.Text(PromotionCounterStringKeys.ReceiptLine, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = line.PromotionName,
                    ["amount"] = formatter.AmountPlain(promotion),
                }));
            }
            // Both MRP and saving must be non-null. Their size is not checked here, so a zero
            // saving would still print.
            if (showMrpSavings && line.UnitMrp is { } mrp && line.MrpSaving is { } saving)
            {
                details.Add(localiser.Text(ReceiptDesignPrintingKeys.MrpSaving, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["mrp"] = formatter.AmountPlain(mrp),
                    ["saving"] = formatter.AmountPlain(saving),
                }));
            }
            // Only the sold lines carry a document. The line index is passed so per-line device
            // facts match this row's position in the list.
            if (document is not null)
            {
                ReceiptComposer.AddInvoiceDeviceLines(details, document, line, index, unitFactsOf, localiser, formatter);
            }
            // SoldWith resolves the warranty for this line from the optional lookup, and
            // WarrantyOnPaper.Lines turns it into zero or more detail strings.
            if (document is not null)
            {
                details.AddRange(WarrantyOnPaper.Lines(WarrantyOnPaper.SoldWith(warrantyOf, document, line, index), localiser, formatter));
            }

            // Quantity and name come from PackOnPaper. Unit price and line total are printed
            // without a currency symbol through AmountPlain.
            result.Add(new InvoiceLine(
                (index + 1).ToString(CultureInfo.InvariantCulture),
                PackOnPaper.NameOf(localiser, line, unitName),
                details,
                PackOnPaper.InvoiceQuantity(formatter, line),
                formatter.AmountPlain(line.UnitPrice),
                formatter.AmountPlain(line.LineTotal)));
        }
        return result;
    }

    /// <summary>
    /// Returned value is always the first row. Khata settlement is added only when non-zero, and
    /// the settlement rows follow in their source order.
    /// </summary>
    private static List<InvoiceField> ReturnedSummary(ILocaliser localiser, IValueFormatter formatter, FinalisedReturnedGoods returned)
    {
        List<InvoiceField> rows =
        [
            new InvoiceField(localiser.Text(PrintingStringKeys.ReturnedValue), SalesText.Amount(formatter, returned.Value)),
        ];
        if (!returned.SettledToKhata.IsZero)
        {
            rows.Add(new InvoiceField(localiser.Text(PrintingStringKeys.SettledToKhata), SalesText.Amount(formatter, returned.SettledToKhata)));
        }
        rows.AddRange(returned.Settlement.Select(row => new InvoiceField(row.DisplayName, SalesText.Amount(formatter, row.Amount))));
        return rows;
    }

    /// <summary>
    /// Each voucher use yields three rows: redeemed amount with the voucher number, remaining
    /// balance, and an end-date text with an empty value. Two uses therefore give six rows.
    /// </summary>
    private static List<InvoiceField> VoucherRows(ILocaliser localiser, IValueFormatter formatter, FinalisedDocumentReceipt document)
    {
        var rows = new List<InvoiceField>();
        foreach (StoreCreditVoucherUse use in document.StoreCreditUses)
        {
            rows.Add(new InvoiceField(Fill(localiser, PrintingStringKeys.VoucherUsedRedeemed, "number", use.Number), SalesText.Amount(formatter, use.Redeemed)));
            rows.Add(new InvoiceField(localiser.Text(PrintingStringKeys.VoucherUsedLeft), SalesText.Amount(formatter, use.Left)));
            rows.Add(new InvoiceField(ReceiptComposer.VoucherEnds(localiser, formatter, use.LastDay), string.Empty));
        }
        return rows;
    }

    /// <summary>
    /// Row order is khata settlement, trade-ins, payments, payouts, amount tendered, change, then
    /// cash rounding. The tuple rows from ReceiptComposer are mapped field for field.
    /// </summary>
    private static List<InvoiceField> Payments(ILocaliser localiser, IValueFormatter formatter, FinalisedDocumentReceipt document)
    {
        var rows = new List<InvoiceField>();
        // Khata settlement appears only when set and non-zero.
        if (document.SettledToKhata is { } settled && !settled.IsZero)
        {
            rows.Add(new InvoiceField(localiser.Text(PrintingStringKeys.SettledToKhata), SalesText.Amount(formatter, settled)));
        }
        rows.AddRange(ReceiptComposer.InvoiceTradeInRows(document, localiser, formatter).Select(row => new InvoiceField(row.Item1, row.Item2)));
        rows.AddRange(ReceiptComposer.PaymentsToPrint(document).Select(payment => new InvoiceField(payment.DisplayName, SalesText.Amount(formatter, payment.Amount))));
        rows.AddRange(ReceiptComposer.InvoicePayoutRows(document, localiser, formatter).Select(row => new InvoiceField(row.Item1, row.Item2)));
        // Tendered and change print whenever present, even when zero, unlike the khata and
        // rounding rows.
        if (document.AmountTendered is { } tendered)
        {
            rows.Add(new InvoiceField(localiser.Text(PrintingStringKeys.LabelPaid), SalesText.Amount(formatter, tendered)));
        }
        if (document.ChangeDue is { } change)
        {
            rows.Add(new InvoiceField(localiser.Text(PrintingStringKeys.LabelChange), SalesText.Amount(formatter, change)));
        }
        // Rounding is read from the totals and printed only when it is non-zero.
        var cashRounding = document.Totals.CashChangeRounding;
        if (!cashRounding.IsZero)
        {
            rows.Add(new InvoiceField(localiser.Text(PrintingStringKeys.LabelCashRounding), SalesText.Amount(formatter, cashRounding)));
        }
        return rows;
    }

    /// <summary>
    /// Subtotal always comes first and the grand total always appears. Optional rows show only when
    /// non-zero, except tax, which also shows at zero when showZeroTax is set.
    /// </summary>
    private static List<InvoiceTotal> Totals(
        ILocaliser localiser, IValueFormatter formatter, FinalisedDocumentReceipt document, bool showMrpSavings, bool showZeroTax = false)
    {
        var totals = document.Totals;
        List<InvoiceTotal> rows =
        [
            new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelSubtotal), SalesText.Amount(formatter, totals.LineSubtotal), InvoiceTotalKind.Ordinary),
        ];

        var invoiceDiscount = document.InvoiceDiscount;
        // Item discount is what remains of the total discounts once invoice, group and promotion
        // discounts are taken out. Discounts 150 with invoice 50, group 30 and promotion 20 leaves
        // 50.
        var itemDiscount = invoiceDiscount is { } invoiceCut ? totals.Discounts - invoiceCut : totals.Discounts;
        if (document.GroupDiscount is { } groupCut)
        {
            itemDiscount -= groupCut;
        }
        if (document.PromotionDiscount is { } promotionCut)
        {
            itemDiscount -= promotionCut;
        }
        if (!itemDiscount.IsZero)
        {
            // The row is labelled "item discount" only when a non-zero invoice discount will also
            // print. Otherwise it carries the plain discount label.
            rows.Add(new InvoiceTotal(
                localiser.Text(invoiceDiscount is { IsZero: false } ? PrintingStringKeys.LabelItemDiscount : PrintingStringKeys.LabelDiscount),
                SalesText.Amount(formatter, itemDiscount), InvoiceTotalKind.Ordinary));
        }
        // The promotion, invoice and group discount rows follow in that order, each printed only
        // when non-null and non-zero.
        if (document.PromotionDiscount is { } promotion && !promotion.IsZero)
        {
            rows.Add(new InvoiceTotal(localiser.Text(PromotionCounterStringKeys.ReceiptTotal), SalesText.Amount(formatter, promotion), InvoiceTotalKind.Ordinary));
        }
        if (invoiceDiscount is { } invoice && !invoice.IsZero)
        {
            rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelInvoiceDiscount), SalesText.Amount(formatter, invoice), InvoiceTotalKind.Ordinary));
        }
        // The stored percentage is scaled by one million, so 12_500_000 becomes 12.5m before it
        // reaches formatter.Percent.
        if (document.GroupDiscount is { } group && !group.IsZero)
        {
            rows.Add(new InvoiceTotal(
                localiser.Text(PrintingStringKeys.LabelGroupDiscount, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["percent"] = formatter.Percent(document.GroupDiscountScaledPercentage / 1_000_000m),
                }),
                SalesText.Amount(formatter, group), InvoiceTotalKind.Ordinary));
        }
        if (!totals.Charges.IsZero)
        {
            rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelCharges), SalesText.Amount(formatter, totals.Charges), InvoiceTotalKind.Ordinary));
        }
        // Compose passes isTaxInvoice as showZeroTax, so a tax invoice always shows its tax row,
        // even at zero.
        if (!totals.Taxes.IsZero || showZeroTax)
        {
            rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelTax), SalesText.Amount(formatter, totals.Taxes), InvoiceTotalKind.Ordinary));
        }
        if (!totals.RoundOff.IsZero)
        {
            rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelRoundOff), SalesText.Amount(formatter, totals.RoundOff), InvoiceTotalKind.Ordinary));
        }
        // The grand total is marked Grand for the layout. A non-zero outstanding amount follows it
        // as the only Balance row.
        rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelTotal), SalesText.Amount(formatter, totals.Total), InvoiceTotalKind.Grand));
        if (document.Outstanding is { } outstanding && !outstanding.IsZero)
        {
            rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.LabelOutstanding), SalesText.Amount(formatter, outstanding), InvoiceTotalKind.Balance));
        }
        // Returns never show savings. For other documents, the saved total must be strictly
        // positive in scaled units before its row prints.
        if (document.DocumentType != NumberedDocumentType.Return)
        {
            var saved = ReceiptComposer.SavedTotal(document, showMrpSavings);
            if (saved.ScaledUnits > 0L)
            {
                rows.Add(new InvoiceTotal(localiser.Text(PrintingStringKeys.YouSavedLabel), SalesText.Amount(formatter, saved), InvoiceTotalKind.Ordinary));
            }
        }
        return rows;
    }

    /// <summary>
    /// Returns at most one notice. A regime that needs a pending-QR notice takes precedence over
    /// any authority code, and the code prints only when non-empty.
    /// </summary>
    private static List<string> Notices(ILocaliser localiser, FinalisedDocumentReceipt document)
    {
        var notices = new List<string>();
        if (ReceiptQrSlot.RequiresPendingNotice(document.TaxRegime))
        {
            notices.Add(localiser.Text(PrintingStringKeys.QrPending));
        }
        else if (document.AuthorityQrPayload is { Length: > 0 } code)
        {
            notices.Add(Fill(localiser, InvoiceStringKeys.AuthorityCode, "code", code));
        }
        return notices;
    }

    /// <summary>
    /// Wraps a single-placeholder lookup. The placeholder name is matched with the ordinal
    /// comparer.
    /// </summary>
    private static string Fill(ILocaliser localiser, ResourceKey key, string name, string value) =>
        localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal) { [name] = value });

    /// <summary>
    /// Trims both parts and skips empty ones, so two blanks give "" and one blank gives the other
    /// part alone, with no separator.
    /// </summary>
    private static string Joined(string first, string second, string separator = ", ") =>
        string.Join(separator, new[] { first.Trim(), second.Trim() }.Where(part => part.Length > 0));
}
