using TalroVia.Application.Sync;
using TalroVia.Core.Sync;

namespace TalroVia.Sync;

/// <summary>
/// What one request achieved when a document backfill is applied slice
/// by slice.
/// </summary>
/// <remarks>
/// There is no mutation here, just numbers a caller prints and tests. A
/// record is the smallest thing that produces init-only properties, which
/// is what an honest "this was built once and never changed" looks like.
/// </remarks>
public readonly record struct DocumentBackfillSlice(
    DocumentRequest Asked,
    int Written,
    int AlreadyHeld,
    OplogCoordinate Through,
    ReplicationRefusal Refusal = default)
{
    /// <summary>
    /// Whether the request was answered rather than refused.
    /// </summary>
    /// <remarks>
    /// Kept separate from <see cref="MadeProgress"/> because the two can
    /// disagree in opposite directions: a refusal may nevertheless have
    /// written a partial prefix, and an answer to a narrower half may
    /// have advanced nothing because both of its rows were already held.
    /// </remarks>
    public bool WasAnswered => Refusal == default;

    /// <summary>
    /// Whether cursor A has moved across this slice's range — the
    /// progress test.
    ///
    /// Judged by the only mover of the cursor, never by the refusal.
    /// Not the same thing as <see cref="WasAnswered"/>: a poisoned
    /// continuation may write its prefix and advance cursor A, a half
    /// answered with nothing_to_send because both of its rows were
    /// already held also advances it, and a bytes_changed leaves it
    /// exactly where it was.
    /// </summary>
    public bool MadeProgress => Through.IsSome;
}
