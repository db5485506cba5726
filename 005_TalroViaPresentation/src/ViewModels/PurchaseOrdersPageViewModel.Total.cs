/*
 * Runs the flows that end or reopen the order on screen and re-localises the dialogs' labels.
 * BeginClose and BeginCancel set the dialog, fill the reason prompt's title, question, consequence
 * and choices, and raise their change notices. ChooseReasonAsync reads which prompt was open to
 * pick between closing short and cancelling, clears the prompt, invokes the command, and on
 * success reads the order again before posting a notice. EditOrderAsync reopens a sent order and
 * opens it again, where a draft lands in the editor for whoever may write. ResolveDialogWords runs
 * from Resolve, and recomposes the share title only while a share is pending.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class PurchaseOrdersPageViewModel
{
    /// <summary>Closing short: only a part-received order closes, and with a reason.</summary>
    public void BeginClose()
    {
        // CanClose requires write permission and a PartReceived order; without a held order there
        // is nothing to close.
        if (!CanClose || detail is not { } order)
            return;

        // The dialog is set and the page refreshed before the texts are filled, so NotifyReason
        // below raises their changes afterwards.
        dialog = PurchaseOrdersDialog.Close;
        Refresh();
        // The amount is the order's still-to-come value, so the prompt can state what will no
        // longer arrive.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["number"] = order.DocumentNumber,
            ["amount"] = Formatter.Amount(order.StillToCome),
        };
        ReasonTitle = Localiser.Text(PurchaseOrdersStringKeys.CloseTitle);
        ReasonQuestion = Localiser.Text(PurchaseOrdersStringKeys.CloseQuestion, values);
        ReasonConsequence = Localiser.Text(PurchaseOrdersStringKeys.CloseConsequence, values);
        ReasonKeep = Localiser.Text(PurchaseOrdersStringKeys.CloseKeep);
        // Closing offers two reasons, supplier and not needed; cancelling adds a third, mistake.
        // The reason keys are shared between the two prompts.
        Reasons =
        [
            new(ReasonSupplierKey, Localiser.Text(PurchaseOrdersStringKeys.CloseReasonSupplier), ""),
            new(ReasonNotNeededKey, Localiser.Text(PurchaseOrdersStringKeys.CloseReasonNotNeeded), ""),
        ];
        NotifyReason();
    }

    /// <summary>
    /// Reopens a sent order that nothing has arrived against, then opens it again.
    /// </summary>
    public async Task EditOrderAsync(CancellationToken cancellationToken = default)
    {
        // isWorking stops a second press from starting another reopen while this one runs.
        if (!CanEditOrder || detail is not { } order || isWorking)
            return;

        isWorking = true;
        try
        {
            var answer = await services.Purchasing.Reopen.InvokeAsync(
                services.Actors.BeginActionAs(), new PurchaseOrderReference(order.OrderUid), cancellationToken);

            // Both a guard refusal and a command that ran but was not applied count as failure;
            // the message comes from the command's verdict in the first case and from the guard's
            // verdict in the second.
            if (answer.Verdict != GuardVerdict.Executed || !answer.Result.Applied)
            {
                notifier.Danger(answer.Verdict == GuardVerdict.Executed
                    ? PurchaseOrdersText.Verdict(Localiser, answer.Result.Verdict, string.Empty)
                    : PurchaseOrdersText.GuardRefusal(Localiser, answer.Verdict));

                // The order on the screen may be stale; read it again.
                await ReloadOrderAsync(order.OrderUid, cancellationToken);
                // The return leaves through the finally block, so isWorking is cleared on this
                // path too.
                return;
            }
        }
        finally { isWorking = false; }

        // Runs after isWorking is cleared; OpenOrderAsync reads the order again, and a now-draft
        // order opens in the editor when the user can write.
        await OpenOrderAsync(order.OrderUid, cancellationToken);
        // The notice uses the number captured before reopening.
        notifier.Info(Localiser.Text(PurchaseOrdersStringKeys.Reopened, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = order.DocumentNumber }));
    }

    public void BeginCancel()
    {
        // CanCancel allows only a Sent order with no receipt left unvoided.
        if (!CanCancel || detail is not { } order)
            return;

        dialog = PurchaseOrdersDialog.Cancel;
        Refresh();
        var values = new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = order.DocumentNumber };
        ReasonTitle = Localiser.Text(PurchaseOrdersStringKeys.CancelTitle);
        ReasonQuestion = Localiser.Text(PurchaseOrdersStringKeys.CancelQuestion, values);
        ReasonConsequence = Localiser.Text(PurchaseOrdersStringKeys.CancelConsequence, values);
        ReasonKeep = Localiser.Text(PurchaseOrdersStringKeys.CancelKeep);
        Reasons =
        [
            new(ReasonMistakeKey, Localiser.Text(PurchaseOrdersStringKeys.CancelReasonMistake), ""),
            new(ReasonSupplierKey, Localiser.Text(PurchaseOrdersStringKeys.CancelReasonSupplier), ""),
            new(ReasonNotNeededKey, Localiser.Text(PurchaseOrdersStringKeys.CancelReasonNotNeeded), ""),
        ];
        NotifyReason();
    }

    public async Task ChooseReasonAsync(ReasonChoice reason, CancellationToken cancellationToken = default)
    {
        // A null reason throws; a missing order or a prompt that is no longer open returns
        // quietly, so a late second press does nothing.
        ArgumentNullException.ThrowIfNull(reason);
        if (detail is not { } order || !IsReasonOpen)
            return;

        // Read before the dialog is cleared, since clearing loses which prompt was open.
        var closing = dialog == PurchaseOrdersDialog.Close;

        // The prompt closes before the verdict comes back.
        dialog = PurchaseOrdersDialog.None;

        var actor = services.Actors.BeginActionAs();
        // The command carries the reason's localised title, not its key.
        var command = new EndPurchaseOrder(order.OrderUid, reason.Title);
        var answer = closing
            ? await services.Purchasing.CloseShort.InvokeAsync(actor, command, cancellationToken)
            : await services.Purchasing.Cancel.InvokeAsync(actor, command, cancellationToken);

        // As in EditOrderAsync, refusal and not-applied are both failures, with the message picked
        // from the verdict that applies.
        if (answer.Verdict != GuardVerdict.Executed || !answer.Result.Applied)
        {
            notifier.Danger(answer.Verdict == GuardVerdict.Executed
                ? PurchaseOrdersText.Verdict(Localiser, answer.Result.Verdict, string.Empty)
                : PurchaseOrdersText.GuardRefusal(Localiser, answer.Verdict));
            // Refresh lets the already-cleared prompt leave the screen even when the command
            // failed.
            Refresh();
            return;
        }

        // The order is read again before the notice, so the screen shows its new status when the
        // message appears.
        await ReloadOrderAsync(order.OrderUid, cancellationToken);
        SetNotice(Localiser.Text(
            closing ? PurchaseOrdersStringKeys.Closed : PurchaseOrdersStringKeys.Cancelled,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = order.DocumentNumber }));
    }

    /// <summary>The dialogs' words, composed again when the language changes.</summary>
    void ResolveDialogWords()
    {
        // Called from Resolve so the share dialog's and reason prompt's fixed labels follow the
        // current language.
        ShareToLabel = Localiser.Text(PurchaseOrdersStringKeys.ShareTo);
        ShareNumberLabel = Localiser.Text(PurchaseOrdersStringKeys.ShareNumber);
        ShareNote = Localiser.Text(PurchaseOrdersStringKeys.ShareNote);
        ShareCancelLabel = Localiser.Text(PurchaseOrdersStringKeys.ShareCancel);
        SharePrintInsteadLabel = Localiser.Text(PurchaseOrdersStringKeys.SharePrintInstead);
        ShareOpenLabel = Localiser.Text(PurchaseOrdersStringKeys.ShareOpen);
        EnterKey = Localiser.Text(PurchaseOrdersStringKeys.KeyEnter);
        ReasonHint = Localiser.Text(PurchasesStringKeys.ReasonHint);
        // The share title depends on the pending order's number, so it is recomposed only while a
        // share is waiting for its second press.
        if (pendingPdf is not null)
            ShareTitle = Localiser.Text(PurchaseOrdersStringKeys.ShareTitle, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = pendingNumber });
    }

    /// <summary>
    /// Raises change notices for the prompt's texts, which BeginClose and BeginCancel set after
    /// their Refresh call.
    /// </summary>
    void NotifyReason()
    {
        Notify(nameof(ReasonTitle));
        Notify(nameof(ReasonQuestion));
        Notify(nameof(ReasonConsequence));
        Notify(nameof(ReasonKeep));
        Notify(nameof(Reasons));
    }
}
