using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// How a stock take lands: by closing the count sheet and posting one
/// adjustment for what was counted, so counting never edits stock directly.
/// A separate port from <see cref="IAdjustmentWriter"/> because the posting and the close
/// belong together.
/// </summary>
public interface ICountApplyWriter
{
    /// <summary>
    /// The adjustment and the sheet close are passed together so a store that can do it in one unit
    /// of work posts, closes and audits at once.
    /// </summary>
    Task<CountApplyOutcome> ApplyCountAsync(
        Guid actorUid,
        Guid? registerUid,
        NewAdjustment posting,
        CountClosure closure,
        CancellationToken cancellationToken = default);
}

/// <summary>What the sheet close applies to one count, and the evidence that must reach the log.</summary>
/// <param name="CountUid">The sheet to close.</param>
/// <param name="ApprovedBy">A second pair of eyes, if the site wants the close approved.</param>
/// <param name="UncountedToZero">Whether batches with no count land at zero.</param>
/// <param name="Sheet">The count store the sheet is closed in.</param>
/// <param name="Audit">The events for the posting the close produces.</param>
[EditionFeature(Feature.StockCounts)]
public sealed record CountClosure(
    Guid CountUid,
    Guid? ApprovedBy,
    bool UncountedToZero,
    IStockCountStore Sheet,
    Func<AdjustmentOutcome, IReadOnlyList<AuditEvent>> Audit);

/// <summary>What a count applied, and whether the audit events went down with it.</summary>
/// <param name="Adjustment">What the adjustment write decided.</param>
/// <param name="SheetClosed">Whether the sheet was closed.</param>
/// <param name="Audited">True when the audit events went down in the same unit of work.</param>
[EditionFeature(Feature.StockCounts)]
public readonly record struct CountApplyOutcome(
    AdjustmentOutcome Adjustment,
    bool SheetClosed,
    bool Audited);

/// <summary>
/// The fallback for stores that can't apply a count in one atomic unit.
/// It posts the adjustment only; the sheet is not closed and nothing is audited here.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public sealed class SeparateCountApply : ICountApplyWriter
{
    /// <summary>
    /// Only the adjustment writer is kept; the closure's sheet store and audit builder are not used
    /// here.
    /// </summary>
    private readonly IAdjustmentWriter adjustments;

    public SeparateCountApply(IAdjustmentWriter adjustments)
    {
        ArgumentNullException.ThrowIfNull(adjustments);
        this.adjustments = adjustments;
    }

    public async Task<CountApplyOutcome> ApplyCountAsync(
        Guid actorUid,
        Guid? registerUid,
        NewAdjustment posting,
        CountClosure closure,
        CancellationToken cancellationToken = default)
    {
        // The closure is ignored: the sheet stays open and no audit events are built, whatever the
        // adjustment outcome.
        AdjustmentOutcome outcome = await adjustments.ApplyAsync(actorUid, registerUid, posting, cancellationToken)
            .ConfigureAwait(false);
        // Both flags stay false, so the caller can tell that the close and the audit still need
        // doing.
        return new CountApplyOutcome(outcome, false, false);
    }
}

/// <summary>
/// One batch a count can be recorded against: its uid (null for unbatched stock)
/// and the label the picker shows.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public readonly record struct CountBatchChoice(Guid? BatchUid, string Label);
