/*
 * Builds a roll receipt as an ordered list of printer elements: Compose picks the design (Classic
 * when the styling gives none), then appends the letterhead, the document's facts, the lines, the
 * totals, the payments, any trailing QR or barcode and the footer, with rules between the main
 * blocks. Each private section method appends to the one shared list, so the print order is the
 * call order in Compose. Framed wraps a block only after it is written, using the list count taken
 * before the block began. The public helpers (tax and licence lines, trade-in and payout rows, the
 * saved total, the voucher wording) are also used here, so the receipt and the page-sized invoice
 * word them the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Turns a finalised document into the roll receipt the printer lays out: the letterhead, the
/// document's facts, its lines, its totals, how it was paid, the code and the footer; and the
/// pieces the page-sized invoice shares with it.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public static class ReceiptComposer
{
    /// <summary>
    /// The receipt for <paramref name="document"/>, in the primary language, as the shop's
    /// design lays it out (the default layout without one).
    /// </summary>
    public static ReceiptDocument Compose(
        ILocaliser primary,
        FinalisedDocumentReceipt document,
        string businessName,
        IValueFormatter formats,
        ReceiptQr? qr,
        ReceiptMarker? marker,
        MonochromeBitmap? logo,
        bool showsBatch,
        bool spellsTotal,
        ILocaliser? second,
        string businessAddress,
        string businessPhone,
        ReceiptStyling? styling)
    {
        // The business name, address and phone are not checked here; the section methods call Trim
        // on them directly.
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(formats);
        // A null styling, or one without a design, falls back to the Classic design, so every
        // later step can read design settings without null checks.
        var design = styling?.Design ?? ReceiptDesign.Classic;
        var elements = new List<ReceiptElement>();

        // The receipt's own code keeps to the design; an authority's code prints whatever the design says.
        var showsCode = ReceiptStyles.Offers(design.Style, ReceiptSection.Code);
        // When the style offers no code section, nothing is put beside the number, and the QR and
        // barcode tests further down start from false.
        var beside = showsCode ? ReceiptCodes.WithNumber(design) : null;
        Letterhead(elements, primary, businessName, logo, businessAddress, businessPhone, styling, design);
        elements.Add(new ReceiptRule());
        Facts(elements, primary, formats, document, marker, styling, design, beside, qr);
        elements.Add(new ReceiptRule());
        // Keeps the list count from before the items, so Framed can put a box top exactly where
        // the items begin.
        var from = elements.Count;
        // Batch numbers print when either the caller or the design asks for them.
        Lines(elements, primary, formats, document, showsBatch || design.ShowBatch, styling, design);
        // Framed inserts at the saved index, which shifts the items down by one; this is harmless
        // because the next block takes a fresh count afterwards.
        Framed(elements, design, from);
        elements.Add(new ReceiptRule());
        from = elements.Count;
        Totals(elements, primary, formats, document, spellsTotal, design);
        Framed(elements, design, from);
        Payments(elements, primary, formats, document, design);

        // Because && binds tighter than ||, the QR is added here in two cases: the style shows
        // codes and the design puts the QR at the end, or it is an authority's QR (not
        // self-verifiable) that Facts did not already print beside the number.
        if (qr is not null && (showsCode && ReceiptCodes.QrAtEnd(design) || qr.Kind != ReceiptQrKind.SelfVerifiable && beside != ReceiptCodeKind.Qr))
        {
            elements.Add(new ReceiptBlank());
            elements.Add(qr);
        }

        if (showsCode && ReceiptCodes.BarcodeAtEnd(design))
        {
            elements.Add(new ReceiptBlank());
            // The end barcode encodes the document's business number in Code128, the same value
            // that the number row shows.
            elements.Add(new ReceiptBarcode(document.BusinessNumber, Domain.Catalog.BarcodeSymbology.Code128));
        }

        Footer(elements, primary, second, styling, design);

        // The marker, the style, the long-names setting and the permanent line go with the
        // elements, so the printer can apply them outside the element list.
        return new ReceiptDocument(document.DocumentUid, document.BusinessNumber, elements, marker,
            design.Style, design.LongNames, styling?.PermanentLine);
    }

    /// <summary>The unpaid bill's marking: not paid, and who prepared it when.</summary>
    public static ReceiptMarker UnpaidMarker(ILocaliser primary, string preparedBy, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(preparedBy);
        // The preparer fills both the name and by placeholders, so the note names the preparer
        // whichever of the two the wording uses; the time uses the invariant culture, so it reads
        // as year-month-day hour:minute in every language.
        var attribution = primary.Text(PrintingStringKeys.MarkerUnpaidNote, Args(
            ("name", preparedBy), ("by", preparedBy), ("at", at.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))));
        return new ReceiptMarker(ReceiptMarkerKind.UnpaidBill, primary.Text(PrintingStringKeys.MarkerUnpaid), attribution, 0);
    }

    /// <summary>The shop's tax registration line, or nothing when the country gives it no number.</summary>
    public static string TaxRegistrationText(ILocaliser localiser, ReceiptTaxCountry? country)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        // Only a country that carries a number gives a line; the number is trimmed both in the
        // wording and in the WithValue check, so stray spaces cannot make the value look missing
        // and get it appended twice.
        return country is { HasNumber: true }
            ? WithValue(localiser.Text(ReceiptDesignPrintingKeys.TaxRegistrationLine,
                Args(("label", country.Label), ("number", country.Number.Trim()))), country.Number.Trim())
            : string.Empty;
    }

    /// <summary>A pharmacy's licence line and its pharmacist's line, where it has them.</summary>
    public static IReadOnlyList<string> DrugLicenceTexts(ILocaliser localiser, ReceiptDrugLicence? licence)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        var lines = new List<string>();
        if (licence is null)
        {
            // Without licence data the result is an empty list, so callers can add its contents
            // without a null check.
            return lines;
        }

        if (licence.HasLicence)
        {
            var number = licence.LicenceNumber.Trim();
            // The licence label is itself a key and goes through the localiser, so it is
            // translated before it is put into the line.
            lines.Add(WithValue(localiser.Text(ReceiptDesignPrintingKeys.DrugLicenceLine,
                Args(("label", localiser.Text(licence.LicenceLabel)), ("number", number))), number));
        }

        if (licence.HasPharmacist)
        {
            var name = licence.PharmacistName.Trim();
            var registration = licence.RegistrationNumber.Trim();
            // The pharmacist's name is checked first, then the registration number: each one is
            // appended only if the wording left it out.
            var line = WithValue(localiser.Text(ReceiptDesignPrintingKeys.PharmacistLine,
                Args(("name", name), ("label", localiser.Text(licence.RegistrationLabel)), ("number", registration))), name);
            // An empty registration skips the second check; WithValue would return the line
            // unchanged anyway, so this only spares the lookup.
            lines.Add(registration.Length > 0 ? WithValue(line, registration) : line);
        }

        return lines;
    }

    /// <summary>Whether the document is a sale that went through: not a return, not voided, not an unpaid bill.</summary>
    public static bool IsFinalisedSale(FinalisedDocumentReceipt document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The pattern reads as "invoice or receipt" first, then both negations; a sales return,
        // voided or unpaid document gives false, and Facts uses this to decide whether a
        // tax-invoice title can apply.
        return document.DocumentType is NumberedDocumentType.SalesInvoice or NumberedDocumentType.Receipt
            && !document.IsVoided && !document.IsUnpaidBill;
    }

    /// <summary>The device lines under one sold line: its codes and the facts the seller recorded.</summary>
    public static void AddInvoiceDeviceLines(List<string> details, FinalisedDocumentReceipt document,
        FinalisedReceiptLine line, int index, Func<Guid, IReadOnlyDictionary<int, Domain.Inventory.UnitFactsCopy>>? unitFactsOf,
        ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(line);
        // The lines are appended to the caller's list, after whatever details it already holds;
        // index is the sold line's position in the document, and the unit facts for the device are
        // looked up by it.
        details.AddRange(DeviceOnPaper.Lines(DeviceOnPaper.CopyOf(unitFactsOf!, document, index), line, localiser, formatter));
    }

    /// <summary>When a store-credit voucher stops being good, or that it never does.</summary>
    public static string VoucherEnds(ILocaliser localiser, IValueFormatter formatter, DateOnly? lastDay)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        if (lastDay is not { } day)
        {
            // A voucher with no last day gets a fixed no-expiry wording and nothing is formatted.
            return localiser.Text(PrintingStringKeys.VoucherUsedNoExpiry);
        }

        var date = formatter.BusinessDate(day);
        // The date is formatted as a business date, then appended if the wording left it out.
        return WithValue(localiser.Text(PrintingStringKeys.VoucherUsedValidUntil, Args(("date", date))), date);
    }

    /// <summary>Each device taken in: what it was and the credit it gave, then its codes and facts.</summary>
    public static IReadOnlyList<(string, string)> InvoiceTradeInRows(FinalisedDocumentReceipt document,
        ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(document);
        var rows = new List<(string, string)>();
        foreach (var trade in document.TradeIns)
        {
            // Each trade-in starts with a headline row that carries its credit amount.
            rows.Add((TradeInOnPaper.Headline(trade, localiser), SalesText.Amount(formatter, trade.Value)));
            // The detail rows carry an empty figure; Payments prints an empty-figure row as plain
            // text instead of an amount row.
            rows.AddRange(TradeInOnPaper.InvoiceLines(trade, localiser, formatter).Select(line => (line, string.Empty)));
        }

        return rows;
    }

    /// <summary>The payments the paper lists: every tender but the trade-in, which has its own rows.</summary>
    public static IReadOnlyList<FinalisedReceiptPayment> PaymentsToPrint(FinalisedDocumentReceipt document)
        => TradeInOnPaper.OtherPayments(document);

    /// <summary>What was paid out to the customer for a trade-in, by how.</summary>
    public static IReadOnlyList<(string, string)> InvoicePayoutRows(FinalisedDocumentReceipt document,
        ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Each payout becomes one row of label and formatted amount, in the document's order.
        return [.. document.Payouts.Select(payout => (TradeInOnPaper.PayoutLabel(payout, localiser), SalesText.Amount(formatter, payout.Amount)))];
    }

    /// <summary>
    /// What the customer saved on the document: every line's own discount (which holds its promotion
    /// and group discount), what its MRP saving adds beyond it where that is shown, and the invoice discount.
    /// </summary>
    public static Money SavedTotal(FinalisedDocumentReceipt document, bool showMrpSavings)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The saved total takes the document total's currency; the line and invoice amounts are
        // summed as raw scaled units with no currency check.
        var currency = document.Totals.Total.Currency;
        long saved = 0;
        foreach (var line in document.Lines)
        {
            // Absolute values are added, so a discount stored as a negative still counts as saved.
            // Example: own discounts of -50 and 30 scaled units, an extra saving of 20 and an
            // invoice discount of 10 give 110 when MRP savings show, and 90 when they do not.
            saved += Size(line.OwnDiscount)
                + (showMrpSavings ? Size(line.ExtraSavingAmount) : 0);
        }

        saved += Size(document.InvoiceDiscount);
        return Money.FromScaledUnits(saved, currency);

        // A missing amount counts as zero.
        static long Size(Money? amount) => amount is { } money ? Math.Abs(money.ScaledUnits) : 0;
    }

    private static void Letterhead(List<ReceiptElement> elements, ILocaliser localiser, string businessName,
        MonochromeBitmap? logo, string address, string phone, ReceiptStyling? styling, ReceiptDesign design)
    {
        // The logo goes in before the frame start is taken, so in Boxed it stays outside the
        // name's box.
        if (design.ShowLogo && logo is not null && ReceiptStyles.Offers(design.Style, ReceiptSection.Logo))
        {
            elements.Add(new ReceiptImage(logo, design.LogoAlignment));
        }

        // Only Standard and Tax column size the name and print its line; Boxed and Compact print it bold on one line, Minimal plain.
        var sized = design.Style is ReceiptStyle.Standard or ReceiptStyle.TaxColumn;
        // The frame start is taken here, so in Boxed the box holds the name, its line and the Urdu
        // name, but not the address.
        var from = elements.Count;
        if (design.ShowName)
        {
            // The name drawn in the shop's own face when there is one, else as the printer's text.
            if (styling?.Name is { } drawn)
            {
                // A drawn name image takes the place of the text name; the name line below is
                // still added in the sized styles.
                elements.Add(new ReceiptImage(drawn));
            }
            else if (businessName.Trim().Length > 0)
            {
                // Emphasis: in styles other than Standard and Tax column it is plain for Minimal
                // and bold otherwise; in those two, NameLarge gives bold double height, else
                // NameBold gives bold, else plain.
                elements.Add(new ReceiptText(businessName.Trim(), ReceiptAlignment.Centre,
                    !sized ? design.Style == ReceiptStyle.Minimal ? ReceiptEmphasis.Normal : ReceiptEmphasis.Bold
                    : design.NameLarge ? ReceiptEmphasis.BoldDoubleHeight : design.NameBold ? ReceiptEmphasis.Bold : ReceiptEmphasis.Normal));
            }

            if (sized && design.NameLine.Trim().Length > 0)
            {
                elements.Add(new ReceiptText(design.NameLine.Trim(), ReceiptAlignment.Centre));
            }
        }

        // The Urdu name image is not tied to ShowName, so it can print even when the shop name is
        // hidden.
        if (design.NameUrduOn && styling?.UrduName is { } urdu)
        {
            elements.Add(new ReceiptImage(urdu));
        }

        Framed(elements, design, from);
        // Compact prints the address and phone on one line, and the tax numbers on one line.
        var compact = design.Style == ReceiptStyle.Compact;
        var lines = new List<string>();
        if (design.ShowAddress && ReceiptStyles.Offers(design.Style, ReceiptSection.Address))
        {
            if (address.Trim().Length > 0)
            {
                lines.Add(address.Trim());
            }

            if (phone.Trim().Length > 0)
            {
                lines.Add(WithValue(localiser.Text(PrintingStringKeys.Phone, Args(("phone", phone.Trim()))), phone.Trim()));
            }
        }

        // The address block is flushed before the tax numbers are gathered, so in Compact the
        // address and phone share one line and the tax numbers get a line of their own; with the
        // address off, this call adds nothing.
        OneLineWhenCompact(elements, lines, compact);
        // Tax numbers need styling, since every number comes from it.
        if (design.ShowTaxNumbers && styling is not null)
        {
            if (styling.NationalTaxNumber.Trim().Length > 0)
            {
                lines.Add(WithValue(localiser.Text(ReceiptDesignPrintingKeys.NationalTaxNumber,
                    Args(("number", styling.NationalTaxNumber.Trim()))), styling.NationalTaxNumber.Trim()));
            }

            if (styling.SalesTaxNumber.Trim().Length > 0)
            {
                lines.Add(WithValue(localiser.Text(ReceiptDesignPrintingKeys.SalesTaxNumber,
                    Args(("number", styling.SalesTaxNumber.Trim()))), styling.SalesTaxNumber.Trim()));
            }

            // Gives an empty string when the country carries no number, and an empty string is not
            // added.
            var registration = TaxRegistrationText(localiser, styling.TaxCountry);
            if (registration.Length > 0)
            {
                lines.Add(registration);
            }

            OneLineWhenCompact(elements, lines, compact);
        }

        if (design.ShowDrugLicence)
        {
            // Licence lines always print centred on separate lines, even in Compact.
            elements.AddRange(DrugLicenceTexts(localiser, styling?.DrugLicence).Select(line => new ReceiptText(line, ReceiptAlignment.Centre)));
        }
    }

    private static void Facts(List<ReceiptElement> elements, ILocaliser localiser, IValueFormatter formats,
        FinalisedDocumentReceipt document, ReceiptMarker? marker, ReceiptStyling? styling, ReceiptDesign design,
        ReceiptCodeKind? beside, ReceiptQr? qr)
    {
        // A bill counts as unpaid if the document says so or if the caller passed an unpaid
        // marker, so a marker alone can change the title and the number label.
        var unpaid = document.IsUnpaidBill || marker?.Kind == ReceiptMarkerKind.UnpaidBill;
        // Titles in order of priority: unpaid bill, then return, then tax invoice (the country
        // issues tax invoices, the shop has a number, and the document is a finalised sale), else
        // sale.
        var title = unpaid
            ? PrintingStringKeys.TitleUnpaidBill
            : document.DocumentType == NumberedDocumentType.SalesReturn
                ? PrintingStringKeys.TitleReturn
                : styling?.TaxCountry is { IsTaxInvoiceCountry: true, HasNumber: true } && IsFinalisedSale(document)
                    ? PrintingStringKeys.TitleTaxInvoice
                    : PrintingStringKeys.TitleSale;
        elements.Add(new ReceiptText(localiser.Text(title), ReceiptAlignment.Centre, ReceiptEmphasis.Bold));

        var label = localiser.Text(unpaid ? PrintingStringKeys.LabelBillNumber : PrintingStringKeys.LabelDocumentNumber);
        // The code beside the number: the strip draws both; without it, the code follows the number's row.
        ReceiptElement? code = beside == ReceiptCodeKind.Barcode ? new ReceiptBarcode(document.BusinessNumber, Domain.Catalog.BarcodeSymbology.Code128)
            : beside == ReceiptCodeKind.Qr ? qr : null;
        // The code strip is asked for only when there is a code to place; if the styling has no
        // strip delegate or it returns nothing, the label row and the code are added as separate
        // elements instead.
        if (code is not null && styling?.CodeStrip?.Invoke(new ReceiptCodeStripRequest(label, document.BusinessNumber,
            code is ReceiptQr square ? square.Payload : string.Empty, beside == ReceiptCodeKind.Barcode ? document.BusinessNumber : string.Empty)) is { } strip)
        {
            elements.Add(new ReceiptImage(strip));
        }
        else
        {
            elements.Add(new ReceiptAmountRow(label, document.BusinessNumber));
            if (code is not null)
            {
                elements.Add(code);
            }
        }

        // Date always prints; time only when the document has an issue time.
        elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelDate), formats.BusinessDate(document.BusinessDay)));
        if (document.IssuedAt is { } issued)
        {
            elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelTime), formats.TimeOf(issued)));
        }

        if (design.ShowCashier && !string.IsNullOrWhiteSpace(document.CashierDisplayName))
        {
            elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelCashier), document.CashierDisplayName.Trim()));
        }

        if (design.ShowCustomer)
        {
            // A blank customer name prints the walk-in wording, so the customer row never shows
            // empty.
            elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelCustomer),
                string.IsNullOrWhiteSpace(document.CustomerDisplayName)
                    ? localiser.Text(PrintingStringKeys.LabelWalkIn)
                    : document.CustomerDisplayName.Trim()));
        }
    }

    private static void Lines(List<ReceiptElement> elements, ILocaliser localiser, IValueFormatter formats,
        FinalisedDocumentReceipt document, bool showsBatch, ReceiptStyling? styling, ReceiptDesign design)
    {
        // Tax column gives each line its tax; the discount column shows, in the styles that lay items in columns, once a line
        // carries a discount. Only a header over columns names them.
        var taxes = design.Style == ReceiptStyle.TaxColumn;
        // `is Standard or TaxColumn` is one pattern, so the discount column needs the design
        // setting, one of those two styles, and at least one line with a non-zero own discount.
        var discounts = design.ShowDiscountColumn && design.Style is ReceiptStyle.Standard or ReceiptStyle.TaxColumn
            && document.Lines.Any(line => line.OwnDiscount is { IsZero: false });
        // Quantity and amount columns always appear; Price shows when either the tax or the
        // discount column does, and a null header text leaves that column out.
        elements.Add(new ReceiptItemsHeader(localiser.Text(PrintingStringKeys.ColumnItem),
            localiser.Text(ReceiptDesignPrintingKeys.ColumnQuantity), localiser.Text(PrintingStringKeys.ColumnAmount))
        {
            Price = taxes || discounts ? localiser.Text(ReceiptDesignPrintingKeys.ColumnPrice) : null,
            Tax = taxes ? localiser.Text(ReceiptDesignPrintingKeys.ColumnTax) : null,
            Discount = discounts ? localiser.Text(ReceiptDesignPrintingKeys.ColumnDiscount) : null,
        });

        // The device print options are worked out once from the design and reused for every line.
        var options = DevicePaperOptions.Of(design);
        for (var index = 0; index < document.Lines.Count; index++)
        {
            var line = document.Lines[index];
            var details = new List<string>();
            if (design.ShowSku && line.Sku.Length > 0)
            {
                details.Add(line.Sku);
            }

            // Device details come after the SKU and before warranty, promotion and MRP notes,
            // which fixes their order under the item.
            details.AddRange(DeviceOnPaper.Lines(DeviceOnPaper.CopyOf(styling?.UnitFactsOf!, document, index), line, localiser, formats, options));
            if (design.ShowWarranty)
            {
                details.AddRange(WarrantyOnPaper.Lines(WarrantyOnPaper.SoldWith(styling, document, line, index), localiser, formats));
            }

            // A promotion prints only when it has both an amount and a name.
            if (line.PromotionDiscount is { } promotion && line.PromotionName.Length > 0)
            {
                details.Add($"{line.PromotionName} {formats.AmountPlain(promotion)}");
            }

            // The MRP note needs the design setting plus both the unit MRP and the saving on the
            // line.
            if (design.ShowMrpSavings && line.UnitMrp is { } mrp && line.MrpSaving is { } saving)
            {
                details.Add(localiser.Text(ReceiptDesignPrintingKeys.MrpSaving,
                    Args(("mrp", formats.AmountPlain(mrp)), ("saving", formats.AmountPlain(saving)))));
            }

            // A unit name from the styling puts the plain quantity and that name side by side; an
            // empty or missing name falls back to the formatter's own quantity with its unit.
            var unit = styling?.UnitName?.Invoke(line.Quantity.Unit.Code);
            var quantity = unit is { Length: > 0 } ? $"{formats.QuantityPlain(line.Quantity)} {unit}" : formats.Quantity(line.Quantity);
            // Expiry is looked up only when batches show and the line has a stock batch, so the
            // lookup is not called otherwise.
            var expiry = showsBatch && line.StockBatchUid is { } batch ? styling?.BatchExpiry?.Invoke(batch) : null;
            // The lot text is null when batches are hidden or the line has no batch number, the
            // lot-with-expiry wording when an expiry was found, and otherwise the bare batch
            // number.
            elements.Add(new ReceiptLineItem(line.ProductName, quantity, formats.AmountPlain(line.UnitPrice),
                formats.AmountPlain(line.LineTotal),
                lotNumber: !showsBatch || line.BatchNo.Length == 0 ? null
                    : expiry is { } date ? localiser.Text(ReceiptDesignPrintingKeys.LotExpiry, Args(("batch", line.BatchNo), ("date", formats.BusinessDate(date))))
                    : line.BatchNo,
                details: details)
            {
                // Null leaves the column out in non-tax styles; an empty string keeps the column
                // for a line with no rate, so the rows still line up.
                TaxPercent = !taxes ? null : line.TaxRateScaled is { } rate ? formats.Percent(TaxRate.FromScaledRate(rate).ToFraction()) : string.Empty,
                Discount = !discounts ? null : line.OwnDiscount is { IsZero: false } own ? formats.AmountPlain(own) : string.Empty,
            });

            // The item's own barcode, under it.
            if (design.ShowBarcode && line.ProductUid is { } product && styling?.BarcodeOf?.Invoke(product, false) is { Length: > 0 } barcode)
            {
                elements.Add(new ReceiptBarcode(barcode, Domain.Catalog.BarcodeSymbology.Code128));
            }
        }
    }

    private static void Totals(List<ReceiptElement> elements, ILocaliser localiser, IValueFormatter formats,
        FinalisedDocumentReceipt document, bool spellsTotal, ReceiptDesign design)
    {
        var totals = document.Totals;
        // Compact counts the items beside the subtotal and puts the discount and the tax inline on one line.
        var compact = design.Style == ReceiptStyle.Compact;
        // Compact adds the line count to the subtotal label, with a plural wording from the
        // localiser; for example, three lines read as the subtotal label followed by "(3" and the
        // plural form for three.
        elements.Add(new ReceiptAmountRow(compact
            ? $"{localiser.Text(PrintingStringKeys.LabelSubtotal)} ({document.Lines.Count} {localiser.Plural(ReceiptDesignPrintingKeys.CompactItems, document.Lines.Count)})"
            : localiser.Text(PrintingStringKeys.LabelSubtotal), formats.Amount(totals.LineSubtotal)));
        var inline = new List<string>();
        // Zero discounts or taxes print nothing; in Compact the non-zero ones are collected and
        // joined on one line after the subtotal.
        if (totals.Discounts.ScaledUnits != 0)
        {
            if (compact)
            {
                inline.Add($"{localiser.Text(ReceiptDesignPrintingKeys.CompactDiscount)} {formats.Amount(totals.Discounts)}");
            }
            else
            {
                elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelDiscount), formats.Amount(totals.Discounts)));
            }
        }

        if (totals.Taxes.ScaledUnits != 0)
        {
            if (compact)
            {
                inline.Add($"{localiser.Text(ReceiptDesignPrintingKeys.CompactTax)} {formats.Amount(totals.Taxes)}");
            }
            else
            {
                elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelTax), formats.Amount(totals.Taxes)));
            }
        }

        if (inline.Count > 0)
        {
            elements.Add(new ReceiptText(string.Join(" · ", inline)));
        }

        // Each rate's tax under the tax, where the style offers it.
        if (design.ShowTaxByRate && ReceiptStyles.Offers(design.Style, ReceiptSection.TaxByRate) && document.TaxByRate is { Count: > 0 } rates)
        {
            elements.Add(new ReceiptText(localiser.Text(ReceiptDesignPrintingKeys.TaxByRate)));
            foreach (var rate in rates)
            {
                // An untaxed rate shows its base amount; a taxed rate shows its name (or a default
                // name), its percent and its tax. A rate whose fraction is 0.17 is passed to
                // Number as 17 with two decimals.
                elements.Add(new ReceiptText(rate.IsUntaxed
                    ? WithValue(localiser.Text(ReceiptDesignPrintingKeys.TaxNoneRow, Args(("amount", formats.Amount(rate.Base)))), formats.Amount(rate.Base))
                    : localiser.Text(ReceiptDesignPrintingKeys.TaxRateRow, Args(
                        ("tax", rate.Name.Length > 0 ? rate.Name : localiser.Text(ReceiptDesignPrintingKeys.TaxDefaultName)),
                        ("rate", formats.Number(rate.Rate.ToFraction() * 100m, 2)),
                        ("amount", formats.Amount(rate.Tax))))));
            }
        }

        if (totals.Charges.ScaledUnits != 0)
        {
            elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelCharges), formats.Amount(totals.Charges)));
        }

        if (totals.RoundOff.ScaledUnits != 0)
        {
            elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelRoundOff), formats.Amount(totals.RoundOff)));
        }

        // The total always prints, in bold double height, after the charges and round-off, which
        // print only when non-zero.
        elements.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelTotal), formats.Amount(totals.Total), ReceiptEmphasis.BoldDoubleHeight));
        // The total in words prints only when asked for and the formatter returns some text.
        if (spellsTotal && formats.AmountInWords(totals.Total) is { Length: > 0 } words)
        {
            elements.Add(new ReceiptText(words));
        }

        // Returns never show a saving line, and a zero saved total is skipped too.
        if (document.DocumentType != NumberedDocumentType.SalesReturn)
        {
            var saved = SavedTotal(document, design.ShowMrpSavings);
            if (saved.ScaledUnits > 0)
            {
                elements.Add(new ReceiptAmountRow(localiser.Text(compact ? ReceiptDesignPrintingKeys.CompactSaved : PrintingStringKeys.YouSavedLabel), formats.Amount(saved)));
            }
        }
    }

    private static void Payments(List<ReceiptElement> elements, ILocaliser localiser, IValueFormatter formats,
        FinalisedDocumentReceipt document, ReceiptDesign design)
    {
        // Payment rows are collected first, so the rule above them is added only when there is at
        // least one row.
        var rows = new List<ReceiptElement>();
        foreach (var (label, figure) in InvoiceTradeInRows(document, localiser, formats))
        {
            rows.Add(figure.Length > 0 ? new ReceiptAmountRow(label, figure) : new ReceiptText(label));
        }

        var payments = PaymentsToPrint(document);
        // Minimal and Compact print the payments on one line.
        if (design.ShowPayments && payments.Count > 1 && design.Style is ReceiptStyle.Minimal or ReceiptStyle.Compact)
        {
            rows.Add(new ReceiptAmountRow(string.Join(" · ", payments.Select(payment => payment.DisplayName)),
                formats.Amount(payments.Skip(1).Aggregate(payments[0].Amount, (sum, payment) => sum + payment.Amount))));
        }
        else if (design.ShowPayments)
        {
            rows.AddRange(payments.Select(payment => new ReceiptAmountRow(payment.DisplayName, formats.Amount(payment.Amount))));
        }

        // Payouts, tendered, change, outstanding and khata rows print whatever ShowPayments says.
        rows.AddRange(InvoicePayoutRows(document, localiser, formats).Select(row => new ReceiptAmountRow(row.Item1, row.Item2)));
        if (document.AmountTendered is { } tendered)
        {
            rows.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelPaid), formats.Amount(tendered)));
        }

        // Change and outstanding print only when positive, both in bold; khata prints for any
        // non-zero amount.
        if (document.ChangeDue is { ScaledUnits: > 0 } change)
        {
            rows.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelChange), formats.Amount(change), ReceiptEmphasis.Bold));
        }

        if (document.Outstanding is { ScaledUnits: > 0 } outstanding)
        {
            rows.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.LabelOutstanding), formats.Amount(outstanding), ReceiptEmphasis.Bold));
        }

        if (document.SettledToKhata is { } settled && !settled.IsZero)
        {
            rows.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.SettledToKhata), formats.Amount(settled)));
        }

        // Each store-credit use adds four rows: heading, voucher number with the amount redeemed,
        // the amount left, and when it ends; a null list adds none.
        foreach (var use in document.StoreCreditUses ?? [])
        {
            rows.Add(new ReceiptText(localiser.Text(PrintingStringKeys.VoucherUsedHeading)));
            rows.Add(new ReceiptAmountRow(WithValue(localiser.Text(PrintingStringKeys.VoucherUsedRedeemed, Args(("number", use.Number))), use.Number),
                formats.Amount(use.Redeemed)));
            rows.Add(new ReceiptAmountRow(localiser.Text(PrintingStringKeys.VoucherUsedLeft), formats.Amount(use.Left)));
            rows.Add(new ReceiptText(VoucherEnds(localiser, formats, use.LastDay)));
        }

        if (rows.Count > 0)
        {
            elements.Add(new ReceiptRule());
            elements.AddRange(rows);
        }
    }

    private static void Footer(List<ReceiptElement> elements, ILocaliser primary, ILocaliser? second,
        ReceiptStyling? styling, ReceiptDesign design)
    {
        // The footer needs both the design setting and a style that offers it; otherwise nothing
        // is added, not even the blank or the Urdu footer.
        if (!design.ShowFooter || !ReceiptStyles.Offers(design.Style, ReceiptSection.Footer))
        {
            return;
        }

        elements.Add(new ReceiptBlank());
        var alignment = design.FooterCentred ? ReceiptAlignment.Centre : ReceiptAlignment.Left;
        // Compact prints the first footer line only.
        var messages = (design.FooterMessages ?? []).Select((message, index) => (message, index)).Where(entry => entry.message.Trim().Length > 0)
            .Take(design.Style == ReceiptStyle.Compact ? 1 : int.MaxValue).ToList();
        if (messages.Count > 0)
        {
            elements.AddRange(messages.Select(entry => new ReceiptText(entry.message.Trim(), alignment) { Scale = design.FooterSizeAt(entry.index) }));
        }
        else
        {
            // The design's own messages replace the default closing words entirely; only the
            // defaults are printed in the second language.
            foreach (var key in ReceiptDesignPrintingKeys.FooterDefaults(design.Content).Take(design.Style == ReceiptStyle.Compact ? 1 : int.MaxValue))
            {
                elements.Add(new ReceiptText(primary.Text(key), alignment));
                // A bilingual receipt says its closing words in the second language too.
                if (second is not null)
                {
                    elements.Add(new ReceiptText(second.Text(key), alignment));
                }
            }
        }

        // Urdu footer images follow the text footer whenever the footer is shown.
        foreach (var line in styling?.UrduFooter ?? [])
        {
            elements.Add(new ReceiptImage(line));
        }
    }

    /// <summary>The centred lines, joined on one line in Compact; the list is emptied for the next block.</summary>
    private static void OneLineWhenCompact(List<ReceiptElement> elements, List<string> lines, bool compact)
    {
        // An empty list adds nothing in either branch.
        if (compact && lines.Count > 0)
        {
            elements.Add(new ReceiptText(string.Join(" · ", lines), ReceiptAlignment.Centre));
        }
        else
        {
            elements.AddRange(lines.Select(line => new ReceiptText(line, ReceiptAlignment.Centre)));
        }

        // The list is cleared because Letterhead reuses it for the tax numbers; without this the
        // address and phone would print again.
        lines.Clear();
    }

    /// <summary>Boxed draws a frame around what was added since <paramref name="from"/>.</summary>
    private static void Framed(List<ReceiptElement> elements, ReceiptDesign design, int from)
    {
        // Nothing is boxed when the block added no elements. The top rule is inserted at the start
        // index, which shifts the block down by one, and the bottom rule is appended after it.
        if (design.Style == ReceiptStyle.Boxed && elements.Count > from)
        {
            elements.Insert(from, new ReceiptRule('-', ReceiptRuleKind.BoxTop));
            elements.Add(new ReceiptRule('-', ReceiptRuleKind.BoxBottom));
        }
    }

    /// <summary>A worded line that still shows its value when the wording has no place for it.</summary>
    private static string WithValue(string worded, string value)
        => value.Length == 0 || worded.Contains(value, StringComparison.Ordinal) ? worded : $"{worded} {value}";

    /// <summary>
    /// Keys compare by ordinal, and a repeated name keeps the last value given.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in pairs)
        {
            values[name] = value;
        }

        return values;
    }
}
