using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Labels;

/// <summary>
/// Produces the document's device bytes for a label stock. Unlike the form families, which encode <see cref="ReceiptElement"/>s
/// inside <see cref="ReceiptLanguageRenderer"/>, the label path takes a monochrome bitmap: TSPL has one image command and
/// nothing resembling "text with emphasis" to abstract over.
/// </summary>
/// <remarks>
/// Rasterisation stays out of here. The document arrives already drawn as a
/// <see cref="MonochromeBitmap"/>; this class only owes TSPL its media geometry, because a stock descriptor is a hardware fact
/// and belongs with the encoder rather than being threaded through application code.
/// </remarks>
[EditionFeature(Feature.Labels)]
public static class LabelDocumentRenderer
{
    public static RenderedDocument Render(ReceiptDocument document, PrinterProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);

        var bytes = new List<byte>();
        foreach (var element in document.Elements)
        {
            // Only image elements produce bytes. All other elements are dropped from label output.
            if (element is not ReceiptImage image)
            {
                continue;
            }

            // Stock is re-read for every image, and the label size is rebuilt from that image's
            // own dimensions at the profile's dot pitch.
            var (gap, mark) = StockOf(document);
            var media = new LabelMedia(
                LabelCanvas.Micrometres(image.Bitmap.Width, profile.DotsPerInch),
                LabelCanvas.Micrometres(image.Bitmap.Height, profile.DotsPerInch),
                gap,
                mark,
                profile.DotsPerInch);

            bytes.AddRange(LabelLanguageRenderer.Render(profile.Language, image.Bitmap, media, 1));
        }

        return new RenderedDocument(bytes.ToArray(), 0);
    }

    private static (int Gap, LabelMediaMark Mark) StockOf(ReceiptDocument document)
    {
        var gap = 0;
        var mark = LabelMediaMark.Gap;
        if (document.LabelMedia is { } media)
        {
            // A negative gap is clamped to zero.
            gap = Math.Max(0, media.GapMicrometres);
            // An out-of-range mark value falls back to Gap, which is the same default used when
            // the document carries no label media.
            mark = Enum.IsDefined((LabelMediaMark)media.Mark) ? (LabelMediaMark)media.Mark : LabelMediaMark.Gap;
        }

        return (gap, mark);
    }
}
