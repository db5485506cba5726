using TalroVia.Core.Time;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// One row of <c>datastore_session</c>: a single prior or current launch of the product, for
/// the local journal.
/// </summary>
/// <param name="Kind">Clean or unclean. Open until shutdown has actually been verified.</param>
/// <param name="BootSession">The boot session this launch is bound to.</param>
/// <param name="OpenedAtEffectiveUtc">When the launch was recorded, on the <em>effective</em> clock.</param>
/// <param name="ClosedAtEffectiveUtc">Null while the session is open, i.e. while its kind is <see cref="ShutdownKind.Unclean"/>.</param>
public sealed record DatastoreSession(
    ShutdownKind Kind,
    BootSessionId BootSession,
    DateTimeOffset OpenedAtEffectiveUtc,
    DateTimeOffset? ClosedAtEffectiveUtc)
{
    /// <summary>Whether this launch has not been marked clean, i.e. it ended without a verified shutdown.</summary>
    public bool IsOpen => ClosedAtEffectiveUtc is null;

    /// <summary>
    /// Builds one from a decoded row, refusing a value contradicted by whether
    /// <paramref name="closedAtEffectiveUtc"/> is present rather than trusting that the invariant
    /// holds.
    /// </summary>
    /// <param name="state"><c>datastore_session.state</c>: 1 for open, 2 for closed.</param>
    /// <exception cref="DatastoreSessionCorruptException">
    /// The row's state is neither 1 nor 2, or says the session is closed while
    /// <paramref name="closedAtEffectiveUtc"/> is null (or says it is open when that date is set).
    /// </exception>
    public static DatastoreSession Restore(
        long state,
        BootSessionId bootSession,
        DateTimeOffset openedAtEffectiveUtc,
        DateTimeOffset? closedAtEffectiveUtc)
    {
        // The stored state is mapped to a kind first, so an out-of-range value is rejected before
        // the closed date is looked at.
        var kind = state switch
        {
            1 => ShutdownKind.Unclean,
            2 => ShutdownKind.Clean,
            _ => throw new DatastoreSessionCorruptException(FormattableString.Invariant(
                $"datastore_session.state is {state}, which is neither 1 (open) nor 2 (closed).")),
        };

        // An open session (state 1) must have no close time, and a closed one (state 2) must have
        // one. State 2 with a null close time fails, and so does state 1 with a date.
        if ((kind == ShutdownKind.Clean) != closedAtEffectiveUtc.HasValue)
        {
            throw new DatastoreSessionCorruptException(FormattableString.Invariant(
                $"datastore_session.state is {state} but closed_at_utc is {(closedAtEffectiveUtc.HasValue ? "set" : "null")}, which contradicts it."));
        }

        return new DatastoreSession(kind, bootSession, openedAtEffectiveUtc, closedAtEffectiveUtc);
    }
}
