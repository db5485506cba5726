using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// How a string lays out in a typeface at a size and resolution, in whole micrometres.
/// <para>
/// Injected rather than read from a library, because this codebase keeps SkiaSharp out of
/// its process - keeping a native dependency, and its installer surface, out of every
/// build that never imports a PDF. The implementation sits in TalroVia.Infrastructure
/// beside the renderer; holding the typeface on both sides would mean correct-looking
/// output that quietly cuts text against the edge of the label.
/// </para>
/// <para>Whole micrometres throughout: every size is a device's measurement in millimetres,
/// and fractional arithmetic would make the same label lay out differently on different machines.</para>
/// </summary>
[EditionFeature(Feature.BarcodeLabelPrinting)]
public interface ILabelTextMetrics
{
    /// <summary>The advance width of the text on one line, rounded up so the text is never placed too close to what follows it.</summary>
    int WidthMicrometres(string text, int pointSizeHundredths, bool bold, int dotsPerInch);

    /// <summary>The height of one line (<c>yMax</c> − <c>yMin</c> of the heaviest glyph in the string).</summary>
    int LineHeightMicrometres(int pointSizeHundredths, bool bold, int dotsPerInch);

    /// <summary>The number of lines a string wraps to at a width, breaking only at spaces (a single over-wide word keeps its own line rather than being torn apart).</summary>
    int LineCount(string text, int widthMicrometres, int pointSizeHundredths, bool bold, int dotsPerInch);
}
