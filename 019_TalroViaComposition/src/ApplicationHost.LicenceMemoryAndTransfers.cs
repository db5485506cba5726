/*
 * Records queued licence-memory rejections in the audit log, and puts stock-transfer dispatch
 * behind an approval check. Both ApproveAndDispatchAsync overloads value the transfer lines at the
 * source location in scaled units of BaseCurrency. They then ask TransferApprovalRules whether
 * approval is needed, and either dispatch at once, request approval through approvals, or return
 * an ApprovalRequired refusal. The approver and the matched rule travel with the request into the
 * dispatch use case. DrainLicenceMemoryRejectionsAsync empties pendingMemoryRejections and writes
 * one audit event for each entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Sales;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private async Task DrainLicenceMemoryRejectionsAsync()
    {
        // The loop runs until TryDequeue finds the queue empty, so entries added while an earlier
        // write is awaited are drained in the same call.
        while (pendingMemoryRejections.TryDequeue(out var rejection))
        {
            // Writes are awaited one at a time, so events land in dequeue order. EntityUid is null
            // when licenceMemory is null. For a copy named A rejected for PinMismatch, the reason
            // reads "A: pin-mismatch". Any reason not listed falls to "unverified-token".
            await Audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.LicenceMemoryRejected,
                EntityType = AuditEntityType.Licence,
                EntityUid = licenceMemory?.GetView().BusinessUid,
                ActorUid = SystemIdentity.SystemActorUid,
                Reason = rejection.CopyName
                    + ": "
                    + rejection.Reason switch
                    {
                        LicenceMemoryRejectionReason.TagFailed => "tag-failed",
                        LicenceMemoryRejectionReason.PinMismatch => "pin-mismatch",
                        LicenceMemoryRejectionReason.ForeignToken => "foreign-token",
                        _ => "unverified-token",
                    },
                BranchUid = BranchUid,
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Dispatches an already prepared transfer, checking approval only when the stored transfer is
    /// past the Requested status.
    /// </summary>
    public async Task<GuardedOutcome<TransferOutcome>> ApproveAndDispatchAsync(
    UserActor actor,
    DispatchPreparedTransfer request,
    CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        var preferredTransfer = Transfers.Find(request.TransferUid);
        // An unknown transfer, or one still in Requested, skips valuation and approval and is
        // dispatched with no approver and no rule. The dispatch use case is left to judge it.
        if (preferredTransfer is null || preferredTransfer.Status == TransferStatus.Requested)
        {
            return await DispatchPreparedTransfer.InvokeAsync(
                actor,
                new PreparedDispatch(request, null, null),
                cancellationToken).ConfigureAwait(false);
        }
        // Each request line is matched by LineUid to a stored line to find its product, and is
        // valued at its Dispatched quantity. Lines with no match map to Guid.Empty and are
        // filtered out, so they add nothing to the value.
        var value = TransferValuation.ValueScaledUnits(
            StockedProducts, StockPositions, preferredTransfer.SourceLocationUid,
            request.Lines.Select(line => (
                    ProductUid: preferredTransfer.Lines.FirstOrDefault(each => each.Uid == line.LineUid)?.ProductUid ?? Guid.Empty,
                    Quantity: line.Dispatched))
                .Where(pair => pair.ProductUid != Guid.Empty),
            BaseCurrency);
        // The scaled value is turned into Money in the base currency. It is the one amount used
        // both for this rule decision and for the approval request below.
        var demand = TransferApprovalRules.Decide(
            [],
            preferredTransfer.SourceLocationUid,
            preferredTransfer.DestinationLocationUid,
            Money.FromScaledUnits(value, BaseCurrency));
        if (!demand.Required)
        {
            return await DispatchPreparedTransfer.InvokeAsync(
                actor,
                new PreparedDispatch(request, ApproverUid: null, demand.RuleUid),
                cancellationToken)
                .ConfigureAwait(false);
        }

        // The stored document number is the request's reference. The prompt values under the
        // ordinal keys value, source and destination give the formatted amount and the two
        // location names.
        var approval = await approvals.RequestAsync(
            actor,
            new ApprovalRequest(
                ApprovableOperation.TransferDispatch,
                TalroVia.Application.Security.Permissions.InventoryTransferCreate,
                TalroVia.Application.Security.Permissions.ApproveStockTransfer,
                value,
                null,
                Money.FromScaledUnits(value, BaseCurrency),
                preferredTransfer.DocumentNumber)
            {
                PromptValues =
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["value"] = SalesText.Amount(
                            FormatterNow(),
                            Money.FromScaledUnits(value, BaseCurrency)),
                        ["source"] = LocationName(preferredTransfer.SourceLocationUid),
                        ["destination"] = LocationName(
                            preferredTransfer.DestinationLocationUid),
                    },
            },
            cancellationToken).ConfigureAwait(false);
        // On refusal nothing is dispatched. The outcome reports the create permission as not held,
        // along with the scaled value that needed approval.
        if (!approval.MayProceed)
        {
            return new GuardedOutcome<TransferOutcome>(
                GuardVerdict.ApprovalRequired,
                new TransferOutcome(TransferVerdict.RefusedApprovalRequired),
                TalroVia.Application.Security.Permissions.InventoryTransferCreate,
                PermissionLimit.NotHeld,
                value);
        }

        // The approver's uid and the rule that demanded approval are passed to the dispatch.
        return await DispatchPreparedTransfer.InvokeAsync(
            actor,
            new PreparedDispatch(request, approval.ApproverUid, demand.RuleUid),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates and dispatches a new transfer. Its lines are valued at their requested Quantity, and
    /// there is no stored status to check.
    /// </summary>
    public async Task<GuardedOutcome<TransferOutcome>> ApproveAndDispatchAsync(
        UserActor actor,
        NewTransfer request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        var value = TransferValuation.ValueScaledUnits(
            StockedProducts, StockPositions, request.SourceLocationUid,
            request.Lines.Select(line => (line.ProductUid, line.Quantity)),
            BaseCurrency);
        var demand = TransferApprovalRules.Decide(
            [],
            request.SourceLocationUid,
            request.DestinationLocationUid,
            Money.FromScaledUnits(value, BaseCurrency));
        if (!demand.Required)
        {
            // The with expression copies the request and replaces the approval fields, so any
            // approver or rule the caller supplied is discarded.
            return await DispatchTransfer.InvokeAsync(
                actor,
                request with { ApproverUid = null, ApprovalRuleUid = demand.RuleUid },
                cancellationToken)
                .ConfigureAwait(false);
        }

        // A new transfer has no document number yet, so the source location name serves as the
        // reference.
        var approval = await approvals.RequestAsync(
            actor,
            new ApprovalRequest(
                ApprovableOperation.TransferDispatch,
                TalroVia.Application.Security.Permissions.InventoryTransferCreate,
                TalroVia.Application.Security.Permissions.ApproveStockTransfer,
                value,
                null,
                Money.FromScaledUnits(value, BaseCurrency),
                LocationName(request.SourceLocationUid))
            {
                PromptValues =
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["value"] = SalesText.Amount(
                            FormatterNow(),
                            Money.FromScaledUnits(value, BaseCurrency)),
                        ["source"] = LocationName(request.SourceLocationUid),
                        ["destination"] = LocationName(request.DestinationLocationUid),
                    },
            },
            cancellationToken).ConfigureAwait(false);
        if (!approval.MayProceed)
        {
            return new GuardedOutcome<TransferOutcome>(
                GuardVerdict.ApprovalRequired,
                new TransferOutcome(TransferVerdict.RefusedApprovalRequired),
                TalroVia.Application.Security.Permissions.InventoryTransferCreate,
                PermissionLimit.NotHeld,
                value);
        }

        // The approver and rule are stamped onto the copied request before DispatchTransfer runs.
        return await DispatchTransfer.InvokeAsync(
            actor,
            request with
            {
                ApproverUid = approval.ApproverUid,
                ApprovalRuleUid = demand.RuleUid,
            },
            cancellationToken).ConfigureAwait(false);
    }
}
