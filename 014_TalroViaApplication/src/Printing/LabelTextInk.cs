using TalroVia.Core.Editions;
namespace TalroVia.Application.Printing;

/// <summary>
/// The dot measurements behind reverse-video and struck-through text, and the two calls that
/// make them.
/// </summary>
/// <remarks>
/// A class of numbers and two canvas operations: these are the figures the decoration is
/// tested on, and they hold with no decoration at all.
///
/// Blitting the text first and ruling across it afterwards is what makes the rule unbroken.
/// </remarks>
[EditionFeature(Feature.RichPrinting)]
public static class LabelTextInk
{
    /// <summary>The white margin around inverse lettering, in micrometres.</summary>
    public const int InversePaddingMicrometres = 800;

    /// <summary>How thick a strike-through line is, in micrometres — a line, and not a bar.</summary>
    public const int StrikeThicknessMicrometres = 250;

    /// <summary>
    /// How far above the baseline the strike runs, as a fraction of the nominal em, in
    /// thousandths.
    /// </summary>
    /// <remarks>
    /// A fixed fraction of the em rather than the extent of the capitals in one particular font,
    /// because the latter would move the line between a tenant's two typefaces.
    /// </remarks>
    public const int StrikeAboveBaselineThousandthsOfEm = 300;

    /// <summary>The inverse margin in dots at this print density. Never quieter than one dot.</summary>
    public static int InversePaddingDots(int dotsPerInch)
        => Math.Max(1, LabelCanvas.Dots(InversePaddingMicrometres, dotsPerInch));

    /// <summary>The strike-through thickness in dots at this print density.</summary>
    public static int StrikeThicknessDots(int dotsPerInch)
        => Math.Max(1, LabelCanvas.Dots(StrikeThicknessMicrometres, dotsPerInch));

    /// <summary>
    /// Where the strike's top edge sits, in dots above the baseline.
    /// </summary>
    /// <remarks>
    /// <paramref name="emSizeHundredthsOfDot"/> is the block the measurer reported for the line;
    /// the offset is rounded to the nearest dot.
    /// </remarks>
    public static int StrikeTopDots(int baselineDots, int emSizeHundredthsOfDot)
    {
        // The product is taken in long so that a large em size times 300 cannot overflow int.
        long thousandths = (long)emSizeHundredthsOfDot * StrikeAboveBaselineThousandthsOfEm;
        // Hundredths of a dot times thousandths of an em gives hundred-thousandths of a dot;
        // adding half of one dot before dividing rounds to nearest.
        return baselineDots - (int)((thousandths + 50_000) / 100_000);
    }

    /// <summary>
    /// A piece of text with a rule run through it.
    /// </summary>
    /// <remarks>
    /// <paramref name="x"/> relative, like <see cref="MonochromeCanvas.Blit"/>: a text block knows
    /// nothing about the label it will be placed on, and the rule is a decoration <i>of the
    /// text</i>, so it has to travel with it rather than be added at assembly.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static MonochromeBitmap WithRule(MonochromeBitmap text, int x, int y, int width, int thickness)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A fresh canvas rather than the block's own bytes: a strike off the lettering's right
        // edge should not reach past it, and this is the one place that decides nothing does.
        var canvas = new MonochromeCanvas(text.Width, text.Height);
        canvas.Blit(text, 0, 0);
        // A negative width draws nothing, and a thickness below one is still drawn one dot thick.
        canvas.Fill(new DotRectangle(x, y, Math.Max(0, width), Math.Max(1, thickness)));
        return canvas.ToBitmap();
    }

    /// <summary>
    /// A block that is white where the text is dark, sized out to <paramref name="boxWidth"/> by
    /// <paramref name="boxHeight"/> with the text sitting <paramref name="offsetX"/> /
    /// <paramref name="offsetY"/> inside it.
    /// </summary>
    /// <remarks>
    /// <paramref name="offsetX"/> / <paramref name="offsetY"/> are the text's own origin, and
    /// may be negative.
    /// </remarks>
    public static MonochromeBitmap Knockout(MonochromeBitmap text, int boxWidth, int boxHeight, int offsetX, int offsetY)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Box sizes below one throw on the canvas constructor.
        var canvas = new MonochromeCanvas(boxWidth, boxHeight);
        for (int row = 0; row < boxHeight; row++)
        {
            for (int column = 0; column < boxWidth; column++)
            {
                // One read out, not two pictures blended — there are no tones to blend.
                if (!text.IsInk(column - offsetX, row - offsetY)) canvas.Ink(column, row);
            }
        }
        return canvas.ToBitmap();
    }
}
