using System.Globalization;
using System.Text.Json;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// One row offered as "this exists already" under a proposed row. Only what a reviewer needs to
/// recognise that spreadsheet row: decided SKUs need not be unique (two bottles of the same wine),
/// so the identity of the candidate is its product record, not its SKU.
/// </summary>
[EditionFeature(Feature.BulkInterchange)]
internal static class BulkCreateExistingText
{
    internal static string Details(
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        string sku,
        decimal? price,
        decimal? stock,
        string separator)
    {
        var parts = new List<string>();
        // A blank or whitespace-only SKU adds no part at all, so no empty label is joined in.
        if (sku.Trim().Length > 0)
        {
            parts.Add(localiser.Text(BulkCreateStringKeys.NearSku, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["sku"] = sku.Trim()
            }));
        }

        // The price part is always present; a missing or unformattable price reads as the no-price
        // text rather than being dropped.
        parts.Add(PriceText(localiser, formatter, currency, price));
        if (stock is { } quantity)
        {
            parts.Add(localiser.Text(BulkCreateStringKeys.NearStock, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = formatter.Number(quantity, 3)
            }));
        }

        return string.Join(separator, parts);
    }

    /// <summary>
    /// The same line from the row it was written from, where the fields are positional text
    /// rather than columns. Fields beyond those
    /// the catalogue row carries read as absent — the price field does not have to be there.
    /// </summary>
    internal static string Details(
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        IReadOnlyList<string> detail,
        string separator)
    {
        // Positional fields: index 1 is the SKU, 2 the price, 3 the stock; index 0 is not read
        // here.
        return Details(
            localiser,
            formatter,
            currency,
            Part(detail, 1),
            Decimal(Part(detail, 2)),
            Decimal(Part(detail, 3)),
            separator);
    }

    internal static string Part(IReadOnlyList<string> detail, int index)
    {
        // Out-of-range indices and null entries both read as empty, so a short row yields an empty
        // SKU and null price and stock.
        return index >= 0 && index < detail.Count ? detail[index] ?? string.Empty : string.Empty;
    }

    private static decimal? Decimal(string text)
    {
        // Invariant culture with NumberStyles.Number: "1,234.50" parses as 1234.50, while empty or
        // unparsable text becomes null.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static string PriceText(ILocaliser localiser, IValueFormatter formatter, Currency currency, decimal? price)
    {
        // A null price reads as "no price" here, not as zero.
        if (price is not { } value)
        {
            return localiser.Text(BulkCreateStringKeys.NearNoPrice);
        }

        try
        {
            return localiser.Text(BulkCreateStringKeys.NearPrice, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["price"] = formatter.Amount(Money.FromDecimal(value, currency))
            });
        }
        catch (ArgumentOutOfRangeException)
        {
            return localiser.Text(BulkCreateStringKeys.NearNoPrice);
        }
    }
}
