namespace TalroVia.Core.Time;

/// <summary>
/// An elapsed reading together with the boot session it belongs to.
/// </summary>
/// <remarks>
/// The pairing is the entire trick: elapsed time only ever grows within the boot it was measured
/// in, and starts again after a restart, so a total measured in a later session can come out smaller
/// than one measured earlier.
///
/// Recording the session beside the reading changes what a difference between two readings means. Within one
/// session it is genuine elapsed time — legible precisely because it is unpolluted by the wall clock. Across
/// sessions no such comparison exists, so <see cref="Since"/> declines to give one.
/// </remarks>
public readonly record struct MonotonicReading(BootSessionId Session, TimeSpan Elapsed)
{
    /// <summary>
    /// Elapsed time since <paramref name="earlier"/>.
    /// </summary>
    /// <remarks>
    /// <c>null</c> when the two readings are from different boot sessions — the one case in which they can
    /// legitimately disagree — <em>or</em> when either reading carries no session at all, because "both
    /// unspecified" is not the same session as itself.
    /// </remarks>
    public TimeSpan? Since(MonotonicReading earlier)
    {
        // An unspecified session is refused even when both sides lack one, because two unknowns
        // cannot be proven to be the same boot.
        if (Session != earlier.Session || !Session.IsSpecified)
        {
            return null;
        }

        // Can come out negative if the arguments are swapped. The method does not reorder them.
        return Elapsed - earlier.Elapsed;
    }
}
