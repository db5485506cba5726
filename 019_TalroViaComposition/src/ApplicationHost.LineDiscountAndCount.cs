/*
 * Handles two guarded edits from the till: a cashier's discount on one cart line, and the applying
 * of a stock count. The line-discount path parses the typed text and runs the discount editor. It
 * escalates through PermittedCartEdit when approval is required, and when the editor refuses a
 * below-minimum price it asks AskBelowMinimumAsync and re-runs the editor with that answer. It
 * then maps the final result to screen messages and an undo entry. The stock-count path applies
 * once, and when approval is required it builds a prompt, asks the shared approvals service, and
 * applies again with the approver recorded.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using SecurityPermissions = TalroVia.Application.Security.Permissions;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>Applies the discount the cashier typed to one cart line, escalating for
    /// approval and asking about a below-minimum price where needed.</summary>
    private async Task ApplyLineDiscountAsync(
        SalesViewModel screen,
        SalesCart cart,
        CartLineEditors editors,
        CartLineInput line,
        string typed)
    {
        // Text that cannot be read as a discount in the base currency stops here with a refusal,
        // before any guard or editor runs.
        if (ReadDiscount(typed, BaseCurrency) is not { } discount)
        {
            screen.ShowDiscountRefusal();
            return;
        }
        // A prohibited line still accepts a "none" discount, so the cashier can clear an existing
        // discount but not set a new one.
        if (line.DiscountProhibited && !discount.IsNone)
        {
            screen.CloseDiscountPrompt();
            screen.SayDiscountProhibited(line.ProductName);
            return;
        }

        var extension = LineExtension(line);
        // The previous discount and below-minimum approver are captured before any edit so the
        // undo entry can restore them.
        var previousDiscount = line.Discount;
        var actor = Permissions.BeginActionAs();
        // The first attempt carries no approver and no below-minimum approver, and does not hold
        // at minimum; the percentage is taken against the line's extension.
        var request = new LineDiscountRequest(
            line.Id,
            discount,
            discount.PercentageAgainst(extension),
            null,
            null,
            false);
        // The cart's current copy of the line is preferred over the input snapshot, which is only
        // the fallback.
        var previousApprover = cart.Find(line.Id)?.BelowMinimumApproverUid ?? line.BelowMinimumApproverUid;

        var outcome = await editors.Discount.InvokeAsync(actor, request, CancellationToken.None);
        // From here on, every retry is built from the applied request, so an approver gained by
        // escalation stays on it.
        var applied = request;
        if (outcome.Verdict == GuardVerdict.ApprovalRequired)
        {
            var (escalated, approvedBy) = await PermittedCartEdit(actor, screen, request, extension, line, editors);
            outcome = escalated;
            applied = request with { ApprovedBy = approvedBy };
        }

        Guid? belowMinimumApprover = null;
        BelowMinimumNotice? heldAtMinimum = null;
        // The below-minimum question arises only when the edit actually executed and the cart
        // returned a notice with its minimum and shortfall.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Outcome == CartOperationOutcome.RefusedBelowMinimumPrice
            && outcome.Result.BelowMinimum is { } notice)
        {
            var decision = await AskBelowMinimumAsync(
                screen, actor, line, notice, SecurityPermissions.SalesDiscountLine);
            // An authorised answer re-runs the edit with the manager recorded; choosing the
            // minimum re-runs it flagged to hold the line at that minimum.
            if (decision.Choice == BelowMinimumChoice.Authorised)
            {
                belowMinimumApprover = decision.ApproverUid;
                outcome = await editors.Discount.InvokeAsync(
                    actor,
                    applied with { BelowMinimumApprovedBy = belowMinimumApprover },
                    CancellationToken.None);
            }
            else if (decision.Choice == BelowMinimumChoice.AtMinimum)
            {
                heldAtMinimum = notice;
                outcome = await editors.Discount.InvokeAsync(
                    actor,
                    applied with { HoldAtMinimum = true },
                    CancellationToken.None);
            }
            else
            {
                // Cancelled and NotAllowed both close the prompt and stop, but only NotAllowed
                // tells the cashier why.
                screen.CloseDiscountPrompt();
                if (decision.Choice == BelowMinimumChoice.NotAllowed)
                {
                    screen.SayBelowMinimumRefused(line.ProductName);
                }
                return;
            }
        }

        screen.CloseDiscountPrompt();
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            // A message appears only when an approver was obtained yet the edit still came back
            // needing approval; other non-executed verdicts end silently.
            if (outcome.Verdict == GuardVerdict.ApprovalRequired && applied.ApprovedBy.HasValue)
            {
                screen.SayDiscountApprovalNotApplied();
            }
            return;
        }

        var result = outcome.Result;
        if (result.Outcome == CartOperationOutcome.RefusedDiscountProhibited)
        {
            screen.SayDiscountProhibited(line.ProductName);
            return;
        }
        if (result.Outcome == CartOperationOutcome.RefusedDiscountExceedsLine)
        {
            // The prompt reopens with the line extension shown, and its callback runs this same
            // method on the new text, so the cashier can retry without leaving the flow.
            screen.OpenDiscountPrompt(
                line.ProductName,
                SalesText.Amount(FormatterNow(), extension),
                again => ApplyLineDiscountAsync(screen, cart, editors, line, again));
            screen.ShowDiscountTooLarge();
            return;
        }
        // These refusals are checked in order, and the first match sets the single message shown.
        if (result.BillDiscountBlockedTheEdit)
        {
            screen.SayBillDiscountBlocksChange();
            return;
        }
        if (result.Outcome == CartOperationOutcome.RefusedBelowMinimumPrice)
        {
            screen.SayBelowMinimumRefused(line.ProductName);
            return;
        }
        if (result.Outcome == CartOperationOutcome.Applied)
        {
            // The new below-minimum approver is read from the cart after the edit, falling back to
            // the one chosen in the dialog.
            screen.RecordUndoable(new ApplyDiscountUndoEntry(
                cart,
                line.Id,
                previousDiscount,
                discount,
                previousApprover,
                cart.Find(line.Id)?.BelowMinimumApproverUid ?? belowMinimumApprover));
            // A line held at its minimum gets the sold-at-minimum message in place of any
            // floor-hold messages.
            if (heldAtMinimum is { } held)
            {
                screen.SaySoldAtMinimum(MinimumProductName(line), held.LineMinimum);
            }
            else
            {
                SayFloorHoldsIfAny(screen, result);
            }
        }
    }

    /// <summary>Applies a stock count, asking approval for the counted difference when the
    /// guard requires it, then applying again with the approver recorded.</summary>
    private async Task<CountApplyResult> ApplyCountAsync(
        UserActor actor,
        ApplyStockCount request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var outcome = await ApplyStockCount.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
        // Any verdict other than ApprovalRequired is returned as is, with no approval verdict
        // attached.
        if (outcome.Verdict != GuardVerdict.ApprovalRequired)
        {
            return new CountApplyResult(outcome, null);
        }

        // An unknown count gives an empty document number in the prompt rather than failing.
        var countNumber = StockCounts.Find(request.CountUid)?.DocumentNumber ?? string.Empty;
        var approval = StockApprovalRequests.Count(actor, outcome.RequestedScaledUnits, BaseCurrency, countNumber);
        // When the approval request carries no proposed amount, a fixed hidden-difference text
        // stands in for the value.
        var difference = approval.ProposedAmount is { } amount
            ? InterfaceLanguages.Text(
                StockCountStringKeys.ApprovalDifference,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["value"] = SalesText.Amount(FormatterNow(), amount)
                })
            : InterfaceLanguages.Text(StockCountStringKeys.ApprovalDifferenceHidden);
        // The prompt values are replaced wholesale with the count number and the formatted
        // difference.
        approval = approval with
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = countNumber,
                ["difference"] = difference
            }
        };

        var decision = await approvals.RequestAsync(actor, approval, cancellationToken).ConfigureAwait(false);
        if (!decision.MayProceed)
        {
            // A refused or cancelled approval returns the original guarded outcome together with
            // the approval verdict.
            return new CountApplyResult(outcome, decision.Verdict);
        }

        // The second attempt differs from the first only by the approver, and its outcome is
        // returned as is.
        var approved = await ApplyStockCount.InvokeAsync(
                actor,
                request with { ApprovedBy = decision.ApproverUid },
                cancellationToken)
            .ConfigureAwait(false);
        return new CountApplyResult(approved, decision.Verdict);
    }

    /// <summary>Asks a manager whether a line may sell below its minimum price, or be held
    /// at the minimum instead.</summary>
    private async Task<BelowMinimumDecision> AskBelowMinimumAsync(
        SalesViewModel screen,
        UserActor actor,
        CartLineInput line,
        BelowMinimumNotice notice,
        PermissionKey requesterPermission)
    {
        var formatter = FormatterNow();
        var product = MinimumProductName(line);
        var minimum = SalesText.Amount(formatter, notice.LineMinimum);
        var asked = SalesText.Amount(formatter, notice.LineFigure);
        var shortfall = SalesText.Amount(formatter, notice.Shortfall);
        var localiser = (ILocaliser)InterfaceLanguages;
        // The approval names the requester's permission and the below-minimum approval permission,
        // and offers the "hold at minimum" alternative.
        var request = new ApprovalRequest(
            ApprovableOperation.SellBelowMinimum,
            requesterPermission,
            SecurityPermissions.ApproveBelowMinimumPrice,
            0L,
            LineExtension(line),
            notice.LineMinimum,
            line.ProductName)
        {
            OffersMinimumAlternative = true,
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = product,
                ["minimum"] = minimum,
                ["asked"] = asked,
                ["shortfall"] = shortfall
            },
            Facts =
            [
                new ApprovalFact(localiser.Text(ApprovalStringKeys.FactProduct), product, false),
                new ApprovalFact(localiser.Text(ApprovalStringKeys.FactMinimumPrice), minimum, false),
                new ApprovalFact(localiser.Text(ApprovalStringKeys.FactPriceAsked), asked, false),
                new ApprovalFact(localiser.Text(ApprovalStringKeys.FactBelowMinimumBy), shortfall, true)
            ]
        };

        var outcome = await approvals.RequestAsync(actor, request, CancellationToken.None);
        // The approval dialog is closed whatever the answer, before the choice is mapped.
        screen.CloseApproval();
        // Choosing the alternative is checked before MayProceed, so it always maps to AtMinimum
        // and never to an authorisation.
        if (outcome.Verdict == ApprovalVerdict.AlternativeChosen)
        {
            return new BelowMinimumDecision(BelowMinimumChoice.AtMinimum, null);
        }
        if (outcome.MayProceed)
        {
            // When the service returns no approver, the requesting user's own id is recorded as
            // the approver.
            return new BelowMinimumDecision(
                BelowMinimumChoice.Authorised,
                outcome.ApproverUid ?? actor.UserUid);
        }
        // Every other verdict that is not Cancelled counts as NotAllowed, which the caller reports
        // to the cashier.
        return new BelowMinimumDecision(
            outcome.Verdict == ApprovalVerdict.Cancelled
                ? BelowMinimumChoice.Cancelled
                : BelowMinimumChoice.NotAllowed,
            null);
    }
}
