using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Applies a confirmed count in one write: the count's adjustment, the sheet closed against it,
/// and the count's audit rows all land together, or none of them does. The sheet must still be
/// open inside that write, so two sessions cannot apply the same count.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public sealed class StockCountApplyWriter : ICountApplyWriter
{
    private readonly StockAdjustmentService adjustments;
    private readonly InTransactionAudit audit;

    public StockCountApplyWriter(StockAdjustmentService adjustments, InTransactionAudit audit)
    {
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(audit);
        this.adjustments = adjustments;
        this.audit = audit;
    }

    public async Task<CountApplyOutcome> ApplyCountAsync(
        Guid actorUid,
        Guid? registerUid,
        NewAdjustment posting,
        CountClosure closure,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(posting);
        ArgumentNullException.ThrowIfNull(closure);

        // A repeated key answers with the document the first apply wrote; that write closed the
        // sheet and audited it in the same transaction.
        if (posting.ClientKey is { } key && key != Guid.Empty && adjustments.Replay(key) is { } replayed)
        {
            return new CountApplyOutcome(replayed, true, true);
        }

        var prepared = adjustments.PrepareApply(posting);
        if (prepared.Prepared is not { } document)
        {
            return new CountApplyOutcome(prepared.Refusal!.Value, false, false);
        }

        var audited = false;
        var committed = await adjustments.CommitManyAsync(
            actorUid,
            registerUid,
            [document],
            before: connection =>
            {
                if (!SqliteStockCountStore.IsOpenWithin(connection, closure.CountUid))
                {
                    throw new StockAdjustmentService.AdjustmentRefusal(AdjustmentVerdict.RefusedCountNotOpen, -1);
                }
            },
            after: (connection, written) =>
            {
                var applied = written[0];
                var outcome = new AdjustmentOutcome(
                    AdjustmentVerdict.Applied, applied.DocumentUid, applied.DocumentNumber, applied.MovedLines);
                foreach (var entry in closure.Audit(outcome))
                {
                    audit.Append(connection, entry, applied.Instant.Timestamps);
                    audited = true;
                }

                return [SqliteStockCountStore.AppliedRow(
                    closure.CountUid, applied.DocumentUid, closure.ApprovedBy, closure.UncountedToZero)];
            },
            adjustments.TakeInstant(),
            cancellationToken).ConfigureAwait(false);

        return committed.Refused is { } verdict
            ? new CountApplyOutcome(
                new AdjustmentOutcome(verdict, default, string.Empty, 0, committed.Line, false, committed.Available),
                false, false)
            : new CountApplyOutcome(committed.Outcomes[0], true, audited);
    }
}
