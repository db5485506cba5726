using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

// =============================================================================
// The label engine's text-metrics implementation — measured with the same
// shaping the label text is laid out with (LabelTextShaping), at the label's
// DPI.
// =============================================================================
[EditionFeature(Feature.LabelPrinting)]
public sealed class LabelTextMetrics : ILabelTextMetrics
{
    /// <summary>
    /// Sample with both an ascender and a descender so the line height covers the full glyph
    /// extent.
    /// </summary>
    private const string LineSample = "Hg";

    public int WidthMicrometres(string text, int pointSizeHundredths, bool bold, int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0)
        {
            return 0;
        }

        var laid = LabelTextShaping.Shape(text, pointSizeHundredths, bold, dotsPerInch);
        // Width is rounded up to whole dots before conversion, so text never measures narrower
        // than it prints.
        return ToMicrometres(laid.Width, dotsPerInch);
    }

    public int LineHeightMicrometres(int pointSizeHundredths, bool bold, int dotsPerInch)
        => LineHeightOfRunMicrometres(LineSample, pointSizeHundredths, bold, dotsPerInch);

    // STATIC so a caller can measure the line height of a particular run
    // without an instance.
    public static int LineHeightOfRunMicrometres(
        string text, int pointSizeHundredths, bool bold, int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(text);
        var laid = LabelTextShaping.Shape(
            text.Length == 0 ? LineSample : text, pointSizeHundredths, bold, dotsPerInch);
        return ToMicrometres(laid.Height, dotsPerInch);
    }

    public int LineCount(string text, int widthMicrometres, int pointSizeHundredths, bool bold, int dotsPerInch)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0)
        {
            return 0;
        }

        // At least one dot, so a zero or negative width still wraps rather than disabling the
        // limit.
        var widthDots = Math.Max(1, LabelCanvas.Dots(widthMicrometres, ResolvedDpi(dotsPerInch)));

        // The wrapped block against one line of the unconstrained one, in the run's own font:
        // each wrapped or explicit line break adds one line height.
        var oneLine = LabelTextShaping.Shape(text, pointSizeHundredths, bold, dotsPerInch);
        var wrapped = LabelTextShaping.Shape(
            text, pointSizeHundredths, bold, dotsPerInch, maxWidthDots: widthDots);

        var lineHeight = oneLine.Height / text.Split('\n').Length;
        if (lineHeight <= 0)
        {
            // A zero-height layout is counted as one line to avoid dividing by zero.
            return 1;
        }

        // Heights are rounded to the nearest whole line; for example 3.0 line heights of wrapped
        // text give 3, and never fewer than 1.
        return Math.Max(1, (int)Math.Round(wrapped.Height / lineHeight, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Zero or negative DPI falls back to the same default the shaper uses, so dots and micrometres
    /// agree.
    /// </summary>
    private static int ResolvedDpi(int dotsPerInch) => dotsPerInch <= 0 ? LabelTextShaping.LegacyDotsPerInch : dotsPerInch;

    private static int ToMicrometres(double dots, int dotsPerInch)
        => LabelCanvas.Micrometres((int)Math.Ceiling(dots), ResolvedDpi(dotsPerInch));
}
