using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Why one line's picture is what it is — for the "Why?" screen: the recipe's answer, the
/// barcode and QR code it drew, and the SKU fix when the barcode found no room. An older
/// one-field template has no recipe and is drawn as it always was.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed record LabelExplanation(
    LabelRecipeResult? Result,
    LabelCodeUsed? Barcode,
    LabelCodeUsed? Qr,
    LabelSkuFix? SkuFix,
    bool OlderTemplate = false)
{
    /// <summary>True when the line prints: an older template always does, a recipe when it found a layout.</summary>
    public bool IsOffered => OlderTemplate || Result is { IsOffered: true };

    /// <summary>Why the format does not suit the paper; <c>null</c> when it does.</summary>
    public LabelUnsuitable? Unsuitable => Result?.Unsuitable;
}
