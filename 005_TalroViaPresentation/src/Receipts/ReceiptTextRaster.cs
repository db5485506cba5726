/*
 * Turns receipt text, shop names, Urdu lines, the wordmark line and code strips into monochrome
 * bitmaps sized in printer dots. Each public entry point rejects bands that are too narrow. It
 * then checks a static concurrent cache for its kind of output. On a miss it builds Avalonia
 * `FormattedText` at a computed em size and paints it through `Rasterise`. `Rasterise` draws onto
 * a white 96-DPI surface, copies the 32-bit pixels out and packs them with `MonochromeThreshold`.
 * Drawing failures inside the try blocks come back as null rather than as exceptions, so callers
 * must handle a missing bitmap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Application.Printing;
using TalroVia.Core.Support;
using TalroVia.Presentation.Fonts;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Rasterises receipt text, shop names, Urdu lines and code strips through Avalonia into
/// monochrome bitmaps sized to the printer's dot width.
/// </summary>
public static class ReceiptTextRaster
{
    /// <summary>
    /// Shared size cap for `Cache` and `NameCache`. When a cache reaches it, the whole dictionary
    /// is cleared before the new entry is added, so nothing is evicted selectively.
    /// </summary>
    private const int CacheLimit = 48;

    // Em sizes of the Urdu name and footer, and the dot grid of one printed column.
    private const double NameEm = 44;
    private const double FooterEm = 32;
    /// <summary>
    /// One printed column is 12 dots wide, so a 48-column line is 576 dots.
    /// </summary>
    private const int CellDots = 12;
    /// <summary>
    /// Height in dots of a normal painted text line, and of each caption row in `InfoStrip`.
    /// </summary>
    private const int LineDots = 30;
    /// <summary>
    /// Height of a double-height line. Glyphs are laid out in half of it and then scaled by two
    /// vertically.
    /// </summary>
    private const int TallLineDots = 56;

    /// <summary>
    /// Urdu bitmaps, keyed by trimmed text, dot width, name-or-footer flag and alignment. A null
    /// result is stored too, so a failed draw is not retried until the cache is cleared.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, int, bool, ReceiptAlignment), MonochromeBitmap?> Cache = new();
    /// <summary>
    /// Wordmark lines, keyed by dot width alone because their content is fixed. Only non-null
    /// results are stored here.
    /// </summary>
    private static readonly ConcurrentDictionary<int, MonochromeBitmap?> LineCache = new();
    /// <summary>
    /// Shop name bitmaps, keyed by trimmed name, face, size, weight and width. Null results are
    /// cached like successful ones.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, ReceiptNameFont, bool, bool, int), MonochromeBitmap?> NameCache = new();

    // Glyphs and cell sizes are fixed per (face, boldness), so caching them removes the
    // per-character text layout from the hot path.
    private static readonly ConcurrentDictionary<(ReceiptTextFont Font, bool Bold, char Glyph), FormattedText> GlyphCache = new();
    /// <summary>
    /// Filled once per (face, bold) pair by `EmForCell`, then reused by every line painted in that
    /// face.
    /// </summary>
    private static readonly ConcurrentDictionary<(ReceiptTextFont Font, bool Bold), double> CellEm = new();

    // Whole painted lines, so a repeated separator or a recurring product line is rasterised once, not per job.
    private static readonly ConcurrentDictionary<(string Text, ReceiptTextFont Font, ReceiptEmphasis Emphasis, ReceiptAlignment Alignment, int Columns), MonochromeBitmap?> TextLineCache = new();
    /// <summary>
    /// `TextLineCache` is cleared wholesale once it holds this many entries.
    /// </summary>
    private const int LineCacheLimit = 512;

    // Shop name sizes; a name wider than the band is shrunk to the room it has.
    private const double NameFaceEm = 30;
    /// <summary>
    /// Starting em for a shop name, normal or large. `DrawName` shrinks it proportionally when the
    /// name overflows.
    /// </summary>
    private const double LargeNameFaceEm = 48;

    // The app's wordmark and support number, drawn as one auto-fitted line with a WhatsApp mark between them.
    private const double TalroViaEm = 33;
    /// <summary>
    /// Size of the drawn mark in dots at scale 1. The text em, the gap and the height all shrink by
    /// the same factor in `DrawTalroViaLine`.
    /// </summary>
    private const double TalroViaMark = 36;
    private const double TalroViaGap = 12;
    private const int TalroViaHeight = 46;

    /// <summary>
    /// Returns a centred bitmap of the trimmed name, or null for an empty name, a band under 96
    /// dots, or a face that `ReceiptTypefaces.Of` cannot resolve. A cached null is returned as is.
    /// </summary>
    public static MonochromeBitmap? ShopName(string text, ReceiptNameFont font, bool large, bool bold, int dotsWide)
    {
        var name = text.Trim();
        // The property pattern binds `family` only when `Of` returns a non-null face.
        if (name.Length == 0 || dotsWide < 96 || ReceiptTypefaces.Of(font) is not { } family)
        {
            return null;
        }

        var key = (name, font, large, bold, dotsWide);
        if (NameCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var bitmap = DrawName(name, new Typeface(family, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal), large, dotsWide);
        // Clearing happens before insertion, so the new entry survives and the cache restarts at
        // one entry.
        if (NameCache.Count >= CacheLimit)
        {
            NameCache.Clear();
        }

        // The assignment yields the bitmap, including null, so a failed draw is remembered for
        // this key.
        return NameCache[key] = bitmap;
    }

    /// <summary>A painter that rasterises one receipt line in the given face, or null when the face is unavailable.</summary>
    public static ReceiptTextPainter? PainterFor(ReceiptTextFont font)
    {
        if (ReceiptTypefaces.Of(font) is not { } family)
        {
            return null;
        }

        // The returned delegate captures the resolved family and face. Each call is cached on the
        // full (text, face, emphasis, alignment, columns) tuple.
        return (text, emphasis, alignment, columns) =>
        {
            var key = (text, font, emphasis, alignment, columns);
            if (TextLineCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var bitmap = DrawTextLine(text, font, family, emphasis, alignment, columns);
            if (TextLineCache.Count >= LineCacheLimit)
            {
                TextLineCache.Clear();
            }

            // Unlike the name and Urdu caches, a null line is not stored, so the next call with
            // the same key tries again.
            if (bitmap is not null)
            {
                TextLineCache[key] = bitmap;
            }

            return bitmap;
        };
    }

    /// <summary>Paints the line one glyph per column cell.</summary>
    private static MonochromeBitmap? DrawTextLine(string text, ReceiptTextFont font, FontFamily family, ReceiptEmphasis emphasis, ReceiptAlignment alignment, int columns)
    {
        try
        {
            // Trailing whitespace is trimmed only when the text overflows. Spaces that fit are
            // kept and count toward alignment; for example, "TOTAL    " in 32 columns stays 9
            // characters.
            string line = text.Length > columns ? text.TrimEnd() : text;
            // The painter never wraps or truncates. A line still longer than the column count
            // after trimming, or a non-positive column count, yields null.
            if (columns <= 0 || line.Length > columns)
            {
                return null;
            }

            // Both bold emphases select the bold weight, and both double-height emphases select
            // the tall band.
            bool bold = emphasis is ReceiptEmphasis.Bold or ReceiptEmphasis.BoldDoubleHeight;
            bool tall = emphasis is ReceiptEmphasis.DoubleHeight or ReceiptEmphasis.BoldDoubleHeight;
            var typeface = new Typeface(family, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal);

            // Each glyph keeps its natural width and is centred in its own cell-wide slot.
            double em = CellEm.GetOrAdd((font, bold), _ => EmForCell(typeface));
            int width = columns * CellDots;
            int height = tall ? TallLineDots : LineDots;
            // Alignment is done in whole columns. With 32 columns and a 10-character line, spare
            // is 22, so centred starts at column 11 and right-aligned at column 22.
            int spare = columns - line.Length;
            int start = alignment switch
            {
                ReceiptAlignment.Centre => spare / 2,
                ReceiptAlignment.Right => spare,
                _ => 0,
            };

            return Rasterise(new PixelSize(width, height), context =>
            {
                // The scale doubles vertical size only, so a tall line keeps the normal glyph
                // width.
                using (context.PushTransform(Matrix.CreateScale(1, tall ? 2 : 1)))
                {
                    // Glyphs are centred in a 28-dot band, which the scale stretches to fill all
                    // 56 dots.
                    double band = tall ? height / 2d : height;
                    for (int i = 0; i < line.Length; i++)
                    {
                        // A space draws nothing but still takes its column, because positions come
                        // from the index.
                        if (line[i] == ' ')
                        {
                            continue;
                        }

                        // The factory receives typeface and em as state, and the cached
                        // `FormattedText` is reused for every later occurrence of that character
                        // in that face.
                        var glyph = GlyphCache.GetOrAdd((font, bold, line[i]), (key, state) =>
                            new FormattedText(key.Glyph.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, state.Typeface, state.Em, Brushes.Black),
                            (Typeface: typeface, Em: em));
                        // Each glyph is centred in its slot. At column 3 a glyph 8 dots wide
                        // starts at 36 + (12 − 8) / 2 = 38.
                        double left = (start + i) * CellDots + (CellDots - glyph.WidthIncludingTrailingWhitespace) / 2d;
                        // Vertical centring within the band, before the tall scale is applied.
                        double top = (band - glyph.Height) / 2d;
                        context.DrawText(glyph, new Point(left, top));
                    }
                }
            });
        }
        catch (Exception)
        {
            // Any layout or rendering failure becomes a null line for the caller.
            return null;
        }
    }

    private static MonochromeBitmap? DrawName(string text, Typeface typeface, bool large, int dotsWide)
    {
        // Unlike the other text here, names are measured with the current culture.
        FormattedText Measure(double size)
            => new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, Brushes.Black);

        try
        {
            double em = large ? LargeNameFaceEm : NameFaceEm;
            var formatted = Measure(em);
            // Four dots of margin are kept on each side.
            double room = dotsWide - 8;
            if (formatted.WidthIncludingTrailingWhitespace > room)
            {
                // Width scales roughly linearly with em. A 600-dot name at em 30 in a 568-dot room
                // is redrawn at em 28.4.
                formatted = Measure(em * room / formatted.WidthIncludingTrailingWhitespace);
            }

            // Two dots of padding above and below; the text is drawn at y = 2.
            int height = Math.Max(1, (int)Math.Ceiling(formatted.Height) + 4);
            // The name is centred horizontally using its final, possibly shrunk width.
            double left = (dotsWide - formatted.WidthIncludingTrailingWhitespace) / 2d;
            return Rasterise(new PixelSize(dotsWide, height), context => context.DrawText(formatted, new Point(left, 2)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Names use the 44 em and footers the 32 em; both go through the same cached path.
    /// </summary>
    public static MonochromeBitmap? UrduName(string text, int dotsWide, ReceiptAlignment alignment = ReceiptAlignment.Centre)
        => Urdu(text, dotsWide, name: true, alignment);

    public static MonochromeBitmap? UrduFooter(string text, int dotsWide, ReceiptAlignment alignment = ReceiptAlignment.Centre)
        => Urdu(text, dotsWide, name: false, alignment);

    /// <summary>The wordmark and support number as one auto-fitted line, with the WhatsApp mark
    /// between them. Null while a face is unavailable or the band is too narrow to read.</summary>
    public static MonochromeBitmap? TalroViaLine(int dotsWide)
    {
        // Bands under 120 dots return null without touching the cache.
        if (dotsWide < 120)
        {
            return null;
        }

        if (LineCache.TryGetValue(dotsWide, out var cached))
        {
            return cached;
        }

        // Only a successful draw is cached, so a line that did not fit is attempted again on the
        // next call.
        var bitmap = DrawTalroViaLine(dotsWide);
        if (bitmap is not null)
        {
            LineCache[dotsWide] = bitmap;
        }

        return bitmap;
    }

    private static MonochromeBitmap? Urdu(string text, int dotsWide, bool name, ReceiptAlignment alignment)
    {
        // Blank text or a band under 96 dots yields null, and nothing is cached.
        if (text.Trim().Length == 0 || dotsWide < 96)
        {
            return null;
        }

        string content = text.Trim();

        var key = (content, dotsWide, name, alignment);
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The Nastaliq face is tried first. Naskh is used only when the first draw throws and
        // returns null, and both use the same em.
        var bitmap = DrawUrdu(content, dotsWide, name ? NameEm : FooterEm, AppFonts.NastaliqUrdu, alignment) ?? DrawUrdu(content, dotsWide, name ? NameEm : FooterEm, AppFonts.NaskhArabic, alignment);
        if (Cache.Count >= CacheLimit)
        {
            Cache.Clear();
        }

        return Cache[key] = bitmap;
    }

    private static MonochromeBitmap? DrawUrdu(string text, int dotsWide, double em, FontFamily face, ReceiptAlignment alignment)
    {
        try
        {
            // Shaped right to left with the "ur" culture so Urdu joining and ordering apply.
            var formatted = new FormattedText(text, CultureInfo.GetCultureInfo("ur"), FlowDirection.RightToLeft, new Typeface(face, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), em, Brushes.Black);
            // Setting a maximum width makes long text wrap onto more lines, and the bitmap height
            // grows with it.
            formatted.MaxTextWidth = dotsWide;
            // Any alignment other than Centre maps to right alignment, including Left.
            formatted.TextAlignment = alignment == ReceiptAlignment.Centre ? TextAlignment.Center : TextAlignment.Right;
            // The measured height covers every wrapped line, plus four dots of padding.
            int height = Math.Max(1, (int)Math.Ceiling(formatted.Height) + 4);
            return Rasterise(new PixelSize(dotsWide, height), context => context.DrawText(formatted, new Point(0, 2)));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static MonochromeBitmap? DrawTalroViaLine(int dotsWide)
    {
        try
        {
            var left = new FormattedText("TalroVia ·", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(ReceiptTypefaces.TalroViaLine, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), TalroViaEm, Brushes.Black);
            var right = new FormattedText(TelmeZoSupport.Grouped("+925550100100"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(ReceiptTypefaces.TalroViaNumber, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), TalroViaEm, Brushes.Black);

            // Natural width of the whole line at scale 1: text, gap, mark, gap, number.
            double measured = left.Width + TalroViaGap + TalroViaMark + TalroViaGap + right.Width;
            // Scale is capped at 1 and leaves four dots of slack. A 500-dot line in a 384-dot band
            // gives 380 / 500 = 0.76.
            double scale = Math.Min(1, (dotsWide - 4) / measured);
            // Below two thirds the text is judged unreadable and null is returned. For example, a
            // 300-dot band gives 296 / 500 = 0.592.
            if (scale < 2d / 3d)
            {
                return null;
            }

            // The text is rebuilt at the scaled em rather than transformed, so the widths used for
            // placement are re-measured at the printed size.
            left = new FormattedText("TalroVia ·", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(ReceiptTypefaces.TalroViaLine, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), TalroViaEm * scale, Brushes.Black);
            right = new FormattedText(TelmeZoSupport.Grouped("+925550100100"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(ReceiptTypefaces.TalroViaNumber, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), TalroViaEm * scale, Brushes.Black);
            double mark = TalroViaMark * scale;
            double gap = TalroViaGap * scale;
            double line = left.Width + gap + mark + gap + right.Width;

            // At scale 0.76 the height is ceil(46 × 0.76) = 35 dots.
            int height = (int)Math.Ceiling(TalroViaHeight * scale);
            double origin = (dotsWide - line) / 2d;
            // Both texts share one top, which centres the taller of the two.
            double textTop = (height - Math.Max(left.Height, right.Height)) / 2d;
            return Rasterise(new PixelSize(dotsWide, height), context =>
            {
                context.DrawText(left, new Point(origin, textTop));
                double x = origin + left.Width + gap;
                // The mark is centred vertically on its own, independently of the text.
                double markTop = (height - mark) / 2d;
                DrawWhatsAppMark(context, x, markTop, mark);
                context.DrawText(right, new Point(x + mark + gap, textTop));
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A simplified WhatsApp mark in black: a ring, its speech tail and a diagonal stroke,
    /// shapes that survive the printer's threshold dithering.</summary>
    private static void DrawWhatsAppMark(DrawingContext context, double left, double top, double size)
    {
        // The mark is designed on a 24-unit grid, and every coordinate below is expressed in units
        // of size / 24.
        double unit = size / 24d;
        var ring = new Pen(Brushes.Black, 2.4 * unit, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        double centre = size / 2d;
        // The radius is inset by two units so the 2.4-unit ring stroke stays inside the square.
        double radius = size / 2d - 2d * unit;
        context.DrawEllipse(null, ring, new Point(left + centre, top + centre), radius, radius);

        // A filled triangle near the bottom-left forms the speech tail.
        var tail = new StreamGeometry();
        using (var figure = tail.Open())
        {
            figure.BeginFigure(new Point(left + 2.5 * unit, top + size - 2d * unit), true);
            figure.LineTo(new Point(left + 3.5 * unit, top + size - 8d * unit), true);
            figure.LineTo(new Point(left + 9d * unit, top + size - 4d * unit), true);
            figure.EndFigure(true);
        }

        context.DrawGeometry(Brushes.Black, null, tail);

        var stroke = new Pen(Brushes.Black, 4.2 * unit, null, PenLineCap.Round, PenLineJoin.Miter, 10);
        // A diagonal from (8.5, 8.5) to (size − 8.5, size − 8.5) units, drawn with rounded caps.
        context.DrawLine(stroke, new Point(left + 8.5 * unit, top + 8.5 * unit), new Point(left + size - 8.5 * unit, top + size - 8.5 * unit));
    }

    /// <summary>Prints a code with its label and number: the matrix on the left with the label and
    /// number stacked beside it, or, without a matrix, the number centred above a row of bars.
    /// When the request carries caption lines, the strip is laid out by <see cref="InfoStrip"/>.</summary>
    public static MonochromeBitmap? CodeStrip(ReceiptCodeStripRequest request, MonochromeBitmap? square, bool[]? bars, int dotsWide, FontFamily face)
    {
        // Null arguments throw here, unlike the drawing failures below, which return null.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(face);

        // A strip needs at least 192 dots and at least one of the two codes.
        if (dotsWide < 192 || (square is null && bars is null))
        {
            return null;
        }

        // When captions are present, the matrix and bars are both handed on, and `InfoStrip`
        // chooses between them.
        if (request.Lines is { Count: > 0 } labelled)
        {
            return InfoStrip(labelled, square, bars, dotsWide, face, request.MinTextScale);
        }

        try
        {
            // When both codes are supplied, the matrix is used and the bars are ignored.
            if (square is not null)
            {
                // Label and number are stacked beside the matrix, each shrunk to the room it has.
                double room = dotsWide - square.Width - CellDots;
                if (room < 96)
                {
                    return null;
                }

                FormattedText Measured(string text, Typeface typeface, double em)
                {
                    var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, em, Brushes.Black);
                    // The shrunk em never drops below TalroViaGap (12), so at extreme widths the
                    // text can still be wider than the room.
                    return formatted.WidthIncludingTrailingWhitespace > room ? new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, Math.Max(TalroViaGap, em * room / formatted.WidthIncludingTrailingWhitespace), Brushes.Black) : formatted;
                }

                // The label is drawn regular at em 22 and the number semi-bold at em 34, each
                // shrunk independently.
                var label = Measured(request.Label, new Typeface(face, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), 22);
                var number = Measured(request.Number, new Typeface(face, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), 34);
                // The strip is as tall as the matrix or the stacked text plus eight dots,
                // whichever is taller, and the text block is centred in it.
                int stripHeight = Math.Max(square.Height, (int)Math.Ceiling(label.Height + number.Height) + 8);
                double stripTextTop = (stripHeight - (label.Height + number.Height)) / 2d;
                // `Rasterise` runs the drawing delegate before returning, so disposing the artwork
                // at scope end is after its use.
                using var artwork = MonochromeBitmapImage.Draw(square);
                return Rasterise(new PixelSize(dotsWide, stripHeight), context =>
                {
                    context.DrawImage(
                        artwork,
                        new Rect(0, 0, square.Width, square.Height),
                        new Rect(0, (stripHeight - square.Height) / 2d, square.Width, square.Height));
                    double textLeft = square.Width + CellDots;
                    context.DrawText(label, new Point(textLeft, stripTextTop));
                    context.DrawText(number, new Point(textLeft, stripTextTop + label.Height));
                });
            }

            // Double-width modules are used when they fit within the band less eight dots. For
            // example, 95 modules in 384 dots need 190 ≤ 376, so modules are 2 dots wide.
            int moduleDots = bars!.Length * 2 <= dotsWide - 8 ? 2 : 1;
            int barsWide = bars.Length * moduleDots;
            // If even single-dot modules overflow, no strip is produced.
            if (barsWide > dotsWide - 8)
            {
                return null;
            }

            // The number is printed above the bars, shrunk to the band when it is wider.
            var digits = new FormattedText(request.Number, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(face, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), NameFaceEm, Brushes.Black);
            if (digits.WidthIncludingTrailingWhitespace > dotsWide - 8)
            {
                // The number is shrunk proportionally to the band, with 12 as the lowest em.
                digits = new FormattedText(request.Number, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(face, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), Math.Max(TalroViaGap, NameFaceEm * (dotsWide - 8) / digits.WidthIncludingTrailingWhitespace), Brushes.Black);
            }

            // Stacked height: the number, a 6-dot gap, 44-dot bars and 4 dots below.
            int height = (int)Math.Ceiling(digits.Height) + 6 + 44 + 4;
            return Rasterise(new PixelSize(dotsWide, height), context =>
            {
                // The number is centred horizontally at the top edge.
                context.DrawText(digits, new Point((dotsWide - digits.WidthIncludingTrailingWhitespace) / 2d, 0));
                double barsLeft = (dotsWide - barsWide) / 2d;
                double barsTop = digits.Height + 6;
                for (int i = 0; i < bars.Length; i++)
                {
                    if (bars[i])
                    {
                        // Each true module becomes a black rectangle; false modules stay white
                        // from the background fill.
                        context.FillRectangle(Brushes.Black, new Rect(barsLeft + i * moduleDots, barsTop, moduleDots, 44));
                    }
                }
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Caption lines on the left and the code at the right edge. The first line is
    /// semi-bold, the rest regular; each line is shrunk to the text cell when it is wider, and a
    /// strip whose lines would fall below <paramref name="minTextScale"/> is not drawn.</summary>
    private static MonochromeBitmap? InfoStrip(IReadOnlyList<string> lines, MonochromeBitmap? square, bool[]? bars, int dotsWide, FontFamily face, double minTextScale = 0)
    {
        try
        {
            // Twelve dots serve as the captions' left margin.
            const double Gap = TalroViaGap;
            int moduleDots = 1;
            int codeWide;
            int codeHigh;
            // With a matrix, the code size comes straight from the bitmap, and `moduleDots` stays
            // unused.
            if (square is not null)
            {
                codeWide = square.Width;
                codeHigh = square.Height;
            }
            else
            {
                // Double-dot bars are used only when they leave the captions enough room.
                double room = dotsWide - CellDots - CellDots - CellDots - bars!.Length * 2;
                // The required room is the widest natural caption times `minTextScale`, or a flat
                // 200 dots when no scale is given.
                double floor = minTextScale > 0 ? NaturalWidest(lines, face) * minTextScale : 200;
                // With a scale set, failing the double-dot check returns null; single-dot bars are
                // not tried.
                if (minTextScale > 0 && room < floor)
                {
                    return null;
                }

                // Without a scale, the bars fall back to single-dot modules when the double-dot
                // room is under 200. With a scale set, reaching this line always means 2.
                moduleDots = room >= floor ? 2 : 1;
                codeWide = bars.Length * moduleDots;
                // Bars in the caption strip are 48 dots tall.
                codeHigh = 48;
            }

            // Room for captions after the right margin, the code and two gaps. For example, 576 −
            // 12 − 190 − 24 = 350.
            double textCell = dotsWide - CellDots - codeWide - CellDots - CellDots;
            // Under 120 dots the captions would be too cramped, so null is returned.
            if (textCell < 120)
            {
                return null;
            }

            var plain = new Typeface(face, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            var bold = new Typeface(face, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
            // The caption em matches the receipt's column grid, with one figure per 12-dot cell.
            double plainEm = EmForCell(plain);
            double boldEm = EmForCell(bold);
            var drawn = new List<FormattedText>(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                var typeface = i == 0 ? bold : plain;
                double cellEm = i == 0 ? boldEm : plainEm;
                var formatted = new FormattedText(lines[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, cellEm, Brushes.Black);
                // One line that would need shrinking below the minimum scale cancels the whole
                // strip. A 500-dot line with scale 0.75 needs 375 dots and fails in a 350-dot
                // cell.
                if (minTextScale > 0 && textCell < formatted.WidthIncludingTrailingWhitespace * minTextScale)
                {
                    return null;
                }

                // Other overflowing lines are shrunk proportionally, with 12 as the lowest em.
                drawn.Add(formatted.WidthIncludingTrailingWhitespace > textCell
                    ? new FormattedText(lines[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, Math.Max(TalroViaGap, cellEm * textCell / formatted.WidthIncludingTrailingWhitespace), Brushes.Black)
                    : formatted);
            }

            // Each caption gets a fixed 30-dot row, whatever its font height.
            int labelHeight = lines.Count * LineDots;
            // The strip is tall enough for the captions or for the code plus eight dots, and the
            // caption block is centred in it.
            int stripHeight = Math.Max(labelHeight, codeHigh + 8);
            double textTop = (stripHeight - labelHeight) / 2d;
            return Rasterise(new PixelSize(dotsWide, stripHeight), context =>
            {
                // Caption rows on the left, each centred in its own line.
                for (int i = 0; i < drawn.Count; i++)
                {
                    // `NameFaceEm` is 30, the same as `LineDots`, so this offset centres each
                    // caption in its row.
                    context.DrawText(drawn[i], new Point(Gap, textTop + i * LineDots + (NameFaceEm - drawn[i].Height) / 2));
                }

                // The code sits against the right edge with a 12-dot margin. Despite its name,
                // this position is used for the matrix too.
                double barsLeft = dotsWide - CellDots - codeWide;
                double barsTop = (stripHeight - codeHigh) / 2d;
                if (square is not null)
                {
                    // Here the artwork is created inside the delegate and disposed when the matrix
                    // branch ends.
                    using var artwork = MonochromeBitmapImage.Draw(square);
                    context.DrawImage(artwork, new Rect(0, 0, square.Width, square.Height), new Rect(barsLeft, barsTop, square.Width, square.Height));
                }
                else
                {
                    for (int i = 0; i < bars!.Length; i++)
                    {
                        if (bars[i])
                        {
                            context.FillRectangle(Brushes.Black, new Rect(barsLeft + i * moduleDots, barsTop, moduleDots, codeHigh));
                        }
                    }
                }
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The widest caption line at its natural cell size, the first line semi-bold.</summary>
    private static double NaturalWidest(IReadOnlyList<string> lines, FontFamily face)
    {
        var plain = new Typeface(face, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        var bold = new Typeface(face, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
        double widest = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var typeface = i == 0 ? bold : plain;
            // Each line is sized by `EmForCell` for its weight, as `InfoStrip` does, so this
            // measurement matches the strip's natural widths.
            var formatted = new FormattedText(lines[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, EmForCell(typeface), Brushes.Black);
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }
        return widest;
    }

    /// <summary>The em size at which one figure of the face spans one printed column.</summary>
    private static double EmForCell(Typeface typeface)
    {
        // Ten zeros at em 100 average out the per-figure advance.
        var probe = new FormattedText("0000000000", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 100, Brushes.Black);
        double dotsPerEm = probe.WidthIncludingTrailingWhitespace / 10d;
        // If ten zeros measure 550 at em 100, each figure is 55, so the em is 1200 / 55 ≈ 21.8. A
        // zero width falls back to em 20.
        return dotsPerEm <= 0 ? 20 : CellDots * 100d / dotsPerEm;
    }

    private static MonochromeBitmap Rasterise(PixelSize size, Action<DrawingContext> draw)
    {
        // At 96 DPI one device-independent unit is one pixel, so dot coordinates map directly to
        // pixels.
        using var surface = new RenderTargetBitmap(size, new Vector(96, 96));
        using (var context = surface.CreateDrawingContext())
        {
            // The white fill makes every unpainted pixel threshold to white.
            context.FillRectangle(Brushes.White, new Rect(0, 0, size.Width, size.Height));
            draw(context);
        }

        // Four bytes per pixel, with rows packed without padding.
        int stride = size.Width * 4;
        var pixels = new byte[stride * size.Height];
        // The array is pinned so `CopyPixels` can write through a raw pointer. It is freed in
        // `finally` even if the copy throws.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            surface.CopyPixels(new PixelRect(0, 0, size.Width, size.Height), handle.AddrOfPinnedObject(), pixels.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        // Thresholding turns the copied pixels into the one-bit bitmap the printer path uses.
        return MonochromeThreshold.Pack(pixels, stride, size.Width, size.Height);
    }
}
