using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// Whether a trade-in line may post — trade-in is a separate permission (not implied by
/// sale.complete), is bounded by the configured limit, and above it needs the standard
/// second-person approval.
/// </summary>
[EditionFeature(Feature.RetailSales)]
public sealed class TradeInAdmission : ITradeInAdmission
{
    private readonly TradeInLimit limit;
    private readonly ApprovalAttestation approvals;

    public TradeInAdmission(TradeInLimit limit, ApprovalAttestation approvals)
    {
        ArgumentNullException.ThrowIfNull(limit);
        ArgumentNullException.ThrowIfNull(approvals);
        this.limit = limit;
        this.approvals = approvals;
    }

    /// <summary>Returns a refusal before the draft is read for finalisation, or <see langword="null"/>.</summary>
    public Task<SaleFinalisationVerdict?> CheckAsync(
        UserActor actor,
        SaleDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(draft);
        cancellationToken.ThrowIfCancellationRequested();
        // The check itself never awaits, so its result is wrapped in a completed task for callers
        // of the async interface.
        return Task.FromResult(Check(actor, draft));
    }

    private SaleFinalisationVerdict? Check(UserActor actor, SaleDraft draft)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(draft);
        // With no trade-in lines there is nothing to guard, so a clerk without the trade-in
        // permission can still finish an ordinary sale.
        if (draft.TradeIns.Count == 0)
        {
            return null;
        }

        // The first trade-in over the limit without an honoured approval is the refusal.
        if (!actor.Permissions.Has(Permissions.SaleTradeIn))
        {
            return SaleFinalisationVerdict.RefusedTradeInNotPermitted;
        }

        // Reached only when the actor holds the permission. Each line is judged on its own value
        // and the values are not summed, so two lines each under the limit pass without approval.
        foreach (var tradeIn in draft.TradeIns)
        {
            if (!limit.IsAboveLimit(tradeIn.Entry.Value))
            {
                continue;
            }

            // An approver id on the line is not enough. The attestation must return Honoured for
            // the TradeIn operation and the ApproveTradeIn permission. Its requested amount of 0 matches
            // the one the request in TradeInApprovals carries.
            if (tradeIn.Entry.ApprovedByUid is { } approver &&
                approvals.Check(actor, approver, ApprovableOperation.TradeIn, Permissions.ApproveTradeIn,
                    requestedScaledUnits: 0) == ApprovalAttestationVerdict.Honoured)
            {
                continue;
            }

            // The loop stops at the first line that fails, so later lines are not examined.
            return SaleFinalisationVerdict.RefusedTradeInApproval;
        }

        return null;
    }
}
