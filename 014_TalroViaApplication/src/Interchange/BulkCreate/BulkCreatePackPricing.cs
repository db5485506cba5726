using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What the Bulk create carton screen writes from its piece price and carton
/// size — the same <see cref="BulkEditPackPriceKey.PriceFromPiece"/> merge the
/// correction screens use.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public static class BulkCreatePackPricing
{
    /// <summary>
    /// The cell text the merger writes into the grid, or <c>null</c> when there
    /// is nothing to write.
    /// </summary>
    public static string? PriceFromPiece(string pieceText, string sizeText, Currency currency)
    {
        var piece = BulkCreateCellText.Normalise(BulkCreateCellKind.Amount, pieceText, currency);
        var size = BulkCreateCellText.Normalise(BulkCreateCellKind.WholeNumber, sizeText, currency);
        // Only digits and one decimal point parse after normalising; a sign, grouping or exponent
        // gives null, not a guess.
        if (!decimal.TryParse(piece, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            || !long.TryParse(size, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var units))
            return null;
        Money piecePrice;
        // Money.FromDecimal can reject a value out of range for the currency; that case writes
        // nothing instead of throwing to the grid.
        try { piecePrice = Money.FromDecimal(value, currency); }
        catch (ArgumentOutOfRangeException) { return null; }
        var ticket = BulkEditPackPriceKey.PriceFromPiece(piecePrice, units);
        // The merge may return no price, for example for some carton sizes; then nothing is
        // written.
        return ticket is { } total ? BulkCreateCellText.MachineAmount(total) : null;
    }

    /// <summary>
    /// Whether <paramref name="priceText"/> — the cell's own machine amount, or
    /// empty — is an empty price in <paramref name="currency"/>.
    /// </summary>
    public static bool IsEmpty(string priceText, Currency currency)
    {
        var value = BulkCreateCellText.Normalise(
            BulkCreateCellKind.Amount, priceText, currency);
        if (value.Length == 0)
            return BulkEditPackPriceKey.IsEmptyPrice(null);
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var amount)
            // Exact only: more than four decimals is not a price.
            || amount != decimal.Round(amount, 4))
            return false;
        return BulkEditPackPriceKey.IsEmptyPrice(Money.FromDecimal(amount, currency));
    }
}
