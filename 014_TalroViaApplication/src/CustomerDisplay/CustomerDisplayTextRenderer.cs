using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// Renders a frame to the two lines a pole display prints: twenty characters each.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayTextRenderer
{
    /// <summary>The width a serial pole display prints: two lines of twenty.</summary>
    public const int LineLength = 20;

    /// <summary>
    /// Draws the two lines for <paramref name="frame"/>. Idle or empty prints the business and
    /// the idle message; a live frame prints its most recent line.
    /// </summary>
    public static (string Line1, string Line2) Render(CustomerDisplayFrame frame, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(formatter);

        if (frame.Kind == CustomerDisplayFrameKind.Idle || frame.Lines.Count == 0)
        {
            return (
                Pad(Clip(frame.BusinessName, LineLength)),
                Pad(Clip(frame.IdleMessage, LineLength)));
        }

        // An index outside the lines falls back to the last line, so a stale index never throws.
        var index = frame.MostRecentLineIndex is >= 0 && frame.MostRecentLineIndex < frame.Lines.Count
            ? frame.MostRecentLineIndex
            : frame.Lines.Count - 1;
        var line = frame.Lines[index];
        var name = Pad(Clip(line.ProductName, LineLength));
        var amount = formatter.AmountPlain(line.LineTotal);
        // Measurable quantities run straight into the unit code, as in "1.5kg". Pack units get a
        // space, and anything else prints quantity times unit price.
        var quantity = line.IsMeasurable
            ? formatter.QuantityPlain(line.Quantity) + line.Quantity.Unit.Code
            : line.PackUnit.Length > 0
                ? formatter.QuantityPlain(line.Quantity) + " " + line.PackUnit
                : string.Format(CultureInfo.InvariantCulture,
                    "{0} x {1}",
                    formatter.QuantityPlain(line.Quantity),
                    formatter.AmountPlain(line.UnitPrice));
        return (name, ComposeRightAligned(quantity, amount, LineLength));
    }

    /// <summary>The label padded to fill the width, followed by the amount at the right edge.</summary>
    private static string ComposeRightAligned(string label, string amount, int width)
    {
        // An amount of full width or more is returned whole and the label is dropped, so the
        // amount stays readable.
        if (amount.Length >= width)
            return amount;
        var budget = width - amount.Length;
        // The label is clipped to what the amount leaves. An 8-character amount leaves 12 columns
        // for the label.
        return Clip(label, budget).PadRight(budget, ' ') + amount;
    }

    private static string Clip(string text, int width)
    {
        // A null text renders as blanks rather than throwing.
        var value = text ?? string.Empty;
        return value.Length > width ? value[..width] : value;
    }

    private static string Pad(string text) => text.PadRight(LineLength, ' ');
}
