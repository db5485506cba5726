using TalroVia.Application.Network;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The standing, read without touching the UI thread. Shared by both the logged-out
/// founding screen and the logged-in shell — each one's read was carrying an identical
/// <c>Task.Run</c> of its own.
/// </summary>
/// <remarks>
/// Why off the thread rather than on it or a background reader of its own: what is asked is
/// whether another live process owns this bind. On Windows the ownership check opens a
/// non-blocking pipe client and can sit inside <c>NamedPipeClientStream.Connect</c> for
/// the duration of its timeout; on the UI thread that would stall every tick. Without an
/// ownership query there is nothing to ask, and the standing is solo.
/// </remarks>
public static class OffThreadStanding
{
    /// <summary>
    /// Returns a task so both screens can await the answer without blocking; with no ownership
    /// query the result is already complete and no thread-pool work is scheduled.
    /// </summary>
    public static Task<CoordinatorStanding> ReadAsync(
        IWriteOwnershipQuery? ownership,
        CancellationToken cancellationToken = default)
    {
        // A missing query means there is no other writer to ask about, so the standing is reported
        // as solo rather than as an error.
        if (ownership is null)
        {
            // Task.FromResult hands back a finished task, so awaiting it continues immediately on
            // the caller's thread.
            return Task.FromResult(CoordinatorStanding.Solo);
        }

        // Read runs on the thread pool so a connect that waits for its timeout cannot hold the UI
        // thread. The token only stops a read that has not started yet; once Read is running it is
        // not interrupted by this token.
        return Task.Run(ownership.Read, cancellationToken);
    }
}
