using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Filters for the adjustment register.</summary>
/// <remarks>
/// <para>
/// Nothing here is mutable — it is the same shape as
/// <c>PurchaseListRequest</c> and for the same reason: the defaults are part of what the count promises,
/// so they cannot be written twice.
/// </para>
/// <para>
/// What is deliberately <em>not</em> a filter is the status's absence. "Active" is the default the screen
/// applies, not something baked in here, because a void clawing <em>up</em> a shortage is exactly what this
/// page exists to remind the operator about. Filtering it away would make the corrected count look like the
/// <em>stronger</em> number, which is backwards.
/// </para>
/// </remarks>
public sealed record AdjustmentListRequest
{
    /// <summary>
    /// Upper bound applied by the operation; a larger requested size is reduced to this, not
    /// rejected.
    /// </summary>
    public const int MaximumPageSize = 200;

    public Guid? LocationUid { get; init; }
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    /// <summary>
    /// Each nullable filter left null applies no restriction on that field.
    /// </summary>
    public MovementReason? Reason { get; init; }
    /// <summary>
    /// Null leaves status unfiltered, so voids and the adjustments they reverse appear together.
    /// </summary>
    public AdjustmentStatus? Status { get; init; }

    /// <summary>The document it reverses — which is what the page arrives with from the document's own view.</summary>
    public Guid? DocumentUid { get; init; }

    /// <summary>
    /// Zero-based; a negative value is treated as 0 by the operation.
    /// </summary>
    public int PageIndex { get; init; }
    /// <summary>
    /// Used when the caller sets no size; still clamped into 1..MaximumPageSize by the operation.
    /// </summary>
    public int PageSize { get; init; } = 50;
    /// <summary>
    /// False lists the newest adjustments first.
    /// </summary>
    public bool OldestFirst { get; init; }
}

/// <summary>One document, as the register shows it.</summary>
/// <remarks>
/// <para>
/// <paramref name="Value"/> is the document's cost extension, summed lines — which is already what the
/// document <em>view</em> shows, because posting measures levels only. A list row shows no extension at all
/// today, so this is the register's own aggregate rather than a repeat of something already on screen.
/// </para>
/// </remarks>
public sealed record AdjustmentListRow(
    Guid Uid,
    string DocumentNumber,
    DateTimeOffset OccurredAt,
    DateOnly BusinessDay,
    Guid LocationUid,
    MovementReason Reason,
    string Note,
    int LineCount,
    Guid UserUid,
    string UserName,
    Guid? ApproverUid,
    string? ApproverName,
    AdjustmentStatus Status,
    Guid? ReversesUid,
    Guid? ReversedByUid,
    Money? Value)
{
    /// <summary>Only a posted adjustment can be voided — a pending one is deleted, and a voided one already has its own void.</summary>
    public bool IsVoidable => Status == AdjustmentStatus.Posted;
}

/// <summary>One page of the adjustment register plus everything needed to verify it.</summary>
public sealed record AdjustmentListPage(
    IReadOnlyList<AdjustmentListRow> Rows,
    int TotalRows,
    int PageIndex,
    int PageSize,
    bool ShowsCost);
