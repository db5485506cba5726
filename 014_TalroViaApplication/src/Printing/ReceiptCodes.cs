using System.Collections.ObjectModel;

namespace TalroVia.Application.Printing;

/// <summary>
/// The tokens the receipt's codes are stored under, in the order Settings offers each list.
/// </summary>
public static class ReceiptCodes
{
    /// <summary>The token <paramref name="kind"/> is stored under.</summary>
    public static string Token(ReceiptCodeKind kind) => KindTokens[Enum.IsDefined(kind) ? (int)kind : 0];

    /// <summary>The token <paramref name="place"/> is stored under.</summary>
    public static string Token(ReceiptCodePlace place) => PlaceTokens[Enum.IsDefined(place) ? (int)place : 0];

    /// <summary>Which kind <paramref name="token"/> names, or <see cref="ReceiptCodeKind.Qr"/> for one this build does not know.</summary>
    public static ReceiptCodeKind ParseKind(string? token) => token == "barcode" ? ReceiptCodeKind.Barcode : ReceiptCodeKind.Qr;

    /// <summary>Which place <paramref name="token"/> names, or <see cref="ReceiptCodePlace.End"/> for one this build does not know.</summary>
    public static ReceiptCodePlace ParsePlace(string? token) => token == "number" ? ReceiptCodePlace.WithNumber : ReceiptCodePlace.End;

    /// <summary>Whether a receipt of <paramref name="style"/> can put the code beside the sale number.</summary>
    public static bool OffersWithNumber(ReceiptStyle style) => style is ReceiptStyle.Minimal or ReceiptStyle.Standard or ReceiptStyle.TaxColumn;

    /// <summary>Whether the place of <paramref name="style"/>'s code follows from the code's kind alone. Only Boxed's does.</summary>
    public static bool AlwaysWithNumber(ReceiptStyle style) => style == ReceiptStyle.Boxed;

    /// <summary>Where <paramref name="design"/>'s code actually stands, checked against its style.</summary>
    /// <remarks>
    /// Boxed puts a barcode beside the number and a QR code at the end. Every other style answers what <see cref="ReceiptDesign.CodePlace"/> named, where that place is offered at all.
    /// </remarks>
    public static ReceiptCodePlace PlaceOf(ReceiptDesign design)
    {
        // A null design throws here rather than being read as one with no code.
        ArgumentNullException.ThrowIfNull(design);

        // Boxed ignores the saved CodePlace entirely, so a place saved under another style has no
        // effect after switching to Boxed.
        if (AlwaysWithNumber(design.Style))
        {
            // For example, a Boxed design with a QR code saved as WithNumber still prints it at
            // the end.
            return design.CodeKind == ReceiptCodeKind.Barcode ? ReceiptCodePlace.WithNumber : ReceiptCodePlace.End;
        }

        // A WithNumber place saved under Minimal, Standard or TaxColumn is kept; under Compact it
        // falls back to End, while the saved setting stays as it was.
        return design.CodePlace == ReceiptCodePlace.WithNumber && OffersWithNumber(design.Style) ? ReceiptCodePlace.WithNumber : ReceiptCodePlace.End;
    }

    /// <summary>Which code <paramref name="design"/> has beside the sale number, or <c>null</c> for none.</summary>
    public static ReceiptCodeKind? WithNumber(ReceiptDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // With ShowCode off there is never a code beside the number, whatever place or kind is
        // stored.
        return design.ShowCode && PlaceOf(design) == ReceiptCodePlace.WithNumber ? design.CodeKind : null;
    }

    /// <summary>Whether <paramref name="design"/> has a QR code standing at its end.</summary>
    public static bool QrAtEnd(ReceiptDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // This and BarcodeAtEnd split the End case by kind, so for one design at most one of them,
        // or WithNumber, gives a code.
        return design.ShowCode && PlaceOf(design) == ReceiptCodePlace.End && design.CodeKind == ReceiptCodeKind.Qr;
    }

    /// <summary>Whether <paramref name="design"/> has a barcode standing at its end.</summary>
    public static bool BarcodeAtEnd(ReceiptDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Like QrAtEnd, this is false whenever ShowCode is off.
        return design.ShowCode && PlaceOf(design) == ReceiptCodePlace.End && design.CodeKind == ReceiptCodeKind.Barcode;
    }

    /// <summary>The kind tokens in the order Settings lists them, a QR code first.</summary>
    public static IReadOnlyList<string> KindTokens { get; } = new ReadOnlyCollection<string>(
    [
        "qr",
        "barcode",
    ]);

    /// <summary>The place tokens in the order Settings lists them, the end of the receipt first.</summary>
    public static IReadOnlyList<string> PlaceTokens { get; } = new ReadOnlyCollection<string>(
    [
        "end",
        "number",
    ]);
}
