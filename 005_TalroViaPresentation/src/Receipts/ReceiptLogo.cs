using Avalonia;
using Avalonia.Media.Imaging;
using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The office's logo, scaled and thresholded once for the printed bill.
///
/// Screens scale on the way out (the receipt ScrollViewer); a printer does not — a bitmap wider than the paper is silently (or worse,
/// garbage-ily) re-sampled by the firmware, and a slip that cuts the office’s name in half is worse than no logo at all.
/// This service is the one place a bitmap becomes printer dots: decode → cap to the paper → ink or no ink per pixel.
/// </summary>
public static class ReceiptLogo
{
    /// <summary>The ink threshold (0–255, luma).</summary>
    public const int InkThreshold = 128;

    /// <summary>The printed mark or null when the file is not a raster image this build can decode. Decoding failure is normal (corrupt, animated, unsupported); never throws to the screen-only receipt.</summary>
    public static MonochromeBitmap? Render(ReadOnlyMemory<byte> image, int dotsWide)
    {
        // Nothing to decode and no paper width both mean no logo, not an error.
        if (image.IsEmpty || dotsWide < 1)
        {
            return null;
        }

        try
        {
            // The bytes are copied into a read-only stream, so the decoder cannot change the
            // caller's memory.
            using var source = new MemoryStream(image.ToArray(), writable: false);
            using var decoded = new Bitmap(source);
            if (decoded.PixelSize.Width < 1 || decoded.PixelSize.Height < 1)
            {
                return null;
            }

            // Capped at the printer width, and blown up to at most eight dots per source pixel; the height keeps the aspect ratio.
            var dotWidth = Math.Min(dotsWide, decoded.PixelSize.Width * 8);
            // For example, a 200×100 image on a 384-dot printer becomes 384×192; a 20×10 image is
            // capped at 160×80 instead of 384 wide. The height is at least one dot however thin
            // the source is.
            var dotHeight = Math.Max(1, (int)Math.Round((double)decoded.PixelSize.Height * dotWidth / decoded.PixelSize.Width));
            using var scaled = decoded.CreateScaledBitmap(new PixelSize(dotWidth, dotHeight), BitmapInterpolationMode.HighQuality);
            return Threshold(scaled, dotWidth, dotHeight);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or InvalidOperationException or IOException)
        {
            // Only decode and scaling failures are swallowed; any other exception still reaches
            // the caller.
            return null;
        }
    }

    // Copies the pixels to a managed buffer first (four bytes a pixel), then packs them to printer dots.
    static MonochromeBitmap? Threshold(Bitmap scaled, int width, int height)
    {
        // The copy assumes four bytes per pixel with no row padding, so the buffer is exactly
        // width × height × 4 bytes.
        var stride = width * 4;
        var buffer = new byte[stride * height];
        // The buffer is pinned so its address stays fixed while CopyPixels writes through the raw
        // pointer; it is freed in finally even when the copy throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            scaled.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), buffer.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        return MonochromeThreshold.Pack(buffer, stride, width, height);
    }
}
