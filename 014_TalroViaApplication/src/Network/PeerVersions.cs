using TalroVia.Application.Updates;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Weighs versions against each other. Shared because the coordinator and every terminal have to
/// reach the same answer, and the cheapest way to disagree is to change the comparison on one side.
/// </summary>
[EditionFeature(Feature.PeerDiscovery)]
public static class PeerVersions
{
    /// <summary>
    /// Where this peer stands against the branch's declared master.
    /// </summary>
    /// <remarks>
    /// Only full releases are ordered against one another. A pre-release is neither ahead of nor
    /// behind its own release under the honest reading, and the honest reading is the one owed the
    /// fleet's wave control.
    /// </remarks>
    public static PeerVersionStanding Judge(string? peer, string master)
    {
        // An unreadable peer version is reported as Unknown, apart from an unreadable master.
        if (!ReleaseVersion.TryParse(peer, out ReleaseVersion peerVersion))
        {
            return PeerVersionStanding.Unknown;
        }

        // An unreadable master or a pre-release on either side gives NotComparable rather than an
        // order.
        if (!ReleaseVersion.TryParse(master, out ReleaseVersion masterVersion) ||
            !peerVersion.IsRelease ||
            !masterVersion.IsRelease)
        {
            return PeerVersionStanding.NotComparable;
        }

        int order = peerVersion.CompareTo(masterVersion);
        return order switch
        {
            < 0 => PeerVersionStanding.Behind,
            > 0 => PeerVersionStanding.Ahead,
            _ => PeerVersionStanding.Same,
        };
    }
}
