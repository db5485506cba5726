using TalroVia.Application.Printing;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// How a pack sale reads on a sheet a customer keeps.
/// </summary>
/// <remarks>
/// Every printed document takes the pack caption from here so that they cannot word it
/// differently.
/// </remarks>
public static class PackOnPaper
{
    /// <summary>
    /// The line's product with the pack it was sold in named beside it, or the product's own name
    /// when the line was not a pack sale.
    /// </summary>
    /// <remarks>
    /// The pack's name comes from <paramref name="unitName"/> when it gives one, and from the
    /// unit's code otherwise.
    /// </remarks>
    public static string NameOf(ILocaliser localiser, FinalisedReceiptLine line, Func<string, string>? unitName)
    {
        var suffix = Suffix(localiser, line, unitName);

        // The pack suffix follows the name after one space, so a non-pack line keeps the product
        // name unchanged.
        return suffix is null ? line.ProductName : $"{line.ProductName} {suffix}";
    }

    /// <summary>
    /// A line's quantity for the invoice.
    /// </summary>
    /// <remarks>
    /// A pack line already names its pack beside the product, and a piece needs no unit, so both
    /// print the bare count. Every other line keeps its unit.
    /// </remarks>
    public static string InvoiceQuantity(IValueFormatter formatter, FinalisedReceiptLine line)
    {
        ArgumentNullException.ThrowIfNull(formatter);

        // Only a loose line in a unit other than "piece" shows its unit; the comparison is exact,
        // so "Piece" would keep its unit.
        return !line.InPack && !string.Equals(line.Quantity.Unit.Code, "piece", StringComparison.Ordinal)
            ? formatter.Quantity(line.Quantity)
            : formatter.QuantityPlain(line.Quantity);
    }

    /// <summary>
    /// The parenthetical a document prints after the product's name, null when the line was not a
    /// pack sale to name.
    /// </summary>
    /// <remarks>
    /// The pack is always named on a pack line, whatever its quantity.
    /// </remarks>
    public static string? Suffix(ILocaliser localiser, FinalisedReceiptLine line, Func<string, string>? unitName)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        if (!line.InPack)
        {
            return null;
        }

        var unit = line.Quantity.Unit.Code;
        // A null resolver, or one that returns an empty name, falls back to the unit's code.
        var name = unitName?.Invoke(unit);
        var title = name is { Length: > 0 } ? name : unit;

        // The pack name is capitalised before it is substituted, e.g. a unit "box" prints as
        // "Box".
        return localiser.Text(ReceiptDesignPrintingKeys.PackAfterName, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pack"] = Capitalised(title),
        });
    }

    /// <summary>
    /// The name with its first letter upper-cased.
    /// </summary>
    private static string Capitalised(string name) =>
        name.Length == 0 ? name : char.ToUpper(name[0], System.Globalization.CultureInfo.InvariantCulture) + name[1..];
}
