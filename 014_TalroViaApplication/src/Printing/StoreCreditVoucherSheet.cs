/*
 * Describes a printed store-credit voucher as ready-made strings plus a QR payload, and encodes
 * and verifies voucher codes through ReceiptQrCodec with the fixed "SC1" tag, so Encode and Verify
 * stay paired.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;
[EditionFeature(Feature.StoreCredit)]
public sealed record StoreCreditVoucherSheet(
    string ShopName,
    string ShopDetail,
    string Heading,
    string Amount,
    string AmountCaption,
    IReadOnlyList<StoreCreditVoucherFact> Facts,
    string QrPayload,
    string QrCaption,
    IReadOnlyList<string> Terms,
    string Number,
    string PoweredBy,
    string Support);
[EditionFeature(Feature.StoreCredit)]
public static class StoreCreditVoucherCode
{
    /// <summary>
    /// This is only a prefix check: null gives false and nothing past "SC1*" is validated, so a
    /// true result still needs Verify.
    /// </summary>
    public static bool Looks(string? scanned) => scanned is not null && scanned.StartsWith("SC1*", StringComparison.Ordinal);

    public static string Encode(string businessReference, string returnNumber, DateOnly day, long amountScaledUnits, ReceiptQrKey key) => ReceiptQrCodec.Encode(new ReceiptQrPayload(businessReference, returnNumber, day, amountScaledUnits), key, "SC1");

    public static ReceiptQrVerification Verify(string? scanned, string businessReference, IReadOnlyList<ReceiptQrKey> keys) => ReceiptQrCodec.Verify(scanned, businessReference, keys, "SC1");
}
