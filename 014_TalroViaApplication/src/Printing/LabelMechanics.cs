using TalroVia.Core.Editions;
namespace TalroVia.Application.Printing;

/// <summary>
/// The inked canvas a label is drawn onto; the glyphs and QR modules go here before a command
/// set turns the canvas into transfer data.
/// </summary>
/// <remarks>
/// A <b>one-bit</b> canvas: a dot is ink or not.
/// </remarks>
[EditionFeature(Feature.RichPrinting)]
public sealed class MonochromeCanvas
{
    private readonly byte[] rows;

    public MonochromeCanvas(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        Width = width;
        Height = height;
        // Rows are byte-padded, so a 10-dot-wide canvas keeps 2 bytes per row and the last 6 bits
        // of each row stay unused.
        rows = new byte[BytesPerRow * height];
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Eight dots to a byte, padded out so the next row always starts on a byte.</summary>
    public int BytesPerRow => (Width + 7) / 8;

    /// <summary>
    /// Marks a dot. A dot outside the canvas is ignored rather than thrown — every caller
    /// computes its own origin, and a glyph that runs off the right edge should lose those
    /// dots, not the whole job.
    /// </summary>
    public void Ink(int x, int y)
    {
        // Dots outside the canvas are dropped silently, which is also what clips Fill and Blit at
        // the edges.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        // The leftmost dot of each byte is the high bit: x = 0 sets 0x80 and x = 7 sets 0x01.
        rows[y * BytesPerRow + (x / 8)] |= (byte)(1 << (7 - (x % 8)));
    }

    /// <summary>Inks a solid rectangle — the process of drawing a code's module runs is filling them.</summary>
    public void Fill(DotRectangle rectangle)
    {
        // A zero or negative width or height leaves the loops empty and inks nothing.
        for (int y = rectangle.Y; y < rectangle.Y + rectangle.Height; y++)
        {
            for (int x = rectangle.X; x < rectangle.X + rectangle.Width; x++) Ink(x, y);
        }
    }

    /// <summary>
    /// Draws one piece of raster onto the canvas at (<paramref name="x"/>, <paramref name="y"/>).
    /// </summary>
    /// <remarks>
    /// <b>Ink is ORed.</b> Over white paper a piece of raster either covers dots or it does not,
    /// so OR is the whole of "how do two pieces combine". A case that needed white to
    /// <i>erase</i> ink wanted <see cref="LabelTextInk.Knockout"/>, which opens a hole.
    /// </remarks>
    public void Blit(MonochromeBitmap bitmap, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        for (int row = 0; row < bitmap.Height; row++)
        {
            for (int column = 0; column < bitmap.Width; column++)
            {
                if (bitmap.IsInk(column, row)) Ink(x + column, y + row);
            }
        }
    }

    /// <summary>The finished dots, frozen so the caller cannot reach back into the canvas.</summary>
    public MonochromeBitmap ToBitmap() => new(Width, Height, rows.ToArray());

    /// <summary>
    /// Turns a finished canvas clockwise by 0, 90, 180 or 270 degrees.
    /// </summary>
    /// <remarks>
    /// On a one-bit canvas a dot's new position is its old one passed through a fixed map, so
    /// rotating neither widens a stroke nor shakes it over a threshold: what was a two-dot stem
    /// is still a two-dot stem when it lands on its side. That is what keeps a bar readable
    /// after the turn, which a resample could not.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException">A turn other than 0, 90, 180 or 270 degrees.</exception>
    public MonochromeCanvas Rotated(int degrees) => degrees switch
    {
        0 => this,
        90 => Turn(new MonochromeCanvas(Height, Width), degrees),
        180 => Turn(new MonochromeCanvas(Width, Height), degrees),
        270 => Turn(new MonochromeCanvas(Height, Width), degrees),
        _ => throw new ArgumentOutOfRangeException(nameof(degrees), degrees,
                 "A label rotates by a quarter turn. Any other angle needs resampling, which on a one-bit image re-thresholds grey that was never there and changes the widths a scanner measures."),
    };

    private MonochromeCanvas Turn(MonochromeCanvas turned, int degrees)
    {
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                if (!IsInk(x, y)) continue;
                switch (degrees)
                {
                    // A dot at (x, y) lands at (Height-1-y, x): on a 4x2 canvas, (0,0) goes to
                    // (1,0) in the new 2x4 canvas.
                    case 90: turned.Ink(Height - 1 - y, x); break;
                    case 180: turned.Ink(Width - 1 - x, Height - 1 - y); break;
                    // The default case is 270 only, because Rotated has already refused every
                    // other angle.
                    default: turned.Ink(y, Width - 1 - x); break;
                }
            }
        }
        return turned;
    }

    /// <summary>Whether a dot is inked. Outside the canvas is never ink.</summary>
    public bool IsInk(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
        return (rows[y * BytesPerRow + (x / 8)] & (1 << (7 - (x % 8)))) != 0;
    }
}

/// <summary>
/// Turns the *geometry* a label placed an element at into the dots that have to go down the
/// head — a code's modules, a picture's raster, with the text of the field rendered separately
/// by the caller.
/// </summary>
[EditionFeature(Feature.RichPrinting)]
public static class LabelInk
{
    /// <summary>
    /// Draws a linear code's bars into the element's box.
    /// </summary>
    /// <remarks>
    /// Each module is a vertical bar <see cref="LabelDrawing.ModuleDots"/> wide, hanging from the
    /// top of the box.
    ///
    /// Each 0 is a blank run the size of a bar, which is what makes the symbol readable at all
    /// and why <see cref="LabelDrawing.Modules"/> carries the zeros rather than an empty line.
    /// </remarks>
    public static void DrawBars(MonochromeCanvas canvas, LabelDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(drawing);
        IReadOnlyList<bool>? modules = drawing.Modules;
        // A missing or empty module list, or a module narrower than one dot, draws nothing and
        // does not throw.
        if (modules is null || modules.Count == 0 || drawing.ModuleDots < 1) return;

        // 95 modules at 2 dots each span 190 dots; if the box is narrower, right and centre
        // alignment start left of the box, and the canvas clips what falls outside it.
        int span = modules.Count * drawing.ModuleDots;
        int originX = drawing.Alignment switch
        {
            ReceiptAlignment.Left => drawing.Box.X,
            ReceiptAlignment.Right => drawing.Box.X + drawing.Box.Width - span,
            _ => drawing.Box.X + ((drawing.Box.Width - span) / 2),
        };

        // A bar height of zero or less is still drawn one dot tall.
        int barHeight = Math.Max(1, drawing.BarHeightDots);
        for (int column = 0; column < modules.Count; column++)
        {
            if (!modules[column]) continue;
            canvas.Fill(new DotRectangle(originX + (column * drawing.ModuleDots), drawing.Box.Y, drawing.ModuleDots, barHeight));
        }
    }

    /// <summary>
    /// Draws a QR code's modules into the element's box, one module to a square of dots.
    /// </summary>
    public static void DrawQr(MonochromeCanvas canvas, LabelDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(drawing);
        QrMatrix? matrix = drawing.Qr;
        if (matrix is null || drawing.ModuleDots < 1) return;

        int module = drawing.ModuleDots;

        // The quiet zone the symbol needs is part of the symbol, not of the picture around it.
        // A reader that cannot find a clean white frame around the code cannot find the code — so
        // the frame is counted into the symbol's side.
        int quiet = LabelCanvas.QuietZoneModules(LabelCodeType.Qr) / 2;
        // The quiet zone is added on both sides: a 21-module matrix with a quiet zone of 4 and 3
        // dots per module is (21 + 8) * 3 = 87 dots square.
        int side = (matrix.Size + (2 * quiet)) * module;

        int originX = drawing.Alignment switch
        {
            ReceiptAlignment.Left => drawing.Box.X,
            ReceiptAlignment.Right => drawing.Box.X + drawing.Box.Width - side,
            _ => drawing.Box.X + ((drawing.Box.Width - side) / 2),
        };

        // A QR has no baseline to sit on, so a centred code is centred vertically as well;
        // otherwise it pins to the element's top edge.
        int originY = drawing.Alignment == ReceiptAlignment.Centre
            ? drawing.Box.Y + Math.Max(0, (drawing.Box.Height - side) / 2)
            : drawing.Box.Y;

        for (int row = 0; row < matrix.Size; row++)
        {
            for (int column = 0; column < matrix.Size; column++)
            {
                if (!matrix[row, column]) continue;
                // Matrix cells are shifted by the quiet zone, so the white frame is left blank
                // inside the measured side.
                canvas.Fill(new DotRectangle(originX + ((column + quiet) * module), originY + ((row + quiet) * module), module, module));
            }
        }
    }

    /// <summary>
    /// Draws a monochrome picture into the element's box.
    /// </summary>
    public static void DrawImage(MonochromeCanvas canvas, LabelDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(drawing);
        MonochromeBitmap? image = drawing.Image;
        if (image is null) return;

        // An image wider than its box starts left of the box when aligned right or centred, and
        // only the dots on the canvas survive.
        int originX = drawing.Alignment switch
        {
            ReceiptAlignment.Left => drawing.Box.X,
            ReceiptAlignment.Right => drawing.Box.X + drawing.Box.Width - image.Width,
            _ => drawing.Box.X + ((drawing.Box.Width - image.Width) / 2),
        };

        // Images always hang from the top of the box; only QR codes centre vertically.
        canvas.Blit(image, originX, drawing.Box.Y);
    }
}
