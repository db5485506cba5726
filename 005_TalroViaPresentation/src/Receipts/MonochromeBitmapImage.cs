using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TalroVia.Application.Printing;
using System.Runtime.InteropServices;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Turns a printer-ready bitmap back into a picture on screen. It paints the bits exactly as
/// <see cref="MonochromeBitmapBits"/> packed them, so a preview of the design shows what printing
/// it will commit, rather than what the source logo looked like before it was made mono.
/// </summary>
public static class MonochromeBitmapImage
{
    private const double Dpi = 96;

    public static WriteableBitmap Draw(MonochromeBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var result = new WriteableBitmap(
            new PixelSize(bitmap.Width, bitmap.Height), new Vector(Dpi, Dpi),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);

        using var frame = result.Lock();

        // One row buffer is reused for each line; it spans the frame's full stride, so padding
        // bytes past the width are copied as zero.
        var row = new byte[frame.RowBytes];

        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                // BGRA, and ink is black: a mono bitmap has no colour of its own to show.
                var shade = bitmap.IsInk(x, y) ? (byte)0 : (byte)255;
                // Four bytes per pixel: e.g. pixel 3 occupies bytes 12 to 15 of the row.
                row[(x * 4)] = shade;
                row[(x * 4) + 1] = shade;
                row[(x * 4) + 2] = shade;
                // Alpha stays fully opaque so paper shows as white rather than transparent.
                row[(x * 4) + 3] = 255;
            }

            // Rows are written by stride, not by width times four, because the frame may pad each
            // row.
            Marshal.Copy(row, 0, nint.Add(frame.Address, y * frame.RowBytes), frame.RowBytes);
        }

        return result;
    }
}
