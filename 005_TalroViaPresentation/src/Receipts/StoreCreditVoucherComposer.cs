/*
 * Builds a store credit voucher in two steps: Sheet turns a finalised document that carries a
 * voucher into a sheet of localised, formatted strings, and Elements lays that sheet out as
 * printer elements. Sheet must run first, because Elements reads only the sheet and needs no
 * localiser or formatter. A document without a voucher yields no sheet.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Support;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Receipts;

/// <summary>Builds the store credit voucher's content in the chosen language.</summary>
[EditionFeature(Feature.StoreCredit)]
public static class StoreCreditVoucherComposer
{
    /// <summary>
    /// Null when nothing was credited.
    /// </summary>
    public static StoreCreditVoucherSheet? Sheet(ILocaliser localiser, IValueFormatter formatter,
        FinalisedDocumentReceipt document, string businessName, string address, string phone)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(document);

        // No voucher means nothing was credited, so the caller gets null and composes no voucher.
        if (document.Voucher is not { } voucher)
        {
            return null;
        }

        // Address and phone are trimmed and dropped when blank, so the detail line carries no
        // stray spacing; with both present it reads "address  phone", joined by two spaces.
        var shopDetail = new List<string>();
        if (address.Trim().Length > 0)
        {
            shopDetail.Add(address.Trim());
        }

        if (phone.Trim().Length > 0)
        {
            shopDetail.Add(phone.Trim());
        }

        // The issue moment shows date and time when the document records when it was issued, and
        // the business date alone otherwise.
        var issued = document.IssuedAt is { } at
            ? $"{formatter.BusinessDate(document.BusinessDay)} {formatter.LocalTime(at)}"
            : formatter.BusinessDate(document.BusinessDay);

        var facts = new List<StoreCreditVoucherFact>();
        // The holder row appears only for a named voucher, so an unnamed one starts at its expiry
        // row.
        if (voucher.HolderName.Length > 0)
        {
            facts.Add(new StoreCreditVoucherFact(localiser.Text(StoreCreditStringKeys.VoucherIssuedTo), voucher.HolderName));
        }

        // A voucher with no last day still gets a validity row, worded as having no expiry, so
        // there are always three or four facts.
        facts.Add(new StoreCreditVoucherFact(localiser.Text(StoreCreditStringKeys.VoucherValidUntil),
            voucher.LastDay is { } lastDay ? formatter.BusinessDate(lastDay) : localiser.Text(StoreCreditStringKeys.VoucherNoExpiry)));
        facts.Add(new StoreCreditVoucherFact(localiser.Text(StoreCreditStringKeys.VoucherIssuedOn), issued));
        facts.Add(new StoreCreditVoucherFact(localiser.Text(StoreCreditStringKeys.VoucherNumber), document.BusinessNumber));

        var terms = new List<string>(1)
        {
            localiser.Text(StoreCreditStringKeys.VoucherTermsShow),
        };
        // The terms always ask for the voucher to be shown; a second line naming the holder is
        // added only when there is one.
        if (voucher.HolderName.Length > 0)
        {
            terms.Add(localiser.Text(StoreCreditStringKeys.VoucherTermsHeld,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["customer"] = voucher.HolderName }));
        }

        return new StoreCreditVoucherSheet(
            businessName,
            string.Join("  ", shopDetail),
            localiser.Text(StoreCreditStringKeys.VoucherHeading),
            SalesText.Amount(formatter, voucher.Amount),
            localiser.Text(StoreCreditStringKeys.VoucherCaption),
            facts,
            voucher.QrPayload,
            localiser.Text(StoreCreditStringKeys.VoucherQrCaption),
            terms,
            document.BusinessNumber,
            localiser.Text(StoreCreditStringKeys.VoucherPoweredBy,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = "TalroVia" }),
            localiser.Text(StoreCreditStringKeys.VoucherSupport,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = TelmeZoSupport.Grouped("+15555550100") }));
    }

    /// <summary>
    /// The voucher as one printer sheet - the shop's name, the amount, the facts, and the code.
    /// </summary>
    public static List<ReceiptElement> Elements(StoreCreditVoucherSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        List<ReceiptElement> elements =
        [
            new ReceiptText(sheet.ShopName, ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
        ];
        // An empty detail line is left out rather than printed as a blank centred row.
        if (sheet.ShopDetail.Length > 0)
        {
            elements.Add(new ReceiptText(sheet.ShopDetail, ReceiptAlignment.Centre, ReceiptEmphasis.Normal));
        }

        elements.Add(new ReceiptBlank());
        elements.Add(new ReceiptRule());
        elements.Add(new ReceiptText(sheet.Heading, ReceiptAlignment.Centre, ReceiptEmphasis.BoldDoubleHeight));
        elements.Add(new ReceiptRule());

        elements.Add(new ReceiptBlank());
        elements.Add(new ReceiptText(sheet.Amount, ReceiptAlignment.Centre, ReceiptEmphasis.BoldDoubleHeight));
        elements.Add(new ReceiptText(sheet.AmountCaption, ReceiptAlignment.Centre, ReceiptEmphasis.Normal));
        elements.Add(new ReceiptBlank());

        // Each fact prints as a label and value row between two dashed rules, so the block keeps
        // its frame however few facts there are.
        elements.Add(new ReceiptRule('-'));
        foreach (var fact in sheet.Facts)
        {
            elements.Add(new ReceiptAmountRow(fact.Label, fact.Value));
        }

        elements.Add(new ReceiptRule('-'));

        elements.Add(new ReceiptBlank());
        // The code, its caption and the blank after them appear only when the voucher carries a
        // payload.
        if (sheet.QrPayload.Length > 0)
        {
            elements.Add(new ReceiptQr(sheet.QrPayload, ReceiptQrKind.SelfVerifiable, sheet.QrCaption));
            elements.Add(new ReceiptBlank());
        }

        foreach (var line in sheet.Terms)
        {
            elements.Add(new ReceiptText(line, ReceiptAlignment.Centre, ReceiptEmphasis.Normal));
        }

        return elements;
    }
}
