/*
 * Builds a demonstration receipt for the receipt designer from a canned sale chosen by content
 * kind: clothing, pharmacy, mobile, or a grocery default. Each case supplies its lines, a parallel
 * array of gross amounts with their tax facts, and the cash handed over. The method then restates
 * taxed lines on their pre-tax base, folds subtotal and tax into document totals, records one cash
 * payment, lets any trade-ins reduce the amount due, and works out the change. Language, currency,
 * clock, settings and the signed-in user all come from the enclosing host, so the sample follows
 * the shop's own configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Application.Settings;
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// The receipt pipeline fed a canned sale rather than one read back, with nothing of a
    /// real shop on it.
    /// </summary>
    private sealed partial class ReceiptDesignContext : IReceiptDesignContext
    {
        /// <summary>
        /// In every case the lines array and the taxByRate array must have the same length and
        /// order, because the restatement below pairs them by index. A taxed entry's base and tax
        /// must also add up to its gross amount, as 2711.86 + 488.14 = 3200 does for the kurta.
        /// </summary>
        private FinalisedDocumentReceipt Sample(ReceiptContent content)
        {
            // Item names, the payment label and the document number are all taken from the primary
            // document language, so the sample prints in it.
            var language = host.documentLanguages.Resolve().Primary;
            var currency = host.BaseCurrency;

            // The rice line uses the kilogram unit, so the grocer's sample shows a weighed
            // quantity beside the counted pieces.
            var piece = Unit.CreateBase("piece", 0);
            var kilogram = Unit.CreateBase("kg", 3);

            (FinalisedReceiptLine[] lines, (Money line, IReadOnlyList<SaleLineTaxFact> tax)[] taxByRate, decimal paid) sample =
                content switch
                {
                    // The clothier's bill, each article with its SKU.
                    ReceiptContent.Clothing =>
                    (
                        [
                            Line(ReceiptDesignPrintingKeys.SampleItemKurta, 1, 3200m, piece, sku: "KRT-CTN-BL-M", mrp: 3500m, tax: 18m),
                            Line(ReceiptDesignPrintingKeys.SampleItemDupatta, 1, 1100m, piece, sku: "DPT-LWN-TL", tax: 18m),
                        ],
                        [
                            host.SampleTaxedAmount(3200m, 18m, 2711.86m, 488.14m, currency),
                            host.SampleTaxedAmount(1100m, 18m, 932.20m, 167.80m, currency),
                        ], 5000m),

                    // The chemist's sheet, every line with its batch.
                    ReceiptContent.Pharmacy =>
                    (
                        [
                            Line(ReceiptDesignPrintingKeys.SampleItemTablets, 2, 36m, piece, batch: "B-24117"),
                            Line(ReceiptDesignPrintingKeys.SampleItemCapsules, 1, 612m, piece, batch: "B-23988", mrp: 650m),
                            Line(ReceiptDesignPrintingKeys.SampleItemSachet, 3, 35m, piece, batch: "B-24052"),
                        ],
                        [
                            (Money(72m), Array.Empty<SaleLineTaxFact>()),
                            (Money(612m), Array.Empty<SaleLineTaxFact>()),
                            (Money(105m), Array.Empty<SaleLineTaxFact>()),
                        ], 1000m),

                    // Phones and what was bought with them.
                    ReceiptContent.Mobile =>
                    (
                        [
                            Line(ReceiptDesignPrintingKeys.SampleItemPhone, 1, 54999m, piece, imei: "356938035643791",
                                warranty: 12),
                            Line(ReceiptDesignPrintingKeys.SampleItemProtector, 1, 800m, piece),
                        ],
                        [
                            (Money(54999m), Array.Empty<SaleLineTaxFact>()),
                            (Money(800m), Array.Empty<SaleLineTaxFact>()),
                        ], 60000m),

                    // The grocer's bill, where one unit is a weight.
                    _ =>
                    (
                        [
                            Line(ReceiptDesignPrintingKeys.SampleItemMilk, 2, 235m, piece, tax: 18m),
                            Line(ReceiptDesignPrintingKeys.SampleItemTea, 1, 616m, piece, mrp: 650m, tax: 18m),
                            Line(ReceiptDesignPrintingKeys.SampleItemRice, 2, 285m, kilogram),
                        ],
                        [
                            host.SampleTaxedAmount(470m, 18m, 398.30m, 71.70m, currency),
                            host.SampleTaxedAmount(616m, 18m, 522.03m, 93.97m, currency),
                            (Money(570m), Array.Empty<SaleLineTaxFact>()),
                        ], 2000m),
                };

            // A taxed line prints its amount before tax (the base its rate is on), at the price on that footing, so the
            // lines add up to the Subtotal as a sale's do.
            var lines = sample.lines.Select((line, index) => sample.taxByRate[index].tax is [var fact]
                ? line with { UnitPrice = FinalisedReceiptLine.PriceOf(line.UnitPrice, line.Quantity, fact.Base), LineTotal = fact.Base }
                : line).ToArray();
            var taxByRate = sample.taxByRate;
            // The subtotal sums gross line amounts, so the tax is backed out before Compute. For
            // clothing, 3200 + 1100 = 4300, less 488.14 + 167.80 = 655.94, passes a net of
            // 3644.06. Pharmacy and mobile have no facts, so their tax is zero.
            var subtotal = taxByRate.Aggregate(Money(0m), (sum, line) => sum + line.line);
            var tax = taxByRate.SelectMany(line => line.tax).Aggregate(Money(0m), (sum, fact) => sum + fact.Tax);
            var totals = DocumentTotals.Compute(subtotal - tax, tax);

            var paid = Money(sample.paid);
            var now = host.Clock.Effective;

            // A single cash payment covers the whole total and opens the drawer. This list is also
            // handed to SampleTradeIns below.
            var payments = new List<FinalisedReceiptPayment>(1)
            {
                new("cash", language.Text(ReceiptDesignPrintingKeys.SampleItemPayment), totals.Total, OpensDrawer: true,
                    IsGiftVoucher: false),
            };

            // The business country is read in this context's Scope and passed with the lines to
            // SampleTradeIns. Whether trade-ins appear therefore depends on that setting and on
            // the chosen sample.
            var country = host.Settings.Effective(SettingsCatalog.BusinessCountry, Scope).Value;
            var tradeIns = SampleTradeIns(lines, country, currency, payments,
                language.Text(ReceiptDesignPrintingKeys.SampleItemTradeIn),
                language.Text(ReceiptDesignPrintingKeys.SampleTradeInNote));

            // Each trade-in's value lowers what the customer still owes. With no trade-ins, due
            // stays equal to totals.Total.
            var due = tradeIns.Aggregate(totals.Total,
                (due, trade) => due - trade.Value);
            // Once any trade-in is present, the tendered amount becomes 45000 regardless of the
            // case's own figure, and ChangeDue below is taken from that.
            if (tradeIns.Count > 0) paid = Money(45000m);

            // The receipt carries an empty id, and its number is the localised sample text.
            // TaxByRate stays null when no line has tax facts, as with the pharmacy and mobile
            // samples. The cashier name is filled only when a user is signed in.
            var sale = new FinalisedDocumentReceipt(
                Guid.Empty,
                NumberedDocumentType.Sale,
                language.Text(ReceiptDesignPrintingKeys.SampleItemNumber),
                DateOnly.FromDateTime(now.LocalDateTime),
                totals,
                [.. lines],
                payments)
            {
                TradeIns = tradeIns,
                IssuedAt = now,
                CashierDisplayName = host.Permissions.UserUid is { } cashier ? host.DisplayNameOf(cashier) : null,
                AmountTendered = paid,
                ChangeDue = paid - due,
                TaxByRate = taxByRate.Any(line => line.tax.Count > 0)
                    ? TaxByRateBreakdown.Group(taxByRate, tax)
                    : null,
            };
            return sale;

            // Every amount in the sample goes through this helper, so all are in the host's base
            // currency.
            Money Money(decimal amount) => TalroVia.Core.Monetary.Money.FromDecimal(amount, currency);

            // The line total is price times quantity, as milk's 2 × 235 = 470 matches its gross
            // entry. A tax percent becomes a scaled rate, or null when there is none. When the MRP
            // is above the price, the difference times quantity fills two fields, as 3500 − 3200 =
            // 300 for the kurta. An MRP at or below the price leaves both fields null.
            FinalisedReceiptLine Line(ResourceKey name, int quantity,
                decimal price, Unit unit, string batch = "", string sku = "", string imei = "",
                int? warranty = null, decimal? mrp = null, decimal? tax = null) =>
                new(language.Text(name), null,
                    Quantity.FromDecimal(quantity, unit),
                    Money(price), Money(price * quantity),
                    batch, sku, imei, "",
                    warranty,
                    null, false,
                    SampleProduct(language.Text(name)),
                    "", tax is null ? null : TaxRate.FromPercent(tax.Value).ScaledRate, "", null, null,
                    mrp is null ? null : Money(mrp.Value),
                    mrp is null || mrp.Value <= price
                        ? null : Money((mrp.Value - price) * quantity),
                    mrp is null || mrp.Value <= price
                        ? null : Money((mrp.Value - price) * quantity),
                    null);
        }
    }
}
