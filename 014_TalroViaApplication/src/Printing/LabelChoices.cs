using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Everything a shopkeeper decides at print time, in one value - what a label carries and
/// what font it carries it in.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelChoices(
    IReadOnlyList<LabelShownField> Shown,
    LabelTextSize TextSize = LabelTextSize.Medium,
    LabelCodeValue BarcodeValue = LabelCodeValue.Barcode,
    bool QrOn = false,
    LabelCodeValue QrValue = LabelCodeValue.Barcode,
    string QrText = "",
    string Line = "",
    // The attribute an apparel label reads its size from; null when none is set.
    Guid? SizeAttributeUid = null,
    // The size the size leg prints in.
    LabelTextSize SizeTextSize = LabelTextSize.Large,
    LabelNameMode NameMode = LabelNameMode.FullName)
{
    /// <summary>The longest free text line a label accepts.</summary>
    public const int MaximumLineLength = 40;

    /// <summary>The longest QR text a label accepts.</summary>
    public const int MaximumQrTextLength = 120;
}
