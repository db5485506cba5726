namespace TalroVia.Application.Sales;

using System.Collections.Immutable;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

/// <summary>
/// Composes the printed facts of a sale.
/// </summary>
public static class SaleReceipts
{
    /// <summary>
    /// An unpaid bill — the cashier's table bill. The slip shows what the buyer goes away with in exactly the layout of the paid
    /// receipt: the per-rate tax summary, the MRP-savings line, every discount the engines produced, so the owner sees one receipt
    /// language for every printed document. It marks itself as a bill and carries the cart's token instead of a document number: a bill
    /// is not a sale, and the first number of the real sale's own series is not this cart's. The engines run for real, so the printed
    /// subtotals and tax are not an estimate of what will be charged, they are what later will be.
    /// </summary>
    public static FinalisedDocumentReceipt UnpaidBill(
        SalesCart cart, string token, DateOnly businessDay, DateTimeOffset issuedAt, string cashierName)
    {
        ArgumentNullException.ThrowIfNull(cart);
        // The token stands in for the document number on the bill, so it cannot be empty.
        ArgumentException.ThrowIfNullOrEmpty(token);
        ArgumentNullException.ThrowIfNull(cashierName);
        // A bill with no lines would print totals with nothing behind them. This check also keeps
        // the per-line loops below from producing an empty slip.
        if (cart.IsEmpty)
        {
            throw new ArgumentException("An empty cart has nothing to bill.", nameof(cart));
        }

        var lines = cart.DraftLines();
        var receiptLines = new FinalisedReceiptLine[lines.Count];
        var invoiceDiscount = Money.Zero(cart.Totals.Currency);
        var groupDiscount = Money.Zero(cart.Totals.Currency);
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // On the bill, the MRP always comes from the line's own input, since there is no
            // booked result to carry stored caps.
            var unitMrp = MrpCeiling.Positive(line.Input.Mrp);
            receiptLines[index] = new FinalisedReceiptLine(
                line.Input.ProductName, null,
                line.Input.Quantity, FinalisedReceiptLine.PriceOf(line.Input.UnitPrice, line.Input.Quantity, line.Calculated.Net), line.Calculated.Net,
                line.Input.BatchNo, line.Input.Sku, line.Input.SerialNo, line.Input.Imei2, line.Input.WarrantyMonths, line.Input.BatchUid, line.InPack,
                ProductUid: line.Input.ProductUid, BatchUid: "",
                TaxRateScaled: TaxRateOf(line), PromotionName: PromotionNameOf(line),
                PromotionDiscount: line.Calculated.PromotionDiscount,
                Facts: UnitFactsOf(line.Input),
                UnitMrp: unitMrp,
                MrpSaving: MrpSavings.LineSaving(
                    unitMrp,
                    line.Input.Quantity,
                    line.Calculated.GrossBeforeInvoiceDiscount ?? line.Calculated.Gross,
                    cart.RoundingMode),
                ExtraSavingAmount: MrpSavings.Extra(
                    MrpSavings.LineSaving(
                        unitMrp,
                        line.Input.Quantity,
                        line.Calculated.GrossBeforeInvoiceDiscount ?? line.Calculated.Gross,
                        cart.RoundingMode),
                    line.Calculated.Discount,
                    line.Calculated.InvoiceDiscount),
                OwnDiscount: MrpSavings.OwnDiscount(
                    line.Calculated.Discount,
                    line.Calculated.InvoiceDiscount));
            // The invoice and group discounts are summed here in the same pass as the lines,
            // unlike For, which sums them in separate helpers.
            invoiceDiscount += line.Calculated.InvoiceDiscount;
            groupDiscount += line.Calculated.GroupDiscount;
        }

        return new FinalisedDocumentReceipt(
            documentUid: Guid.Empty,
            documentType: NumberedDocumentType.CashSale,
            businessNumber: token,
            businessDay: businessDay,
            totals: cart.Totals,
            lines: receiptLines,
            payments: [])
        {
            IsUnpaidBill = true,
            InvoiceDiscount = invoiceDiscount,
            GroupDiscount = groupDiscount,
            PromotionDiscount = cart.PromotionDiscount,
            GroupName = cart.CustomerGroup.GroupName,
            GroupDiscountScaledPercentage = cart.CustomerGroup.ScaledPercentage,
            TaxByRate = TaxByRateOf(lines, cart.Totals.Taxes),
            CustomerDisplayName = cart.CustomerDisplayName.Length > 0 ? cart.CustomerDisplayName : null,
            IssuedAt = issuedAt,
            CashierDisplayName = cashierName.Length > 0 ? cashierName : null,
            Outstanding = cart.Totals.Total,
        };
    }

    /// <summary>
    /// The printed view of a finalised sale, composed from the draft that was keyed in and the number it was booked under.
    /// </summary>
    public static FinalisedDocumentReceipt For(SaleDraft draft, SaleFinalisationResult result)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Printing happens only once a document exists and its identity was captured.
        if (!result.HasPrintableDocument)
        {
            // Composing a receipt for a refusal put a printed sale in the customer's hand with nothing behind it. An
            // unreadable document's identity was never captured, so its receipt carried a blank invoice number. Either way there is no
            // document to be printed.
            throw new ArgumentException(
                "A receipt is only composed for a document that exists and can be identified. Composing one for a refusal would put a "
                + "printed sale in a customer's hand with nothing behind it (POS-219); composing one for an unreadable document would put "
                + "a blank invoice number on it (POS-220).",
                nameof(result));
        }

        var lines = new FinalisedReceiptLine[draft.Lines.Count];
        for (var index = 0; index < draft.Lines.Count; index++)
        {
            var line = draft.Lines[index];
            // The MRP is what the receipt saves the buyer against. It is the stored cap the result carries for each
            // line; where `result.LineMrps` holds none for this line, the line's own MRP is the fallback.
            var unitMrp = index < result.LineMrps.Count ? result.LineMrps[index] : MrpCeiling.Positive(line.Input.Mrp);
            lines[index] = new FinalisedReceiptLine(
                line.Input.ProductName,
                null,
                line.Input.Quantity,
                FinalisedReceiptLine.PriceOf(line.Input.UnitPrice, line.Input.Quantity, line.Calculated.Net),
                line.Calculated.Net,
                line.Input.BatchNo,
                line.Input.Sku,
                line.Input.SerialNo,
                line.Input.Imei2,
                line.Input.WarrantyMonths,
                line.Input.BatchUid,
                line.InPack,
                ProductUid: line.Input.ProductUid,
                BatchUid: string.Empty,
                TaxRateScaled: TaxRateOf(line),
                PromotionName: PromotionNameOf(line),
                PromotionDiscount: line.Calculated.PromotionDiscount,
                Facts: UnitFactsOf(line.Input),
                UnitMrp: unitMrp,
                MrpSaving: MrpSavings.LineSaving(
                    unitMrp,
                    line.Input.Quantity,
                    line.Calculated.GrossBeforeInvoiceDiscount ?? line.Calculated.Gross,
                    draft.Totals.Mode),
                ExtraSavingAmount: MrpSavings.Extra(
                    MrpSavings.LineSaving(
                        unitMrp,
                        line.Input.Quantity,
                        line.Calculated.GrossBeforeInvoiceDiscount ?? line.Calculated.Gross,
                        draft.Totals.Mode),
                    line.Calculated.Discount,
                    line.Calculated.InvoiceDiscount),
                OwnDiscount: MrpSavings.OwnDiscount(
                    line.Calculated.Discount,
                    line.Calculated.InvoiceDiscount));
        }

        var payments = new FinalisedReceiptPayment[draft.Payment.Lines.Count];
        for (var index = 0; index < draft.Payment.Lines.Count; index++)
        {
            var line = draft.Payment.Lines[index];
            payments[index] = new FinalisedReceiptPayment(
                line.MethodUid.ToString(),
                line.MethodName,
                line.Amount,
                line.OpensDrawer,
                line.MethodClass == Domain.Payments.PaymentBehaviourClass.GiftVoucher);
        }

        var printed = new FinalisedDocumentReceipt(
            documentUid: result.DocumentUid,
            documentType: NumberedDocumentType.CashSale,
            businessNumber: result.BusinessNumber,
            businessDay: result.BusinessDay,
            totals: draft.Totals,
            lines: lines,
            payments: payments)
        {
            InvoiceDiscount = BillDiscount(draft),
            TaxByRate = TaxByRateOf(draft),
            StoreCreditUses = draft.StoreCreditVoucherUses,
            TradeIns = TradeInsOf(draft),
            Payouts = PayoutsOf(draft),
            GroupDiscount = GroupDiscountOf(draft),
            GroupName = draft.CustomerGroup.GroupName,
            GroupDiscountScaledPercentage = draft.CustomerGroup.ScaledPercentage,
            PromotionDiscount = PromotionDiscountOf(draft.Lines),
            CustomerDisplayName = draft.CustomerName.Length > 0 ? draft.CustomerName : null,
            // A default timestamp means no issue time was recorded, so it prints as absent, not as the
            // minimum date.
            IssuedAt = result.IssuedAt == default ? null : result.IssuedAt,
            CashierDisplayName = draft.CashierName.Length > 0 ? draft.CashierName : null,
            AmountTendered = TenderedOf(draft.Payment),
            ChangeDue = draft.Payment.ChangeGiven,
            // What the sale leaves on the customer's account: its customer-credit lines.
            Outstanding = draft.Payment.Lines.Where(line => line.MethodClass == Domain.Payments.PaymentBehaviourClass.Credit)
                .Aggregate(Money.Zero(draft.Totals.Total.Currency), (sum, line) => sum + line.Amount) is { ScaledUnits: > 0 } credit ? credit : null,
            // Returned goods appear only when the sale settled an exchange.
            Returned = draft.Exchange is not { } exchange ? null : ReturnedGoods.Of(exchange.Document, exchange.Settlement),
        };
        return printed;
    }
    /// <summary>The line's sellable unit facts as the value they print as, or null when the line sold no identified unit.</summary>
    private static UnitFactsCopy? UnitFactsOf(CartLineInput input)
    {
        // No device record and no serial means no identified unit, so nothing prints. A serial
        // alone is enough to print a facts block with every device field empty.
        if (input.Device is null && input.SerialNo.Length == 0)
        {
            return null;
        }
        var codes = new List<DeviceCode>();
        // Only a device with at least one stored code supplies the codes. A device with an empty
        // code list falls through to the hand-keyed serial and second IMEI, the same as a line
        // with no device record.
        if (input.Device is { Codes: { Count: > 0 } stored })
        {
            codes.AddRange(stored.Select(code => new DeviceCode(code.Code, (DeviceCodeKind)code.Kind)));
        }
        else
        {
            // Codes keyed by hand: the line's serial and second IMEI columns hold the values, and each code's kind is read
            // from the code itself.
            foreach (var fallback in new[] { input.SerialNo, input.Imei2 }.Where(text => text.Length > 0))
            {
                codes.Add(new DeviceCode(fallback, DeviceCodes.KindOf(fallback)));
            }
        }
        var device = input.Device;
        return new UnitFactsCopy(
            (DeviceCondition?)device?.Condition,
            device?.BatteryHealthPercent,
            device?.BatteryCycleCount,
            device?.Note ?? string.Empty,
            device?.CarrierLocked,
            device?.PtaApproved,
            codes);
    }

    /// <summary>The invoice discount the operator typed before finalising, the only discount that lives on the bill rather than in a line.</summary>
    private static Money BillDiscount(SaleDraft draft)
    {
        var discount = Money.Zero(draft.Currency);
        foreach (var line in draft.Lines)
        {
            discount += line.Calculated.InvoiceDiscount;
        }

        return discount;
    }

    /// <summary>
    /// The trades taken at this sale, as the paper carries them: the product, one identifying code, the condition and the
    /// value it was accepted at.
    /// </summary>
    private static IReadOnlyList<FinalisedTradeIn> TradeInsOf(SaleDraft draft)
    {
        var trades = new List<FinalisedTradeIn>();
        trades.AddRange(draft.TradeIns.Select(trade =>
        {
            // One line's effective facts, so the printed condition is exactly what was valued (`DeviceUnitEntry`).
            var unit = trade.Entry.Device;
            // Only one code per traded unit goes on paper, chosen by FinalisedTradeIn.
            var (kind, code) = FinalisedTradeIn.OneCodeOf(unit.Codes);
            return new FinalisedTradeIn(
                trade.Entry.ProductName,
                kind,
                code,
                unit.Condition,
                trade.Entry.Value,
                FinalisedTradeIn.FactsForPaper(new UnitFactsCopy(
                    unit.Condition,
                    unit.BatteryHealthPercent,
                    unit.BatteryCycleCount,
                    (unit.ConditionNote ?? string.Empty).Trim(),
                    unit.Facts?.CarrierLocked,
                    unit.Facts?.PtaApproved,
                    unit.Codes)));
        }));
        return trades;
    }

    /// <summary>
    /// What was handed back over the counter for trades, by the method that paid it. Payouts of nothing, or without a method, are left
    /// out, and the rest are summed per method name.
    /// </summary>
    private static IReadOnlyList<FinalisedPayout> PayoutsOf(SaleDraft draft)
    {
        var payouts = new List<FinalisedPayout>();
        payouts.AddRange(from trade in draft.TradeIns
                         where trade.Payout.ScaledUnits > 0 && trade.PayoutMethod is not null
                         group trade by trade.PayoutMethod!.MethodName into byMethod
                         select new FinalisedPayout(
                             byMethod.Key,
                             byMethod.Aggregate(Money.Zero(draft.Currency), (sum, trade) => sum + trade.Payout)));
        return payouts;
    }

    /// <summary>
    /// The per-rate tax summary at finalisation, from the draft lines' own tax split.
    /// </summary>
    private static IReadOnlyList<FinalisedTaxRate> TaxByRateOf(SaleDraft draft)
    {
        return TaxByRateOf(draft.Lines, draft.Totals.Taxes);
    }

    private static IReadOnlyList<FinalisedTaxRate> TaxByRateOf(
        IReadOnlyList<SaleDraftLine> lines,
        Money taxes)
    {
        // Each line contributes its gross and one fact per tax component. Grouping by rate happens
        // downstream against the document's total tax.
        return TaxByRateBreakdown.Group(lines.Select(line =>
        {
            var gross = line.Calculated.Gross;
            var facts = new List<SaleLineTaxFact>();
            facts.AddRange(line.Input.TaxComponentRates.Select((rate, index) => new SaleLineTaxFact(
                string.Empty,
                rate,
                line.Calculated.Net + line.Calculated.Discount,
                line.Calculated.ComponentTax[index])));
            IReadOnlyList<SaleLineTaxFact> taxFacts = [.. facts];
            return (gross, taxFacts);
        }), taxes);
    }

    /// <summary>The promotion a line actually took, by name, for the paper line; empty when the line held none.</summary>
    private static string PromotionNameOf(SaleDraftLine line)
    {
        return line.Calculated.PromotionOutcome == PromotionOutcome.Applied
            ? line.Input.Promotion?.Name ?? string.Empty
            : string.Empty;
    }

    /// <summary>What the promotions took off the proceeds at finalisation, summed over the lines.</summary>
    private static Money PromotionDiscountOf(IReadOnlyList<SaleDraftLine> lines)
    {
        // The currency is taken from the first line, so this throws on an empty line list. The
        // caller relies on a finalised draft always holding at least one line.
        var total = Money.Zero(lines[0].Calculated.Gross.Currency);
        foreach (var line in lines)
        {
            total += line.Calculated.PromotionDiscount;
        }

        return total;
    }

    /// <summary>What the customer's group took off the proceeds at finalisation, summed over the lines.</summary>
    private static Money GroupDiscountOf(SaleDraft draft)
    {
        var total = Money.Zero(draft.Currency);
        foreach (var line in draft.Lines)
        {
            total += line.Calculated.GroupDiscount;
        }

        return total;
    }

    /// <summary>
    /// Cash tendered greater than the settled total (the overpayment behind the CHANGE line) is what the receipt shows as TENDERED;
    /// `null` when the payment was exact.
    /// </summary>
    private static Money? TenderedOf(PaymentComposition payment)
    {
        var tendered = Money.Zero(payment.Totals.Currency);
        foreach (var line in payment.Lines)
        {
            tendered += line.Tendered;
        }

        // This compares the summed tendered money with the settled amount. If tendered is 1000
        // against 1000 settled, TENDERED is left off; if it is 1500, the receipt prints 1500 and
        // the change line carries the difference.
        return tendered == payment.Settled ? null : tendered;
    }

    /// <summary>An informational detail of the receipt line only; tax amounts come from the per-rate breakdown, never from this sum.</summary>
    private static long TaxRateOf(SaleDraftLine line)
    {
        // Component rates are added together, so two components of 5 and 12 scaled units show a
        // combined 17. This figure is for display only.
        long total = 0;
        foreach (var rate in line.Input.TaxComponentRates)
        {
            total += rate.ScaledRate;
        }

        return total;
    }
}
