namespace TalroVia.Core.Idempotency;

/// <summary>
/// An operation whose call has answered, in one of its two resolved states, and therefore not to be
/// started a second time.
/// </summary>
public abstract record ResolvedOperation : OperationRecord
{
    private protected ResolvedOperation(
        OperationKey key, int deviceOrdinal, DateTimeOffset openedAtEffectiveUtc, DateTimeOffset resolvedAtEffectiveUtc)
        : base(key, deviceOrdinal, openedAtEffectiveUtc)
    {
        // Normalised to UTC, matching the opening time in the base record.
        ResolvedAtEffectiveUtc = resolvedAtEffectiveUtc.ToUniversalTime();
    }

    /// <summary>When the call resolved, in UTC.</summary>
    public DateTimeOffset ResolvedAtEffectiveUtc { get; }
}

/// <summary>
/// An operation whose call succeeded and produced the document it names.
/// </summary>
public sealed record CompletedOperation : ResolvedOperation
{
    internal CompletedOperation(
        OperationKey key, int deviceOrdinal, DateTimeOffset openedAtEffectiveUtc, Guid resultUid, DateTimeOffset completedAtEffectiveUtc)
        : base(key, deviceOrdinal, openedAtEffectiveUtc, completedAtEffectiveUtc)
    {
        // Checked after the base constructor, so an unspecified key is reported before an empty
        // result.
        if (resultUid == Guid.Empty)
        {
            throw new ArgumentException("A completed operation must name the document it produced.", nameof(resultUid));
        }

        ResultUid = resultUid;
    }

    /// <inheritdoc />
    public override OperationState State => OperationState.Completed;

    /// <summary>The document the call created.</summary>
    public Guid ResultUid { get; }
}

/// <summary>
/// An operation closed with no document, the administrative twin of
/// <see cref="CompletedOperation"/>.
/// </summary>
public sealed record AbandonedOperation : ResolvedOperation
{
    internal AbandonedOperation(
        OperationKey key, int deviceOrdinal, DateTimeOffset openedAtEffectiveUtc, DateTimeOffset abandonedAtEffectiveUtc)
        : base(key, deviceOrdinal, openedAtEffectiveUtc, abandonedAtEffectiveUtc)
    {
    }

    /// <inheritdoc />
    public override OperationState State => OperationState.Abandoned;
}
