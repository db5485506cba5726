/*
 * Handles the Sales screen's line and bill edits: stepped or typed quantities, unit or whole-line
 * price overrides, line discounts and invoice discounts. Each entry point reads the selected line,
 * opens a screen prompt and hands it a callback. The callback parses the typed text, takes an
 * actor from Permissions.BeginActionAs and sends a request through one of the CartLineEditors
 * guards. The verdict and outcome that come back are turned into screen messages. Undo entries are
 * recorded only after an Applied or LineRemoved outcome. The approval and below-minimum paths ask
 * a further question, then send the request to the same editor again.
 */
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>The Sales screen's cart-line editing callbacks: quantity, price,
/// line-discount and invoice-discount prompts, each change going through the
/// guarded editors, recorded as an undoable entry when it takes, and every
/// refusal said on the screen.</summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Sends a signed quantity change for the selected line through the quantity editor. For
    /// example, a line of 3 with delta 2 records an undo entry from 3 to 5; a removal records the
    /// line and its old position instead.
    /// </summary>
    private async Task AdjustSelectedLineAsync(SalesViewModel screen, SalesCart cart, CartLineEditors editors, decimal delta)
    {
        var line = SelectedLine(cart);
        if (line is null) return;
        // Captured before the edit because a removed line has no index afterwards, and the removal
        // undo entry needs it to put the line back in place.
        var index = cart.IndexOf(line.Id);
        var before = line.Quantity.ToDecimal();
        var actor = Permissions.BeginActionAs();
        var outcome = await editors.Quantity.InvokeAsync(actor,
            new CartQuantityStep(line.Id, delta, null));
        // Any verdict other than Executed ends the step without a message from this method.
        if (outcome.Verdict != GuardVerdict.Executed) return;
        var result = outcome.Result;
        // The result of the approval path replaces the refusal and goes through the same switch,
        // so an approved change is recorded like a direct one.
        if (result.Outcome == CartOperationOutcome.RefusedNeedsApproval)
            result = await PermittedLineEdit(actor, screen, line, delta, result, editors);
        // Outcomes not listed here change nothing on the screen.
        switch (result.Outcome)
        {
            case CartOperationOutcome.Applied:
                screen.RecordUndoable(new ChangeQuantityUndoEntry(cart, line.Id, before, before + delta));
                SayBillDiscountDroppedIfAny(screen, result);
                SayFloorHoldsIfAny(screen, result);
                break;
            case CartOperationOutcome.LineRemoved:
                screen.RecordUndoable(new RemoveLineUndoEntry(cart, line, index));
                SayBillDiscountDroppedIfAny(screen, result);
                break;
            case CartOperationOutcome.RefusedNegativeStock:
                screen.SayStockRefusal(line.ProductName, result.AvailableQuantity,
                    result.RequiredQuantity, result.AvailableBreakdown);
                break;
            case CartOperationOutcome.RefusedBatchShort:
                // A batch shortfall names the line's batch instead of a stock breakdown.
                screen.SayStockRefusal(line.ProductName, result.AvailableQuantity, result.RequiredQuantity, batch: line.BatchNo);
                break;
            case CartOperationOutcome.RefusedDeviceIsOne:
                screen.SayDeviceIsOne(line.ProductName);
                break;
            // Both bill-discount refusals share one message.
            case CartOperationOutcome.RefusedDiscountExceedsBill:
            case CartOperationOutcome.RefusedNothingDiscountable:
                screen.SayBillDiscountBlocksChange();
                break;
        }
    }

    /// <summary>
    /// The callback captures the line as it stood when the prompt opened, so its unit price later
    /// serves as the before price for the undo entry.
    /// </summary>
    private void OpenPricePrompt(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        var line = SelectedLine(cart);
        if (line is null) return;
        if (!PriceChangeAllowedFor(line.ProductUid))
        {
            screen.SayPriceChangeNotAllowed(line.ProductName);
            return;
        }
        screen.OpenPricePrompt(line.ProductName, SalesText.Amount(FormatterNow(), line.UnitPrice),
            (typed, isTotal) => ApplyPriceOverrideAsync(screen, cart, editors, line, typed, isTotal));
    }

    /// <summary>The product's price-change flag governs both the prompt's opening
    /// and the recheck when the typed price is applied. Unknown products
    /// permit.</summary>
    private bool PriceChangeAllowedFor(Guid productUid) =>
        Products.Find(productUid)?.PriceChangeAllowed != false;

    /// <summary>
    /// Accepts only a non-negative invariant-culture decimal without sign or thousands separators;
    /// a refusal leaves the prompt open for another try.
    /// </summary>
    private async Task ApplyPriceOverrideAsync(SalesViewModel screen, SalesCart cart, CartLineEditors editors,
        CartLineInput line, string typed, bool isTotal)
    {
        if (!decimal.TryParse(typed, System.Globalization.NumberStyles.AllowLeadingWhite
                    | System.Globalization.NumberStyles.AllowTrailingWhite
                    | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var typedValue) || typedValue < 0)
        {
            screen.ShowPriceRefusal();
            return;
        }
        var price = Money.FromDecimal(typedValue, BaseCurrency);
        // A total is spread over the quantity: 300 typed for a quantity of 4 gives a unit price of
        // 75. A zero or negative quantity is refused rather than divided by.
        if (isTotal)
        {
            var quantity = line.Quantity.ToDecimal();
            if (quantity <= 0)
            {
                screen.ShowPriceRefusal();
                return;
            }
            price = price.Divide(quantity);
        }
        // The deviation: the unit price change times the whole quantity, counted
        // as at least one.
        var newPriceUnits = price.ScaledUnits;
        var priceChange = newPriceUnits - line.UnitPrice.ScaledUnits;
        // Example: a unit change of -500 scaled units on a quantity of 2.5 truncates to 2, giving
        // 1000; on a quantity of 0.5 the floor of one gives 500.
        var deviation = Math.Abs(priceChange * (long)decimal.Truncate(Math.Max(1, line.Quantity.ToDecimal())));
        var actor = Permissions.BeginActionAs();
        // The flag may have changed while the prompt stood open.
        if (!PriceChangeAllowedFor(line.ProductUid))
        {
            screen.ClosePricePrompt();
            screen.SayPriceChangeNotAllowed(line.ProductName);
            return;
        }
        // Read before the edit so the undo entry can restore the approver the line had. The cart's
        // current line is preferred over the captured one.
        Guid? approverBefore = cart.Find(line.Id)?.BelowMinimumApproverUid ?? line.BelowMinimumApproverUid;
        var outcome = await editors.Price.InvokeAsync(actor, new LinePriceOverride(line.Id, price, deviation));
        Guid? belowMinimumApprover = null;
        BelowMinimumNotice? soldAtMinimum = null;
        // Only a below-minimum refusal that carries its notice leads to the question. Other
        // refusals fall through to the switch below.
        if (outcome.Verdict == GuardVerdict.Executed &&
            outcome.Result.Outcome == CartOperationOutcome.RefusedBelowMinimumPrice &&
            outcome.Result.BelowMinimum is { } minimumNotice)
        {
            var decision = await AskBelowMinimumAsync(screen, actor, line, minimumNotice,
                Application.Security.Permissions.SalesChangePrice);
            // Authorised sends the same price again, now carrying the approver's id.
            if (decision.Choice == BelowMinimumChoice.Authorised)
            {
                belowMinimumApprover = decision.ApproverUid;
                outcome = await editors.Price.InvokeAsync(actor,
                    new LinePriceOverride(line.Id, price, deviation, null, belowMinimumApprover));
            }
            else if (decision.Choice == BelowMinimumChoice.AtMinimum)
            {
                // AtMinimum swaps the typed price for the unit minimum. Both the undo entry and
                // the sold-at-minimum message below use this price.
                price = minimumNotice.UnitMinimum;
                soldAtMinimum = minimumNotice;
                outcome = await editors.Price.InvokeAsync(actor,
                    new LinePriceOverride(line.Id, price, deviation));
                // Still below the minimum with a line discount standing: lift the
                // discount, record it as undoable, and apply the minimum again.
                if (outcome.Verdict == GuardVerdict.Executed &&
                    outcome.Result.Outcome == CartOperationOutcome.RefusedBelowMinimumPrice &&
                    cart.Find(line.Id) is { } discounted && !discounted.Discount.IsNone)
                {
                    // A line discount of None with zero deviation lifts the standing discount.
                    var lift = await editors.Discount.InvokeAsync(actor,
                        new LineDiscountRequest(line.Id, ManualDiscount.None, 0));
                    if (lift.Verdict == GuardVerdict.Executed &&
                        lift.Result.Outcome == CartOperationOutcome.Applied)
                    {
                        // Records the old discount and approver so undoing restores both,
                        // separately from the price change's own entry.
                        screen.RecordUndoable(new ApplyDiscountUndoEntry(cart, line.Id, discounted.Discount,
                            ManualDiscount.None, discounted.BelowMinimumApproverUid, null));
                        outcome = await editors.Price.InvokeAsync(actor,
                            new LinePriceOverride(line.Id, price, deviation));
                    }
                }
            }
            else
            {
                // Any other choice ends here. Only NotAllowed is said; the rest close the prompt
                // silently.
                screen.ClosePricePrompt();
                if (decision.Choice == BelowMinimumChoice.NotAllowed)
                    screen.SayBelowMinimumRefused(line.ProductName);
                return;
            }
        }
        // Every remaining path closes the prompt, including non-executed verdicts, which end
        // silently.
        screen.ClosePricePrompt();
        if (outcome.Verdict != GuardVerdict.Executed) return;
        switch (outcome.Result.Outcome)
        {
            case CartOperationOutcome.Applied:
                // The after-approver prefers the cart's current value and falls back to the one
                // granted in this call.
                screen.RecordUndoable(new ChangePriceUndoEntry(
                    cart, line.Id, line.UnitPrice, price, approverBefore,
                    cart.Find(line.Id)?.BelowMinimumApproverUid ?? belowMinimumApprover));
                // The sold-at-minimum message takes the place of the floor-holds message.
                if (soldAtMinimum is { } minimum)
                    screen.SaySoldAtMinimum(MinimumProductName(line), minimum.LineMinimum);
                else
                    SayFloorHoldsIfAny(screen, outcome.Result);
                break;
            case CartOperationOutcome.RefusedBelowMinimumPrice:
                screen.SayBelowMinimumRefused(line.ProductName);
                break;
            case CartOperationOutcome.RefusedPriceChangeNotAllowed:
                screen.SayPriceChangeNotAllowed(line.ProductName);
                break;
            // An above-MRP refusal without MRP details falls to the default case.
            case CartOperationOutcome.RefusedAboveMrp
                when outcome.Result.Mrp is { } mrp:
                screen.SayAboveMrp(line.ProductName, mrp.Mrp);
                break;
            default:
                // Other outcomes are said only when the bill discount blocked the edit.
                if (outcome.Result.BillDiscountBlockedTheEdit)
                    screen.SayBillDiscountBlocksChange();
                break;
        }
    }

    /// <summary>The line's name, with its quantity and unit when the quantity is
    /// not one — the sold-at-minimum notice.</summary>
    private string MinimumProductName(CartLineInput line) =>
        line.Quantity.ToDecimal() == 1
            ? line.ProductName
            : line.ProductName + " · " + SalesText.QuantityWithUnit(FormatterNow(), line.Quantity);

    /// <summary>
    /// Says the held discounts only when the result lists at least one.
    /// </summary>
    private static void SayFloorHoldsIfAny(SalesViewModel screen, TalroVia.Application.Sales.CartOperationResult result)
    {
        if (result.FloorHolds is { Count: > 0 } holds)
            screen.SayDiscountsHeldAtMinimum(holds);
    }

    /// <summary>
    /// The unit is passed only when the line's quantity specifies one.
    /// </summary>
    private void OpenLineQuantityPrompt(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        var line = SelectedLine(cart);
        if (line is null) return;
        screen.OpenLineQuantityPrompt(line.ProductName,
            SalesText.QuantityWithUnit(FormatterNow(), line.Quantity),
            typed => ApplyLineQuantityAsync(screen, cart, editors, typed),
            line.Quantity.IsSpecified ? line.Quantity.Unit : null);
    }

    /// <summary>
    /// Reads the selected line again at apply time, so the change is measured against the line
    /// selected then. Typed 5 on a quantity of 3 gives a delta of 2; typed 0 gives -3.
    /// </summary>
    private async Task ApplyLineQuantityAsync(SalesViewModel screen, SalesCart cart,
        CartLineEditors editors, string typed)
    {
        var line = SelectedLine(cart);
        if (line is null)
        {
            screen.CloseLineQuantityPrompt();
            return;
        }
        if (!decimal.TryParse(typed, System.Globalization.NumberStyles.AllowLeadingWhite
                    | System.Globalization.NumberStyles.AllowTrailingWhite
                    | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var typedValue) || typedValue < 0)
        {
            // The prompt stays open after a refused entry.
            screen.ShowLineQuantityRefusal();
            return;
        }
        var delta = typedValue - line.Quantity.ToDecimal();
        screen.CloseLineQuantityPrompt();
        // An unchanged quantity closes the prompt without an edit or undo entry.
        if (delta == 0) return;
        // The typed quantity becomes the same step the buttons take, with the same
        // undoable entry.
        await AdjustSelectedLineAsync(screen, cart, editors, delta);
    }

    /// <summary>
    /// The prompt shows the line's extension and how much it can still lose before its floor.
    /// </summary>
    private void OpenDiscountPrompt(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        var line = SelectedLine(cart);
        if (line is null) return;
        screen.OpenDiscountPrompt(line.ProductName,
            SalesText.Amount(FormatterNow(), LineExtension(line)),
            typed => ApplyLineDiscountAsync(screen, cart, editors, line, typed),
            HeadroomToFloor(line));
    }

    /// <summary>The amount the line can still lose before its minimum sale price;
    /// empty when the line has no such floor.</summary>
    private string HeadroomToFloor(CartLineInput line)
    {
        // Uses half-up rounding; a null headroom means no floor, shown as an empty string.
        var headroom = TalroVia.Application.Sales.LineFloor.Headroom(line, line.MinimumUnitPrice,
            LineExtension(line), RoundingMode.HalfUp);
        return headroom is { } budget ? SalesText.Amount(FormatterNow(), budget) : string.Empty;
    }

    /// <summary>
    /// The prompt opens on the bill's discountable amount.
    /// </summary>
    private void OpenInvoiceDiscountPrompt(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        screen.OpenInvoiceDiscountPrompt(SalesText.Amount(FormatterNow(), cart.DiscountableBill),
            typed => ApplyInvoiceDiscountAsync(screen, cart, editors, typed));
        // Nothing to discount is said as soon as the prompt opens.
        if (cart.DiscountableBill.IsZero) screen.ShowNothingToDiscount();
    }

    /// <summary>
    /// The bill is captured before the edit, and the retry prompt reopens on this same figure.
    /// </summary>
    private async Task ApplyInvoiceDiscountAsync(SalesViewModel screen, SalesCart cart,
        CartLineEditors editors, string typed)
    {
        // Unreadable text is refused with the prompt left open. Empty text reads as None and is
        // sent like any other discount.
        if (ReadDiscount(typed, BaseCurrency) is not { } discount)
        {
            screen.ShowDiscountRefusal();
            return;
        }
        var bill = cart.DiscountableBill;
        // The discount standing before, so the entry can restore it.
        var beforeState = cart.InvoiceDiscount;
        var actor = Permissions.BeginActionAs();
        // The request carries the discount together with the value that PercentageAgainst computes
        // from the captured bill.
        var request = new InvoiceDiscountRequest(discount, discount.PercentageAgainst(bill));
        var outcome = await editors.InvoiceDiscount.InvokeAsync(actor, request);
        var offeredEscalation = false;
        // Approval returns a replacement outcome and whether an escalation was offered; only an
        // offered escalation that is still unapproved is said below.
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
            (outcome, offeredEscalation) = await PermittedBillDiscount(actor, screen, request, bill, editors);
        // The prompt closes before the outcome is read; the refusals below reopen it.
        screen.CloseDiscountPrompt();
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // An approval that was asked for and not granted is said; the amount
            // is not applied.
            if (offeredEscalation && outcome.Verdict == GuardVerdict.ApprovalRequired)
                screen.SayDiscountApprovalNotApplied();
            return;
        }
        if (outcome.Result.Outcome is CartOperationOutcome.RefusedDiscountExceedsBill
            or CartOperationOutcome.RefusedNothingDiscountable)
        {
            // The prompt made no change: it reopens on the same bill with the
            // reason said.
            screen.OpenInvoiceDiscountPrompt(SalesText.Amount(FormatterNow(), bill),
                retyped => ApplyInvoiceDiscountAsync(screen, cart, editors, retyped));
            // Chooses which reason the reopened prompt shows.
            if (outcome.Result.Outcome == CartOperationOutcome.RefusedNothingDiscountable)
                screen.ShowNothingToDiscount();
            else
                screen.ShowInvoiceDiscountTooLarge();
            return;
        }
        if (outcome.Result.Outcome == CartOperationOutcome.Applied)
        {
            // The entry holds the earlier invoice discount so undoing restores it.
            screen.RecordUndoable(new ApplyInvoiceDiscountUndoEntry(cart, beforeState, discount));
            SayFloorHoldsIfAny(screen, outcome.Result);
            // After the discount took, an open tender is opened again on its
            // selected method.
            if (screen is { IsPaymentOpen: true, Payment: { } tender })
                await OpenPaymentAsync(screen, cart, editors, tender.SelectedMethodUid);
        }
    }

    /// <summary>The line's unit price times its quantity.</summary>
    private static Money LineExtension(CartLineInput line)
    {
        // Example: 3 units at 12.50 give 37.50.
        var unit = line.UnitPrice;
        return unit.Multiply(line.Quantity.ToDecimal());
    }

    /// <summary>
    /// "200", "200.50", "15%" → an amount off, or a percentage in parts per
    /// million (at most 100%). Empty → no discount. Anything else → null.
    /// </summary>
    private static ManualDiscount? ReadDiscount(string typed, Currency currency)
    {
        // A null entry is read like empty text and means no discount.
        var text = (typed ?? string.Empty).Trim();
        if (text.Length == 0) return ManualDiscount.None;
        var percentage = text.EndsWith('%');
        // Only a trailing percent sign marks a percentage, so text such as "%15" fails to parse
        // and is refused.
        if (percentage) text = text[..^1].TrimEnd();
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingWhite
                    | System.Globalization.NumberStyles.AllowTrailingWhite
                    | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 0)
            return null;
        // Amounts have no upper limit here.
        if (!percentage) return ManualDiscount.OfAmount(Money.FromDecimal(number, currency));
        // Percentages above 100 are refused.
        if (number > 100) return null;
        // Parts per million: 15% gives 150000, and 12.34567% gives 123456.7, rounded away from
        // zero to 123457.
        return ManualDiscount.OfPercentage((long)decimal.Round(number * 10000, 0, MidpointRounding.AwayFromZero));
    }
}
