/*
 * Puts sensitive actions behind a second person's approval: bulk stock edits, cash refunds, credit
 * beyond a customer's limit, returns without a receipt and returns past their window. Each gate
 * builds an ApprovalRequest with the operation, the actor's permission, the approver's permission
 * and the prompt values keyed by name. It then awaits this.approvals.RequestAsync and turns the
 * outcome into an approver identity, or null on a refusal. The four sales gates close the approval
 * on the sales screen once the request completes. Where an allowed outcome names no approver,
 * those gates fall back to the acting clerk's uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Returns the approver's uid when the bulk edit may proceed, or null on a refusal. Unlike the
    /// sales gates it does not fall back to the actor, so an allowed outcome that names no approver
    /// also yields null.
    /// </summary>
    private async Task<Guid?> AcquireBulkEditApprovalAsync(
        TalroVia.Application.Interchange.BulkEdit.SaveBulkEditRequest request, IReadOnlyDictionary<string, string> words, CancellationToken cancellationToken)
    {
        // The same actor is used for the prompt and for the request.
        UserActor actor = this.Permissions.BeginActionAs();

        // The figure the gate reads and the prompt shows is the largest valuation among the edit's adjustments, one per
        // movement reason, not their sum.
        (long worst, bool alwaysNeedsQuorum) = await Task.Run(() =>
        {
            // Zero-delta changes are dropped before grouping. If nothing remains, the figure stays
            // 0 and no quorum is forced. With two reasons valued at 40 and 90 scaled units, the
            // figure is 90, not 130.
            long largest = 0;
            bool quorumAlways = false;
            foreach (IGrouping<MovementReason, BulkEditStockChange> reason in
                     request.StockChanges.Where(change => change.Delta.IsZero is false).GroupBy(change => change.Reason))
            {
                // Each reason group becomes one NewAdjustment for the valuation to price. A null
                // stock note becomes an empty note.
                NewAdjustment candidate = new(
                    request.LocationUid,
                    reason.Key,
                    request.StockNote ?? string.Empty,
                    [.. reason.Select(change => new AdjustmentLineRequest(change.ProductUid, change.Delta, change.BatchUid))]);
                largest = Math.Max(largest, AdjustmentValuation.ValueScaledUnits(this.StockedProducts, this.StockPositions, candidate, this.BaseCurrency));
                // A single reason that always needs a second person is enough to switch the whole
                // prompt to the loss-or-theft form.
                quorumAlways = quorumAlways || AdjustmentReasons.AlwaysNeedsSecondPerson(reason.Key);
            }

            // Task.Run moves the valuation off the calling thread. ConfigureAwait(true) resumes on
            // the captured context, so the prompt and the request are built there.
            return (largest, quorumAlways);
        }, cancellationToken).ConfigureAwait(true);

        // When the words carry no "products" entry, the prompt gets an empty string.
        ApprovalRequest prompt = alwaysNeedsQuorum
            ? StockApprovalRequests.LossOrTheft(actor, worst, this.BaseCurrency, words.TryGetValue("products", out string? products) ? products : string.Empty)
            : StockApprovalRequests.Adjustment(actor, worst, this.BaseCurrency, words.TryGetValue("products", out products) ? products : string.Empty);

        // The caller's words are copied so that adding "value" leaves their dictionary unchanged.
        Dictionary<string, string> values = new(words, StringComparer.Ordinal);
        // "value" is set only when the prompt carries a proposed amount. Otherwise any "value" the
        // caller supplied stands as given.
        if (prompt.ProposedAmount is { } proposed)
        {
            values["value"] = SalesText.Amount(this.FormatterNow(), proposed);
        }

        // The with expression sends a copy of the prompt whose PromptValues are replaced by the
        // merged values.
        ApprovalOutcome outcome = await this.approvals.RequestAsync(actor, prompt with { PromptValues = values }, cancellationToken).ConfigureAwait(true);
        return outcome.MayProceed ? outcome.ApproverUid : null;
    }

    /// <summary>The gate for a refund paid in cash: a manager's approval or no cash moves.</summary>
    /// <remarks>The second person recorded against the refund is the approver, or the clerk when the outcome names no
    /// approver.</remarks>
    private async Task<Guid?> AuthoriseRefundAsync(SalesViewModel screen, UserActor actor, string reason, Money cash)
    {
        // The cash amount goes in both as scaled units and as Money. The "amount" prompt uses the
        // plain format, while the credit gate uses Amount.
        ApprovalRequest prompt = new(
            ApprovableOperation.Refund,
            TalroVia.Application.Security.Permissions.SalesRefund,
            PermissionKey.For("approve.refund"),
            cash.ScaledUnits,
            null,
            cash,
            reason)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = this.FormatterNow().AmountPlain(cash),
                ["reason"] = reason,
            },
        };

        // No cancellation token is passed, so this wait cannot be cancelled from here.
        ApprovalOutcome outcome = await this.approvals.RequestAsync(actor, prompt).ConfigureAwait(true);
        // The approval is closed on the screen whatever the outcome, before the result is read.
        screen.CloseApproval();
        return outcome.MayProceed ? outcome.ApproverUid ?? actor.UserUid : null;
    }

    /// <summary>The gate for crediting against a customer's account: the prompt states the limit, the outstanding
    /// balance, the headroom and the shortfall, and an approval returns the grant's record — none when nothing was
    /// approved.</summary>
    private async Task<CreditApproval?> AcquireCreditApprovalAsync(
        Guid customerUid, Money requested, CreditVerdict verdict, SalesViewModel screen, UserActor actor, string reason, CancellationToken cancellationToken)
    {
        // A customer that cannot be found gives an empty name, both as the request's subject and
        // in the "customer" prompt value.
        ApprovalRequest prompt = new(
            ApprovableOperation.CreditLimitOverride,
            TalroVia.Application.Security.Permissions.SalesCredit,
            PermissionKey.For("approve.credit_limit"),
            requested.ScaledUnits,
            verdict.Limit,
            requested,
            this.Customers.Find(customerUid)?.Name ?? string.Empty)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["limit"] = this.FormatterNow().Amount(verdict.Limit),
                ["outstanding"] = this.FormatterNow().Amount(verdict.Outstanding),
                ["headroom"] = this.FormatterNow().Amount(verdict.Headroom),
                ["shortfall"] = this.FormatterNow().Amount(verdict.Shortfall),
                ["customer"] = this.Customers.Find(customerUid)?.Name ?? string.Empty,
            },
        };

        ApprovalOutcome outcome = await this.approvals.RequestAsync(actor, prompt, cancellationToken).ConfigureAwait(true);
        screen.CloseApproval();

        // The grant records the approver or the clerk, the clerk, the amount, the limit and the
        // balance after the credit. For example, 300 outstanding plus 50 requested gives 350.
        return outcome.MayProceed
            ? new CreditApproval(outcome.ApproverUid ?? actor.UserUid, actor.UserUid, requested, verdict.Limit, verdict.Outstanding + requested, reason)
            : null;
    }

    /// <summary>The gate for a return without a receipt: an approver who holds <c>approve.return_no_invoice</c> must
    /// agree. Returns the approver's identity, or <c>null</c> on a refusal.</summary>
    private async Task<Guid?> AskNoReceiptApproverAsync(SalesViewModel screen, UserActor actor, NoReceiptRequest request, NoReceiptApprovalFacts facts)
    {
        // The scaled-units figure is 0 here, and the money shown is the return's total from the
        // facts.
        ApprovalRequest prompt = new(
            ApprovableOperation.ReturnWithoutReceipt,
            TalroVia.Application.Security.Permissions.SalesReturn,
            TalroVia.Application.Security.Permissions.ApproveReturnNoInvoice,
            0L,
            null,
            facts.Total,
            request.CustomerName)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal) { ["why"] = this.NoReceiptWhy(actor, facts) },
            Facts = this.NoReceiptFacts(actor, request, facts),
        };

        ApprovalOutcome outcome = await this.approvals.RequestAsync(actor, prompt).ConfigureAwait(true);
        screen.CloseApproval();
        return outcome.MayProceed ? outcome.ApproverUid ?? actor.UserUid : null;
    }

    /// <summary>Acquires approval for a return past its deadline and records the approver on the return flow.
    /// Returns the approver's uid, or <c>null</c> on a refusal.</summary>
    private async Task<Guid?> AcquireReturnWindowApprovalAsync(UserActor actor, SalesViewModel screen, ReturnFlowViewModel flow, ReturnWindowFacts facts)
    {
        // No amount is attached, and the sale number is the subject of the request.
        ApprovalRequest prompt = new(
            ApprovableOperation.ReturnAfterWindow,
            TalroVia.Application.Security.Permissions.SalesReturn,
            TalroVia.Application.Security.Permissions.SalesReturnOverWindow,
            0L,
            null,
            null,
            facts.SaleNumber)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["why"] = ReturnWindowText.Notice(this.InterfaceLanguages, this.FormatterNow(), facts),
            },
        };

        ApprovalOutcome outcome = await this.approvals.RequestAsync(actor, prompt).ConfigureAwait(true);
        screen.CloseApproval();

        // A refusal returns before anything is written to the flow, so the flow keeps no approver.
        if (outcome.MayProceed is false)
        {
            return null;
        }

        Guid approver = outcome.ApproverUid ?? actor.UserUid;
        // The window approver is recorded on the flow only after an allowed outcome, using the
        // same clerk fallback as the other sales gates.
        flow.RecordWindowApprover(approver);
        return approver;
    }
}
