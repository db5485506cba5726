using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The ongoing watch for identity clashes: an offered identity that does not
/// belong to any paired computer, on the link that was paired by name.
///
/// Pairing observes the identity once, at join. It never re-reads it, and that
/// is what leaves two computers trustworthy for each other while a third
/// answers to the same name. What the one-time join cannot say is that the
/// third has shown up since, and there is no notification to hang that from:
/// announcements arrive once a minute, and not every computer taking part is
/// this program announcing. So the watch is a question asked when somebody is
/// looking.
///
/// What a clash changes is trust in the answer. Nothing is disconnected, nothing
/// is repaired, and an unknown identity is never joined in silence, because a
/// stranger taking part in pairing with us is either a supplied fault or the
/// name being faked.
///
/// Asked locally, like <see cref="IBranchPresenceQuery"/>, so opening the watch
/// cannot make the branch listen to the LAN.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IIdentityClashWatch
{
    /// <summary>
    /// Takes the time from the caller, so the same answer comes back for the same moment. It only
    /// reports: nothing is disconnected or joined because of a clash, and it reads local state, so
    /// calling it never makes this computer listen on the network.
    /// </summary>
    IReadOnlyList<IdentityClash> Clashes(DateTimeOffset asOf);
}
