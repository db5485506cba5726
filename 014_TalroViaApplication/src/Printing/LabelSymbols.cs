using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>
/// The module runs of the retail symbols a label may carry beside EAN-13 and Code 128, quiet zones
/// excluded: UPC-A and EAN-8.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
internal static class LabelSymbols
{
    /// <summary>The seven-module left-hand (odd parity) pattern of each digit; the right-hand pattern is its inverse.</summary>
    private static readonly string[] Left =
    [
        "0001101", "0011001", "0010011", "0111101", "0100011",
        "0110001", "0101111", "0111011", "0110111", "0001011",
    ];

    /// <summary>
    /// The 95 modules of a UPC-A symbol. A UPC-A is the EAN-13 whose first digit is zero, printed
    /// with the same bars.
    /// </summary>
    /// <exception cref="ArgumentException">The value is not a valid UPC-A.</exception>
    public static bool[] UpcA(string value)
    {
        if (!BarcodeGenerator.IsValidUpcA(value))
        {
            throw new ArgumentException(FormattableString.Invariant($"'{value}' is not a valid UPC-A."), nameof(value));
        }

        return BarcodeModules.Ean13("0" + value);
    }

    /// <summary>The 67 modules of an EAN-8 symbol: guard, four left digits, centre guard, four right digits, guard.</summary>
    /// <exception cref="ArgumentException">The value is not a valid EAN-8.</exception>
    public static bool[] Ean8(string value)
    {
        if (!BarcodeGenerator.IsValidEan8(value))
        {
            throw new ArgumentException(FormattableString.Invariant($"'{value}' is not a valid EAN-8."), nameof(value));
        }

        var pattern = new System.Text.StringBuilder(67);
        pattern.Append("101");
        for (var i = 0; i < 4; i++)
        {
            pattern.Append(Left[value[i] - '0']);
        }

        pattern.Append("01010");
        for (var i = 4; i < 8; i++)
        {
            // The right-hand digits are the left-hand patterns with every module inverted.
            foreach (var module in Left[value[i] - '0'])
            {
                pattern.Append(module == '1' ? '0' : '1');
            }
        }

        pattern.Append("101");
        return [.. pattern.ToString().Select(module => module == '1')];
    }
}
