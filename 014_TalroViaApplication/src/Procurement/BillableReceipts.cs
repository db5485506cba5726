using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The rules that decide whether a supplier's receipts may be billed together on one bill.
/// </summary>
[EditionFeature(Feature.PurchasesAndStock)]
public static class BillableReceipts
{
    /// <summary>Why these receipts may NOT be billed together — <see langword="null"/> when they may.</summary>
    public static EnterBillOutcome? Refusal(Guid supplierUid, IReadOnlyList<Guid> named, IReadOnlyList<BillableReceipt> found, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(named);
        ArgumentNullException.ThrowIfNull(found);

        if (named.Count == 0)
        {
            // An empty list is refused before any other check, with no receipt and no bill number
            // in the outcome.
            return EnterBillOutcome.Refused(EnterBillVerdict.NoReceipts, currency, default, string.Empty);
        }

        // Duplicates are caught before any lookup, so a receipt named twice is reported as that
        // even when it is also unknown.
        if (named.Distinct().Count() != named.Count)
        {
            // A receipt is named once.
            return EnterBillOutcome.Refused(EnterBillVerdict.ReceiptNamedTwice, currency, default, string.Empty);
        }

        Guid? location = null;
        // Receipts are checked in the order named and the first failure wins; the outcome carries
        // that receipt's uid.
        foreach (var uid in named)
        {
            var receipt = found.FirstOrDefault(each => each.ReceiptUid == uid);
            if (receipt is null)
            {
                return EnterBillOutcome.Refused(EnterBillVerdict.UnknownReceipt, currency, uid, string.Empty);
            }

            if (receipt.SupplierUid != supplierUid)
            {
                return EnterBillOutcome.Refused(EnterBillVerdict.ReceiptOfAnotherSupplier, currency, uid, string.Empty);
            }

            if (receipt.IsVoided)
            {
                return EnterBillOutcome.Refused(EnterBillVerdict.ReceiptVoided, currency, uid, string.Empty);
            }

            if (receipt.NoBillExpected)
            {
                return EnterBillOutcome.Refused(EnterBillVerdict.ReceiptNotBillable, currency, uid, string.Empty);
            }

            if (receipt.LiveBillNumber.Length > 0)
            {
                // The refusal carries the live bill's number so the caller can show which bill
                // already holds the receipt.
                return EnterBillOutcome.Refused(EnterBillVerdict.ReceiptAlreadyBilled, currency, uid, receipt.LiveBillNumber);
            }

            // All receipts on one bill must share the first receipt's location.
            if (location is { } first && first != receipt.LocationUid)
            {
                return EnterBillOutcome.Refused(EnterBillVerdict.ReceiptsAtDifferentLocations, currency, uid, string.Empty);
            }

            // After the first receipt every later one is compared with the same location, because
            // any receipt that differs has already returned.
            location = receipt.LocationUid;
        }

        // Null means every named receipt passed; LinesOf relies on this, since it uses First and
        // would throw on a receipt not found.
        return null;
    }

    /// <summary>Every named receipt's lines, concatenated in the order named.</summary>
    public static IReadOnlyList<BillableReceiptLine> LinesOf(IReadOnlyList<Guid> named, IReadOnlyList<BillableReceipt> found) =>
        [.. named.SelectMany(uid => found.First(receipt => receipt.ReceiptUid == uid).Lines)];

    /// <summary>The refusal stated for a line pricing fault.</summary>
    public static EnterBillVerdict VerdictOf(BillPricingFault fault)
    {
        // Any fault other than Negative or TotalInvalid is reported as an unknown receipt line.
        return fault switch
        {
            BillPricingFault.Negative => EnterBillVerdict.PriceNegative,
            BillPricingFault.TotalInvalid => EnterBillVerdict.LineTotalInvalid,
            _ => EnterBillVerdict.UnknownReceiptLine
        };
    }
}
