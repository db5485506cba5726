using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Asks for approval of a line discount. The approval is scoped to this
    /// cart and this line, so it cannot be used on another row. When it is
    /// granted, the discount is applied with the approver recorded on the
    /// request; the approver travels back with the outcome.
    /// </summary>
    private async Task<(GuardedOutcome<CartOperationResult>, Guid?)> PermittedCartEdit(
        UserActor actor,
        SalesViewModel screen,
        LineDiscountRequest request,
        Money @extension,
        TalroVia.Domain.Sales.CartLineInput line,
        CartLineEditors editors)
    {
        // The approver is asked for the discount itself, as on the whole bill: the line less what the discount leaves of it.
        Money off = @extension - request.Discount.RemainderOf(@extension, RoundingMode.HalfUp);
        string noun = SalesText.Amount(FormatterNow(), off);

        ApprovalRequest ask = new(
            ApprovableOperation.LineDiscount,
            TalroVia.Application.Security.Permissions.SalesDiscountLine,
            PermissionKey.For("approve.discount"),
            request.PercentageScaledUnits,
            @extension,
            off,
            line.ProductName)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = line.ProductName,
                ["amount"] = noun
            },
            GrantScope = ApprovalGrantScope.Line(editors.CartToken, line.Id)
        };

        ApprovalOutcome outcome = await approvals.RequestAsync(actor, ask);
        // The approval prompt is closed before the outcome is checked, so it does not stay open on
        // refusal.
        screen.CloseApproval();

        if (!outcome.MayProceed)
        {
            GuardedOutcome<CartOperationResult> refused = new(
                GuardVerdict.ApprovalRequired,
                default,
                TalroVia.Application.Security.Permissions.SalesDiscountLine,
                PermissionLimit.NotHeld,
                request.PercentageScaledUnits);

            // A refusal returns no approver; the caller can tell a refused approval from a
            // discount that was applied, since only the latter carries an approver.
            return (refused, null);
        }

        // When the outcome carries no approver, the acting user is recorded as the approver, so
        // ApprovedBy is always set once approval passes.
        Guid approver = outcome.ApproverUid ?? actor.UserUid;

        request = request with { ApprovedBy = approver };

        GuardedOutcome<CartOperationResult> result = await editors.Discount.InvokeAsync(actor, request);

        return (result, approver);
    }

    /// <summary>
    /// Asks for approval of a discount on the whole bill, scoped to this cart.
    /// When it is granted, the discount is applied with the approver recorded;
    /// the flag tells whether the approval was given.
    /// </summary>
    private async Task<(GuardedOutcome<CartOperationResult>, bool)> PermittedBillDiscount(
        UserActor actor,
        SalesViewModel screen,
        InvoiceDiscountRequest request,
        Money bill,
        CartLineEditors editors)
    {
        // The approver is asked for the discount itself: the bill less what the discount leaves of it.
        Money off = bill - request.Discount.RemainderOf(bill, RoundingMode.HalfUp);
        ApprovalRequest ask = new(
            ApprovableOperation.InvoiceDiscount,
            TalroVia.Application.Security.Permissions.SalesDiscountInvoice,
            PermissionKey.For("approve.discount"),
            request.PercentageScaledUnits,
            bill,
            off,
            SalesText.Amount(FormatterNow(), off))
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = SalesText.Amount(FormatterNow(), off)
            },
            GrantScope = ApprovalGrantScope.Bill(editors.CartToken)
        };

        ApprovalOutcome outcome = await approvals.RequestAsync(actor, ask);
        screen.CloseApproval();

        if (!outcome.MayProceed)
        {
            GuardedOutcome<CartOperationResult> refused = new(
                GuardVerdict.ApprovalRequired,
                default,
                TalroVia.Application.Security.Permissions.SalesDiscountInvoice,
                PermissionLimit.NotHeld,
                request.PercentageScaledUnits);

            return (refused, false);
        }

        // As with line discounts, the acting user stands in when the outcome names no approver.
        request = request with { ApprovedBy = outcome.ApproverUid ?? actor.UserUid };

        GuardedOutcome<CartOperationResult> result = await editors.InvoiceDiscount.InvokeAsync(actor, request);

        return (result, true);
    }

    /// <summary>
    /// A quantity change that would take the item below its stock needs the
    /// negative-stock approval. The prompt names the product, the line's
    /// quantity and what is available; when approved, the change is applied
    /// again with the approver, otherwise the original refusal stands.
    /// </summary>
    private async Task<CartOperationResult> PermittedLineEdit(
        UserActor actor,
        SalesViewModel screen,
        TalroVia.Domain.Sales.CartLineInput line,
        decimal delta,
        CartOperationResult refusal,
        CartLineEditors editors)
    {
        string quantity = SalesText.QuantityWithUnit(FormatterNow(), line.Quantity);

        // With no available quantity on the refusal, the prompt shows an empty available value
        // rather than a zero.
        string available = refusal.AvailableQuantity is { } basis
            ? SalesText.QuantityWithUnit(FormatterNow(), basis)
            : string.Empty;

        // Packed items are worded in their packs.
        if (refusal.AvailableBreakdown is { } shelfBreakdown)
        {
            (quantity, available) = screen.PackWords.Approval(
                line.Quantity,
                refusal.AvailableQuantity,
                shelfBreakdown);
        }

        // Negative-stock approval carries no percentage or amount; the prompt values alone
        // describe the request.
        ApprovalRequest ask = new(
            ApprovableOperation.NegativeStockSale,
            TalroVia.Application.Security.Permissions.SalesCreate,
            PermissionKey.For("approve.negative_stock"),
            0L,
            null,
            null,
            line.ProductName)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = line.ProductName,
                ["quantity"] = quantity,
                ["available"] = available
            }
        };

        ApprovalOutcome outcome = await approvals.RequestAsync(actor, ask);
        screen.CloseApproval();

        if (!outcome.MayProceed)
        {
            // On refusal the original stock refusal is returned unchanged, so the cart keeps its
            // previous quantity.
            return refusal;
        }

        // The same delta is applied again, now carrying the approver, so the quantity step can
        // pass the stock check it failed before.
        GuardedOutcome<CartOperationResult> result = await editors.Quantity.InvokeAsync(
            actor,
            new CartQuantityStep(
                line.Id,
                delta,
                outcome.ApproverUid ?? actor.UserUid));

        // If the retried step is not allowed, the caller still gets the original refusal rather
        // than the retry's result.
        return result.Verdict == GuardVerdict.Executed ? result.Result : refusal;
    }

    public async Task<IReadOnlyList<LabelRunProductMatch>> FindLabelRunProductsAsync(string text, CancellationToken cancellationToken = default)
    {
        // A null or blank search text yields an empty list without any lookup.
        string term = (text ?? string.Empty).Trim();

        if (term.Length == 0)
        {
            return Array.Empty<LabelRunProductMatch>();
        }

        // An exact barcode match wins and is returned alone, skipping the name search.
        LabelRunProductMatch? exact = FindLabelRunBarcode(term);

        if (exact is not null)
        {
            return new[] { exact };
        }

        // Name search runs only with a signed-in user; without one, nothing is returned even
        // though barcode lookup already ran.
        if (Permissions.UserUid is not { } userUid)
        {
            return Array.Empty<LabelRunProductMatch>();
        }

        // At most 20 picks are asked for, with variants listed so their ids can be attached.
        ProductPickScope scope = ProductPickScope.Any with { Limit = 20, ListVariants = true };
        // ConfigureAwait(true) keeps the continuation on the captured context, which the
        // view-facing callers rely on.
        ProductPickResult picks = await ProductPicking.SearchAsync(term, scope, cancellationToken).ConfigureAwait(true);

        List<LabelRunProductMatch> matches = new();
        matches.AddRange(picks.Picks.Select(pick =>
        {
            List<Guid>? variantUids = null;

            // A pick whose variant list is absent or that has no variants keeps VariantUids null
            // rather than an empty list.
            if (pick.HasVariants && pick.Variants is { } variants)
            {
                variantUids = new();
                variantUids.AddRange(variants.Select(variant => variant.Uid));
            }

            // A name pick is never an exact barcode match.
            return new LabelRunProductMatch(pick.Uid, pick.Name, false) { VariantUids = variantUids };
        }));

        return matches;
    }

    /// <summary>
    /// Parks the open cart as a held order under the given name. A hold the
    /// operator starts is refused while the cart carries a trade-in, and no
    /// hold is made while a correction is in progress. On success the cart and
    /// its customer are cleared; the held count of this register is refreshed
    /// either way.
    /// </summary>
    private async Task<bool> ParkCartAsync(SalesCart cart, SalesViewModel screen, string name, bool systemInitiated)
    {
        // A system-started hold skips the trade-in check, so it can park a cart that an operator
        // could not.
        if (!systemInitiated && HoldRefusedForTradeIn(screen))
        {
            return false;
        }

        // A correction in progress blocks every hold, whoever starts it.
        if (correctionInProgress is not null)
        {
            return false;
        }

        GuardedOutcome<HeldOrderOutcome> outcome = await HeldOrders.Hold.InvokeAsync(
            Permissions.BeginActionAs(),
            (new NewHeldOrder(name), CurrentBasket(cart), cart.Totals.Total),
            CancellationToken.None).ConfigureAwait(true);

        // The result is reported to the screen before clearing, whatever the verdict.
        screen.ReportHold(outcome.Verdict, outcome.Result);

        // Both the guard and the store must succeed; a guard pass whose hold was not made leaves
        // the cart as it was.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == HeldOrderVerdict.Applied)
        {
            cart.Clear();
            screen.ResetCustomerAfterHold();
        }

        // The count is refreshed even on failure; without a register id the store is asked with
        // its NoRegister value.
        screen.RefreshHeldCount(HeldOrderStore.Count(RegisterUid ?? SqliteCartStateStore.NoRegister));
        return outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == HeldOrderVerdict.Applied;
    }
}
