using Avalonia.Media;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Fonts;

namespace TalroVia.Presentation.Receipts;

// =============================================================================
// The one shaping decision shared by the receipt renderer and the label
// builder.
//
// A run containing Arabic is laid out in the app's Naskh Arabic family; a
// line WITHOUT Arabic keeps the default typeface rather than being forced
// onto the Arabic font.
// =============================================================================
[EditionFeature(Feature.LabelPrinting)]
public static class LabelTextShaping
{
    // The resolution used when no DPI is given: a 96-DPI device-independent
    // pixel.
    public const int LegacyDotsPerInch = 96;

    // The em size in dots for a point size at a resolution; an unresolved
    // resolution falls back to LegacyDotsPerInch.
    public static double EmSizeDots(int pointSizeHundredths, int dotsPerInch)
    {
        var resolvedDpi = dotsPerInch > 0 ? dotsPerInch : LegacyDotsPerInch;
        // Points are 1/72 inch; for example 1000 hundredths (10 pt) at 203 DPI give 10 × 203 / 72
        // ≈ 28.19 dots.
        return pointSizeHundredths / 100.0 * resolvedDpi / 72.0;
    }

    public static bool HasArabicScript(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Checks UTF-16 code units only; characters outside the Basic Multilingual Plane are never
        // matched.
        return text.Any(character
            => (character >= '\u0600' && character <= '\u06FF')   // Arabic
            || (character >= '\u0750' && character <= '\u077F')   // Arabic Supplement
            || (character >= '\u08A0' && character <= '\u08FF')   // Arabic Extended-A
            || (character >= '\uFB50' && character <= '\uFDFF')   // Presentation Forms-A
            || (character >= '\uFE70' && character <= '\uFEFF')); // Presentation Forms-B
    }

    /// <summary>
    /// One Arabic character anywhere moves the whole run onto the Arabic family.
    /// </summary>
    public static FontFamily FontFor(string text) => HasArabicScript(text)
        ? AppFonts.NaskhArabic
        : FontFamily.Default;

    public static FormattedText Shape(
        string text,
        int pointSizeHundredths,
        bool bold,
        int dotsPerInch,
        double maxWidthDots = 0,
        double maxHeightDots = 0,
        bool rightToLeft = false,
        ReceiptAlignment alignment = ReceiptAlignment.Left)
    {
        ArgumentNullException.ThrowIfNull(text);

        var laid = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(FontFor(text), weight: bold ? FontWeight.Bold : FontWeight.Normal, stretch: FontStretch.Normal),
            EmSizeDots(pointSizeHundredths, dotsPerInch),
            Brushes.Black)
        {
            TextAlignment = alignment switch
            {
                ReceiptAlignment.Centre => TextAlignment.Center,
                ReceiptAlignment.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
        };

        // Zero or less leaves the width unlimited, so the run stays on one line.
        if (maxWidthDots > 0)
        {
            laid.MaxTextWidth = maxWidthDots;
        }

        // Zero or less leaves the height unlimited, so no lines are cut off.
        if (maxHeightDots > 0)
        {
            laid.MaxTextHeight = maxHeightDots;
        }

        return laid;
    }
}
