using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Layout;

/// <summary>
/// Draws a monochrome image inside a frame on a receipt with <c>columns</c> boxes across:
/// each box is <c>floor(dotsAcross / columns)</c> dots wide, and never less than four.
/// The picture sits in every box except the outermost one on each side. A bar
/// <see cref="SideDots"/> dots wide runs down each side of it.
/// </summary>
internal static class BoxedImage
{
    /// <summary>The width in dots of the bar drawn down each side.</summary>
    public const int SideDots = 3;

    /// <summary>
    /// The frame is always columns × box size dots wide, whatever the picture's width. Fewer than
    /// three columns throws.
    /// </summary>
    public static MonochromeBitmap Frame(MonochromeBitmap image, int columns, int dotsAcross, ReceiptAlignment alignment)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, SideDots);

        // The remainder is ignored, not spread between the boxes.
        int dotSize = Math.Max(4, dotsAcross / columns);
        int laneWidth = dotSize * columns;
        // With 576 dots and 48 columns, each box is 12 dots: the lane is 576 dots and the picture
        // may use 552 of them.
        int inkWidth = laneWidth - 2 * dotSize;

        // A picture wider than its inner boxes is cut, never shrunk.
        int inkLeft = Math.Min(image.Width, inkWidth);

        // The margin is one full box; alignment places the picture within the inner boxes.
        int slack = inkWidth - inkLeft;

        // Every alignment other than left or right centres the picture, and an odd slack dot goes
        // to the right.
        int marginLeft = dotSize + alignment switch
        {
            ReceiptAlignment.Left => 0,
            ReceiptAlignment.Right => slack,
            _ => slack / 2
        };

        // Rows are padded up to whole bytes with the most significant bit first, so a 100-dot lane
        // takes 13 bytes a row.
        int bytesPerRow = (laneWidth + 7) / 8;
        byte[] rows = new byte[bytesPerRow * image.Height];

        // OR-ing means a bar drawn over ink just leaves that dot inked.
        void Set(int row, int x) => rows[(row * bytesPerRow) + (x / 8)] |= (byte)(0x80 >> (x % 8));

        // Inset from the near edge by half a box, less one dot.
        int barLeft = (dotSize / 2) - 1;

        // Inset from the far edge by half a box and two dots.
        int barRight = laneWidth - (dotSize / 2) - 2;

        for (int y = 0; y < image.Height; y++)
        {
            for (int x = 0; x < inkLeft; x++)
            {
                if (image.IsInk(x, y))
                {
                    Set(y, marginLeft + x);
                }
            }

            // Bars are drawn on every row, so the frame is only as tall as the picture.
            for (int bar = 0; bar < SideDots; bar++)
            {
                Set(y, barLeft + bar);
                Set(y, barRight + bar);
            }
        }

        return new MonochromeBitmap(laneWidth, image.Height, rows);
    }
}
