using System;
using Avalonia;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// The pixel work behind a reduced product picture: the picture's content without its empty
/// margins, the size that content fits within an edge, and the content scaled to that size.
/// Pixels are tightly packed premultiplied BGRA, four bytes each, as <see cref="ProductPicture"/>
/// decodes them.
/// </summary>
public static class PictureTrim
{
    /// <summary>How far a channel may stray from the margin's colour and still count as margin.</summary>
    private const int Tolerance = 8;

    /// <summary>
    /// The smallest rectangle holding everything that is not margin. Margin is any fully
    /// transparent pixel, and any pixel of the top-left corner's colour when that corner is
    /// opaque. A picture that is all margin keeps its whole area.
    /// </summary>
    public static PixelRect Bounds(byte[] pixels, int width, int height, int stride)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        int left = width, top = height, right = -1, bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (IsMargin(pixels, y * stride + x * 4, pixels.AsSpan(0, 4))) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }

        return right < 0 ? new PixelRect(0, 0, width, height) : new PixelRect(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// The size a width by height picture takes within a square of <paramref name="maximumEdge"/>:
    /// its longer side brought down to the edge with the shape kept, never enlarged, never below
    /// one pixel. For example 1024 by 768 within 512 is 512 by 384.
    /// </summary>
    public static (int Width, int Height) Fit(int width, int height, int maximumEdge)
    {
        var longer = Math.Max(width, height);
        if (longer <= maximumEdge) return (Math.Max(1, width), Math.Max(1, height));
        var scale = (double)maximumEdge / longer;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// The part of the picture inside <paramref name="bounds"/>, scaled to width by height. Each
    /// new pixel is the average of the source pixels it covers, which premultiplied alpha keeps
    /// correct at transparent edges.
    /// </summary>
    public static byte[] Scale(byte[] pixels, int stride, PixelRect bounds, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        var scaled = new byte[width * 4 * height];
        var stepX = (double)bounds.Width / width;
        var stepY = (double)bounds.Height / height;
        Span<int> sum = stackalloc int[4];
        for (var y = 0; y < height; y++)
        {
            var fromY = bounds.Y + (int)(y * stepY);
            var toY = Math.Max(fromY + 1, bounds.Y + (int)Math.Ceiling((y + 1) * stepY));
            for (var x = 0; x < width; x++)
            {
                var fromX = bounds.X + (int)(x * stepX);
                var toX = Math.Max(fromX + 1, bounds.X + (int)Math.Ceiling((x + 1) * stepX));
                sum.Clear();
                var count = 0;
                for (var sy = fromY; sy < Math.Min(toY, bounds.Bottom); sy++)
                {
                    for (var sx = fromX; sx < Math.Min(toX, bounds.Right); sx++)
                    {
                        var at = sy * stride + sx * 4;
                        for (var channel = 0; channel < 4; channel++) sum[channel] += pixels[at + channel];
                        count++;
                    }
                }

                var to = (y * width + x) * 4;
                for (var channel = 0; channel < 4; channel++)
                    scaled[to + channel] = (byte)(count == 0 ? 0 : (sum[channel] + count / 2) / count);
            }
        }

        return scaled;
    }

    private static bool IsMargin(byte[] pixels, int at, ReadOnlySpan<byte> corner)
    {
        // A fully transparent pixel is margin whatever the corner holds.
        if (pixels[at + 3] == 0) return true;
        if (corner[3] != 255) return false;
        for (var channel = 0; channel < 4; channel++)
        {
            if (Math.Abs(pixels[at + channel] - corner[channel]) > Tolerance) return false;
        }

        return true;
    }
}
