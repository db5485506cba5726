using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using System.Runtime.InteropServices;

namespace TalroVia.Composition;

/// <summary>Paints a paginated invoice with Avalonia drawing primitives. The same page model the PDF renderer reads,
/// drawn onto a bitmap instead of into PDF primitives — which is why the WhatsApp picture and the PDF cannot disagree
/// about where anything is.</summary>
[EditionFeature(Feature.LanPrinting)]
internal static class InvoiceImageRenderer
{
    /// <summary>What a printed page becomes for WhatsApp: bigger than the PDF, so the total is legible in the thumbnail.</summary>
    private const double PictureDpi = 150;

    /// <summary>What a printed page becomes for a printer.</summary>
    private const double PrintDpi = 200;

    /// <summary>
    /// JPEG quality for the shared picture only; print rasters stay uncompressed BGRA.
    /// </summary>
    private const int JpegQuality = 90;
    /// <summary>
    /// Gap in output pixels, not points: it is added to the pixel size, and the translation is
    /// applied after the scale.
    /// </summary>
    private const int PageGap = 24;

    private const string Family = "Arial, Liberation Sans, Helvetica, sans-serif";

    private const int LogoMaxPixels = 480;

    /// <summary>One picture, or every page of a long statement stacked head to tail — WhatsApp shares one image, not a
    /// property bag.</summary>
    public static byte[] RenderJpeg(InvoiceDocument document, bool firstPageOnly = false)
    {
        ArgumentNullException.ThrowIfNull(document);

        var all = InvoiceLayout.Paginate(document);
        // Only the first page is kept when asked, so the picture is one page tall. The bitmap
        // height below follows the count of pages chosen here.
        IReadOnlyList<InvoicePage> pages = firstPageOnly ? [all[0]] : all;
        // PDF points are 1/72 inch, so 150 DPI is about 2.083 pixels per point.
        var scale = PictureDpi / 72.0;

        // 150 DPI gives the logo and the serials enough pixels to verify, without asking WhatsApp to shrink an
        // A4 at 2480px wide back down — it compresses, and JPEG smears text first.
        var width = (int)Math.Ceiling(InvoiceLayout.PageWidth * scale);
        // For example, a 595×842-point page gives 1240×1755 pixels. Three pages then need 3×1755 +
        // 2×24 = 5313 pixels of height.
        var height = (int)Math.Ceiling(InvoiceLayout.PageHeight * scale);
        var size = new PixelSize(width, height * pages.Count + PageGap * (pages.Count - 1));
        // At 96 DPI one device-independent unit is one pixel, so the scale transform alone sets
        // the resolution.
        using var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        {
            // The grey shows only in the gaps between pages, because each page paints its own
            // white first.
            context.FillRectangle(new SolidColorBrush(Color.FromRgb(217, 220, 225)), new Rect(0, 0, size.Width, size.Height));
            for (var index = 0; index < pages.Count; index++)
            {
                // The translation multiplies after the scale, so the offset is in pixels. The
                // using pops the transform before the next page is pushed.
                using var _ = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(0, index * (height + PageGap)));
                Paint(context, pages[index]);
            }
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, new JpegBitmapEncoderOptions { Quality = JpegQuality });
        return stream.ToArray();
    }

    /// <summary>Every page of a statement, one under another.</summary>
    public static byte[] RenderJpeg(IReadOnlyList<InvoicePage> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // With no pages, Max would throw and the gap term would go negative.
        ArgumentOutOfRangeException.ThrowIfZero(pages.Count);

        var scale = PictureDpi / 72.0;
        // The widest page sets the width. Narrower pages sit at the left with grey beside them.
        var width = (int)Math.Ceiling(pages.Max(page => page.Width) * scale);
        // Heights are summed in points and rounded once. The y offset below stays unrounded, so
        // pages can start on fractional pixels.
        var height = (int)Math.Ceiling(pages.Sum(page => page.Height) * scale) + PageGap * (pages.Count - 1);
        using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        {
            context.FillRectangle(new SolidColorBrush(Color.FromRgb(217, 220, 225)), new Rect(0, 0, width, height));
            var y = 0.0;
            foreach (var page in pages)
            {
                using (var _ = context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(0, y)))
                {
                    Paint(context, page);
                }
                // Kept in pixels, because it feeds a translation applied after the scale.
                y += page.Height * scale + PageGap;
            }
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, new JpegBitmapEncoderOptions { Quality = JpegQuality });
        return stream.ToArray();
    }

    /// <summary>One bitmap per page, at the print resolution.</summary>
    public static IReadOnlyList<PageRaster> RenderPages(InvoiceDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return RenderPages(InvoiceLayout.Paginate(document), dpi: PrintDpi);
    }

    /// <summary>Paints every page on its own surface, then copies the pixels out.</summary>
    public static IReadOnlyList<PageRaster> RenderPages(IReadOnlyList<InvoicePage> pages, double dpi = PrintDpi)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // A DPI of zero or less would give an empty or negative bitmap size.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(dpi, 0);

        var scale = dpi / 72.0;
        var rasters = new List<PageRaster>();
        foreach (var page in pages)
        {
            var size = new PixelSize((int)Math.Ceiling(page.Width * scale), (int)Math.Ceiling(page.Height * scale));
            using var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
            using (var context = bitmap.CreateDrawingContext())
            using (context.PushTransform(Matrix.CreateScale(scale, scale)))
            {
                Paint(context, page);
            }

            // Four bytes per pixel with no row padding, which is the layout PageRaster promises.
            var stride = size.Width * 4;
            var pixels = new byte[stride * size.Height];
            // Pinned so the collector cannot move the array while native code writes into it. It
            // is freed even if the copy throws.
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                bitmap.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                pin.Free();
            }

            rasters.Add(new PageRaster(size.Width, size.Height, pixels));
        }

        return rasters;
    }

    /// <summary>Decodes a logo the shop uploaded, handing the renderer pixels in the one layout both
    /// drawing surfaces share.</summary>
    public static InvoiceLogo? DecodeLogo(ReadOnlyMemory<byte> image)
    {
        if (image.IsEmpty)
        {
            return null;
        }

        try
        {
            // Avalonia's Bitmap reads from a stream, so the memory is copied into one.
            using var stream = new MemoryStream(image.ToArray());
            using var source = new Bitmap(stream);
            var originalSize = source.PixelSize;
            if (originalSize.Width <= 0 || originalSize.Height <= 0)
            {
                return null;
            }

            // Never upscale: scaling a 60px logo to 480 only invents pixels to describe them with.
            var factor = Math.Min(1.0, LogoMaxPixels / (double)Math.Max(originalSize.Width, originalSize.Height));
            // Max(1) keeps an extreme aspect ratio from rounding a side to zero. For example,
            // 4000×2 becomes 480×1 rather than 480×0.
            var size = new PixelSize(Math.Max(1, (int)Math.Round(originalSize.Width * factor)), Math.Max(1, (int)Math.Round(originalSize.Height * factor)));

            using var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
            using (var context = bitmap.CreateDrawingContext())
            {
                // Paper is white: compositing a PNG's alpha over white here buys every print path one representation
                // to draw instead of asking three of them to agree on transparency — which the thermal formats have
                // none of.
                context.FillRectangle(Brushes.White, new Rect(0, 0, size.Width, size.Height));
                context.DrawImage(source, new Rect(0, 0, size.Width, size.Height));
            }

            var stride = size.Width * 4;
            var bgra = new byte[stride * size.Height];
            var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                bitmap.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), bgra.Length, stride);
            }
            finally
            {
                pin.Free();
            }

            var rgb = new byte[size.Width * size.Height * 3];
            // BGRA is swapped to RGB and alpha is dropped. That is lossless here, because
            // everything was composited over opaque white.
            for (int source4 = 0, dest3 = 0; source4 < bgra.Length; source4 += 4, dest3 += 3)
            {
                rgb[dest3] = bgra[source4 + 2];
                rgb[dest3 + 1] = bgra[source4 + 1];
                rgb[dest3 + 2] = bgra[source4];
            }

            return new InvoiceLogo(size.Width, size.Height, rgb);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // A logo the shop uploaded is not a reason to lose the invoice it is printed on.
            return null;
        }
    }

    private static void Paint(DrawingContext context, InvoicePage page)
    {
        context.FillRectangle(Brushes.White, new Rect(0, 0, page.Width, page.Height));

        var typeface = new Typeface(Family, FontStyle.Normal, FontWeight.Normal);
        var bold = new Typeface(Family, FontStyle.Normal, FontWeight.Bold);
        foreach (var mark in page.Marks)
        {
            switch (mark)
            {
                case InvoiceBoxMark box:
                    context.FillRectangle(Brush(box.Fill), new Rect(box.X, box.Y, box.Width, box.Height));
                    break;

                case InvoiceBarsMark bars:
                    for (var module = 0; module < bars.Modules.Count; module++)
                    {
                        if (!bars.Modules[module])
                        {
                            continue;
                        }

                        // A run of dark modules is one rectangle.
                        var end = module;
                        // Adjacent dark modules are merged, so each run costs one rectangle
                        // instead of one per module.
                        while (end + 1 < bars.Modules.Count && bars.Modules[end + 1])
                        {
                            end++;
                        }

                        context.FillRectangle(Brushes.Black, new Rect(bars.X + module * bars.Module, bars.Y, (end - module + 1) * bars.Module, bars.Height));
                        // The loop increment then steps to the module after the run, which is
                        // known to be light or the end.
                        module = end;
                    }

                    break;

                case InvoiceLogoMark image:
                    // A bitmap is built and disposed for every logo mark drawn.
                    using (var logo = Logo(image.Logo))
                    {
                        context.DrawImage(logo, new Rect(image.X, image.Y, image.Width, image.Height));
                    }

                    break;

                case InvoiceTextMark text:
                    var formatted = new FormattedText(
                        text.Text,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        text.Font == InvoiceFont.Bold ? bold : typeface,
                        text.Size,
                        Brush(text.Colour));

                    // The mark gives the baseline's y, but DrawText takes the top-left corner, so
                    // the text's own baseline offset is subtracted.
                    context.DrawText(formatted, new Point(text.X, text.Baseline - formatted.Baseline));
                    break;

                default:
                    // Refusing is the point: a mark this switch cannot draw becoming a silent hole would produce
                    // an invoice that is wrong.
                    throw new ArgumentException($"'{mark.GetType().Name}' is an invoice mark this renderer cannot draw.", nameof(page));
            }
        }
    }

    private static SolidColorBrush Brush(InvoiceColour colour) => new(Color.FromRgb(colour.Red, colour.Green, colour.Blue));

    private static WriteableBitmap Logo(InvoiceLogo logo)
    {
        // Adopt the shop's own pixels rather than its encoded bytes: a logo does not have to arrive as anything
        // an image decoder understands, and the shop already paid to decode it once.
        var image = new WriteableBitmap(new PixelSize(logo.Width, logo.Height), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
        using var target = image.Lock();
        // RowBytes may exceed Width×4. The padding bytes stay zero and are copied with each row.
        var row = new byte[target.RowBytes];
        for (var y = 0; y < logo.Height; y++)
        {
            for (var x = 0; x < logo.Width; x++)
            {
                var source = (y * logo.Width + x) * 3;
                var destination = x * 4;
                row[destination] = logo.Rgb[source + 2];
                row[destination + 1] = logo.Rgb[source + 1];
                row[destination + 2] = logo.Rgb[source];
                row[destination + 3] = 255;
            }

            Marshal.Copy(row, 0, target.Address + y * target.RowBytes, target.RowBytes);
        }

        return image;
    }
}

/// <summary>Pixels of one page, top-down, 4 bytes per pixel, BGRA.</summary>
[EditionFeature(Feature.LanPrinting)]
internal sealed record PageRaster(int Width, int Height, byte[] Bgra);
