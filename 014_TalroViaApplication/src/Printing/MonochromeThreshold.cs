namespace TalroVia.Application.Printing;

/// <summary>
/// The decision at the heart of image printing: which pixels print ink.
///
/// <para>
/// Shared by the paths that reduce pixels to ink, so they cannot print to different thresholds.
/// An anti-aliased logo must reduce to 1-bit art before printing.
/// </para>
///
/// <para>
/// A pixel prints ink when its coverage reaches the threshold AND its weighted luminance does not
/// exceed it.
/// </para>
/// </summary>
public static class MonochromeThreshold
{
    /// <summary>
    /// 128/255. The ink/no-ink boundary.
    /// </summary>
    public const int InkThreshold = 128;

    /// <summary>
    /// Reduces a 32-bit BGRA image into a 1-bit frame.
    ///
    /// <para>
    /// A transparent pixel is page: printing it would put a black box behind the logo whenever the
    /// source had a matte channel.
    /// </para>
    /// </summary>
    public static MonochromeBitmap Pack(byte[] pixels, int stride, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // Each pixel takes four bytes, so a stride under width × 4 would make rows overlap.
        ArgumentOutOfRangeException.ThrowIfLessThan(stride, width * 4);

        // Only the minimum size is checked; trailing bytes beyond stride × height are ignored.
        if (pixels.Length < stride * height)
        {
            throw new ArgumentException(
                $"A {width}x{height} image at stride {stride} needs {stride * height} bytes; {pixels.Length} were supplied.",
                nameof(pixels));
        }

        var bytesPerRow = (width + 7) / 8;
        var rows = new byte[bytesPerRow * height];

        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                // Byte order within a pixel is blue, green, red, alpha, matching the BGRA layout
                // named above.
                var at = (row * stride) + (column * 4);
                var blue = pixels[at];
                var green = pixels[at + 1];
                var red = pixels[at + 2];
                var coverage = pixels[at + 3];

                // Weighted toward green: the eye's own response, which is what decides whether a
                // printed pixel reads as black.
                var luminance = ((red * 299) + (green * 587) + (blue * 114)) / 1000;

                // Both tests include 128: coverage 128 counts as opaque and luminance 128 still
                // prints ink, so a mid-grey of exactly 128 prints while 129 does not.
                if (coverage >= InkThreshold && luminance <= InkThreshold)
                {
                    rows[(row * bytesPerRow) + (column / 8)] |= (byte)(0x80 >> (column % 8));
                }
            }
        }

        return new MonochromeBitmap(width, height, rows);
    }
}
