/*
 * Takes a return through Returns.Take and, when the result asks for it, repeats the call after
 * each approval: first a return-window approval, then a refund approval, each added to a with-copy
 * of the command. Corrections go to HandleCorrectionAsync instead and never reach Take here. A
 * recorded return with a document ends in ShowReturnCompletion; any other outcome of the take is
 * reported through flow.ReportRefusal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private enum BelowMinimumChoice
    {
        Cancelled = 0,
        Authorised = 1,
        AtMinimum = 2,
        NotAllowed = 3,
    }

    /// <summary>
    /// Takes the return the flow describes. A sale past its return window, or a refund that needs
    /// approval, is authorised first and then taken again; anything not taken is reported on the flow.
    /// </summary>
    private async Task CommitReturnAsync(ReturnRefundRequest request, ReturnFlowViewModel flow, SalesViewModel screen)
    {
        // The actor is taken once and reused for every attempt below, so each retry runs as the
        // same user.
        UserActor actor = Permissions.BeginActionAs();
        NewReturn command = new(request.SaleUid, request.Lines, request.Reason, string.Empty, null, request.Mode)
        {
            RefundMethodUid = request.MethodUid,
            StoreCreditExpiry = request.Expiry,
            StoreCreditCustomerUid = request.CreditCustomerUid,
            StoreCreditCustomerName = flow.CreditCustomer?.Name ?? string.Empty,
            WindowApprovedBy = flow.WindowApprover,
        };

        // Corrections leave before any take, so neither approval step below applies to them.
        if (flow.IsCorrection)
        {
            await HandleCorrectionAsync(flow, screen, actor, command).ConfigureAwait(true);
            return;
        }

        GuardedOutcome<ReturnOutcome> outcome =
            await Returns.Take.InvokeAsync(actor, command, CancellationToken.None).ConfigureAwait(true);

        // Refuse captures the outcome variable itself, so it reports whichever outcome was
        // assigned last, including one from a retry.
        void Refuse() => flow.ReportRefusal(outcome.Verdict, outcome.Result.Verdict,
            outcome.Result.RemainingOnLine, outcome.Result.DrawerHolds);

        // NeedsWindowApproval without a Window is not handled here; it reaches no other branch and
        // ends in Refuse.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == ReturnVerdict.NeedsWindowApproval
            && outcome.Result.Window is { } window)
        {
            Guid? windowApprover = await AcquireReturnWindowApprovalAsync(actor, screen, flow, window).ConfigureAwait(true);
            if (windowApprover is not { } windowApproverUid)
            {
                Refuse();
                return;
            }
            // The with-copy keeps every other field, so the retry differs only by the approver.
            command = command with { WindowApprovedBy = windowApproverUid };
            outcome = await Returns.Take.InvokeAsync(actor, command, CancellationToken.None).ConfigureAwait(true);
        }

        // Runs after any window retry, so one return can need both approvals in this order; the
        // ApprovedBy copy still carries WindowApprovedBy.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == ReturnVerdict.RefundNeedsApproval)
        {
            Guid? refundApprover = await AuthoriseRefundAsync(screen, actor, request.Reason, outcome.Result.RefundCash)
                .ConfigureAwait(true);
            if (refundApprover is not { } refundApproverUid)
            {
                Refuse();
                return;
            }
            command = command with { ApprovedBy = refundApproverUid };
            outcome = await Returns.Take.InvokeAsync(actor, command, CancellationToken.None).ConfigureAwait(true);
        }

        // A Recorded verdict with no Document still ends in Refuse.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == ReturnVerdict.Recorded
            && outcome.Result.Document is { } document)
        {
            ShowReturnCompletion(screen, document, string.Empty, "");
            return;
        }

        Refuse();
    }
}
