using System;

namespace TalroVia.Application.Printing;

/// <summary>
/// The wording of a mark printed on a receipt copy, and which copy it is.
/// </summary>
/// <remarks>
/// Every marker except an unpaid bill's is a copy, so its number is at least 2.
/// </remarks>
public sealed record ReceiptMarker
{
    public ReceiptMarker(ReceiptMarkerKind kind, string bannerText, string attributionText, int copyNumber)
    {
        ArgumentNullException.ThrowIfNull(bannerText);
        ArgumentNullException.ThrowIfNull(attributionText);
        // An unpaid bill is not a copy, so its number is left unchecked and may be any value.
        if (kind != ReceiptMarkerKind.UnpaidBill)
        {
            // Copy 1 is the original receipt, which carries no marker, so a marked copy is
            // numbered 2 or above.
            ArgumentOutOfRangeException.ThrowIfLessThan(copyNumber, 2);
        }

        Kind = kind;
        BannerText = bannerText;
        AttributionText = attributionText;
        CopyNumber = copyNumber;
    }

    public ReceiptMarkerKind Kind { get; }

    public string BannerText { get; }

    public string AttributionText { get; }

    public int CopyNumber { get; }
}
