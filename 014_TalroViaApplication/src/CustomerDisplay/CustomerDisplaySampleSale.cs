/*
 * Builds a preview frame for the customer display from six fixed sale rows, or returns the
 * ordinary idle frame. Each row becomes a display line with its gross amount, discount, included
 * tax, initials and tile colour, while running sums collect subtotal, tax, discount and net-of-tax
 * amounts. Those sums feed DocumentTotals.Compute, and its total drives the cart frame. Tender and
 * Completed frames are copies of the cart frame that add a payment split: half to the wallet, the
 * rest in cash.
 */
using TalroVia.Core.Documents;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// Builds a fixed sample sale of six lines, used to preview the customer display at any frame kind.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplaySampleSale
{
    /// <summary>
    /// Draws the sample at the frame <paramref name="kind"/> names. An idle frame is the ordinary
    /// idle frame.
    /// </summary>
    public static CustomerDisplayFrame Build(
        CustomerDisplayFrameKind kind,
        Currency currency,
        string businessName,
        string idleMessage,
        CustomerDisplaySampleWords words,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(businessName);
        // Idle returns before the product check, so an idle preview needs no product names.
        if (kind == CustomerDisplayFrameKind.Idle)
            return CustomerDisplayProjector.ProjectIdle(businessName, idleMessage);
        // More than six names is accepted; only the first six are used, through each row's index.
        if (words.Products.Count < Rows.Length)
            throw new ArgumentException("A sample sale needs six product names.", nameof(words));

        var zero = Money.Zero(currency);
        var lines = new List<CustomerDisplayLine>(Rows.Length);
        // All four running sums start at zero in the same currency, so the additions below never
        // mix currencies.
        var exclusiveSum = zero;
        var taxSum = zero;
        var discountSum = zero;
        var subtotalSum = zero;
        foreach (var (index, qty, unitInclusive, discount, decimals, code) in Rows)
        {
            var unit = Unit.CreateBase(code, decimals);
            var unitPrice = Money.FromDecimal(unitInclusive, currency);
            // The gross line amount is rounded to the currency's decimal places; for example, 1.5
            // kg at 240 comes to 360.
            var lineSubtotal = Money.FromDecimal(Math.Round(qty * unitInclusive, currency.DecimalPlaces, MidpointRounding.AwayFromZero), currency);
            // The discount is held as a negative amount, so adding it to the subtotal lowers the
            // line; for example, 2950 with a discount of 150 gives 2800.
            var lineDiscount = discount == 0m ? zero : -Money.FromDecimal(discount, currency);
            var lineIncluded = lineSubtotal + lineDiscount;
            // Tax is taken out of a tax-inclusive amount at 18/118; for example, 2800 yields
            // 427.12 at two decimals.
            var lineTax = Money.FromDecimal(Math.Round(lineIncluded.ToDecimal() * TaxPercent / (100 + TaxPercent), currency.DecimalPlaces, MidpointRounding.AwayFromZero), currency);
            var product = words.Products[index];
            // Only a row with unit decimals above zero, here the kg row, is flagged as measurable.
            lines.Add(new CustomerDisplayLine(product, Quantity.FromDecimal(qty, unit), unitPrice, lineIncluded, decimals > 0)
            {
                Discount = lineDiscount.IsZero ? null : lineDiscount,
                Tax = lineTax,
                AmountBeforeDiscount = lineSubtotal,
                AmountAfterDiscount = lineIncluded,
                Initials = product.Length >= 2 ? product[..2].ToUpperInvariant() : product,
                TileColour = SampleColours[index % SampleColours.Length],
            });
            // The exclusive sum takes the gross line less its tax, and the discount total goes to
            // Compute on its own.
            exclusiveSum = exclusiveSum + (lineSubtotal - lineTax);
            taxSum = taxSum + lineTax;
            discountSum = discountSum + lineDiscount;
            subtotalSum = subtotalSum + lineSubtotal;
        }

        var totals = DocumentTotals.Compute(
            exclusiveSum, taxSum, RoundingMode.None, discountSum, null, null, null);

        var frame = new CustomerDisplayFrame
        {
            Kind = CustomerDisplayFrameKind.Cart,
            BusinessName = businessName,
            IdleMessage = idleMessage,
            Lines = lines,
            MostRecentLineIndex = lines.Count - 1,
            Totals = totals,
            Subtotal = subtotalSum,
            Discounts = discountSum.IsZero ? null : discountSum,
            Tax = taxSum,
            TaxIncluded = true,
            Savings = discountSum.IsZero ? null : -discountSum,
            ItemCount = lines.Count,
            CustomerFirstName = words.Customer,
            CustomerMobileLast3 = "421",
        };

        var total = totals.Total;
        // Half the total, rounded down to a whole hundred; a total of 7570 gives 3700, which
        // leaves 3870 for cash.
        var half = Money.FromDecimal(Math.Floor(total.ToDecimal() / 2m / 100m) * 100m, currency);
        // Kinds other than Tender and Completed get the cart frame unchanged.
        return kind switch
        {
            CustomerDisplayFrameKind.Tender => frame with
            {
                Kind = CustomerDisplayFrameKind.Tender,
                Tender = new CustomerDisplayTender(
                    BalanceDue: totals.Total - half,
                    Paid:
                    [
                        new CustomerDisplayPaid(words.Wallet, half),
                    ],
                    PayingNow: words.Cash,
                    Received: totals.Total - half,
                    ChangeDue: null),
            },
            CustomerDisplayFrameKind.Completed => frame with
            {
                Kind = CustomerDisplayFrameKind.Completed,
                Completed = new CustomerDisplayCompleted(
                    ChangeDue: Money.FromDecimal(Math.Ceiling((totals.Total - half).ToDecimal() / 100m) * 100m, currency)
                        - (totals.Total - half),
                    Received:
                    [
                        new CustomerDisplayPaid(words.Wallet, half),
                        new CustomerDisplayPaid(
                            words.Cash,
                            Money.FromDecimal(Math.Ceiling((totals.Total - half).ToDecimal() / 100m) * 100m, currency)),
                    ],
                    SaleNumber: words.SaleNumber,
                    At: now),
            },
            _ => frame,
        };
    }

    private const decimal TaxPercent = 18m;

    private static readonly string[] SampleColours = ["amber", "red", "lime", "cyan", "blue", "violet"];

    /// <summary>
    /// Product index, quantity, unit price including tax, line discount, unit decimals, and unit code.
    /// </summary>
    private static readonly (int Product, decimal Quantity, decimal UnitInclusive, decimal Discount, int Decimals, string Code)[] Rows =
    [
        (0, 2m, 360m, 0m, 0, "pc"),
        (1, 1m, 2950m, 150m, 0, "pc"),
        (2, 1.5m, 240m, 0m, 3, "kg"),
        (3, 6m, 290m, 60m, 0, "pc"),
        (4, 1m, 1650m, 0m, 0, "pc"),
        (5, 3m, 120m, 0m, 0, "pc"),
    ];
}
